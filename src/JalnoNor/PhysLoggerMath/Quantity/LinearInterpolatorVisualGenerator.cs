/*
 * Builds the linear-interpolator editor with an X dependency, a two-item data-type list and a
 * table area. A semi-opaque curtain patch covers that area while the preset is chosen. CurrentType
 * mirrors the quantity's "type" value, so each selection handler acts only on a real change,
 * adding or removing the curtain and writing "type". Switching to custom data writes "0", which
 * empties the custom table.
 */
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Graphics;
using System;
using System.Drawing;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class LinearInterpolatorVisualGenerator : QuantityVisualGenerator
    {
        public LinearInterpolatorVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q)
        {
            
        }
        /// <summary>
        /// Only compared with "AD8495-K"; any other content means custom data.
        /// </summary>
        string CurrentType=null;
        public override Controls.Quantity.QuantityVisual MakeEditorBasic()
        {
            QuantityVisual editor = QuantityVisual.BeginEditor(SharedResources, Quantity, 650, 575);
            editor.AddTitle("Linear Interpolator");
            editor.AddPropertyEditField("Title", "title", false);
            editor.AddPropertyEditField("Symbol", "symbol", false);
            editor.AddDependencyEditField("X", 0, true);
            DXSelectionListBox modeSelector = (DXSelectionListBox)editor.AddOptionsListField("Data Type", 70, false);


            RectangularPatch customDataEditor = new RectangularPatch("table", SharedResources, new VisualState(0, 0, modeSelector.Width, 300, 1) { FaceColor = Color.FromArgb(0xFF, 215, 220, 215)});
            editor.AddCustomControlsWithLabel("Data", customDataEditor);
            
            // Fit runs first so the curtain can size from the fitted editor. Its height is
            // editor.Height − top − 10, so an editor 500 high with the table at 200 gives 290.
            editor.Fit();
            RectangularPatch curtain = new RectangularPatch("curtain", SharedResources, new VisualState() { Width = editor.Width, Top = customDataEditor.Top, Height = editor.Height-50-customDataEditor.Top+40, Radius=10, FaceColor= SharedResources.GetColor("background"), Opacity=0.8f}) {  ZOrder=10};
            

            CurrentType = Quantity.getPropertyValue("type");
            if (CurrentType == "AD8495-K")
                        {
                            editor.AddDXControl(curtain);
                        }
                    else
                        {
                            // The Length field writes a count through "type", which rebuilds the
                            // table as that many zero points. It is added only when the editor
                            // opens in custom mode.
                            editor.AddPropertyEditField("Length", "type", true);
                            
                        }

            

            var ad8495 = modeSelector.AddItem("AD8495 K Linearizer", null, CurrentType == "AD8495-K");

            var customData = modeSelector.AddItem("Custom Data", null, CurrentType != "AD8495-K");

            // Reselecting the item already in force returns early, so the curtain is never added
            // twice.
            ad8495.OnSelected += (object s, EventArgs e) =>
                {

                    if (CurrentType == "AD8495-K")
                    {
                        return;
                    }
                    else
                    {
                        editor.AddDXControl(curtain);
                        CurrentType = "AD8495-K";
                        Quantity.setPropertyValue("type", "AD8495-K");
                    }
                };

            customData.OnSelected += (object s, EventArgs e) =>
                {

                    if (CurrentType != "AD8495-K")
                    {
                        return;
                        
                    }
                    else
                    {
                        
                        editor.RemoveDXControl(curtain);
                        CurrentType = "custom";
                        Quantity.setPropertyValue("type", "0");

                    }
                };

            return editor;

        }
    }
}

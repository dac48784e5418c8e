/*
 * Builds the edge-counter editor: a source dependency, an edge-threshold property "th", and a mode
 * list whose items carry the tokens "r", "f" and "b". The item matching the quantity's current "m"
 * value starts selected, and any selection change writes the selected item's token back to "m".
 */
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Graphics;
using System;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class EdgeCounterVisualGenerator : QuantityVisualGenerator
    {
        public EdgeCounterVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q)
        {
           
        }

        public override QuantityVisual MakeEditorBasic()
        {
            var editor = QuantityVisual.BeginEditor(SharedResources, Quantity, 650, 575);
            editor.AddTitle("Edge counter");
            editor.AddDependencyEditField("Source", 0, false);
            editor.AddPropertyEditField("Edge Threshold", "th", true);
            var modeselector = (DXSelectionListBox)editor.AddOptionsListField("Mode", 100, false);
            
            // Read once while building; a value other than "r", "f" or "b" leaves no item
            // preselected.
            string eMode=Quantity.getPropertyValue("m");
            modeselector.AddItem("Rising",SharedResources.GetDXImage("edge_icon_rising"), eMode=="r","r", RectangularPatch.ContentAllignment.Center_ImageOnLeft, 15);
            modeselector.AddItem("Falling", SharedResources.GetDXImage("edge_icon_falling"), eMode == "f", "f", RectangularPatch.ContentAllignment.Center_ImageOnLeft, 15);
            modeselector.AddItem("Both", SharedResources.GetDXImage("edge_icon_both"), eMode == "b", "b", RectangularPatch.ContentAllignment.Center_ImageOnLeft, 15);
            

            foreach (var item in modeselector.Items)
                item.OnSelectedChanged += (object s, EventArgs e) =>
                {
                    // The handler ignores which item raised it and writes the token of the first
                    // item found selected.
                    Quantity.setPropertyValue("m", (string)modeselector.Items.
                            Find((DXListBoxItem i) => { return i.Selected; }).UniqueToken);
                };
            editor.Fit();
            return editor;
        }
        
    }
}

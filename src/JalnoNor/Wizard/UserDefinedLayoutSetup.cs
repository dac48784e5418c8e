using JalnoNor.Controls.Quantity;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using static JalnoNor.Graphics.DXControlGroup;

namespace JalnoNor.Wizard
{
    /// <summary>
    /// Layout chosen in the preview; subclasses give the rectangles through GetRectangles.
    /// </summary>
    public class UserDefinedLayoutSetup : LayoutSetup
    {
        public class LayoutPreviewData
        {
            public DXImage? Icon { get;  set; }
            public System.Drawing.RectangleF Rectangle { get; set; }
        }
        public DXControl[] LayoutPreviewControls { get; private set; }
        public UserDefinedLayoutSetup(List<WizardQuantityConfigurationStep> steps, DXControl[] layoutControls) : base(steps.Select(s => (IQuantityConfigurationInfo)s).ToList())
        {
            LayoutPreviewControls = layoutControls;
        }
        public void ApplyPreviewRectangles() //most important
        {
            var previewDatas = GetRectangles(); //gets data abt how the graphs should be placed, what icon to show, etc.

            // Preview controls without matching data fade to opacity 0 instead of being removed,
            // so their number stays fixed.
            for (int i = 0; i < LayoutPreviewControls.Length; i++) //goes through all the little previews that are being shown on the screen
            {
                var vs = LayoutPreviewControls[i].VisualStates.CurrentVisualState.Clone(); //Creates an ANIMATABLE CLONE of the current visual state of the little preview on the screen
                if (i < previewDatas.Length)
                {
                    vs.Left = previewDatas[i].Rectangle.Left; //x coordinate
                    vs.Top = previewDatas[i].Rectangle.Top; //y coordinate
                    vs.Width = previewDatas[i].Rectangle.Width; //width
                    vs.Height = previewDatas[i].Rectangle.Height; //height
                    vs.FaceColor = Color.FromArgb(255, (System.Drawing.Color)vs.FaceColor); //the face color of the little preview, made fully opaque
                    vs.Opacity = 1; //show the little preview again if it was hidden earlier
                    vs.Image = previewDatas[i].Icon; //what icon should appear on the preview
                    var finalI = i;
                    // The handler is added on every call, so calling this method again adds more
                    // handlers to the same image.
                    if (vs.Image != null) //if an icon image was given by preview data
                        vs.Image.OnRedrawRequired += (s, e) => //when ever the icon decides to repaint, it should also request the parent control to update itself.
                        {
                            LayoutPreviewControls[finalI].NeedsToRedraw = true;
                        };
                }
                else vs.Opacity = 0; //hide the little preview if not needed

                // A one-second ease-in-ease-out animation to the new state.
                LayoutPreviewControls[i].VisualStates.AnimateInto(vs, VisualState.MixType.EaseInEaseOut, 1000); //animates the actual current visual state of the little preview into this animatable clone that has been modified. and that's it pretty simple
            }
        }
        public virtual LayoutPreviewData[] GetRectangles() //overridden by the derived layout types. gets some DATA on how the layouts are supposed to be setup
        {
            // The base layout has no rectangles, so every preview is hidden.
            return new LayoutPreviewData[0];
        }
    }
}

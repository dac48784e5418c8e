/*
 * Builds a rounded, shadowed panel that pops up above a host control and lays out added controls
 * in one horizontal row. AttachTo creates the panel and makes each click on the host toggle it.
 * Each time the panel is shown, a background thread checks once a second and removes it when the
 * pointer is outside both the host and the panel. AddItem places a control right of the last one,
 * grows the panel to fit and shifts it left by half the growth.
 */
using JalnoNor.Graphics;
using System;
using System.Linq;
using System.Windows.Forms;

namespace JalnoNor.Controls
{
    public class DXControlExpansion : RectangularPatch
    {
        /// <summary>
        /// Gap in pixels before each item and above and below the row; zero unless set through the
        /// initializer in AttachTo.
        /// </summary>
        int padding = 0;
        private DXControlExpansion(string name, SharedResources themedResources, float left, float top, float width, float height) : base(name,
                themedResources,
                new VisualState(left, top, width, height, 1)
                {
                    FaceColor = new ThemedColor(themedResources, "background"),
                    Radius = 5,
                    ShadowSpread = 10,
                    ShadowColor = new ThemedColor(themedResources, "shadows")
                })
        {

        }
        public DXControl AddItem(DXControl dxc)
        {
            dxc.Anchor = AnchorStyles.Left;
            float left = 0;
            if (DXControls.Count > 0)
                left = DXControls.Last().Right;//add to right of last DXControl
            dxc.VisualStates.SetLocation(left + padding, (Height / 2f) - (dxc.Height / 2f));//center vertically
            AddDXControl(dxc);

            if (Height - (padding * 2) < dxc.Height)//resize vertically as to fit
            {
                VisualStates.SetHeight(dxc.Height + padding * 2);
                // Keeps the bottom edge at -padding relative to the host, as at creation: with
                // padding 10 and a 40-high item, height becomes 60 and top -70.
                VisualStates.SetTop(-Height - padding);
            }

            VisualStates.IncrementWidth(dxc.Width + padding);//resize horizontally to fit
            // Example: with padding 10 and width 10, adding a 40-wide item puts it at left 10,
            // widens the panel to 60 and moves it left by 25.
            VisualStates.IncrementLeft(-(dxc.Width + padding) / 2f);//center

            return dxc;
        }
        public static DXControlExpansion AttachTo(DXControl control)
        {
            int padding = 10;//pixels
            // Starts 10 wide and 20 high at top -30, so its bottom sits 10 pixels above the host.
            var exp = new DXControlExpansion("expansion", control.SharedResources, control.Width / 2f - padding, -padding * 3, padding, padding * 2) { padding = padding };
            control.OnClick += (object s, MouseEventArgs e) => {
                if (control.DXControls.Contains(exp))
                    control.RemoveDXControl(exp);
                else
                {
                    control.AddDXControl(exp);
                    new System.Threading.Thread(() => {
                        while(true)//check if this control or the expansion are active, if not then delete it
                        {
                            if (!control.BoundsOnTopParent.Contains(control.MousePosition) && !exp.BoundsOnTopParent.Contains(control.MousePosition))
                            {
                                control.RemoveDXControl(exp);
                                break;
                            }
                            System.Threading.Thread.Sleep(1000);
                        };
                    }) { IsBackground = true }.Start();
                }
            };

            return exp;
        }
    }
}

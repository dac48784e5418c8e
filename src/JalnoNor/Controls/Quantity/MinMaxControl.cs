/*
 * Displays a live value on the left 60% of the control, with the running maximum in the upper
 * right and the running minimum in the lower right, separated by a gray line drawn after painting.
 * NotifyValueChange updates the value and pushes the extremes outward. Hovering over an extreme
 * label shows "Reset", and clicking it sets that extreme to the current value. When the control
 * grows, the size change is shared 60/40 between the value label and the extreme labels.
 */
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace JalnoNor.Controls.Quantity
{
    public class MinMaxControl : //custom visual for input
        RectangularPatch
    {
        private RectangularPatch valueL, minL, maxL;
        /// <summary>
        /// The extremes start at 0, so an all-positive signal keeps a minimum of 0. For example,
        /// values 5 then 7 give max 7 and min 0 until the min label is clicked.
        /// </summary>
        private float Value = 0;
        private float minValue = 0;
        private float maxValue = 0;

        public MinMaxControl(string name, SharedResources themedResources, float left, float top, float width, float height) : 
            base(name, themedResources, new VisualState(left, top, width, height, 1))
        {
            // For a width of 200, the value label is 117 wide, and the right labels start at 123
            // and are 80 wide. This leaves 3 pixels on each side of the divider at 120.
            valueL = (RectangularPatch)AddDXControl(new RectangularPatch("current value label", SharedResources, new VisualState()
            {
                Left = 0,
                Top = 0,
                Width = this.Width * 0.60f-3,
                Height = this.Height,
                Text = new DXString(SharedResources, "0", (int)Height)
                {
                    Color = new ThemedColor(SharedResources, "text")
                }
            }) { Anchor = AnchorStyles.Left | AnchorStyles.Top,
                ImageAllignment = ContentAllignment.Fill_ImageOnLeft,
                ImageToTextPadding = 4 }
            );
            maxL = (RectangularPatch)AddDXControl(new RectangularPatch("max value label", SharedResources, new VisualState()
            {
                Left = this.Width * 0.60f + 3,
                Top = 0,
                Width = this.Width * 0.40f,
                Height = this.Height / 2,
                Text = new DXString(SharedResources, "0", (int)(Height/2))
                {
                    Color = new ThemedColor(SharedResources, "text")
                }
            })
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                ImageAllignment = ContentAllignment.Fill_ImageOnRight,
                ImageToTextPadding = 4
            }
            );
            // The min label fills the bottom half of the right column, below the max label.
            minL = (RectangularPatch)AddDXControl(new RectangularPatch("min value label", SharedResources, new VisualState()
            {
                Left = this.Width * 0.60f + 3,
                Top = this.Height / 2,
                Width = this.Width * 0.40f,
                Height = this.Height / 2,
                Text = new DXString(SharedResources, "0", (int)(Height/2))
                {
                    Color = new ThemedColor(SharedResources, "text")
                }
            })
            {
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                ImageAllignment = ContentAllignment.Fill_ImageOnRight,
                ImageToTextPadding = 4
            }
            );
            OnSizeIncremented += (s, e) =>
            {
                resetControlSizes(e.DX, e.DY);
            };
            // Hovering swaps in "Reset" and refits the label; leaving restores the stored extreme,
            // formatted.
            minL.OnMouseEnter += (s, e) => { minL.VisualStates.SetText("Reset"); minL.CalculateToFitContent(); };
            maxL.OnMouseEnter += (s, e) => { maxL.VisualStates.SetText("Reset"); maxL.CalculateToFitContent(); };
            minL.OnMouseLeave += (s, e) => { minL.VisualStates.SetText(round(minValue)); };
            maxL.OnMouseLeave += (s, e) => { maxL.VisualStates.SetText(round(maxValue)); };
            minL.VisualStates.SetupMouseHover(Graphics.VisualPresets.EnlargeWithBorder);
            minL.VisualStates.SetupMouseClick(Graphics.VisualPresets.EnlargeWithBorder);
            maxL.VisualStates.SetupMouseHover(Graphics.VisualPresets.EnlargeWithBorder);
            maxL.VisualStates.SetupMouseClick(Graphics.VisualPresets.EnlargeWithBorder);
            // Clicking sets the minimum to the current value, so tracking restarts from there.
            minL.OnClick += (s, e) =>
            {
                minValue = Value;
                minL.VisualStates.SetText(round(minValue));
            };
            maxL.OnClick += (s, e) =>
            {
                maxValue = Value;
                maxL.VisualStates.SetText(round(maxValue));
            };
        }
        private string round(float v)
        {
            return SharedResources.FormatNumber(v);
        }
        private void resetControlSizes(float dx, float dy)
        {
            // Width growth is split so that the value label takes 60% and the right labels take
            // 40% and shift left by the same 40%. The value label takes all of the height change,
            // and each right label takes half.
            valueL.VisualStates.IncrementSize(dx * 0.6f, dy, true);
            maxL.VisualStates.IncrementLocation(-dx * 0.4f, 0);
            maxL.VisualStates.IncrementSize(dx * 0.4f, dy * 0.5f, true);
            minL.VisualStates.IncrementLocation(-dx * 0.4f, -dy * 0.5f);
            minL.VisualStates.IncrementSize(dx * 0.4f, dy * 0.5f, true);
        }
        public override void AfterPaint(HybridGraphics hyg, StringBuilder debugS)
        {
            base.AfterPaint(hyg, debugS);

            // The divider is drawn at 60% of the current width after the base paint, so it stays
            // on top of the child labels.
            hyg.DrawLine(new Pen(Brushes.Gray, 1), Width * 0.6f, 0, Width * 0.6f, Height);
        }

        public void NotifyValueChange(float v)
        {
            // An unchanged value returns early and leaves every label untouched.
            if (Value == v) return;
            Value = v;
            if(Value > maxValue)
            {
                // While a label shows "Reset", its text is left alone, but the stored extreme
                // still updates, so leaving the label shows the new extreme.
                if (maxL.VisualStates.CurrentVisualState.Text.Text != "Reset") 
                    maxL.VisualStates.SetText(round(v));
                maxValue = v;
            }
            if(Value < minValue)
            {
                if (minL.VisualStates.CurrentVisualState.Text.Text != "Reset")
                    minL.VisualStates.SetText(round(v));
                minValue = v;
            }
            valueL.VisualStates.SetText(round(v));
        }
    }
}

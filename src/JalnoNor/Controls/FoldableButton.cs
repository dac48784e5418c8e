/*
 * Builds a button that rests folded, with no text and a width equal to its height or to
 * foldedWidth, and expands on hover to its full width with its text, a shadow and a border. The
 * folding style decides which edge stays still while it grows, and pressing shrinks the hover
 * state to 90 percent about its center with half-opaque text. With FoldingStyle.None the button
 * keeps its full width and text at rest.
 */
using JalnoNor.Graphics;
using static JalnoNor.SharedResources;
using System.Drawing;
using System.Windows.Forms;

namespace JalnoNor.Controls
{
    public class FoldableButton : RectangularPatch
    {
        public enum FoldingStyle { FoldToLeft, FoldToRight, FoldToCenter, None}

        /// <summary>
        /// Passes -1 as foldedWidth, which the main constructor turns into a folded width equal to
        /// the button height.
        /// </summary>
        public FoldableButton(string name, SharedResources themedResources, PointF location, SizeF sizeF, Color normalColor, DXString dXString, FoldingStyle foldingStyle = FoldingStyle.None, float radius = 0, DXImage backgroundImage = null, PointF backgroundImageLocation = new()) : this(name, themedResources, location, sizeF, -1, normalColor, dXString, foldingStyle, radius, backgroundImage, backgroundImageLocation)
        {

        }

        public FoldableButton(string name, SharedResources themedResources, PointF location, SizeF sizeF, float foldedWidth, Color normalColor, DXString dXString, FoldingStyle foldingStyle = FoldingStyle.None, float radius = 0, DXImage backgroundImage = null, PointF backgroundImageLocation = new()) : base(name, themedResources, new VisualState
        {
            Left = location.X,
            Top = location.Y,
            Width = foldingStyle == FoldingStyle.None? sizeF.Width:(foldedWidth <= 0? sizeF.Height : foldedWidth),
            Height = sizeF.Height,
            Radius = radius,
            ShadowSpread = 0,
            ShadowAngle = 45,
            ShadowIntensity = 0.2f,
            ShadowColor = Color.FromArgb(60, Color.Black),
            FaceColor = VisualState.applyHueBrightness(normalColor, 0.4f, 0.8f),
            Text = new DXString(themedResources, "", 10, false)
            {
                Color = dXString.Color,
                DXFont = dXString.DXFont.Clone(),
                UniversalText = MultilingualText.Parse(themedResources, foldingStyle == FoldingStyle.None ? dXString.Text: "")
            },
            Image = backgroundImage,
        })
        {
            this.Cursor = Cursors.Hand;

            VisualState state1 = VisualStates.NormalVisualState.Clone();
            if (foldingStyle == FoldingStyle.FoldToLeft)
            {
                state1.Width = sizeF.Width;
            }
            else if (foldingStyle == FoldingStyle.FoldToRight)
            {
                // FoldToRight moves Left back by the growth so the right edge stays put: from
                // width 30 to 300, Left drops by 270; FoldToCenter moves it by half, 135.
                state1.Left -= sizeF.Width - state1.Width;
                state1.Width = sizeF.Width;
            }
            else if (foldingStyle == FoldingStyle.FoldToCenter)
            {
                state1.Left -= (sizeF.Width - state1.Width)/2;
                state1.Width = sizeF.Width;
            }
            state1.FaceColor = normalColor;
            state1.ShadowSpread = 5;
            state1.ShadowAngle = 45;
            state1.BorderThickness = 1;
            state1.BorderColor = Color.DarkGray;
            state1.ShadowColor = VisualState.applyOpacity(normalColor, 1);
            // Only the hover state gets the real text, which is why the folded button shows none.
            state1.Text.UniversalText = dXString.UniversalText.Clone();
            VisualStates.SetupMouseHover(state1);
            // The pressed state is built from the hover state as registered, not from the local
            // copy passed in.
            state1 = VisualStates.MouseHoverState.Clone();
            float oldWid = state1.Width, oldHei = state1.Height;
            state1.Width *= 0.9f;
            state1.Height *= 0.9f;
            // Example: a 300 by 30 hover state becomes 270 by 27, with Left moved by 15 and Top by
            // 1.5.
            state1.Left += (oldWid - state1.Width) / 2;//keep it centralized
            state1.Top += (oldHei - state1.Height) / 2;
            state1.Text.Color = VisualState.applyOpacity(state1.Text.Color, 0.5f);
            state1.ShadowIntensity = 0.1f;
            VisualStates.SetupMouseClick(state1);
        }
    }
}

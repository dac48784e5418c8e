/*
 * Paints a button whose frame shows hover and press state. Both are tracked in flags that the
 * mouse handlers subscribed in the constructor set, and the face is then filled and each text line
 * is drawn centred.
 */
using System;
using System.Drawing;

using JalnoNor.Graphics;

namespace System.Windows.Forms {
    public class Button : Control {
        private bool isInside = false;
        public Button() {
            MouseMove += Button_MouseMove;
            MouseDown += Button_MouseDown;
            MouseUp += Button_MouseUp;
            OnMouseEnter += Button_OnMouseEnter;
            OnMouseLeave += Button_OnMouseLeave;
            BackColor = Color.FromArgb(225, 225, 225);
        }

        private void Button_OnMouseLeave(object sender, MouseEventArgs e) {
            isInside = false;
        }

        private void Button_OnMouseEnter(object sender, MouseEventArgs e) {
            isInside = true;
        }

        private bool mouseIsDown = false;

        private void Button_MouseUp(object sender, MouseEventArgs e) {
            mouseIsDown = false;
        }

        private void Button_MouseDown(object sender, MouseEventArgs e) {
            mouseIsDown = true;
        }

        private void Button_MouseMove(object sender, MouseEventArgs e) {

        }

        public override void OnPaint(HybridGraphics g) {
            // While pressed, a gray frame, 2 wide when hovered, is drawn first; the frame on the
            // next line is then drawn over it.
            if (mouseIsDown) g.DrawRectangle(isInside ? new Pen(Color.Gray, 2) : Pens.Gray, 0, 0, Width, Height);
            g.DrawRectangle(isInside ? Pens.Black : Pens.Gray, 0, 0, Width, Height);
            g.FillRectangle(BackColor, 1, 1, Width - 2, Height - 2);

            var typeface = SkiaSharp.SKTypeface.FromFamilyName(Font.FontFamily.Name);
            var fontPaint = new SkiaSharp.SKPaint
            {
                Color = new SkiaSharp.SKColor(ForeColor.R, ForeColor.G, ForeColor.B, ForeColor.A),
                TextSize = (Font.Height * 0.9f),
                IsAntialias = true,
                Typeface = typeface,
            };
            // Carriage returns are dropped so that "\r\n" and "\n" line endings split the same
            // way.
            string[] splitText = Text.Replace("\r", "").Split("\n");
            int l = 0;
            foreach (string t in splitText) {
                var s = g.MeasureString(t, Font.FontFamily.Name, Font.Height);
                g.Canvas.DrawText(t, (this.Width / 2) - (s.Width / 2), (this.Height / 2) - (s.Height / 2) + Font.Height * l + (Font.Height * 5 / 6), fontPaint);
                l++;
            }
        }
    }
}

/*
 * Paints a text label by filling the background with BackColor and drawing the text through
 * Control.DrawMultiLineText. When AutoSize is on, each paint also resizes the control to fit the
 * measured text.
 */
using System.Windows.Forms;
using System.Drawing;
using SkiaSharp;
using JalnoNor;
using JalnoNor.Graphics;

namespace System.Windows.Forms
{
    public class Label : Control
    {
        public bool AutoSize { get; set; } = false;

        public Label()
        {
            Cursor = Cursors.Default;
        }

        public override void OnPaint(HybridGraphics g)
        {
            g.FillRectangle(base.BackColor, 0, 0, base.Width, base.Height);

            SKTypeface typefaceArial = SKTypeface.FromFamilyName(Font.FontFamily.Name);
            SKPaint paint = new SKPaint()
            { Color = new SkiaSharp.SKColor(ForeColor.R, ForeColor.G, ForeColor.B, ForeColor.A), TextSize = Font.Height * 0.9f, IsAntialias = true, Typeface = typefaceArial };

            if (AutoSize) Width = 5;
            if (AutoSize) Height = Font.Height;

            if (AutoSize)
            {
                // The 4000 width gives the text room without wrapping to the current width. Before
                // this call Height was just set to Font.Height. The size measured next becomes the
                // control's size, so the fitted size is in place for the following paint.
                Control.DrawMultiLineText(g, this.Text, base.Font, new SkiaSharp.SKColor(ForeColor.R, ForeColor.G, ForeColor.B, ForeColor.A), 4000, base.Height, TextAlign);
                var stringSpace = g.MeasureString(Text, Font.FontFamily.Name, Font.Height);
                Width = (int)stringSpace.Width;
                Height = (int)stringSpace.Height;
            }
            else Control.DrawMultiLineText(g, this.Text, base.Font, new SkiaSharp.SKColor(ForeColor.R, ForeColor.G, ForeColor.B, ForeColor.A), base.Width, Height, TextAlign);
        }
    }
}

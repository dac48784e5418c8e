// Stand-in for CSharpMath.SkiaSharp.MathPainter (no served package renders LaTeX): draws the
// formula's text as it is written, with SkiaSharp, instead of typesetting it.
using System.Drawing;
using System.IO;
using SkiaSharp;

namespace CSharpMath.SkiaSharp
{
    public class MathPainter
    {
        public float FontSize { get; set; } = 14f;
        public string LaTeX { get; set; } = "";

        SKPaint MakePaint() => new SKPaint { TextSize = FontSize, IsAntialias = true, Color = SKColors.Black };

        public RectangleF Measure()
        {
            using var paint = MakePaint();
            var m = paint.FontMetrics;
            return new RectangleF(0, 0, paint.MeasureText(LaTeX), m.Descent - m.Ascent);
        }

        /// <summary>The text drawn on a transparent bitmap, encoded as PNG.</summary>
        public Stream DrawAsStream()
        {
            var size = Measure();
            using var paint = MakePaint();
            using var bitmap = new SKBitmap(System.Math.Max(1, (int)System.Math.Ceiling(size.Width)), System.Math.Max(1, (int)System.Math.Ceiling(size.Height)));
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.Transparent);
                canvas.DrawText(LaTeX, 0, -paint.FontMetrics.Ascent, paint);
            }
            var stream = new MemoryStream();
            bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
            stream.Position = 0;
            return stream;
        }
    }
}

/*
 * Thin drawing surface over a SkiaSharp canvas bound to an Image2's bitmap, so Clear and every
 * DrawImage paint straight into that bitmap. FromImage is the only way to get one, since both
 * constructors are private.
 */
using SkiaSharp;

namespace System.Drawing
{
    public class Graphics
    {
        public SKCanvas InnerCanvas { get; private set; }
        private Graphics() { }
        private Graphics(Image2 img)
        {
            InnerCanvas = new SKCanvas(img.InnerBitmap);
        }

        public static Graphics FromImage(Image2 img)
        {
            return new Graphics(img);
        }

        public void Clear(Color c)
        {
            InnerCanvas.Clear(new SKColor(c.R, c.G, c.B, c.A));
        }

        internal void DrawImage(Image2 img, int x, int y, int width, int height)
        {
            Rectangle rect = new Rectangle(x, y, width, height);
            // Makes a new SKImage from the bitmap on every call and scales it to fill the x, y,
            // width, height rectangle.
            InnerCanvas.DrawImage(SKImage.FromBitmap(img.InnerBitmap), new SKRect(rect.Left, rect.Top, rect.Right, rect.Bottom));
        }
        internal void DrawImage(SKImage img, int x, int y, int width, int height)
        {
            Rectangle rect = new Rectangle(x, y, width, height);
            InnerCanvas.DrawImage(img, new SKRect(rect.Left, rect.Top, rect.Right, rect.Bottom));
        }

        internal void DrawImage(Bitmap2 captureBitmap, float x, float y)
        {
            // Draws the bitmap at its own size with its top-left corner at (x, y).
            InnerCanvas.DrawBitmap(captureBitmap.InnerBitmap, x, y);
        }
    }
}

/*
 * Image types backed by a SkiaSharp bitmap. Image2 decodes from a file or a stream and encodes to
 * either. Bitmap2 can copy another image, decode a stream from its start or allocate a blank
 * bitmap. Width and Height read through to the inner bitmap.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Drawing
{
    public class Image2
    {
        public SKBitmap InnerBitmap { get; protected set; }
        public int Width { get => InnerBitmap.Width; }
        public int Height { get => InnerBitmap.Height; }
        protected Image2() { }
        public void Save(string fname, SKEncodedImageFormat format = SKEncodedImageFormat.Png)
        {
            FileStream fs = File.Create(fname);
            InnerBitmap.Encode(fs, format, 100);
            fs.Close();
        }
        public void Save(Stream stream, SKEncodedImageFormat format = SKEncodedImageFormat.Png)
        {
            // Any format other than PNG or JPEG is written as PNG, so a Webp request yields PNG
            // bytes; the file overload passes the format on unchanged.
            if (format != SKEncodedImageFormat.Png && format != SKEncodedImageFormat.Jpeg)
                format = SKEncodedImageFormat.Png;
            InnerBitmap.Encode(stream, format, 100);
        }

        public static Image2 FromFile(string filename)
        {
            Image2 img = new Image2();
            img.InnerBitmap = SKBitmap.Decode(filename);
            return img;
        }
        
        public static Image2 FromStream(Stream stream)
        {
            Image2 img = new Image2();
            img.InnerBitmap = SKBitmap.Decode(stream);
            return img;
        }
    }
    public class Bitmap2 : Image2
    {
        public Bitmap2(Image2 img)
        {
            // Allocates a non-opaque bitmap of the source's size, then copies the source pixels
            // into it.
            InnerBitmap = new SKBitmap(img.InnerBitmap.Width, img.InnerBitmap.Height, false);
            img.InnerBitmap.CopyTo(InnerBitmap);
        }
        public Bitmap2(Stream stream)
        {
            // Rewinds before decoding, so a stream that was just written can be read back; the
            // stream must support seeking.
            stream.Position = 0;
            InnerBitmap = SKBitmap.Decode(stream); 
        }
        public Bitmap2(int width, int height)
        {
            // Here the blank bitmap is created opaque.
            InnerBitmap = new SKBitmap(width, height, true);
        }
        internal void Dispose()
        {
        }
    }
}

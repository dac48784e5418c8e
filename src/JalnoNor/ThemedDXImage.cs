/*
 * Wraps a DXImage looked up by name in SharedResources and forwards Width, Height, Image,
 * GetTexture and Dispose to that cached image. Create subscribes to the resources' theme-change
 * event and reloads the image only when the reported theme name differs from the last one seen.
 * Any exception during creation makes Create return null instead of an instance.
 */
using JalnoNor.Graphics;
using System.Drawing;

namespace JalnoNor
{
    public class ThemedDXImage : DXImage
    {

        DXImage _cache = null;

        string name = "";

        /// <summary>
        /// Starts empty, so the first theme-change event with a non-empty name always reloads the
        /// image.
        /// </summary>
        string lastTheme = "";

        public SharedResources ThemedResources
        {
            get;
            private set;
        }

        private ThemedDXImage(SharedResources themedResources)
        {
            ThemedResources = themedResources;
        }

        public override int Width => _cache.Width;

        public override int Height => _cache.Height;

        public override Image2 Image => _cache.Image;

        public static ThemedDXImage Create(SharedResources themedResources, string name)
        {
            try
            {
                ThemedDXImage img = new ThemedDXImage(themedResources);
                img._cache = img.ThemedResources.GetDXImage(name);
                img.name = name;
                themedResources.OnThemeChanged += (object s, SharedResources.ThemeEventArgs e) =>
                {
                    if (img.lastTheme != e.Name)
                    {
                        img.lastTheme = e.Name;
                        img._cache = img.ThemedResources.GetDXImage(name);
                    }
                };
                return img;
            }
            catch
            {
                return null;
            }
        }

        public override SkiaSharp.SKImage GetTexture()
        {
            return _cache.GetTexture();
        }

        public override void Dispose()
        {
            _cache.Dispose();
            _cache = null;
        }
    }
}

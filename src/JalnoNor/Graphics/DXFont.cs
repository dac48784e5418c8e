/*
 * DXFont holds a font description (family, height, italic flag) that the rest of the graphics code
 * turns into a GDI Font on demand. Every setter raises changesPending, except the Height setter
 * when the value is unchanged, so a consumer can tell the description was edited since it last
 * built a resource. Two instances are equal when family (ignoring case), italic flag and height
 * all match.
 */
using System;
using System.Drawing;
using System.Linq;

namespace JalnoNor.Graphics
{
    public class DXFont
    {
        public SharedResources ThemedResources { get; private set; }
        /// <summary>
        /// Starts true, so a new font counts as changed before anything reads it.
        /// </summary>
        public bool changesPending { get => _cp; set => _cp = value; }
        private bool _cp = true;
        private string _fontFamily = "Arial";
        private int _height = 10;
        private bool _isItalic = false;

        public DXFont(SharedResources themedResources)
        {
            ThemedResources = themedResources;
        }

        public string FontFamily
        {
            get => _fontFamily;
            set
            {
                _fontFamily = value;
                changesPending = true;
            }
        }
        /// <summary>
        /// The Height setter is private, so outside code changes the height only through this
        /// method.
        /// </summary>
        public void ChangeFontHeight(int value)
        {
            Height = value;
        }

        public int Height
        {
            get => _height;
            private set
            {
                // Only height skips an equal value; FontFamily and IsItalic mark changes even when
                // set to the same value.
                if (value == Height) return;
                _height = value;
                changesPending = true;
            }
        }
        public bool IsItalic
        {
            get => _isItalic;
            set
            {
                _isItalic = value;
                changesPending = true;
            }
        }
        /// <summary>
        /// The point size is 80% of Height: Height 10 gives 8. The non-RTL branch floors it at 1,
        /// so Height 1 gives 1 rather than 0.8. The RTL branch ignores FontFamily and uses a fixed
        /// family name.
        /// </summary>
        public Font GetGDIFont(bool RTL)
        {
            if (RTL)
                return new Font("Jameel Noori Nastaleeq", Height * .8f, IsItalic ? FontStyle.Italic : FontStyle.Regular);
            else
                return new Font(FontFamily, (float)Math.Max(Height * .8f, 1), IsItalic ? FontStyle.Italic : FontStyle.Regular);
        }
        /// <summary>
        /// Returns this same instance, so the result and the source share every later change.
        /// </summary>
        public DXFont Clone()
        {
            return this;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            if (obj is DXFont)
            {
                return ((DXFont)obj).FontFamily.ToLower() == FontFamily.ToLower() &&
                       ((DXFont)obj).IsItalic == IsItalic &&
                       ((DXFont)obj).Height == Height;
            }
            return false;
        }
    }
}

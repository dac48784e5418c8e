/*
 * Font description holding a family name, an integer height and a style, with no drawing or
 * measuring of its own.
 */
namespace System.Drawing
{
    public class FontFamily
    {
        public string Name { get; set; }
        public FontFamily(string family) { Name = family; }
    }
    public class Font
    {
        public FontFamily FontFamily { get; set; }
        public int Height { get; set; }
        public FontStyle FontStyle { get; set; }
        public Font() { }
        public Font(string fontFamily, int height)
        {
            this.FontFamily = new FontFamily(fontFamily);
            Height = height;
        }
        public Font(string fontFamily, float height, FontStyle fontStyle) 
        {
            this.FontFamily = new FontFamily(fontFamily);
            // The cast truncates toward zero, so a height of 10.9 is stored as 10.
            Height = (int)height;
            FontStyle = fontStyle;
        }
    }
}

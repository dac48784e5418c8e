/*
 * Value-type pen holding a color and a stroke width. The one-argument constructor uses width 1,
 * and the brush overload copies only the brush's color.
 */
namespace System.Drawing
{
    public struct Pen
    {
        public Color Color { get; private set; }
        public float Width { get; private set; }
        public Pen(Color c, float width)
        {
            Color = c;
            Width = width;
        }
        public Pen(Color c) : this(c, 1)
        {
        }

        public Pen(SolidBrush c, float width)
        {
            Color = c.Color;
            Width = width;
        }
    }
}

/*
 * Brush types that carry only a color, plus static Brushes and Pens sets. Each property builds a
 * new object on every read, so two reads of Brushes.Black give separate instances. Pen, being a
 * struct, is copied in any case.
 */
namespace System.Drawing
{
    public class Brush
    {
        public Color Color { get; private set; }
        public Brush(Color c) { this.Color = c; }
    }
    public class SolidBrush : Brush
    {
        public SolidBrush(Color c) : base(c) { }
    }
    public class Brushes
    {
        public static SolidBrush AliceBlue { get { return new SolidBrush(Color.AliceBlue); } }
        public static SolidBrush Black { get => new SolidBrush(Color.Black); }
        public static SolidBrush Gray { get => new SolidBrush(Color.Gray); }
    }
    public class Pens
    {
        public static Pen Black { get => new Pen(Color.Black); }
        public static Pen Red { get => new Pen(Color.Red); }
        public static Pen Yellow { get => new Pen(Color.Yellow); }
        public static Pen Gray { get => new Pen(Color.Gray); }
        public static Pen Green { get => new Pen(Color.Green); }
    }
}

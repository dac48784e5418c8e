// Stand-in for SharpDX.ColorBGRA (SharpDX is not served here): a colour in BGRA byte order.
namespace SharpDX
{
    public struct ColorBGRA
    {
        public byte B, G, R, A;

        public ColorBGRA(byte r, byte g, byte b, byte a)
        {
            R = r; G = g; B = b; A = a;
        }
    }
}

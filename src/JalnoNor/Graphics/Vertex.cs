namespace JalnoNor.Graphics
{
    /// <summary>
    /// One corner of a drawn triangle: its position and colour (see TriangleVertexBuffer).
    /// </summary>
    public struct Vertex
    {
        public float X;
        public float Y;
        public SharpDX.ColorBGRA Color;
    }
}

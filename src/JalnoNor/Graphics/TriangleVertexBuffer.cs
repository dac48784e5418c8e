/*
 * TriangleVertexBuffer stores the three corners of one triangle as parallel arrays of x, y,
 * per-vertex weight and BGRA colour, and gives back any corner as a PointF.
 */
using System.Drawing;
using System.Dynamic;

namespace JalnoNor.Graphics
{
    public class TriangleVertexBuffer
    {
        float[] xs, ys;
        /// <summary>
        /// Weights default to 1 for each corner; only the second constructor sets them.
        /// </summary>
        float[] ws = new float[] { 1, 1, 1 };
        SharpDX.ColorBGRA[] cs;
        public TriangleVertexBuffer(float x1, float y1, SharpDX.ColorBGRA c1,
                                    float x2, float y2, SharpDX.ColorBGRA c2,
                                    float x3, float y3, SharpDX.ColorBGRA c3)
        {
            xs = new float[] { x1, x2, x3 };
            ys = new float[] { y1, y2, y3 };
            cs = new SharpDX.ColorBGRA[] { c1, c2, c3 };
        }
        public TriangleVertexBuffer(float x1, float y1, float w1, SharpDX.ColorBGRA c1,
                                    float x2, float y2, float w2, SharpDX.ColorBGRA c2,
                                    float x3, float y3, float w3, SharpDX.ColorBGRA c3)
        {
            xs = new float[] { x1, x2, x3 };
            ys = new float[] { y1, y2, y3 };
            ws = new float[] { w1, w2, w3 };
            cs = new SharpDX.ColorBGRA[] { c1, c2, c3 };
        }
        /// <summary>
        /// The index must be 0, 1 or 2, matching the order of the constructor's arguments.
        /// </summary>
        public PointF GetPointF(int i)
        {
            return new PointF(xs[i], ys[i]);
        }
    }
}

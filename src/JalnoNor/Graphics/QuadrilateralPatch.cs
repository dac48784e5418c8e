/*
 * Draws a patch whose outline is a quadrilateral with rounded corners, each corner inset inside
 * the patch rectangle by fractions of its size. Every paint first rebuilds pitchPath by visiting
 * the corners in the order top-left, top-right, bottom-right, bottom-left and appending a circular
 * arc of points at each. The boundary, face and shadow overrides then draw only that shared list.
 * Hit testing uses the sharp corners, not the rounded path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace JalnoNor.Graphics
{
    public class QuadrilateralPatch : RectangularPatch
    {
        /// <summary>
        /// pC is the corner being rounded, pN the next corner and pP the previous one in the
        /// visiting order; R is the rounding radius.
        /// </summary>
        private struct QuadrilateralCorner
        {
            public System.Drawing.PointF pN;
            public System.Drawing.PointF pP;
            public System.Drawing.PointF pC;
            public float R;
            public int index;
        }

        /// <summary>
        /// TopLeft holds fractions of width and height measured inward from the left and top.
        /// TopRight measures X from the right, BottomLeft measures Y from the bottom, and
        /// BottomRight measures both from the far sides. Example: TopRight (0.1, 0.2) on a 200 by
        /// 100 patch sits at (180, 20).
        /// </summary>
        public PointF TopLeft
        {
            get;
            set;
        }

        public PointF TopRight
        {
            get;
            set;
        }
        public PointF BottomLeft
        {
            get;
            set;
        }
        public PointF BottomRight
        {
            get;
            set;
        }

        public QuadrilateralPatch(string name, SharedResources themedResources, VisualState state) : base(name, themedResources, state)
        {

        }

        public override bool TopParentBoundsContains(PointF point)
        {
            // Moves the point into patch-local coordinates, then tests the two triangles on either
            // side of the top-left to bottom-right diagonal. That matches the shape whenever the
            // diagonal lies inside it.
            point = new PointF(point.X - this.BoundsOnTopParent.X, point.Y - this.BoundsOnTopParent.Y);
            PointF p1 = new PointF(Width * TopLeft.X, Height * TopLeft.Y);
            PointF p2 = new PointF(Width - Width * TopRight.X, Height * TopRight.Y);
            PointF p3 = new PointF(Width * BottomLeft.X, Height - Height * BottomLeft.Y);
            PointF p4 = new PointF(Width - Width * BottomRight.X, Height - Height * BottomRight.Y);
            return isInside(p1.X, p1.Y, p2.X, p2.Y, p4.X, p4.Y, point.X, point.Y) || isInside(p1.X, p1.Y, p3.X, p3.Y, p4.X, p4.Y, point.X, point.Y);
        }
        /* A utility function to calculate area  
of triangle formed by (x1, y1),  
(x2, y2) and (x3, y3) */
        private static double area(double x1, double y1, double x2, double y2,
                          double x3, double y3)
        {
            // Half the absolute cross product. isInside compares area sums with a tolerance of
            // 1.0, so points within that margin of an edge also count as inside.
            return Math.Abs((x1 * (y2 - y3) +
                             x2 * (y3 - y1) +
                             x3 * (y1 - y2)) / 2.0);
        }

        /* A function to check whether point P(x, y)  
lies inside the triangle formed by  
A(x1, y1), B(x2, y2) and C(x3, y3) */
        private static bool isInside(double x1, double y1, double x2, double y2,
                              double x3, double y3, double x, double y)
        {
            /* Calculate area of triangle ABC */
            double A = area(x1, y1, x2, y2, x3, y3);

            /* Calculate area of triangle PBC */
            double A1 = area(x, y, x2, y2, x3, y3);

            /* Calculate area of triangle PAC */
            double A2 = area(x1, y1, x, y, x3, y3);

            /* Calculate area of triangle PAB */
            double A3 = area(x1, y1, x2, y2, x, y);

            /* Check if sum of A1, A2 and A3  
is same as A */
            return (A >= A1 + A2 + A3 - 1.0 && A <= A1 + A2 + A3 + 1.0);
        }

        /// <summary>
        /// Shifts an angle by whole turns into the range 0 to 2π; exactly 2π is kept.
        /// </summary>
        private static double posAngle(double a)
        {
            while (a > 2 * Math.PI)
                a -= 2 * Math.PI;
            while (a < 0)
                a += (2 * Math.PI);
            return a;
        }
        public override void OnPaint(HybridGraphics g, StringBuilder debugS)
        {
            // Rebuilds pitchPath from the current state before base painting.
            makePath();
            base.OnPaint(g, debugS);
        }
        List<PointF> pitchPath = new List<PointF>();
        private void makePath()
        {
            List<PointF> centers = new List<PointF>();
            pitchPath.Clear();
            centers.Clear();
            VisualState s = CurrentVisualState.CloneWithOpacity();
            // Points per corner arc: radius 20 gives 5 and radius 80 gives 7, keeping n - 1
            // nonzero for a nonnegative radius.
            int n = (int)(s.Radius / 40f + 5f);

            float L1 = 100f;
            float L2 = 11f;
            float L1b = 80f;
            float L2b = 150f;
            float width = (float)s.Width;
            float height = (float)s.Height;
            float radius = (float)s.Radius;
            PointF tl = new PointF(width * TopLeft.X, height * TopLeft.Y);
            PointF tr = new PointF(width - width * TopRight.X, height * TopRight.Y);
            PointF bl = new PointF(width * BottomLeft.X, height - height * BottomLeft.Y);
            PointF br = new PointF(width - width * BottomRight.X, height - height * BottomRight.Y);
            foreach (QuadrilateralCorner c in new QuadrilateralCorner[]
            {
                new QuadrilateralCorner()
                {
                   pC = tl, pN = tr, pP = bl, R = radius, index = 0,
                },
                new QuadrilateralCorner()
                {
                   pC = tr,pN = br,pP = tl, R = radius, index = 1,
                },
                new QuadrilateralCorner()
                {
                   pC = br,pN = bl,pP = tr, R = radius, index = 2,
                },
                new QuadrilateralCorner()
                {
                   pC = bl,pN = tl,pP = br, R = radius, index = 3,
                },
            })
            {
                // Tries the mean of the two edge angles first, then its opposite, since that mean
                // can point outward. At the bottom-right of an axis-aligned box, edges at π and
                // -π/2 average to π/4, so the flipped 5π/4 is used.
                for (int dirI = 0; dirI < 2; dirI++)
                {
                    PointF tpN = new PointF(), tpP = new PointF(), tpMid = new PointF();
                    double thMid = 0, thP = 0, thN = 0;
                    void getRest(float l1, float l2)
                    {
                        thN = Math.Atan2(c.pN.Y - c.pC.Y, c.pN.X - c.pC.X);
                        thP = Math.Atan2(c.pP.Y - c.pC.Y, c.pP.X - c.pC.X);
                        thMid = (thN + thP) / 2;
                        if (dirI == 1) thMid += Math.PI;
                        tpN = new PointF((float)(c.pC.X + l1 * Math.Cos(thN)), (float)(c.pC.Y + l1 * Math.Sin(thN)));
                        tpP = new PointF((float)(c.pC.X + l1 * Math.Cos(thP)), (float)(c.pC.Y + l1 * Math.Sin(thP)));
                        tpMid = new PointF((float)(c.pC.X + l2 * Math.Cos(thMid)), (float)(c.pC.Y + l2 * Math.Sin(thMid)));
                    }
                    getRest(L1, L2);
                    // Accepts the direction only if the short bisector probe lies in the triangle
                    // of the corner and the two edge probes; if neither direction passes, the
                    // corner adds no points.
                    if (isInside(tpN.X, tpN.Y, tpP.X, tpP.Y, c.pC.X, c.pC.Y, tpMid.X, tpMid.Y))
                    {
                        getRest(L1b, L2b);
                        double gamma = posAngle(posAngle(thMid) - posAngle(thP));
                        double diffT = posAngle(gamma + Math.PI / 2);
                        // Distance along the bisector to the centre of a radius-R circle touching
                        // both edges. At a square top-left corner gamma is 7π/4, so L4 = R√2 and
                        // the centre is (R, R).
                        double L4 = Math.Abs(c.R / Math.Sin(gamma));
                        PointF tpPath = new PointF((float)(c.pC.X + L4 * Math.Cos(thMid)), (float)(c.pC.Y + L4 * Math.Sin(thMid)));
                        double x = thMid + Math.PI - diffT;
                        double y = thMid + Math.PI + diffT;
                        for (int i = 0; i < n; i++)
                        {
                            // In that example diffT is π/4, so the points sweep from angle π at
                            // (0, R) on the pP edge to 3π/2 at (R, 0) on the pN edge, letting
                            // consecutive corners join into one outline.
                            float th = (float)(x + 2 * diffT * i / (n - 1));
                            pitchPath.Add(new PointF((float)(tpPath.X + c.R * Math.Cos(th)), (float)(tpPath.Y + c.R * Math.Sin(th))));
                        }
                        centers.Add(tpPath);
                        break;
                    }
                }
            }
        }
        public override void DrawRoundedBoundary(HybridGraphics g, System.Drawing.Pen pen, float width, float height, int radius)
        {
            // Repeats the first point to close the outline.
            g.DrawLines(pen, pitchPath.Concat(pitchPath.Take(1)).ToArray());
        }

        public override void FillRoundedFace(HybridGraphics g, ThemedColor faceColor, float width, float height, int radius)
        {
            g.FillPath((Color)faceColor, pitchPath.ToArray());
        }

        public override void FillRoundedShadow(HybridGraphics g, ThemedColor shadowColor, float width, float height, int radius, float shadowOffsetX, float shadowOffsetY, float spread)
        {
            g.FillPathShadow((Color)shadowColor, pitchPath.ToArray(), shadowOffsetX, shadowOffsetY, spread);
        }
    }
}

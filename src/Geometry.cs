/*
 * Plain data types for cut-out pieces and layout slots, plus Paper, which builds jittered paper
 * outlines and does point-in-polygon and rotation math. Rect walks the four sides of a rectangle
 * in turn and pushes each sample point sideways along the edge normal by a random amount. Because
 * Random is seeded, the same rectangle, seed and roughness always give the same outline.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace HanCut
{
    /// <summary>
    /// A placed cut-out: Line and Index point back into Project.Lines, X, Y, W and H are its
    /// unrotated box on the canvas, and Rot is its rotation in degrees.
    /// </summary>
    internal class Piece
    {
        public int Line;
        public int Index;
        public char Ch;
        public float X, Y, W, H, Rot;
    }

    internal class LayoutItem
    {
        public int Line, Index;
        public char Ch;
        public RectangleF Rect;
    }

    /// <summary>確定性随机的纸片轮廓（同一输入→同一形状）。</summary>
    internal static class Paper
    {
        /// <summary>
        /// Mixes line and index through two large multipliers and XOR, so each (line, index) pair
        /// gets its own stable outline.
        /// </summary>
        public static int Seed(int line, int index) { return line * 73856093 ^ index * 19349663; }

        public static PointF[] Rect(RectangleF r, int seed, float amt)
        {
            Random rnd = new Random(seed);
            List<PointF> pts = new List<PointF>();
            // Uses six segments per side; each side adds n+1 points, so corners appear twice,
            // giving 28 points in total for n = 6.
            int n = 6;
            Edge(pts, r.Left, r.Top, r.Right, r.Top, amt, rnd, n);
            Edge(pts, r.Right, r.Top, r.Right, r.Bottom, amt, rnd, n);
            Edge(pts, r.Right, r.Bottom, r.Left, r.Bottom, amt, rnd, n);
            Edge(pts, r.Left, r.Bottom, r.Left, r.Top, amt, rnd, n);
            return pts.ToArray();
        }

        public static PointF[] Rect(RectangleF r, int seed, float amt, int n)
        {
            Random rnd = new Random(seed);
            List<PointF> pts = new List<PointF>();
            Edge(pts, r.Left, r.Top, r.Right, r.Top, amt, rnd, n);
            Edge(pts, r.Right, r.Top, r.Right, r.Bottom, amt, rnd, n);
            Edge(pts, r.Right, r.Bottom, r.Left, r.Bottom, amt, rnd, n);
            Edge(pts, r.Left, r.Bottom, r.Left, r.Top, amt, rnd, n);
            return pts.ToArray();
        }

        private static void Edge(List<PointF> pts, float x1, float y1, float x2, float y2, float amt, Random rnd, int n)
        {
            float dx = x2 - x1, dy = y2 - y1;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            // Guards against dividing by zero on a zero-length edge; dx and dy are then 0, so the
            // normal is (0,0) and the points get no offset.
            if (len < 0.001f) len = 1;
            // Unit normal of the edge; each sample is pushed along it by an offset in [-amt, amt).
            float nx = -dy / len, ny = dx / len;
            for (int i = 0; i <= n; i++)
            {
                float t = (float)i / n;
                float off = (float)(rnd.NextDouble() * 2 - 1) * amt;
                pts.Add(new PointF(x1 + dx * t + nx * off, y1 + dy * t + ny * off));
            }
        }

        /// <summary>射线法判定点在多边形内。</summary>
        public static bool Contains(PointF[] poly, PointF pt)
        {
            bool inside = false;
            int j = poly.Length - 1;
            for (int i = 0; i < poly.Length; i++)
            {
                // Only edges that straddle the horizontal line through pt are counted, and a
                // crossing toggles the state when it lies right of pt. An odd number of crossings
                // means pt is inside.
                if ((poly[i].Y > pt.Y) != (poly[j].Y > pt.Y))
                {
                    float x = (poly[j].X - poly[i].X) * (pt.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X;
                    if (pt.X < x) inside = !inside;
                }
                j = i;
            }
            return inside;
        }

        public static PointF Rotate(PointF p, PointF c, float deg)
        {
            // Rotates p about c; with screen y pointing down, a positive angle turns clockwise on
            // screen.
            if (deg == 0) return p;
            double a = deg * Math.PI / 180.0;
            float dx = p.X - c.X, dy = p.Y - c.Y;
            double cos = Math.Cos(a), sin = Math.Sin(a);
            return new PointF(c.X + (float)(dx * cos - dy * sin), c.Y + (float)(dx * sin + dy * cos));
        }
    }
}

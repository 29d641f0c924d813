// This project's replacement for Emgu CV 2.x: sequences, contours and the contour geometry that
// the programs call, in plain managed code.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    /// <summary>Kept for the callers' signatures; the sequences hold their own items.</summary>
    public class MemStorage : IDisposable
    {
        public void Dispose() { }
    }

    public class Seq<T>
    {
        private readonly List<T> _items;

        internal Seq(List<T> items) { _items = items; }

        public int Total { get { return _items.Count; } }

        public T this[int index] { get { return _items[index]; } }

        /// <summary>The smallest rectangle that holds every point.</summary>
        public Rectangle BoundingRectangle
        {
            get
            {
                Point[] p = Points;
                return Rectangle.FromLTRB(p.Min(q => q.X), p.Min(q => q.Y), p.Max(q => q.X) + 1, p.Max(q => q.Y) + 1);
            }
        }

        internal Point[] Points { get { return _items.Cast<Point>().ToArray(); } }
    }

    /// <summary>A closed contour: its last point joins its first.</summary>
    public class Contour<T> : Seq<T>
    {
        internal Contour(List<T> items) : base(items) { }

        /// <summary>The next contour that FindContours found.</summary>
        public Contour<T> HNext { get; internal set; }

        public double Perimeter
        {
            get
            {
                Point[] p = Points;
                double sum = 0;
                for (int i = 0; i < p.Length; i++)
                    sum += Geometry.Distance(p[i], p[(i + 1) % p.Length], p[(i + 1) % p.Length]);
                return sum;
            }
        }

        /// <summary>
        /// Douglas-Peucker: the contour is cut at its first point and the point farthest from it,
        /// and each half keeps the points farther than accuracy from the chord, recursively.
        /// </summary>
        public Contour<Point> ApproxPoly(double accuracy, MemStorage storage)
        {
            Point[] p = Points;
            var keep = new bool[p.Length];
            int far = 0;
            for (int i = 0; i < p.Length; i++)
                if (Geometry.Distance(p[i], p[0], p[0]) > Geometry.Distance(p[far], p[0], p[0]))
                    far = i;
            keep[0] = keep[far] = true;
            Simplify(p, 0, far, accuracy, keep);
            Simplify(p, far, p.Length, accuracy, keep);
            return new Contour<Point>(p.Where((q, i) => keep[i]).ToList());
        }

        // Index p.Length stands for the first point, which closes the contour.
        private static void Simplify(Point[] p, int from, int to, double accuracy, bool[] keep)
        {
            int farthest = -1;
            double most = accuracy;
            for (int i = from + 1; i < to; i++)
            {
                double distance = Geometry.Distance(p[i], p[from], p[to % p.Length]);
                if (distance > most)
                {
                    most = distance;
                    farthest = i;
                }
            }
            if (farthest < 0)
                return;
            keep[farthest] = true;
            Simplify(p, from, farthest, accuracy, keep);
            Simplify(p, farthest, to, accuracy, keep);
        }

        /// <summary>
        /// The hull's points. Clockwise takes the Y axis as pointing up, as OpenCV does.
        /// </summary>
        public Seq<Point> GetConvexHull(ORIENTATION orientation, MemStorage storage)
        {
            Point[] p = Points;
            List<Point> hull = Hull(p).Select(i => p[i]).ToList();
            if (orientation == ORIENTATION.CV_CLOCKWISE)
                hull.Reverse();
            return new Seq<Point>(hull);
        }

        /// <summary>
        /// For each hull edge with contour points between its two ends, the point farthest from the
        /// edge and that distance.
        /// </summary>
        public Seq<MCvConvexityDefect> GetConvexityDefacts(MemStorage storage, ORIENTATION orientation)
        {
            Point[] p = Points;
            List<int> hull = Hull(p);
            hull.Sort();
            var defects = new List<MCvConvexityDefect>();
            for (int k = 0; k < hull.Count; k++)
            {
                int from = hull[k], to = k + 1 < hull.Count ? hull[k + 1] : hull[0] + p.Length;
                if (to == from + 1)
                    continue;
                var defect = new MCvConvexityDefect { StartPoint = p[from], EndPoint = p[to % p.Length], Depth = -1 };
                for (int i = from + 1; i < to; i++)
                {
                    float depth = (float)Geometry.Distance(p[i % p.Length], defect.StartPoint, defect.EndPoint);
                    if (depth > defect.Depth)
                    {
                        defect.Depth = depth;
                        defect.DepthPoint = p[i % p.Length];
                    }
                }
                defects.Add(defect);
            }
            return new Seq<MCvConvexityDefect>(defects);
        }

        // Andrew's monotone chain: indices of the hull's points, counter-clockwise with Y up.
        private static List<int> Hull(Point[] p)
        {
            if (p.Length < 3)
                return Enumerable.Range(0, p.Length).ToList();
            List<int> order = Enumerable.Range(0, p.Length).OrderBy(i => p[i].X).ThenBy(i => p[i].Y).ToList();
            var hull = new List<int>();
            for (int pass = 0; pass < 2; pass++)
            {
                int start = hull.Count;
                foreach (int i in order)
                {
                    while (hull.Count >= start + 2 && Geometry.Cross(p[hull[hull.Count - 2]], p[hull[hull.Count - 1]], p[i]) <= 0)
                        hull.RemoveAt(hull.Count - 1);
                    hull.Add(i);
                }
                hull.RemoveAt(hull.Count - 1);
                order.Reverse();
            }
            return hull;
        }
    }

    internal static class Geometry
    {
        /// <summary>Distance from p to the segment from a to b (to a, when b is a).</summary>
        public static double Distance(PointF p, PointF a, PointF b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, length = dx * dx + dy * dy;
            double t = length == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length));
            dx = p.X - a.X - t * dx;
            dy = p.Y - a.Y - t * dy;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        public static long Cross(Point o, Point a, Point b)
        {
            return (long)(a.X - o.X) * (b.Y - o.Y) - (long)(a.Y - o.Y) * (b.X - o.X);
        }
    }
}

/*
 * Turns streams of input points, one stream per integer id, into smooth polylines made of
 * quadratic Bezier curves. StartPath opens a stream, and ContinuePath feeds it, returning a new
 * curve segment only on every Smoothing-th input. Either FinishPath overload closes the stream;
 * the three-argument one also returns a closing segment. Consecutive segments meet at midpoints
 * between kept points, so the joined curve has no gaps. Each curve is flattened by recursive
 * midpoint subdivision into (2^Steps)+1 points, and all stream state lives in one static
 * dictionary shared by every caller.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Fennedor.BezierHelper
{
    public static class ContinuousBezier
    {
        // bezier smoothing
        public static int Steps { get => _steps; set => _steps = value; }
        public static int Smoothing { get => _smoothing; set => _smoothing = value; }
        /// <summary>
        /// With the defaults, each curve becomes 5 points (2^2+1), and one of every four inputs is
        /// kept.
        /// </summary>
        private static int _steps = 2;
        private static int _smoothing = 4;
        private static Dictionary<int, PathData> paths = new Dictionary<int, PathData>();

        public static void StartPath(int id, Point p, double size)
        {
            PathData pd = new PathData();
            pd.Add(p, size);
            pd.InputCount = 1;
            // Removing before adding lets an id be restarted without a duplicate-key exception.
            paths.Remove(id); // forget old
            paths.Add(id, pd);
        }

        public static List<Point> ContinuePath(int id, Point p, double size)
        {
            if (!paths.TryGetValue(id, out var pd))
            {
                return null;
            }
            int inputCount = ++pd.InputCount;
            // With Smoothing 4, only inputs numbered 4, 8, 12 and so on are kept, and the start
            // point counts as input 1. Smoothing must be nonzero, or the modulo throws.
            if (inputCount % Smoothing != 0)
            {
                return null;
            }

            List<Point> beziers = null;
            pd.Add(p, size);
            var points = pd.Points;
            // With only the start point and at most one kept input, there is no curve yet, and
            // null is returned.
            if (points.Count > 2)
            {
                // when there is more than 2 points then we have something to draw.
                var point1 = points[points.Count - 3];
                var point2 = points[points.Count - 2];
                var point3 = points[points.Count - 1];

                // Example: start A, then kept B and C, gives a curve from A through control B to
                // mid(B,C). After kept D, the next curve runs from mid(B,C) with control C to
                // mid(C,D), so each segment begins where the previous one ended.
                if (points.Count == 3)
                {
                    // there is 3 points, we want to start the curve after only 50% of the segment
                    var midPoint3 = MidPoint(point2, point3);
                    beziers = CreateBezier(point1, point2, midPoint3);
                }
                else
                {
                    // more than 3 points then we have enough to connect the curve in the middle of the first segment.
                    var midPoint1 = MidPoint(point1, point2);
                    var midPoint3 = MidPoint(point2, point3);

                    beziers = CreateBezier(midPoint1, point2, midPoint3);
                }
            }

            return beziers;
        }

        public static void FinishPath(int id)
        {
            paths.Remove(id); // forget
        }

        public static List<Point> FinishPath(int id, Point p, double size)
        {
            List<Point> beziers = null;
            if (paths.TryGetValue(id, out var pd))
            {
                pd.Add(p, size);
                var points = pd.Points;
                // Scans back from the appended end point for the latest point that differs from
                // it. If all points are equal, the end point's own index is kept.
                Point last = points[points.Count - 1];
                int lastPointIndex = points.Count - 1;

                // pop the last point when they are equal
                for (int i = points.Count - 1; i >= 0; --i)
                {
                    if (points[i] != last)
                    {
                        last = points[i];
                        lastPointIndex = i;
                        break;
                    }
                }

                // Example: with A, B and C kept and then end point D, lastPointIndex is 2. The
                // segment runs from mid(B,C), where the last ContinuePath curve stopped, to C. Its
                // control point lies on that line, so the output is straight.
                if (points.Count > 2)
                {
                    int secondLastPointIndex = lastPointIndex - 1;
                    // Clamps the index for the case where the differing point is the very first
                    // one.
                    if (secondLastPointIndex < 0) secondLastPointIndex = 0;

                    Point secondLast = points[secondLastPointIndex];
                    Point lastPoint = points[lastPointIndex];

                    // when there is three points or more, draw a curve.
                    Point midPoint = MidPoint(secondLast, lastPoint);
                    Point midPointToLastPoint = MidPoint(midPoint, lastPoint);

                    beziers = ContinuousBezier.CreateBezier(midPoint, midPointToLastPoint, lastPoint);
                }

                // The id is forgotten whether or not a closing segment was produced.
                paths.Remove(id); // forget
            }

            return beziers;
        }

        private static List<Point> CreateBezier(Point pt1, Point pt2, Point pt3)
        {
            // Capacity matches the output: pt1, then 2^Steps - 1 subdivision points, then pt3.
            var SegmentPoints = new List<Point>((1 << Steps) + 1) { pt1 };
            PopulateBezierPoints(SegmentPoints, pt1, pt2, pt3, 0);
            SegmentPoints.Add(pt3);
            return SegmentPoints;
        }

        /// <summary>
        /// Recusrive function to populate the segment points
        /// </summary>
        private static void PopulateBezierPoints(List<Point> bezierPoints, Point ctrl1, Point ctrl2, Point ctrl3, int currentIteration)
        {
            // Each level splits the quadratic at t = 0.5, so m lies on the curve. The recursion
            // adds the left half, then m, then the right half, which keeps the points ordered from
            // ctrl1 to ctrl3. With Steps 0, only the two end points are returned.
            if (currentIteration < Steps)
            {
                Point l = MidPoint(ctrl1, ctrl2);
                Point h = MidPoint(ctrl2, ctrl3);
                Point m = MidPoint(l, h);

                currentIteration++;

                PopulateBezierPoints(bezierPoints, ctrl1, l, m, currentIteration);
                bezierPoints.Add(m);
                PopulateBezierPoints(bezierPoints, m, h, ctrl3, currentIteration);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point MidPoint(Point controlPoint1, Point controlPoint2)
        {
            return new Point((controlPoint1.X + controlPoint2.X) * 0.5, (controlPoint1.Y + controlPoint2.Y) * 0.5);
        }

        // heap allocation for one class, to store one list of points
        // and one list of point size.
        private class PathData
        {
            /// <summary>
            /// Points and Sizes are appended together, so index i in each refers to the same input.
            /// </summary>
            public List<Point> Points;
            public List<double> Sizes;
            public int InputCount;

            public PathData()
            {
                Points = new List<Point>();
                Sizes = new List<double>();
            }

            public void Add(Point p, double size)
            {
                Points.Add(p);
                Sizes.Add(size);
            }
        }
    }
}

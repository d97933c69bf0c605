using System;
using System.Linq;

namespace LineSegmentIntersection
{
    /// <summary>
    /// IsZero uses a fixed absolute tolerance of 1e-10, not one scaled to coordinate size.
    /// </summary>
    public static class Extensions
    {
        private const double Epsilon = 1e-10;

        public static bool IsZero(this double d)
        {
            return Math.Abs(d) < Epsilon;
        }
    }

    public class LineSegment
    {
        /// <summary>
        /// Determines the intersection point of the line segment defined by points p and p2 with the line segment defined by points q and q2.
        /// </summary>
        /// <param name="p">Endpoint of line segment 1.</param>
        /// <param name="p2">Endpoint of line segment 1.</param>
        /// <param name="q">Endpoint of line segment 2.</param>
        /// <param name="q2">Endpoint of line segment 2.</param>
        /// <param name="intersection">The intersection point, if one is found.</param>
        /// <param name="considerOverlapAsIntersect">If true, overlapping collinear segments are reported as intersecting.</param>
        /// <returns>True if an intersection is found, otherwise false. Collinear segments return true only when they overlap and considerOverlapAsIntersect = true.</returns>
        public static bool LineSegementsIntersect(Vector p, Vector p2, Vector q, Vector q2, out Vector intersection, bool considerOverlapAsIntersect = false)
        {
            // When false is returned, and also for an overlapping collinear pair, intersection
            // stays the default vector.
            intersection = new Vector();

            var r = p2 - p;
            var s = q2 - q;
            // r × s is zero exactly when the segments are parallel. (q − p) × r is zero when q
            // lies on the line through p.
            var rxs = r.Cross(s);
            // All range tests include their endpoints, so segments that only touch at an end still
            // intersect. E.g. p=(0,0), p2=(2,2), q=(0,2), q2=(2,0) give t = u = 0.5 and
            // intersection (1,1).
            var qpxr = (q - p).Cross(r);

            // If r x s = 0 and (q - p) x r = 0, then the two lines are collinear.
            if (rxs.IsZero() && qpxr.IsZero())
            {
                // 1. If either  0 ≤ (q - p) * r ≤ r * r or 0 ≤ (p - q) * s ≤ s * s
                // then the two lines are overlapping,
                if (considerOverlapAsIntersect)
                    if ((0 <= (q - p) * r && (q - p) * r <= r * r) || (0 <= (p - q) * s && (p - q) * s <= s * s))
                        return true;

                // 2. If neither 0 ≤ (q - p) * r ≤ r * r nor 0 ≤ (p - q) * s ≤ s * s
                // then the two lines are collinear but disjoint.
                // No need to implement this expression, as it follows from the expression above.
                return false;
            }

            // 3. If r x s = 0 and (q - p) x r ≠ 0, then the two lines are parallel and non-intersecting.
            if (rxs.IsZero() && !qpxr.IsZero())
                return false;

            // t = (q - p) x s / (r x s)
            var t = (q - p).Cross(s) / rxs;

            // u = (q - p) x r / (r x s)

            var u = (q - p).Cross(r) / rxs;

            // 4. If r x s ≠ 0 and 0 ≤ t ≤ 1 and 0 ≤ u ≤ 1
            // the two line segments meet at the point p + t r = q + u s.
            if (!rxs.IsZero() && (0 <= t && t <= 1) && (0 <= u && u <= 1))
            {
                // We can calculate the intersection point using either t or u.
                intersection = p + t * r;

                // An intersection was found.
                return true;
            }

            // 5. Otherwise, the two line segments are not parallel but do not intersect.
            return false;
        }
        
    }
}

using System.Windows;
using System.Windows.Ink;

namespace Fennedor.Reactiv.Ink
{
    /// <summary>
    /// Covenience extensions for the original Microsoft Ink replicated classes
    /// </summary>
    static class OfficeInk
    {
        /// <summary>
        /// Return the bounding box of the stroke, without inflating it in regards of the granted ink dimensions.
        /// </summary>
        /// <param name="stroke"></param>
        /// <returns></returns>
        public static Rect GetBoundingBoxWithNoInk(this Stroke stroke)
        {
            // Uses only the point coordinates, ignoring pen width, unlike Stroke.GetBounds. A
            // stroke with no points gives a zero rect at the origin, not Rect.Empty.
            var xs = stroke.StylusPoints;
            if (xs.Count == 0)
                return new Rect();

            var p = xs[0];
            double xMin = p.X;
            double xMax = p.X;
            double yMin = p.Y;
            double yMax = p.Y;
            for (int i = 1; i < xs.Count; ++i)
            {
                p = xs[i];
                if (p.X < xMin)
                    xMin = p.X;
                if (p.Y < yMin)
                    yMin = p.Y;
                if (p.X > xMax)
                    xMax = p.X;
                if (p.Y > yMax)
                    yMax = p.Y;
            }
            // A single point gives a zero-size rect at that point.
            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }
    }
}

/*
 * Extension helpers for StylusPointCollection: one gives the straight-line distance between the
 * first and last points, and two build new collections with X and Y moved either by a scale and
 * offset or by a Matrix.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Fennedor.Reactiv.Controls
{
    static class InkHelpers
    {
        public static double LengthFromOrigin(this StylusPointCollection stylusPoints)
        {
            // Zero or one point has no span, so the result is 0.
            if (stylusPoints.Count <= 1)
            {
                return 0;
            }
            else
            {
                Point startPoint = (Point)stylusPoints[0];
                Point endPoint = (Point)stylusPoints[stylusPoints.Count - 1];
                // Only the end points count, not the path between them: (0,0) to (3,4) gives 5.
                return Point.Subtract(startPoint, endPoint).Length;
            }
        }

        /// <summary>
        /// Return a deep copy
        /// </summary>
        public static StylusPointCollection Clone(this StylusPointCollection stylusPoints, double scale, double offsetX, double offsetY)
        {
            var newPoints = new StylusPointCollection(stylusPoints.Description, stylusPoints.Count);
            for (int i = 0; i < stylusPoints.Count; i++)
            {
                // StylusPoint is a struct, so the edits apply to a copy and the source collection
                // stays unchanged.
                var newPoint = stylusPoints[i];
                // The scale is applied before the offset: scale 2 with offset (10,5) maps (3,4) to
                // (16,13).
                newPoint.X = (newPoint.X * scale) + offsetX;
                newPoint.Y = (newPoint.Y * scale) + offsetY;
                newPoints.Add(newPoint);
            }

            return newPoints;
        }
        /// <summary>
        /// Transform all the x,y coordinates on a given stylus using a MATRIX
        /// </summary>
        public static StylusPointCollection Clone(this StylusPointCollection stylusPoints, in Matrix transform)
        {
            var newPoints = new StylusPointCollection(stylusPoints.Description, stylusPoints.Count);
            for (int i = 0; i < stylusPoints.Count; i++)
            {
                var newPoint = stylusPoints[i];
                // Only X and Y go through the matrix; pressure and other point data carry over.
                var transformed = transform.Transform(new Point(newPoint.X, newPoint.Y));
                newPoint.X = transformed.X;
                newPoint.Y = transformed.Y;
                newPoints.Add(newPoint);
            }
            return newPoints;
        }
    }
}

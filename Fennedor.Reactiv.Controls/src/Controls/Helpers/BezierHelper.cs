using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
// This class represents a Bezier curve using two control points
// to influence its shape without the curve having to pass through them
// its [Segment] so is a part of a whole

namespace Fennedor.Reactiv.Controls.Helpers
{
    public class BezierHelper
    {
        public struct BeizerCurveSegment
        {
            public Point StartPoint { get; set; }
            public Point EndPoint { get; set; }
            public Point FirstControlPoint { get; set; }
            public Point SecondControlPoint { get; set; }
        }

        /// <summary>
        /// Returns null for fewer than 3 points. Otherwise an open curve gives Count - 1 segments
        /// and a closed one gives Count. A closed curve appends the first point to the caller's own
        /// list.
        /// </summary>
        public static List<BeizerCurveSegment> InterpolatePointWithBeizerCurves(List<Point> points, bool isClosedCurve)
        {
            // the points to interpolate the curve around
            if (points.Count < 3)
            {
                //no curve is interpolated through fewer than 3 points. Therefor NULL.
                return null;
            }

            List<BeizerCurveSegment> retCurves = new List<BeizerCurveSegment>();

            //if we are building a closed shape add the first point to the end
            // after we've drawn the shape with the first point (so after the for-loop)
            // this will automatically close the circle
            if(isClosedCurve)
                points.Add(points.First());

            double point0_x;
            double point0_y;
            double point1_x;
            double point1_y;
            double point2_x;
            double point2_y;
            double point3_x;
            double point3_y;

            double midpoint01_x;
            double midpoint01_y;
            double midpoint12_x;
            double midpoint12_y;
            double midpoint23_x;
            double midpoint23_y;

            double curvimore0_x;
            double curvimore0_y;
            double curvimore3_x;
            double curvimore3_y;

            // Each segment runs from points[i] to points[i + 1]. The neighbours before and after
            // only bend it.
            for (int i = 0; i < points.Count - 1; i++)
            {
                // start by getting reference points
                // current point
                point0_x = points[i].X;
                point0_y = points[i].Y;
                // next point
                point2_x = points[i + 1].X;
                point2_y = points[i + 1].Y;

                // if this the first point in the group
                if (i == 0)
                {
                    if (isClosedCurve)
                    {
                        // On a closed curve Count - 2 is the last original point, because the last
                        // element repeats the first.
                        point1_x = points[points.Count - 2].X;
                        point1_y = points[points.Count - 2].Y;
                    }
                    else
                    {
                        // An open curve has no point before the start, so the start stands in and
                        // length01 becomes 0.
                        point1_x = points[i].X;
                        point1_y = points[i].Y;
                    } 

                } 
                // not first point in the group
                else
                {
                    point1_x = points[i - 1].X;
                    point1_y = points[i - 1].Y;
                }

                // last point in group
                if (i == points.Count - 2)
                {
                    if (isClosedCurve)
                    {
                        // Wraps to points[1], the point after the repeated start, so the closing
                        // segment bends like the rest.
                        point3_x = points[1].X;
                        point3_y = points[1].Y;
                    }
                    else
                    {
                        // An open curve has no point after the end, so the end stands in and
                        // length23 becomes 0.
                        point3_x = points[i + 1].X;
                        point3_y = points[i + 1].Y;
                    }
                } 
                // not last point in group
                else
                {
                    point3_x = points[i + 2].X;
                    point3_y = points[i + 2].Y;
                }

                // now set up the curviness

                // point 0 and 1 are the current and previous , the midpoint is the midpoint passed through by the curve between the two
                // mid point 0,1
                midpoint01_x = (point1_x + point0_x)/2;
                midpoint01_y = (point1_y + point0_y)/2;
                // mid point 1,2
                midpoint12_x = (point0_x + point2_x) / 2;
                midpoint12_y = (point0_y + point2_y) / 2;
                // mid point 2,3
                midpoint23_x = (point2_x + point3_x) / 2;
                midpoint23_y = (point2_y + point3_y) / 2;

                double length01 = Math.Sqrt((double)((point0_x - point1_x) * (point0_x - point1_x) + (point0_y - point1_y) * (point0_y - point1_y)));
                double length12 = Math.Sqrt((double)((point2_x - point0_x) * (point2_x - point0_x) + (point2_y - point0_y) * (point2_y - point0_y)));
                double length23 = Math.Sqrt((double)((point3_x - point2_x) * (point3_x - point2_x) + (point3_y - point2_y) * (point3_y - point2_y)));

                // Splits between neighbouring midpoints by segment length. When two neighbouring
                // lengths are both 0 because of repeated points, this is NaN.
                double proportion01 = length01 / (length01 + length12);
                double proportion12 = length12 / (length12 + length23);

                double curve01_X = midpoint01_x + (midpoint12_x - midpoint01_x) * proportion01;
                double curve01_Y = midpoint01_y + (midpoint12_y - midpoint01_y) * proportion01;

                double curve12_X = midpoint12_x + (midpoint23_x - midpoint12_x) * proportion12;
                double curve12_Y = midpoint12_y + (midpoint23_y - midpoint12_y) * proportion12;

                // minus 0.8 all to avoid the second curve being above the first point in the group
                curvimore0_x = curve01_X + (midpoint12_x - curve01_X) * 0.8 + point0_x - curve01_X;
                curvimore0_y = curve01_Y + (midpoint12_y - curve01_Y) * 0.8 + point0_y - curve01_Y;

                // Equals point2 + 0.8 * (midpoint12 - curve12). With the same points, proportion12
                // = 0.586, curve12 = (20.86, 7.93), so the second control point is (15.31, 7.66).
                curvimore3_x = curve12_X + (midpoint12_x - curve12_X) * 0.8 + point2_x - curve12_X;
                curvimore3_y = curve12_Y + (midpoint12_y - curve12_Y) * 0.8 + point2_y - curve12_Y;

                retCurves.Add(
                    new BeizerCurveSegment
                    {
                        StartPoint = new Point(point0_x, point0_y), 
                        EndPoint = new Point(point2_x, point2_y), 
                        FirstControlPoint = 
                            (i == 0 && isClosedCurve == false) // first point in the group
                            ? new Point(point0_x, point0_y) // first segment so passing right through the point with no curve
                            : new Point(curvimore0_x, curvimore0_y), // a curve so use the curve calc'd points. The end of one curve is the two control points of the next so the start can use the same value 0

                        SecondControlPoint = 
                            (i == points.Count - 2 && isClosedCurve == false)// last
                            ? new Point(point2_x, point2_y) // last one so passing right through that's our last point with no curve 
                            : new Point(curvimore3_x, curvimore3_y) // a curve so use the curve calc'd points, the start of the segment 2 controls is the end of the 3 section of the segment it is
                    });
            }

            return retCurves;
        }
    }
}

/*
 * Evaluates a quadratic curve that starts at P0, ends at P1 and leaves P0 heading toward Tangent.
 * It also builds a WPF quadratic Bezier geometry and extends a point along a direction. CalcCoef
 * turns the three points into coefficients, so it must run after the points are set and before
 * GetPoint.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Fennedor.Reactiv.Controls.Services
{
    public class HermiteCurveDrawingService
    {
        private Point p0;
        private Point p1;
        private Point tangent;
        /// <summary>
        /// a, b and c hold the coefficients of a + b·t + c·t², so GetPoint returns (0,0) until
        /// CalcCoef has run.
        /// </summary>
        private Point a = new Point();
        private Point b = new Point();
        private Point c = new Point();

        public HermiteCurveDrawingService()
        {
            p0 = new Point();
            p1 = new Point();
            tangent = new Point();
        }

        public Point P0 { get => p0; set => p0 = value; }
        public Point P1 { get => p1; set => p1 = value; }
        public Point Tangent { get => tangent; set => tangent = value; }
        public void CalcCoef()
        {
            a.X = p0.X;
            a.Y = p0.Y;
            b.X = (tangent.X - p0.X);
            b.Y = (tangent.Y - p0.Y);
            // c is chosen so that a + b + c equals p1, so the curve ends at P1 when t is 1; with
            // p0 (0,0), tangent (1,2) and p1 (4,0), b is (1,2) and c is (3,-2).
            c.X = (p1.X - p0.X) - b.X;
            c.Y = (p1.Y - p0.Y) - b.Y;
        }

        public Point GetPoint(double t)
        {
            // For those coefficients, t = 0.5 gives x = 0.5 + 0.75 = 1.25 and y = 1 − 0.5 = 0.5.
            double x = a.X + (b.X * t) + ((c.X) * Math.Pow(t, 2.0d));
            double y = a.Y + (b.Y * t) + ((c.Y) * Math.Pow(t, 2.0d));
            return new Point(x, y);
        }

        public Point ExtendPointAlongTangent(Point originPt, Point toPt, double distance = 10.0d)
        {
            // Continues the line from originPt through toPt for distance further; origin (0,0) and
            // toPt (3,4) with distance 10 give (9,12), and equal points give angle 0, extending
            // along +X.
            double angle = Math.Atan2(toPt.Y - originPt.Y, toPt.X - originPt.X);
            double x = toPt.X + distance * Math.Cos(angle);
            double y = toPt.Y + distance * Math.Sin(angle);
            return new Point(x, y);
        }


        public PathGeometry CreateQuadraticBezierSegment(Point st, Point mid, Point end)
        {
            PathFigure pf = new PathFigure();
            pf.StartPoint = st;

            QuadraticBezierSegment qb = new QuadraticBezierSegment();
            // mid is a control point, so the curve bends toward it without passing through it.
            qb.Point1 = mid;
            qb.Point2 = end;

            PathSegmentCollection psc = new PathSegmentCollection();
            psc.Add(qb);
            pf.Segments = psc;

            //Add the PathFigure to a figure collection which is then applied to the PathGeometry.Figures property
            PathFigureCollection pfc = new PathFigureCollection();
            pfc.Add(pf);

            return new PathGeometry { Figures = pfc };
        }

    }
}

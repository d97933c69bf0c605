using System;
using System.Drawing;
using System.Windows;
namespace Fennedor.Reactiv.Ink
{
    public static class UnitHelpers
    {
        /// <summary>
        /// Converts screen pixels into points
        /// </summary>
        /// <param name="px">Screen pixels to convert</param>
        public static double PixelsToPoints(double px)
        {
            // 72 points per inch over 96 pixels per inch: 96 px gives 72 pt.
            return px * 0.75;
        }
        /// <summary>
        /// Converts screen pixels to english metric units
        /// </summary>
        /// <param name="px">Screen pixels to convert</param>
        public static long PixelsToEMUs(double px)
        {
            // 914400 EMUs per inch over 96 px gives 9525. Adding 0.5 before Floor rounds halves
            // up: 1.5 px is 14287.5 EMUs, returned as 14288.
            return (long)Math.Floor((px * 9525) + 0.5);
        }

        public static PointL PixelsToEMUs(this PointF pointF) => new PointL(PixelsToEMUs(pointF.X), PixelsToEMUs(pointF.Y));
        public static PointL PixelsToEMUs(this System.Drawing.Point point) => new PointL(PixelsToEMUs(point.X), PixelsToEMUs(point.Y));
        public static PointL PixelsToEMUs(this System.Windows.Point point) => new PointL(PixelsToEMUs(point.X), PixelsToEMUs(point.Y));
        public static RectL PixelsToEMUs(this System.Windows.Rect rect) => new RectL(PixelsToEMUs(rect.X), PixelsToEMUs(rect.Y), PixelsToEMUs(rect.Width), PixelsToEMUs(rect.Height));

        /// <summary>
        /// Converts points to english metric units
        /// </summary>
        /// <param name="points">Points to convert</param>
        public static long PointsToEMUs(double points)
        {
            // 914400 EMUs per inch over 72 points gives 12700, rounded the same way as pixels.
            return (long)Math.Floor((points * 12700d) + 0.5);
        }

        /// <summary>
        /// Converts points to english metric units
        /// </summary>
        /// <param name="points">Points to convert</param>
        public static long PointsToEMUs(int points)
        {
            // Widening to long before multiplying keeps the product from overflowing int above
            // about 169,094 points.
            return ((long)points * 12700);
        }

        /// <summary>
        /// Converts points to screen pixels
        /// </summary>
        /// <param name="pt">Points to convert</param>
        public static double PointsToPixels(double pt)
        {
            // Inverse of PixelsToPoints: 72 pt gives 96 px.
            return (pt * 96) / 72;
        }

        public static RectL PointsToEMUs(this System.Windows.Rect rect) => new RectL(PointsToEMUs(rect.X), PointsToEMUs(rect.Y), PointsToEMUs(rect.Width), PointsToEMUs(rect.Height));
        public static RectL PointsToEMUs(this System.Drawing.RectangleF rect) => new RectL(PointsToEMUs(rect.X), PointsToEMUs(rect.Y), PointsToEMUs(rect.Width), PointsToEMUs(rect.Height));
        public static PointL PointsToEMUs(this System.Drawing.PointF pointF) => new PointL(PointsToEMUs(pointF.X), PointsToEMUs(pointF.Y));
        public static PointL PointsToEMUs(this System.Drawing.Point point) => new PointL(PointsToEMUs(point.X), PointsToEMUs(point.Y));
        public static PointL PointsToEMUs(this System.Windows.Point point) => new PointL(PointsToEMUs(point.X), PointsToEMUs(point.Y));

    }
}

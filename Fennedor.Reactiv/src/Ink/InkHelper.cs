using System;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Point = System.Windows.Point;

namespace Fennedor.Reactiv.Ink
{
    public static class InkHelper
    {
        /// <summary>
        /// Performs a significant amount of cloning with the Stroke
        /// </summary>
        /// <param name="stroke"></param>
        /// <returns></returns>
        public static Stroke BezierClone(this Stroke stroke)
        {
            // Optimization: we can vastly simplify the resulting stroke
            // by cloning the stylus points as is and just disabling curve fitting

            if (!stroke.DrawingAttributes.FitToCurve)
                return stroke.Clone();

            // Clone the drawing attributes and set curve fitting off
            var da = stroke.DrawingAttributes.Clone();
            // The Bezier points already trace the fitted curve, so curve fitting is turned off to
            // keep it from being fitted a second time.
            da.FitToCurve = false;

            // Construct the stroke with given StylusPoints
            return new Stroke(stroke.GetBezierStylusPoints().Clone(), da);
        }

        /// <summary>
        /// Potentially performs a significant amount of cloning with the strokes and their points
        /// </summary>
        /// <param name="strokes"></param>
        /// <returns></returns>
        public static StrokeCollection BezierClone(this StrokeCollection strokes)
            => new StrokeCollection(strokes.Select(x => x.BezierClone()));

        /// <summary>
        /// A resampling of the Stroke.ToBitmapSource method, using our own dpi and bounding box definitions.
        /// This size of this bitmap will reflect the texture needed in the OpenXML document
        /// </summary>
        /// <param name="strokes"></param>
        /// <param name="pixelsPerDip"></param>
        /// <returns></returns>
        public static BitmapSource ToBitmapSource(this StrokeCollection strokes, double pixelsPerDip)
        {
            // These bounds include the pen's width, so the bitmap covers the whole drawn ink and
            // not only the point path.
            var bounds = strokes.GetBounds();

            // Rounding up keeps a fractional edge from being cut off: a width of 120.3 gives 121.
            int width = (int)Math.Ceiling(bounds.Width * pixelsPerDip);
            int height = (int)Math.Ceiling(bounds.Height * pixelsPerDip);

            // Translate the stroke to the top-left corner at (0, 0) or it will be clipped
            var tStrokes = strokes.Clone();
            var matrix = Matrix.Identity;
            // Moves the bounds' top-left corner to the origin. Bounds at (40, 25) shift every
            // point by (-40, -25).
            matrix.Translate(-bounds.X, -bounds.Y);
            // Passing false leaves the stylus tip untransformed, so pen thickness is kept.
            tStrokes.Transform(matrix, false);

            var result = new DrawingVisual();
            using (var drawingContext = result.RenderOpen())
            {
                tStrokes.Draw(drawingContext);
                // The drawing must be closed before Render, or the visual has no content to
                // render.
                drawingContext.Close();
                var target = new RenderTargetBitmap(width, height, 96 * pixelsPerDip, 96 * pixelsPerDip, PixelFormats.Pbgra32);
                target.Render(result);

                return target;
            }
        }

        public static BitmapSource ToBitmapSource(this Stroke stroke, double pixelsPerDip)
            => new StrokeCollection { stroke }.ToBitmapSource(pixelsPerDip);

        public static System.Drawing.Bitmap ToBitmap(this BitmapSource source)
        {
            // Format32bppPArgb has the same premultiplied BGRA byte layout as the Pbgra32 output
            // of ToBitmapSource, so the pixels can be copied raw. The source must be in that
            // layout.
            var bitmap = new System.Drawing.Bitmap(source.PixelWidth, source.PixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

            var data = bitmap.LockBits(new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            // Int32Rect.Empty copies the whole source. The buffer size is rows times the GDI+
            // stride.
            source.CopyPixels(Int32Rect.Empty, data.Scan0, data.Height * data.Stride, data.Stride);
            bitmap.UnlockBits(data);

            return bitmap;
        }
    }
}

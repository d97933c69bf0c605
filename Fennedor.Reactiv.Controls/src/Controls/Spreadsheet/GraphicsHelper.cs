/*
 * Small extension helpers that convert WPF points and rects to System.Drawing float types, combine
 * and move RectangleF values field by field, and render or rescale ink strokes. ToDrawingImage
 * works on a copy and shifts the strokes so their bounds start at the origin, while Scale changes
 * the passed collection in place. SaveAsPNG writes a bitmap to disk as a single-frame PNG.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fennedor.Reactiv.Controls.Spreadsheet
{
	internal static class GraphicsHelper
	{
		public static PointF ToPointF(this System.Windows.Point point)
		{
			return new PointF((float)point.X, (float)point.Y);
		}

		public static RectangleF ToRectangleF(this System.Windows.Rect rect)
		{
			return new RectangleF((float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height);
		}

		/// <summary>
		/// Takes the minimum of each field separately, width and height included, so the result is
		/// not an intersection, for example (5,5,10,10) with (0,8,20,4) gives (0,5,10,4).
		/// </summary>
		public static RectangleF ElementwiseMin(this RectangleF rect, float minX, float minY, float minWidth, float minHeight)
		{
			return new RectangleF(Math.Min(rect.X, minX), Math.Min(rect.Y, minY), Math.Min(rect.Width, minWidth), Math.Min(rect.Height, minHeight));
		}

		public static RectangleF ElementwiseMax(this RectangleF rect, in RectangleF rect2)
		{
			return new RectangleF(Math.Max(rect.X, rect2.X), Math.Max(rect.Y, rect2.Y), Math.Max(rect.Width, rect2.Width), Math.Max(rect.Height, rect2.Height));
		}

		/// <summary>
		/// Raises each field to at least the given value, and the in-parameter overload above does
		/// the same using another rectangle's fields.
		/// </summary>
		public static RectangleF ElementwiseMax(this RectangleF rect, float minX, float minY, float minWidth, float minHeight)
		{
			return new RectangleF(Math.Max(rect.X, minX), Math.Max(rect.Y, minY), Math.Max(rect.Width, minWidth), Math.Max(rect.Height, minHeight));
		}

		public static PointF TopLeft(this RectangleF rectangle)
		{
			return new PointF(rectangle.X, rectangle.Y);
		}

		public static PointF BottomRight(this RectangleF rectangle)
		{
			return new PointF(rectangle.X + rectangle.Width, rectangle.Y + rectangle.Height);
		}

		public static PointF Scale(this PointF point, float xMultiplier, float yMultiplier)
		{
			return new PointF(point.X * xMultiplier, point.Y * yMultiplier);
		}

		public static PointF Offset(this PointF point, float xOffset, float yOffset)
		{
			return new PointF(point.X + xOffset, point.Y + yOffset);
		}

		public static DrawingImage ToDrawingImage(this StrokeCollection strokes)
		{
			System.Windows.Rect globalBound = strokes.GetBounds();
			// Clones first so the caller's strokes keep their positions, and the translation moves
			// the clone's bounding box to (0,0) so the image has no leading empty space.
			StrokeCollection clone = strokes.Clone();
			Matrix m = Matrix.Identity;
			m.Translate(-globalBound.X, -globalBound.Y);
			clone.Transform(m, false);

			DrawingGroup drawingGroup = new DrawingGroup();
			using (DrawingContext drawingContext = drawingGroup.Open())
			{
				clone.Draw(drawingContext);
				drawingContext.Close();
				return new DrawingImage(drawingGroup);
			}
		}

		/// <summary>
		/// Scales the stroke collection to the the scale specified
		/// </summary>
		public static StrokeCollection Scale(this StrokeCollection strokes, double scaleX, double scaleY, bool applyToStylusTip = false)
		{
			Matrix m = Matrix.Identity;
			m.Scale(scaleX, scaleY);
			// Mutates and returns the same collection, so calls can be chained, and
			// applyToStylusTip also scales the pen tip.
			strokes.Transform(m, applyToStylusTip);
			return strokes;
		}

		public static void SaveAsPNG(this BitmapSource bitmapSource, string filePath)
		{
			// FileMode.Create overwrites any existing file at the path.
			using (var stream = new FileStream(filePath, FileMode.Create))
			{
				var bitmapEncoder = new PngBitmapEncoder();
				bitmapEncoder.Frames.Add(BitmapFrame.Create(bitmapSource));
				bitmapEncoder.Save(stream);
			}
		}
	}
}

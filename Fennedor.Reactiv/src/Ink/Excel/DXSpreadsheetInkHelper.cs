using System;
using System.Windows;
using System.Windows.Ink;
using DevExpress.Spreadsheet;

namespace Fennedor.Reactiv.Ink.Excel
{
    /// <summary>
    /// Sheet geometry for the spreadsheet's ink layer and touch scrolling: distances from cell A1
    /// in points (the control's unit) summed over the visible rows and columns, the cell at a
    /// distance from another, and a stroke (drawn at zoom 100 in DIPs from A1) as a two-cell
    /// anchored ink drawing for the .xlsx writer (XlsxInk).
    /// </summary>
    public static class DXSpreadsheetInkHelper
    {
        private const double PointsPerDip = 72.0 / 96.0;
        private const long EmuPerPoint = 12700;

        private static double SizeOf(RowColumnItem item) => item.Visible ? item.Size : 0;

        /// <summary>Distance in points from the top-left of A1 to the top-left of the cell.</summary>
        public static Vector GetDistanceFromA1(Worksheet worksheet, int rowIndex, int columnIndex)
        {
            double x = 0, y = 0;
            for (var c = 0; c < columnIndex; c++)
                x += SizeOf(worksheet.Columns[c]);
            for (var r = 0; r < rowIndex; r++)
                y += SizeOf(worksheet.Rows[r]);
            return new Vector(x, y);
        }

        public static Vector GetDistanceFromA1(Worksheet worksheet, Cell cell)
            => GetDistanceFromA1(worksheet, cell.RowIndex, cell.ColumnIndex);

        /// <summary>
        /// The index reached by walking <paramref name="offset"/> points from <paramref name="startIndex"/>
        /// over the items (a negative offset walks back); never below 0.
        /// </summary>
        public static int GetRowIndexAtOffset(RowColumnCollection items, int startIndex, double offset)
        {
            var index = startIndex;
            var remaining = Math.Abs(offset);
            if (offset < 0)
            {
                while (index > 0)
                {
                    var size = SizeOf(items[index - 1]);
                    if (remaining < size)
                        break;
                    remaining -= size;
                    index--;
                }
            }
            else
            {
                while (true)
                {
                    var size = SizeOf(items[index]);
                    if (remaining < size || (size <= 0 && remaining <= 0))
                        break;
                    remaining -= size;
                    index++;
                }
            }
            return index;
        }

        /// <summary>The cell <paramref name="distance"/> points away from <paramref name="start"/> (x along columns, y along rows).</summary>
        public static CellAddress GetCellAtOffset(Worksheet worksheet, CellAddress start, Vector distance)
        {
            var row = GetRowIndexAtOffset(worksheet.Rows, start.RowIndex, distance.Y);
            var column = GetRowIndexAtOffset(worksheet.Columns, start.ColumnIndex, distance.X);
            return new CellAddress(row, column);
        }

        /// <summary>The index and the remaining offset (points) into it of the item at <paramref name="distance"/> points from the first.</summary>
        private static (int index, double offset) GetIndexFromStart(RowColumnCollection items, double distance)
        {
            var index = 0;
            var remaining = Math.Max(0, distance);
            while (true)
            {
                var size = SizeOf(items[index]);
                if (remaining < size)
                    return (index, remaining);
                remaining -= size;
                index++;
            }
        }

        /// <summary>
        /// The stroke as an ink drawing of the worksheet: the stroke itself, its picture and the
        /// cells its bounds start and end in, with the offsets into them in EMU.
        /// </summary>
        public static SpreadsheetInkStrokes GetSpreadsheetInkStroke(Worksheet worksheet, Stroke stroke)
        {
            var strokes = new StrokeCollection { stroke };
            var bounds = strokes.GetBounds();
            var from = new Point(bounds.Left * PointsPerDip, bounds.Top * PointsPerDip);
            var to = new Point(bounds.Right * PointsPerDip, bounds.Bottom * PointsPerDip);

            var fromColumn = GetIndexFromStart(worksheet.Columns, from.X);
            var fromRow = GetIndexFromStart(worksheet.Rows, from.Y);
            var toColumn = GetIndexFromStart(worksheet.Columns, to.X);
            var toRow = GetIndexFromStart(worksheet.Rows, to.Y);

            return new SpreadsheetInkStrokes
            {
                SheetName = worksheet.Name,
                InkStrokes = strokes,
                Image = strokes.ToBitmapSource(1.0).ToBitmap(),
                DrawingPosition = new SpreadsheetDrawingPosition
                {
                    FromColumn = fromColumn.index,
                    FromColumnOffset = (long)(fromColumn.offset * EmuPerPoint),
                    FromRow = fromRow.index,
                    FromRowOffset = (long)(fromRow.offset * EmuPerPoint),
                    ToColumn = toColumn.index,
                    ToColumnOffset = (long)(toColumn.offset * EmuPerPoint),
                    ToRow = toRow.index,
                    ToRowOffset = (long)(toRow.offset * EmuPerPoint),
                },
            };
        }
    }
}

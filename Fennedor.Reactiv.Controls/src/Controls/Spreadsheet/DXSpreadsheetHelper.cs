/*
 * Extension helpers that map DevExpress spreadsheet cells and ranges to WPF geometry and to the
 * row/column CellAddress type. GetOrigin and the parameterless GetDistanceToA1InDips both anchor
 * on the top-left cell of the visible range, while the two-argument overload measures to any given
 * cell. The distance helpers hand the worksheet measurement to DXSpreadsheetInkHelper and then
 * convert it to screen units using the current zoom.
 */
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Spreadsheet;
using Fennedor.Reactiv.Ink.Excel;
using System.Windows;
using System.Windows.Controls;

namespace Fennedor.Reactiv.Controls.Spreadsheet
{
    internal static class DXSpreadsheetHelper
    {
        /// <summary>
        /// Reads the bounds of the top-left visible cell and keeps only its position, dropping its
        /// width and height.
        /// </summary>
        public static Vector GetOrigin(this SpreadsheetControl spreadsheet)
        {
            DevExpress.Spreadsheet.CellRange visibleRange = spreadsheet.VisibleRange;
            var offset = spreadsheet.GetCellBounds(visibleRange.TopRowIndex, visibleRange.LeftColumnIndex);
            return new Vector(offset.X, offset.Y);
        }

        public static Rect GetCellBounds(this SpreadsheetControl spreadsheet, Cell cell)
        {
            return spreadsheet.GetCellBounds(cell.RowIndex, cell.ColumnIndex);
        }

        public static CellAddress GetCellAddress(this Cell cell)
        {
            return new CellAddress(cell.RowIndex, cell.ColumnIndex);
        }

        public static CellAddress GetTopLeft(this CellRange range)
        {
            return new CellAddress(range.TopRowIndex, range.LeftColumnIndex);
        }

        public static Vector GetDistanceToA1InDips(this SpreadsheetControl spreadsheet, int rowIndex, int columnIndex)
        {
            // With no active worksheet there is nothing to measure, so a zero vector is returned
            // instead of failing.
            var worksheet = spreadsheet.ActiveWorksheet;
            if (worksheet == null)
            {
                return new Vector(0, 0);
            }

            var viewZoom = spreadsheet.ActiveViewZoom / 100.0;
            var distance = DXSpreadsheetInkHelper.GetDistanceFromA1(worksheet, rowIndex, columnIndex);
            // Scales by 96/72 (points to device-independent pixels) and by the zoom as a fraction,
            // for example 72 at 150% zoom gives 72 * 96 / 72 * 1.5 = 144.
            var x = (distance.X * 96.0) / 72.0 * viewZoom;
            var y = (distance.Y * 96.0) / 72.0 * viewZoom;
            return new Vector(x, y);
        }

        public static Vector GetDistanceToA1InDips(this SpreadsheetControl spreadsheet)
        {
            var worksheet = spreadsheet.ActiveWorksheet;
            if (worksheet == null)
            {
                return new Vector(0, 0);
            }

            // Uses the same conversion as the overload above, but measures to visible[0, 0], the
            // top-left visible cell, and a null range also yields zero.
            CellRange visible = spreadsheet.VisibleRange;
            if (visible == null)
            {
                return new Vector(0, 0);
            }

            var viewZoom = spreadsheet.ActiveViewZoom / 100.0;
            var distance = DXSpreadsheetInkHelper.GetDistanceFromA1(worksheet, visible[0, 0]);
            var x = (distance.X * 96.0 / 72.0) * viewZoom;
            var y = (distance.Y * 96.0 / 72.0) * viewZoom;
            return new Vector(x, y);
        }
    }
}

using System.Windows.Ink;

namespace Fennedor.Reactiv.Ink.Excel
{
    /// <summary>
    /// Ink of one sheet region as XlsxInk writes it: the strokes (saved as an InkML part), a picture
    /// of them (the fallback image older readers show) and the cells the drawing spans.
    /// </summary>
    public class SpreadsheetInkStrokes
    {
        public string SheetName { get; init; }

        public StrokeCollection InkStrokes { get; init; }

        public System.Drawing.Image Image { get; init; }

        public SpreadsheetDrawingPosition DrawingPosition { get; init; }
    }

    /// <summary>
    /// The two cell corners of a drawing anchor: zero-based column/row plus the offset into that
    /// cell in EMU (914400 per inch).
    /// </summary>
    public class SpreadsheetDrawingPosition
    {
        public int FromColumn { get; init; }
        public long FromColumnOffset { get; init; }
        public int FromRow { get; init; }
        public long FromRowOffset { get; init; }
        public int ToColumn { get; init; }
        public long ToColumnOffset { get; init; }
        public int ToRow { get; init; }
        public long ToRowOffset { get; init; }
    }
}

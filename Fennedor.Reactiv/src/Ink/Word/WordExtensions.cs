using System.Diagnostics;

namespace Fennedor.Reactiv.Ink.Word
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// Word automation steps that DOCXEdit uses to find where a page's ink can be anchored.
    /// </summary>
    public static class WordExtensions
    {
        /// <summary>Width of a visible border in points (Word gives line widths in eighths of a point).</summary>
        public static float BorderWidth(this Word.Border border) => border.Visible ? border.LineWidth / 8f : 0f;

        /// <summary>The start of the given page (1-based).</summary>
        public static Word.Range GotoPage(this Word.Document doc, int pageNumber)
        {
            object what = Word.WdGoToItem.wdGoToPage;
            object which = Word.WdGoToDirection.wdGoToAbsolute;
            object count = pageNumber;
            object missing = System.Type.Missing;
            return doc.GoTo(ref what, ref which, ref count, ref missing);
        }

        public static int MoveToNextParagraph(this Word.Range range) => Move(range, Word.WdUnits.wdParagraph);

        public static int MoveToNextRow(this Word.Range range) => Move(range, Word.WdUnits.wdRow);

        private static int Move(Word.Range range, Word.WdUnits unit)
        {
            object u = unit;
            object count = 1;
            return range.Move(ref u, ref count);
        }

        /// <summary>The content control holding the insertion point, or null.</summary>
        public static Word.ContentControl GetControlAtInsertionPoint(this Word.Range range) => range.ParentContentControl;

        /// <summary>Only a rich text control can hold the ink's anchor inside it.</summary>
        public static bool CanAnchorInk(this Word.ContentControl cc) => cc.Type == Word.WdContentControlType.wdContentControlRichText;

        public static int GetEndPageNumber(this Word.Range range) => (int)range[Word.WdInformation.wdActiveEndPageNumber];

        /// <summary>A paragraph is empty when it holds nothing but its paragraph mark.</summary>
        public static bool IsEmpty(this Word.Paragraph paragraph) => string.IsNullOrEmpty(paragraph.Range.Text?.TrimEnd('\r', '\a'));

        public static bool IsWithinTable(this Word.Range range) => (bool)range[Word.WdInformation.wdWithInTable];

        /// <summary>
        /// How many rows at the top of the table repeat on each page; 0 when none. Word reports heading
        /// rows per row, so the count is the run of heading rows from the first row.
        /// </summary>
        public static int? RepeatingHeaderRows(this Word.Table table)
        {
            int rows = 0;
            while (rows < table.Rows.Count && table.Rows[rows + 1].HeadingFormat != 0)
            {
                rows++;
            }
            return rows;
        }

        /// <summary>Whether the table starts and ends on different pages.</summary>
        public static bool IsMultiPage(this Word.Table table)
        {
            var start = table.Range.Duplicate;
            object toStart = Word.WdCollapseDirection.wdCollapseStart;
            start.Collapse(ref toStart);
            return start.GetEndPageNumber() != table.Range.GetEndPageNumber();
        }

        public static void LogToDebug(this Word.ContentControls controls)
        {
            foreach (Word.ContentControl cc in controls)
            {
                Debug.WriteLine($"ContentControl {cc.Type} {cc.Level} [{cc.Range.Start}, {cc.Range.End}]");
            }
        }
    }
}

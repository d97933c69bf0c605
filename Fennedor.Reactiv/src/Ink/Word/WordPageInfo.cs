using System.Windows;

namespace Fennedor.Reactiv.Ink.Word
{
    /// <summary>
    /// Represents the word page format information required to convert word pixels back into points for PDF
    /// </summary>
    internal class WordPageInfo
    {
        /// <summary>
        /// Unlike the other members this is a page number, not a measurement in points.
        /// </summary>
        public int PageNumber {  get; set; }
        /// <summary>
        /// With in PDF points
        /// </summary>
        public float PageWidth { get; set; }
        /// <summary>
        /// Page height in PDF points
        /// </summary>
        public float PageHeight { get; set; }
        /// <summary>
        /// Left margin in PDF points
        /// </summary>
        public float LeftMargin { get; set; }
        /// <summary>
        /// Top margin in PDF points
        /// </summary>
        public float TopMargin { get; set; }
        /// <summary>
        /// Get top left co-ordinate usiong the cursor information in <see cref="WordPageInfo"/>
        /// <si><see cref="WordPageInfo.Top"/> - offset to the page with the top</si>
        /// <si><see cref="WordPageInfo.Left"/> With - offset to the left</si>
        /// </summary>
        public float Top { get; set; }= 0;
        /// <summary>
        /// Left boundary of the text in PDF points
        /// </summary>
        public float Left { get; set; } = 0;
        /// <summary>
        /// Marks a position inside a table; the cell measurements themselves are kept in TableInfo.
        /// </summary>
        public bool IsInTable { get; set; }

        /// <summary>
        /// Not set by this class, so it stays null until assigned.
        /// </summary>
        public WordTableInfo TableInfo { get; set; }
    }

    /// <summary>
    /// Cell padding, border widths and row indent read from the Word markup, kept alongside the
    /// text boundaries of the cell content.
    /// </summary>
    internal class WordTableInfo
    {
        /// <summary>
        /// From markup word documet
        /// </summary>
        public float LeftTextBoundary {  get; set; }
        /// <summary>
        /// From markup word documet Y1 for Quad Point
        /// </summary>
        public float TopTextBoundary { get; set; } 
        /// <summary>
        /// From markup word documet
        /// </summary>
        public float CellLeftPadding {  get; set; }
        /// <summary>
        /// From markup word documet
        /// </summary>
        public float CellTopPadding {  get; set; }
        /// <summary>
        /// From markup word documet
        /// </summary>
        public float CellLeftBorderWidth {  get; set; }
        /// <summary>
        /// From markup word documet
        /// </summary>
        public float CellTopBorderWidth {  get; set; }
        /// <summary>
        /// From markup word documet
        /// </summary>
        public float RowLeftIndent {  get; set; }
    }
}

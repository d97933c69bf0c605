using System.Windows;

namespace Fennedor.Reactiv.Models
{
    /// <summary>
    /// One page frame drawn on a scribble sheet, stored with the sheet (ScribbleSheetModel's
    /// PaginationPages, in the workspace's scribble data) so the pages come back when the sheet
    /// is opened again.
    /// </summary>
    public class PaginationPageModel
    {
        public int PageId { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        /// <summary>Position of the frame on the sheet canvas.</summary>
        public Point TopLeftCorner { get; set; }

        /// <summary>Ratio name (and orientation) as shown on the page preview.</summary>
        public string AspectRatioDisplay { get; set; }

        public PaginationRatio PageRatio { get; set; }

        public PageOrientation PageOrientation { get; set; }
    }
}

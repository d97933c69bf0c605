/*
 * Holds one page's rectangle, full-screen flag, pagination ratio and orientation as settable
 * properties.
 */
using System.Windows;

namespace Fennedor.Reactiv.Controls.Services.Pagination
{
    public class PagePDFClass
    {
        public PagePDFClass(PaginationRatio pagRatio, PageOrientation pagOrientation, Rect pagRect, bool isFullScreen)
        {
            PagRatio = pagRatio;
            PagOrientation = pagOrientation;
            PagRect = pagRect;
            IsFullScreen = isFullScreen;
        }

        /// <summary>
        /// Shorter form for pages described only by their rectangle and full-screen state; ratio
        /// and orientation fall back to None.
        /// </summary>
        public PagePDFClass(Rect pagRect, bool isFullScreen)
        {
            PagRect = pagRect;
            IsFullScreen = isFullScreen;
            PagRatio = PaginationRatio.None;
            PagOrientation = PageOrientation.None;
        }

        public PaginationRatio PagRatio { get; set; }

        public PageOrientation PagOrientation { get; set; }

        public Rect PagRect { get; set; }

        public bool IsFullScreen { get; set; }
    }
}

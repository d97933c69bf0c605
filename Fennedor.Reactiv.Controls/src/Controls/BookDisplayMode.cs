namespace Fennedor.Reactiv.Controls
{
    /// <summary>
    /// 0 : Normal
    /// 1 : ZoomOnPage
    /// </summary>
    public enum BookDisplayMode
    {
        /// <summary>
        /// Display mode of the book; ZoomOnPage focuses a single page.
        /// </summary>
        Normal,
        ZoomOnPage
    }
}

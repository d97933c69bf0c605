namespace Fennedor.Reactiv.Controls
{
    /// <summary>
    /// 0: left page
    /// 1: right page
    /// </summary>
    public enum BookCurrentPage
    {
        /// <summary>
        /// Values are fixed at 0 and 1 per the summary.
        /// </summary>
        LeftSheet = 0,
        RightSheet = 1
    }
}

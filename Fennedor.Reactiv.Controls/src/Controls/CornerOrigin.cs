namespace Fennedor.Reactiv.Controls
{
    /// <summary>
    /// 0: TopLeft
    /// 1: TopRight
    /// 2: BottomLeft
    /// 3: BottomRight
    /// </summary>
    public enum CornerOrigin
    {
        /// <summary>
        /// Corner a page turn starts from, numbered 0–3.
        /// </summary>
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }
}

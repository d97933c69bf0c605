namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The slot of the display layout a display is placed in: the primary screen, one of the five
    /// cast screens around it, or none.
    /// </summary>
    public enum DisplayAllocation
    {
        None,
        Primary,
        CastLeft,
        CastTopLeft,
        CastTop,
        CastTopRight,
        CastRight
    }
}

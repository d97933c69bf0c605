namespace Fennedor.Reactiv.Infrastructure
{
    /// <summary>
    /// The cast screen positions; each name is the contract its IScreenCast window and
    /// ScreenCastViewModel are registered under.
    /// </summary>
    public enum ScreenCastContract
    {
        CastLeft,
        CastRight,
        CastTop,
        CastTopLeft,
        CastTopRight
    }
}

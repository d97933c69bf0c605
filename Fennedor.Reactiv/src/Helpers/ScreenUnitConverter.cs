namespace Fennedor.Reactiv.Helpers
{
    /// <summary>
    /// Converts between screen units. The Bootstrapper registers ScreenUnitConverter for it; no
    /// code resolves it or calls a member of it, so it declares none.
    /// </summary>
    public interface IScreenUnitConverter
    {
    }

    public class ScreenUnitConverter : IScreenUnitConverter
    {
    }
}

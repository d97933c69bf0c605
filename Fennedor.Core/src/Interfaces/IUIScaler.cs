namespace Fennedor.Interfaces
{
    /// <summary>
    /// The application's UI scale factor (1.0 is unscaled), used to rescale hosted windows.
    /// </summary>
    public interface IUIScaler
    {
        double UIScale { get; }
    }
}

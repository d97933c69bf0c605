namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The main window (Shell2View) as the display settings see it: which screen it fills and
    /// which screens take the cast windows ("CastLeft", "CastRight", "CastTop", …).
    /// </summary>
    public interface IAppWindow
    {
        void UpdatePrimaryScreen(int screenId);

        void UpdateCastScreen(int? screenId, string contract);
    }
}

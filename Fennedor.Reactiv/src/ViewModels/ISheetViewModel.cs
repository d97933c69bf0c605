namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// A sheet that carries its own screen saver layer; ScreenSaverView, given such a sheet as its
    /// DataContext, shows the sheet's screen saver.
    /// </summary>
    public interface ISheetViewModel
    {
        ScreenSaverViewModel ScreenSaver { get; }
    }
}

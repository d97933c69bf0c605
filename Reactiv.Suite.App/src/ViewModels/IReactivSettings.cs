namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Marks a view model that holds the app's settings (Shell2ViewModel: PlayerSettings and AppInfo).
    /// </summary>
    public interface IReactivSettings
    {
    }
}

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>Marks the view model of a stage background (BackgroundItemViewModel, the camera background).</summary>
    public interface IBackgroundViewModel
    {
    }
}

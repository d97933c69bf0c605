namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>Marks the view model of a stage background (BackgroundItemViewModel).</summary>
    public interface IBackgroundViewModel
    {
        MediaItemViewModel Background { get; set; }
    }
}

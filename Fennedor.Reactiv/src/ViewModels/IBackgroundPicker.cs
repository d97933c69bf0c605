using System.Reactive;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// A view model behind StageBackgroundSettingsView: the stage background settings and the
    /// background step of the add/edit workspace wizard. These are the commands the view binds.
    /// </summary>
    public interface IBackgroundPicker
    {
        ReactiveCommand<Unit, Unit> DeleteBackgroundImage { get; }
        ReactiveCommand<Unit, Unit> DeleteBrandingImage { get; }
        ReactiveCommand<Unit, Unit> GetBackgroundFromFile { get; }
        ReactiveCommand<Unit, Unit> GetBrandingImageFromFile { get; }
        ReactiveCommand<Unit, Unit> ResetBrightness { get; }
        ReactiveCommand<Unit, Unit> ResetBlur { get; }
        ReactiveCommand<Unit, Unit> AcceptChangesCommand { get; }
        ReactiveCommand<Unit, Unit> CancelChangesCommand { get; }
        ReactiveCommand<Unit, Unit> HelpVideoCommand_BGEditor { get; }
    }

    /// <summary>Which freemium prompt the background picker shows: for the background or the branding image.</summary>
    public enum PickBackgroundFreemiumPopupOptions
    {
        Background,
        Branding
    }
}

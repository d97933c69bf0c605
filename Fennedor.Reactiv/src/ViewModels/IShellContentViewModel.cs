using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using Fennedor.Helpers;
using Fennedor.Reactiv.Models;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The shell's content (ShellContentViewModel) as the screens see it: the busy overlay, the
    /// workspace it shows (Stage, Scribble) and its items, and the shell actions screens start.
    /// </summary>
    public interface IShellContentViewModel
    {
        bool InWorkspace { get; }

        object CurrentViewModel { get; }

        StageViewModel StageViewModel { get; }

        ScribbleViewModel ScribbleViewModel { get; }

        ObservableCollectionEx<MediaItemViewModel> Items { get; }

        string IsBusyProgressText { get; set; }

        bool FileDropCopyingInProgress { get; set; }

        bool CanExecuteSpeech { get; }

        bool TeamsNoiseOverlayRunning { get; set; }

        bool ShowTeanmsNoiseDebugUI { get; set; }

        ReactiveCommand<Unit, Unit> BackCommand { get; }

        void QueueIsBusy(object source, string progText = null, double bgOpacity = 0.5);

        void DeQueueIsBusy(object source);

        void UpdateActivityStatusOnLibraryMediaItems();

        IEnumerable<WebcamConnectionViewModel> GetAllCameras();

        Task<bool> ProcessSpeechSelect();

        Task CheckForCameraConfiguartions();

        Task HandleWorkspaceEntry();

        Task ForceBack();

        void HideOnScreenKeyboard();

        Task ShowFirstStartWizard();
    }

    /// <summary>
    /// The shell's navigation commands as the launcher uses them (ShellContentViewModel;
    /// DummyShellCommands where no shell runs).
    /// </summary>
    public interface IShellCommon
    {
        bool IsBusy { get; }

        string IsBusyProgressText { get; set; }

        ReactiveCommand<Unit, Unit> BackCommand { get; }

        ReactiveCommand<PresentationModel, bool> SelectCommand { get; }

        ReactiveCommand<Unit, Unit> SpeechCommand { get; }

        ReactiveCommand<Unit, Unit> StageCommand { get; }

        ReactiveCommand<Unit, Unit> ScribbleCommand { get; }

        ReactiveCommand<Unit, Unit> HuddleCommand { get; }

        ThrowToCastController ThrowToCastControl { get; }
    }
}

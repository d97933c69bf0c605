using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog
{
    /// <summary>
    /// Offline activation page of the activation dialog; its help popup shows while
    /// IsOfflineActivationHelpVisible is set.
    /// </summary>
    public class ActivationOfflineViewModel : ReactiveObject
    {
        private bool _IsOfflineActivationHelpVisible;

        public bool IsOfflineActivationHelpVisible { get => _IsOfflineActivationHelpVisible; set => this.RaiseAndSetIfChanged(ref _IsOfflineActivationHelpVisible, value); }
    }
}

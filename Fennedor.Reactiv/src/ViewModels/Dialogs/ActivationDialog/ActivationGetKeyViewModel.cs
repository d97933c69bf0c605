using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog
{
    /// <summary>
    /// Trial key page of the activation dialog: holds the key the licence portal returned.
    /// </summary>
    public class ActivationGetKeyViewModel : ReactiveObject
    {
        private string _TrialKey;

        public string TrialKey { get => _TrialKey; set => this.RaiseAndSetIfChanged(ref _TrialKey, value); }
    }
}

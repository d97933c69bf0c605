using ReactiveUI;
using Fennedor.Reactiv.ViewModels.Dialogs.WizardBase;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    /// <summary>
    /// The dialog shown on entering a workspace (how to share a screen into Stage/Scribble/PITCH):
    /// which app it is shown for and whether it is shown again next time (EnterWorkspaceDialog
    /// stores the inverse as the per-app "don't show again" setting). Forward closes it, back
    /// closes it as aborted. Written from its callers.
    /// </summary>
    public class EnterWorkspaceDialogViewModel : WizardNavigationBase
    {
        private AppID appContext;
        private bool showOnStart = true;

        public EnterWorkspaceDialogViewModel()
        {
            ShowBtn1 = true;
            ShowBtn2 = true;
            NextEnabled = true;
            Btn1Command = ReactiveCommand.Create(() =>
            {
                WasAbort = true;
                OnCompleted(new CompleteEventArgs(abort: true));
            });
            Btn2Command = ReactiveCommand.Create(SetWizardCompleted);
        }

        public AppID AppContext { get => appContext; set => this.RaiseAndSetIfChanged(ref appContext, value); }

        public bool ShowOnStart { get => showOnStart; set => this.RaiseAndSetIfChanged(ref showOnStart, value); }
    }
}

/*
 * Wizard page that offers three routes: requesting a key, using an existing key, or redeeming an
 * offer. Each route is a command that marks the section complete. ActivationWindowDialogViewModel
 * subscribes to these commands to pick the next state and clears its subscriptions when one of
 * them fires.
 */
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;


namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog
{
    public class ActivationWizardChoiceViewModel : WizardViewModelBase
    {
        public ActivationWizardChoiceViewModel()
        {
            // Complete from the start, so this page never keeps NextEnabled false on arrival. The
            // dialog sets SectionComplete to false again on each setup.
            SectionComplete = true;

            AdvanceGetKeyCommand = ReactiveCommand.Create(() =>
            {
                SectionComplete = true;
            }).DisposeWith(disposables);

            AdvanceExistingKeyCommand = ReactiveCommand.Create(() =>
            {
                SectionComplete = true;
            }).DisposeWith(disposables);

            AdvanceRedeemCommand = ReactiveCommand.Create(() =>
            {
                SectionComplete = true;
            }).DisposeWith(disposables);
        }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> AdvanceGetKeyCommand { get; }
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> AdvanceExistingKeyCommand { get; }
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> AdvanceRedeemCommand { get; }
    }
}

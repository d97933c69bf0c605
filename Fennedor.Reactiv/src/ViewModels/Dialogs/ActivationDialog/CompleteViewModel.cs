/*
 * Final wizard page with no inputs. It is complete as soon as it is built, so the done button is
 * enabled on arrival.
 */
using Splat;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Fennedor.Reactiv;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog
{
    public class CompleteViewModel : WizardViewModelBase
    {
        public CompleteViewModel()
        {
            SectionComplete = true;
        }
    }
}

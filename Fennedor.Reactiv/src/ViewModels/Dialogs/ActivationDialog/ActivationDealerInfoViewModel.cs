using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog
{
    /// <summary>
    /// Dealer page of the activation dialog (ActivationDealerInfoView, information only).
    /// </summary>
    public class ActivationDealerInfoViewModel : ReactiveObject
    {
    }
}

using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog
{
    /// <summary>
    /// System page of the activation dialog (ActivationSystemInfoView, information only).
    /// </summary>
    public class ActivationSystemInfoViewModel : ReactiveObject
    {
    }
}

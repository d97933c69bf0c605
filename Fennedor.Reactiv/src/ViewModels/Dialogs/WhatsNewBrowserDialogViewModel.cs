using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    /// <summary>
    /// View model of the "what's new" browser dialog (WhatsNewBrowserDialogView). The view shows
    /// its page itself; no caller reads a member of this view model.
    /// </summary>
    public class WhatsNewBrowserDialogViewModel : ReactiveObject
    {
    }
}

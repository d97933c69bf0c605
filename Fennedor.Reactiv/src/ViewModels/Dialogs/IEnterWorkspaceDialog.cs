using System.Threading.Tasks;
using System.Windows;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    /// <summary>
    /// The dialog shown on entering a workspace (EnterWorkspaceDialog): Show returns when it is
    /// closed, true when the user went on (not aborted).
    /// </summary>
    public interface IEnterWorkspaceDialog
    {
        Task<bool> Show(Window owner, AppID appContext);
    }
}

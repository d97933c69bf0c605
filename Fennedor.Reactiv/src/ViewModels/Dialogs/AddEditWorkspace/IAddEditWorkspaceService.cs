using System.Threading.Tasks;
using System.Windows;
using static Fennedor.Reactiv.ViewModels.MainMenuViewModel;

namespace Fennedor.Reactiv.ViewModels.Dialogs.AddEditWorkspace
{
    /// <summary>
    /// The add/edit workspace wizard (AddEditWorkspaceDialog). Both calls return the wizard's output,
    /// whose WizardCompleted tells whether the user finished it.
    /// </summary>
    public interface IAddEditWorkspaceService
    {
        Task<AddEditServiceData> CreateNewWorkspace(Window owner, AppID appContext);

        Task<AddEditServiceData> EditOrCreateWorkspaceFromExistingFolder(Window owner, AppID appContext, string folderPath, string description,
            WorkspaceEditMode edit = WorkspaceEditMode.NewWorkspaceFromFolder, string title = null);
    }
}

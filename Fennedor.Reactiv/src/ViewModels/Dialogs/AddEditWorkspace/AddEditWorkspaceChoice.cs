namespace Fennedor.Reactiv.ViewModels.Dialogs.AddEditWorkspace
{
    /// <summary>
    /// Result of AddNewOrExistingFolderChoiceViewModel: make a new workspace folder or use an existing one.
    /// </summary>
    public enum AddEditWorkspaceChoice
    {
        CreateFolder,
        UseExistingFolder
    }
}

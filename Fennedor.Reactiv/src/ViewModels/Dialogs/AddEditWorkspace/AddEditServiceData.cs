/*
 * Plain mutable data holder with no behaviour: two text fields, several path strings, a workspace
 * folder model and a completion flag, each an auto-property that stays null or false until set.
 */
using System.Diagnostics.CodeAnalysis;
using Fennedor.Reactiv.Models;

namespace Fennedor.Reactiv.ViewModels.Dialogs.AddEditWorkspace
{
    public class AddEditServiceData
    {
        public string Title { get; set; }

        public string Description { get; set; }

        public string WorkspacePath { get; set; }

        public string WorkspaceBackgroundPath { get; set; }

        public WorkspaceFolderDataModel WorkspaceFolderDataModel { get; set; }

        public string FolderImagePath { get; set; }

        public bool WizardCompleted { get; set; }
    }
}

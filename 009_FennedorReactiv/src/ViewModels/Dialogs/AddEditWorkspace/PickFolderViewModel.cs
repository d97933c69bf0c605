using System;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using Fennedor.Reactiv.Helpers;

namespace Fennedor.Reactiv.ViewModels.Dialogs.AddEditWorkspace
{
    /// <summary>
    /// The folder page of the add/edit workspace wizard: the workspace's name, description and
    /// folder. The page is complete when a folder is chosen and the name is usable as a folder
    /// name (WorkspaceNameValidation); SaveSettings puts the folder's parent first in the
    /// recently used workspace locations. Written from its callers.
    /// </summary>
    public class PickFolderViewModel : WizardViewModelBase
    {
        private string workspaceLabel;
        private string workspaceDescription;
        private string workspaceFullPath;

        public PickFolderViewModel()
        {
            this.WhenAnyValue(x => x.WorkspaceLabel, x => x.WorkspaceFullPath,
                    (label, path) => !string.IsNullOrWhiteSpace(label)
                                     && WorkspaceNameValidation.GetDisallowedChars(label.Trim()).Length == 0
                                     && !string.IsNullOrWhiteSpace(path))
                .Subscribe(complete => SectionComplete = complete)
                .DisposeWith(disposables);
        }

        public string WorkspaceLabel { get => workspaceLabel; set => this.RaiseAndSetIfChanged(ref workspaceLabel, value); }

        public string WorkspaceDescription { get => workspaceDescription; set => this.RaiseAndSetIfChanged(ref workspaceDescription, value); }

        public string WorkspaceFullPath { get => workspaceFullPath; set => this.RaiseAndSetIfChanged(ref workspaceFullPath, value); }

        /// <summary>
        /// Fills the page for the wizard's mode: an existing workspace shows its folder, name and
        /// description; a new one starts from the given folder (if any), named after it unless a
        /// title is given.
        /// </summary>
        public void Init(AppID appContext, MainMenuViewModel.WorkspaceEditMode editMode, string workspacePath, string description, string title = null)
        {
            WorkspaceFullPath = workspacePath;
            WorkspaceDescription = description;
            if (!string.IsNullOrWhiteSpace(title))
                WorkspaceLabel = title;
            else if (!string.IsNullOrWhiteSpace(workspacePath) && editMode != MainMenuViewModel.WorkspaceEditMode.NewWorkspace)
                WorkspaceLabel = Path.GetFileName(workspacePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            else
                WorkspaceLabel = null;
        }

        /// <summary>Puts the parent of the chosen folder first in the recent workspace locations and saves them.</summary>
        public async Task SaveSettings()
        {
            if (string.IsNullOrWhiteSpace(WorkspaceFullPath))
                return;

            var parentFolder = Path.GetDirectoryName(WorkspaceFullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(parentFolder))
                return;

            var locations = new LocationsHelper();
            if (!await locations.Load())
                return;

            var recent = locations.RecentWorkspaceParentFolders;
            recent.RemoveAll(x => string.Equals(x, parentFolder, StringComparison.OrdinalIgnoreCase));
            recent.Insert(0, parentFolder);
            await locations.Save();
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Helpers;

namespace Fennedor.Reactiv.ViewModels.Dialogs.AddEditWorkspace
{
    /// <summary>
    /// The folder page of the add/edit workspace wizard: the workspace's name, description and
    /// folder. The page is complete when a folder is chosen and the name is usable as a folder
    /// name (WorkspaceNameValidation). A new workspace's folder is the name joined to a parent
    /// folder (a recent one or one browsed to). Written from its callers.
    /// </summary>
    public class PickFolderViewModel : WizardViewModelBase
    {
        private string workspaceLabel;
        private string workspaceDescription;
        private string workspaceFullPath;
        private string parentFolder;
        private bool isNewWorkspace;

        public PickFolderViewModel()
        {
            this.WhenAnyValue(x => x.ParentFolder, x => x.WorkspaceLabel)
                .Where(_ => IsNewWorkspace)
                .Subscribe(x => WorkspaceFullPath = string.IsNullOrWhiteSpace(x.Item1) || string.IsNullOrWhiteSpace(x.Item2)
                    ? null : AddEditWorkspaceWizardViewModel.BuildFullWorkspacePath(x.Item1, x.Item2.Trim()))
                .DisposeWith(disposables);
            BrowseCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                var folder = await FileExplorer.SelectFolderAsync(this, ParentFolder);
                if (!string.IsNullOrWhiteSpace(folder))
                    ParentFolder = folder;
            }).DisposeWith(disposables);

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

        public string ParentFolder { get => parentFolder; set => this.RaiseAndSetIfChanged(ref parentFolder, value); }

        public bool IsNewWorkspace { get => isNewWorkspace; private set => this.RaiseAndSetIfChanged(ref isNewWorkspace, value); }

        /// <summary>The parent folders of the last workspaces made, newest first (the wizard keeps them in PlayerSettings).</summary>
        public List<string> RecentParentFolders => Locator.Current.GetService<PlayerSettings>()?.RecentWorkspaceParentFolders;

        public ReactiveCommand<Unit, Unit> BrowseCommand { get; }

        /// <summary>
        /// Fills the page for the wizard's mode: an existing workspace shows its folder, name and
        /// description; a new one starts from the given folder (if any), named after it unless a
        /// title is given, or without one from the most recent parent folder.
        /// </summary>
        public void Init(AppID appContext, MainMenuViewModel.WorkspaceEditMode editMode, string workspacePath, string description, string title = null)
        {
            IsNewWorkspace = editMode == MainMenuViewModel.WorkspaceEditMode.NewWorkspace;
            ParentFolder = IsNewWorkspace ? RecentParentFolders?.FirstOrDefault() : null;
            WorkspaceFullPath = workspacePath;
            WorkspaceDescription = description;
            if (!string.IsNullOrWhiteSpace(title))
                WorkspaceLabel = title;
            else if (!string.IsNullOrWhiteSpace(workspacePath) && editMode != MainMenuViewModel.WorkspaceEditMode.NewWorkspace)
                WorkspaceLabel = Path.GetFileName(workspacePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            else
                WorkspaceLabel = null;
        }

        /// <summary>
        /// Called when the wizard completes. Nothing is kept here: the wizard puts the new
        /// workspace's parent first in the recent parent folders once the workspace is saved.
        /// </summary>
        public Task SaveSettings()
        {
            return Task.CompletedTask;
        }
    }
}

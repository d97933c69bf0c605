/*
 * Backs the wizard step where the user picks a thumbnail image for a workspace. RefreshData offers
 * an image found for the workspace folder, or else the default preview image. GetFolderCommand
 * lets the user pick an image file, and ClearThumbnailImage returns to the default.
 * UserSelectedThumbnailImage holds the chosen image and PreviewImage is what is shown; both are
 * set together except when only the default is displayed. Both commands are disposed with the base
 * class's disposables.
 */
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using IO = Fennedor.Helpers.IO;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Services;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels.Dialogs.AddEditWorkspace
{
    public class PickFolderImageViewModel : WizardViewModelBase
    {
        private bool _ShowBusy;
        private string _ThumbnailImage;
        private string _PreviewImage;
        private string _Title;
        private string _Description;
        private string _LastOpenedDate;
        /// <summary>
        /// Lets RefreshData adopt the folder's own image as the selection only once; the flag is
        /// cleared only when such an image is found.
        /// </summary>
        private bool firstEntry = true;

        public PickFolderImageViewModel()
        {
            GetFolderCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await Fennedor.Helpers.IO.Workspace.Impersonate(async () =>
                {
                    var locations = new LocationsHelper();
                    // The result tells whether the stored locations were read. The picker opens
                    // either way, starting from LastThumbnailFolder.
                    bool loaded = await locations.Load();
                    var imagePath = await FileExplorer.SelectFileAsync(this, locations.LastThumbnailFolder, FileMasks.Images, "Select Thumbnail Image");
                    if (!string.IsNullOrWhiteSpace(imagePath))
                    {
                        // The picked path is stored back and saved only when the locations loaded,
                        // so a failed load is never followed by a save.
                        if (loaded)
                        {
                            locations.LastThumbnailFolder = imagePath;
                            await locations.Save();
                        }

                        UserSelectedThumbnailImage = imagePath;
                        PreviewImage = imagePath;
                    }
                });
            }).DisposeWith(disposables);
            ClearThumbnailImage = ReactiveCommand.Create(() =>
            {
                UserSelectedThumbnailImage = null;
                PreviewImage = AppInfo.Instance.DefaultWorkspacePreviewImagePath;
            }
            ).DisposeWith(disposables);
        }

        public void RefreshData(string workspacePath, string title, string description)
        {
            // Without both a workspace path and a title there is no folder to look at, so an empty
            // preview is just filled with the default image.
            if (string.IsNullOrWhiteSpace(workspacePath) || string.IsNullOrWhiteSpace(title))
            {
                if (string.IsNullOrWhiteSpace(PreviewImage))
                {
                    PreviewImage = AppInfo.Instance.DefaultWorkspacePreviewImagePath;
                }
            }
            else
            {
                // Example: workspacePath C:\Work and title Sales give C:\Work\Sales. If that
                // directory does not exist yet, C:\Work itself is passed to GetFolderImagePath
                // instead.
                var folder = Path.Combine(workspacePath, title);
                string fullPath = null;
                if (IO.Directory.Exists(folder))
                {
                    fullPath = folder;
                }
                else
                {
                    fullPath = workspacePath;
                }
                var imagePath = Fennedor.Helpers.IO.Workspace.Impersonate(() => ReactivSuite.GetFolderImagePath(fullPath));
                // A selection the user already made is never overwritten here, and its preview is
                // left as it is.
                if (string.IsNullOrWhiteSpace(UserSelectedThumbnailImage))
                {
                    // The first refresh that finds an image makes it both the selection and the
                    // preview. Later refreshes with no selection, for example after
                    // ClearThumbnailImage, show the default image.
                    if (firstEntry && !string.IsNullOrWhiteSpace(imagePath))
                    {
                        firstEntry = false;
                        UserSelectedThumbnailImage = PreviewImage = imagePath;
                    }
                    else
                    {
                        PreviewImage = AppInfo.Instance.DefaultWorkspacePreviewImagePath;
                    }
                }
            }
            // Title and description are updated on every call, whichever branch ran.
            Title = title;
            Description = description;
        }

        public bool ShowBusy { get => _ShowBusy; set => this.RaiseAndSetIfChanged(ref _ShowBusy, value); }

        public string UserSelectedThumbnailImage { get => _ThumbnailImage; set => this.RaiseAndSetIfChanged(ref _ThumbnailImage, value); }

        public string PreviewImage { get => _PreviewImage; set => this.RaiseAndSetIfChanged(ref _PreviewImage, value); }
        public string Title { get => _Title; set => this.RaiseAndSetIfChanged(ref _Title, value); }
        public string Description { get => _Description; set => this.RaiseAndSetIfChanged(ref _Description, value); }
        public string LastOpenedDate { get => _LastOpenedDate; set => this.RaiseAndSetIfChanged(ref _LastOpenedDate, value); }
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> GetFolderCommand { get; }
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ClearThumbnailImage { get; }
    }
}

/*
 * Runs the add/edit workspace wizard and, when it finishes with a valid name and folder, prepares
 * the workspace folder on disk and saves a stage presentation that points at it.
 * OpenAddEditWorkspaceWizard gets its services from Splat's Locator and asks the wizard service
 * for an AddEditServiceData result. It then checks the title and folder name, and does the folder,
 * image and metadata file work inside an impersonated Task.Run block. After that it builds a
 * PresentationModel and passes it to the presentation IO service. A local function looks in the
 * current tab's presentation list for a stage on the same workspace path; outside edit mode it
 * offers to start that stage instead. Finally the workspace's parent folder is moved to the front
 * of the recent-folders list in PlayerSettings and the settings are saved.
 */
using DynamicData;
using DynamicData.Binding;
using Ookii.Dialogs.Wpf;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Fennedor.Helpers;
using Fennedor.Reactiv;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Dialogs.AddEditWorkspace;
using Fennedor.Services;
using Path = System.IO.Path;
using IO = Fennedor.Helpers.IO;
using Newtonsoft.Json;
using Fennedor.Reactiv.Views;
using Fennedor.Services.Tools;
using System.IO;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Application = System.Windows.Application;

namespace Fennedor.Reactiv.ViewModels
{
    public partial class MainMenuViewModel
    {
        /// <summary>
        /// Chooses how the wizard behaves. NewWorkspaceFromFolder adds a duplicate-stage check
        /// before the wizard opens. NewWorkspace always creates the folder and saves with
        /// AddEditMode.Add. EditExitingWorkspace turns off the duplicate-stage prompt, reuses the
        /// existing stage file, and saves with AddEditMode.Edit.
        /// </summary>
        public enum WorkspaceEditMode
        {
            NewWorkspace,
            NewWorkspaceFromFolder,
            EditExitingWorkspace,
        }

        /// <summary>
        /// Returns false if an existing stage takes over, the wizard is cancelled, the name or
        /// folder fails validation, or folder preparation fails. Returns true once the stage and
        /// settings have been saved. In edit mode, path must be the current workspace root, because
        /// it is used to find the stage being edited.
        /// </summary>
        public async Task<bool> OpenAddEditWorkspaceWizard(string path, WorkspaceEditMode workspaceEditMode, string description, string title = null)
        {
            var presentationIOService = Locator.Current.GetService<PresentationIOService>();
            var library = Locator.Current.GetService<LibraryViewModel>();
            var scvm = Locator.Current.GetService<IShellContentViewModel>();
            var addEditWorkspace = Locator.Current.GetService<IAddEditWorkspaceService>();
            var settings = Locator.Current.GetService<PlayerSettings>();

            AddEditServiceData result = null;

            // The check runs before the wizard opens, so that choosing a folder that already has a
            // stage offers to start that stage rather than creating a second one.
            if (workspaceEditMode == WorkspaceEditMode.NewWorkspaceFromFolder)
            {
                if (await CheckIfStageFileAlreadyExistInThisPath(path))
                {
                    return false;
                }
            }

            // A non-blank path opens the wizard already filled with that folder, description, mode
            // and optional title. A blank path opens an empty creation wizard.
            if (!string.IsNullOrWhiteSpace(path))
            {
                result = await addEditWorkspace.EditOrCreateWorkspaceFromExistingFolder(Application.Current.MainWindow, AppInfo.Instance.CurrentAppBranding, path, description, workspaceEditMode, title);
            }
            else
            {
                result = await addEditWorkspace.CreateNewWorkspace(Application.Current.MainWindow, AppInfo.Instance.CurrentAppBranding);
            }

            // A null result and an unfinished wizard are both treated as a cancel.
            if (result == null) return false;

            if (!result.WizardCompleted)
            {
                return false;
            }

            var messageBoxService = Locator.Current.GetService<IStandardMessageBoxService>();
            // Outer whitespace is removed first, then every trailing dot. For example, " Demo.. "
            // becomes "Demo". The reserved blank-project title is compared against this normalized
            // form.
            var normalizedTitle = (result.Title ?? string.Empty).Trim().TrimEnd('.');
            if (string.IsNullOrWhiteSpace(normalizedTitle) ||
                normalizedTitle == AppInfo.BLANK_PROJECT_TITLE)
            {
                // If no message box service is registered, the check still fails; it just shows
                // nothing.
                if (messageBoxService != null)
                {
                    await messageBoxService.ShowMessageBoxAsync(
                        LocalizationProviderHelper.GetLocalizedValue<string>("FileSystemError"),
                        "Workspace name is invalid or reserved.",
                        StandardMessageBoxButton.OK,
                        StandardMessageBoxImage.Warning);
                }

                return false;
            }

            // Each disallowed character is shown quoted and separated by spaces, so two hits such
            // as ? and * read as '?' '*'.
            var invalidNameChars = WorkspaceNameValidation.GetDisallowedChars(normalizedTitle);
            if (invalidNameChars.Length > 0)
            {
                if (messageBoxService != null)
                {
                    await messageBoxService.ShowMessageBoxAsync(
                        LocalizationProviderHelper.GetLocalizedValue<string>("FileSystemError"),
                        "Workspace name contains unsupported characters: " +
                        string.Join(" ", invalidNameChars.Select(c => $"'{c}'")),
                        StandardMessageBoxButton.OK,
                        StandardMessageBoxImage.Warning);
                }

                return false;
            }

            // Trailing separators are trimmed first because GetFileName returns an empty string
            // for a path ending in a separator. For example, D:\Work\Alpha\ gives "Alpha". Only
            // this last folder name is checked, not the parent folders.
            var workspaceFolderPath = result.WorkspacePath ?? string.Empty;
            var workspaceFolderName = string.IsNullOrWhiteSpace(workspaceFolderPath)
                ? string.Empty
                : Path.GetFileName(workspaceFolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            var invalidFolderChars = WorkspaceNameValidation.GetDisallowedChars(workspaceFolderName);
            if (invalidFolderChars.Length > 0)
            {
                if (messageBoxService != null)
                {
                    await messageBoxService.ShowMessageBoxAsync(
                        LocalizationProviderHelper.GetLocalizedValue<string>("FileSystemError"),
                        "Workspace folder path contains unsupported characters: " +
                        string.Join(" ", invalidFolderChars.Select(c => $"'{c}'")),
                        StandardMessageBoxButton.OK,
                        StandardMessageBoxImage.Warning);
                }

                return false;
            }

            // The wizard may return a different folder than the one passed in, so the duplicate
            // check runs again on the final path. In edit mode this check never blocks.
            if (await CheckIfStageFileAlreadyExistInThisPath(result.WorkspacePath))
            {
                return false;
            }

            if (result.WizardCompleted)
            {
                // This default preview is a pack URI into the resources assembly. It is replaced
                // below only when a folder image was chosen.
                string previewImage = new Uri("pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/presentation_preview_default.png").ToString();
                // Assigned inside the impersonated block and read afterwards when the sheet
                // background is built.
                string destBGImagePath = "";

                // The file work runs on a worker thread inside IO.Workspace.Impersonate. The
                // lambda returns false only when the workspace folder cannot be created or
                // reached. Image and metadata errors inside it are only logged and still give
                // true.
                if (!await Task.Run(async () => await Fennedor.Helpers.IO.Workspace.Impersonate(async () =>
                    {
                        // A new workspace always has its folder created. Any exception is logged,
                        // shown as an error, and stops the whole operation.
                        if (workspaceEditMode == WorkspaceEditMode.NewWorkspace)
                        {
                            try
                            {
                                await IO.Directory.CreateDirectoryAsync(result.WorkspacePath); //creates if missing
                            }
                            catch (Exception e)
                            {
                                LogHost.Default.Error(e, "Workspace folder creation failed: " + result.WorkspacePath, "OpenAddEditWorkspaceWizard");
                                await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("AddFolder"),
                                        LocalizationProviderHelper.GetLocalizedValue<string>("FileSystemError"),
                                        StandardMessageBoxButton.OK,
                                        StandardMessageBoxImage.Error);
                                return false;
                            }
                        }
                        else
                        {
                            // For the other modes, a missing folder is created only when its
                            // parent exists. For example, D:\Work\Alpha is created if D:\Work
                            // exists. If D:\Work is also missing, an inaccessible-folder error is
                            // shown and false is returned.
                            if (!await IO.Directory.ExistsAsync(result.WorkspacePath))
                            {
                                //if parent exists, it means user selected a root folder instead of an existing/new workspace folder: So CREATE
                                string parent = Path.GetDirectoryName(result.WorkspacePath);

                                if (!string.IsNullOrWhiteSpace(parent) && await IO.Directory.ExistsAsync(parent))
                                {
                                    try
                                    {
                                        await IO.Directory.CreateDirectoryAsync(result.WorkspacePath);
                                    }
                                    catch (Exception e)
                                    {
                                        LogHost.Default.Error(e, "Workspace folder creation failed: " + result.WorkspacePath, "OpenAddEditWorkspaceWizard");
                                        await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("AddFolder"),
                                               LocalizationProviderHelper.GetLocalizedValue<string>("FileSystemError"),
                                               StandardMessageBoxButton.OK,
                                               StandardMessageBoxImage.Error);
                                        return false;
                                    }
                                }
                                else
                                {
                                    await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("FolderInaccessable"),
                                            LocalizationProviderHelper.GetLocalizedValue<string>("FileSystemError"),
                                            StandardMessageBoxButton.OK,
                                            StandardMessageBoxImage.Error);
                                    return false;
                                }
                            }

                        }

                        // With no folder image chosen, every known folder image name is deleted
                        // from the workspace root, so an earlier image is not shown again. The
                        // first failure ends the loop and is only logged.
                        if (string.IsNullOrWhiteSpace(result.FolderImagePath))
                        {
                            try
                            {
                                foreach (var name in ReactivSuite.FolderImageNames)
                                {
                                    string overlayFile = Path.Combine(result.WorkspacePath, name);
                                    if (IO.File.Exists(overlayFile))
                                        IO.File.Delete(overlayFile);
                                }
                            }
                            catch (Exception e)
                            {
                                LogHost.Default.Error(e.Message, "OpenAddEditWorkspaceWizard");
                            }
                        }

                        // Same clean-up for background images when the wizard returned no
                        // background.
                        if (string.IsNullOrWhiteSpace(result.WorkspaceBackgroundPath))
                        {
                            try
                            {
                                foreach (var name in ReactivSuite.BackgroundImageNames)
                                {
                                    string overlayFile = Path.Combine(result.WorkspacePath, name);
                                    if (IO.File.Exists(overlayFile))
                                        IO.File.Delete(overlayFile);
                                }
                            }
                            catch (Exception e)
                            {
                                LogHost.Default.Error(e.Message, "OpenAddEditWorkspaceWizard");
                            }
                        }

                        // If either the branding image or the background was cleared, the stored
                        // branding variants and the cached folderData.fo metadata are deleted. One
                        // exception stops the remaining deletes, including the metadata file, and
                        // is only logged.
                        if (result.WorkspaceFolderDataModel != null)
                        {
                            if (string.IsNullOrWhiteSpace(result.WorkspaceFolderDataModel.BrandingImagePath) || string.IsNullOrWhiteSpace(result.WorkspaceBackgroundPath))
                            {
                                //Clear Meta data about branding image
                                try
                                {
                                    foreach (var image in ReactivSuite.ImageFiles)
                                    {
                                        // Each ImageFiles entry is appended to the fixed
                                        // background_brandingImage prefix, which gives one
                                        // candidate file name for each entry.
                                        string destBrandingImagePath = Path.Combine(result.WorkspacePath, "background_brandingImage" + image);
                                        IO.File.Delete(destBrandingImagePath);
                                    }

                                    var cacheFolder = ReactivSuite.GetCacheFolderPath(result.WorkspacePath);

                                    var destMetaFilePath = Path.Combine(cacheFolder, "folderData.fo");
                                    IO.File.Delete(destMetaFilePath);

                                }
                                catch (Exception e)
                                {
                                    LogHost.Default.Error(e.Message, "OpenAddEditWorkspaceWizard");
                                }
                            }
                        }

                        // The chosen folder image is copied to the root as folder plus its
                        // extension, in lower case; for example C:\Pics\Logo.PNG becomes
                        // <workspace>\folder.png. The copy is skipped when the source is missing
                        // or already is that destination, compared without case.
                        if (!string.IsNullOrWhiteSpace(result.FolderImagePath)) //Move to workspace root
                        {
                            var newFolderExt = Path.GetExtension(result.FolderImagePath);
                            var destFolderImagePath = Path.Combine(result.WorkspacePath, ("folder" + newFolderExt).ToLower());
                            if ((await IO.File.ExistsAsync(result.FolderImagePath)) && !(result.FolderImagePath.Equals(destFolderImagePath, StringComparison.OrdinalIgnoreCase)))
                            {
                                try
                                {
                                    await IO.File.CopyAsync(result.FolderImagePath, destFolderImagePath, true);

                                    // After a successful copy, folder image files with any other
                                    // extension are removed, so only the new image's extension
                                    // remains.
                                    foreach (var name in ReactivSuite.FolderImageNames)
                                    {
                                        if (!newFolderExt.Equals(Path.GetExtension(name), StringComparison.OrdinalIgnoreCase))
                                        {
                                            string overlayFile = Path.Combine(result.WorkspacePath, name);
                                            if (IO.File.Exists(overlayFile))
                                                IO.File.Delete(overlayFile);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    LogHost.Default.Error(e.Message, "OpenAddEditWorkspaceWizard");
                                }

                            }

                            // The preview points at the destination even when the copy was skipped
                            // or failed.
                            previewImage = destFolderImagePath; //also set the preview image!
                        }


                        // Computed before the background check, so it is always set. With no
                        // background, GetExtension gives nothing and the path is
                        // <workspace>\background with no extension, which is still used as the
                        // sheet background below.
                        destBGImagePath = Path.Combine(result.WorkspacePath, ("background" + Path.GetExtension(result.WorkspaceBackgroundPath)).ToLower());

                        //Background image
                        if (!string.IsNullOrWhiteSpace(result.WorkspaceBackgroundPath))
                        {
                            // Follows the folder image pattern: copy to background plus the
                            // lowered extension, then delete background files with other
                            // extensions.
                            var newFolderExt = Path.GetExtension(result.WorkspaceBackgroundPath);

                            if ((await IO.File.ExistsAsync(result.WorkspaceBackgroundPath)) && !(result.WorkspaceBackgroundPath.Equals(destBGImagePath, StringComparison.OrdinalIgnoreCase)))
                            {
                                try
                                {
                                    await IO.File.CopyAsync(result.WorkspaceBackgroundPath, destBGImagePath, true);

                                    foreach (var name in ReactivSuite.BackgroundImageNames)
                                    {
                                        if (!newFolderExt.Equals(Path.GetExtension(name), StringComparison.OrdinalIgnoreCase))
                                        {
                                            string overlayFile = Path.Combine(result.WorkspacePath, name);
                                            if (IO.File.Exists(overlayFile))
                                                IO.File.Delete(overlayFile);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    LogHost.Default.Error(e.Message, "OpenAddEditWorkspaceWizard");
                                }

                            }

                            //Branding Image
                            if (!string.IsNullOrWhiteSpace(result.WorkspaceFolderDataModel?.BrandingImagePath))
                            {
                                // The branding target is the background target without its
                                // extension, plus BrandingImageSuffix and the branding image's own
                                // extension. For example, background.jpg with a .png branding
                                // image gives background + suffix + .png. Branding is only handled
                                // when a background is set.
                                newFolderExt = Path.GetExtension(result.WorkspaceFolderDataModel.BrandingImagePath);

                                string destBrandingImagePath = (Path.ChangeExtension(destBGImagePath, null)) + ReactivSuite.BrandingImageSuffix + Path.GetExtension(result.WorkspaceFolderDataModel.BrandingImagePath);

                                if ((await IO.File.ExistsAsync(result.WorkspaceFolderDataModel.BrandingImagePath))
                                    && !(result.WorkspaceFolderDataModel.BrandingImagePath.Equals(destBrandingImagePath, StringComparison.OrdinalIgnoreCase)))
                                {
                                    try
                                    {
                                        await IO.File.CopyAsync(result.WorkspaceFolderDataModel.BrandingImagePath, destBrandingImagePath, true);

                                        foreach (var name in ReactivSuite.ImageFiles)
                                        {
                                            // Branding files with any other extension are deleted,
                                            // so only the new branding image's extension remains.
                                            if (!newFolderExt.Equals(Path.GetExtension(name), StringComparison.OrdinalIgnoreCase))
                                            {
                                                string staleBrandingImagePath = Path.Combine(result.WorkspacePath, "background_brandingImage" + name);
                                                IO.File.Delete(staleBrandingImagePath);

                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        LogHost.Default.Error(e.Message, "OpenAddEditWorkspaceWizard");
                                    }
                                }

                                // When branding is set, background files whose extension differs
                                // from the chosen background are removed again. This loop runs
                                // whether or not the background copy above succeeded.
                                try
                                {
                                    foreach (var name in ReactivSuite.BackgroundImageNames)
                                    {
                                        if (!Path.GetExtension(result.WorkspaceBackgroundPath).Equals(Path.GetExtension(name), StringComparison.OrdinalIgnoreCase))
                                        {
                                            string imagePath = Path.Combine(result.WorkspacePath, name);
                                            if (IO.File.Exists(imagePath))
                                                IO.File.Delete(imagePath);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    LogHost.Default.Error(e.Message, "OpenAddEditWorkspaceWizard");
                                }
                            }

                            // The folder data model is written to folderData.fo in the workspace
                            // cache folder, and the cache folder is created if needed. This runs
                            // only when a background is set, so clearing the background relies on
                            // the earlier delete.
                            try
                            {
                                var cacheFolder = ReactivSuite.GetCacheFolderPath(result.WorkspacePath);

                                var destMetaFilePath = Path.Combine(cacheFolder, "folderData.fo");

                                if (!IO.Directory.Exists(cacheFolder))
                                {
                                    await IO.Directory.CreateDirectoryAsync(cacheFolder);
                                }

                                // TypeNameHandling.All writes .NET type names into the JSON, so
                                // the same settings must be used to read the file back into the
                                // same derived types.
                                string folderConfigData = JsonConvert.SerializeObject(result.WorkspaceFolderDataModel, Formatting.Indented, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All });

                                if (folderConfigData != null)
                                {
                                    await IO.File.WriteAllTextAsync(destMetaFilePath, folderConfigData);
                                }
                            }
                            catch (Exception e)
                            {
                                LogHost.Default.Error(e, "Error saving workspace BG overlay meta data", "OpenAddEditWorkspaceWizard");
                            }
                        }

                        // Reached on every path that got the workspace folder in place; later file
                        // errors have already been logged.
                        return true;

                    })))
                {
                    // Only reached when the folder could not be created or reached.
                    scvm.DeQueueIsBusy(settings);
                    return false;
                }

                // Guests save stages under the public projects folder; signed-in users save them
                // under their own data folder.
                string newPresentationPath = (AppInfo.Instance.ActiveUser is GuestUser ? AppInfo.Instance.PublicProjectsRootFolder : AppInfo.Instance.ActiveUser.MyReactivDataFolder);
                // Uses the raw wizard title, not the trimmed one checked above, so a title of
                // "Alpha." still gives a file named Alpha..stage.
                string stageTitle = (!string.IsNullOrWhiteSpace(result.Title)) ? result.Title : title; //title can override original title when saving stage
                PresentationModel selectedPres = null; // initialized only for editing
                string newPresentationFullPath;

                if (workspaceEditMode == WorkspaceEditMode.EditExitingWorkspace)
                {
                    // Refresh Model
                    var vm = Locator.Current.GetService<MainMenuViewModel>();
                    // Looks only in the list for the tab currently selected, public or private.
                    var presentations = (AppInfo.Instance.CurrentWorkspaceTab == Fennedor.Reactiv.Enums.WorkspaceTabEnum.Public) ? vm.PublicPresentations.Items : vm.PrivatePresentations.Items;
                    // Matches on the original path argument, not the wizard result, so a stage
                    // stays found even if the wizard moved the workspace to another folder.
                    selectedPres = presentations
                        .FirstOrDefault(x => (x.RootProjectPaths.Count > 0 && PathsEqual(x.RootProjectPaths[0], path))); // path is the actual workspace path in editing scenario

                    // If no match is found, or the match has no file name, the stage is written to
                    // the default location. That creates a separate file instead of updating the
                    // old one.
                    if (selectedPres == null || string.IsNullOrWhiteSpace(selectedPres.FullName))
                    {
                        // Loaded model not yet up to date for some reason? try using file saved in defaut location for now
                        newPresentationFullPath = Path.Combine(newPresentationPath, stageTitle + ".stage");
                    }
                    else
                    {
                        // Reusing the found file and its folder means saving overwrites the
                        // existing stage in place.
                        newPresentationFullPath = selectedPres.FullName;
                        var presFolder = Path.GetDirectoryName(selectedPres.FullName);
                        if (!string.IsNullOrWhiteSpace(presFolder))
                        {
                            newPresentationPath = presFolder;
                        }
                    }
                }
                else
                {
                    // For example, root D:\Data with title Alpha gives D:\Data\Alpha.stage.
                    newPresentationFullPath = Path.Combine(newPresentationPath, stageTitle + ".stage");
                }

                // Builds a stage with one sheet, whose background is the copied background image
                // and whose library holds one folder: the workspace. ShortName is given the same
                // full path as FullName.
                var newPres = new PresentationModel
                {
                    CreatedTime = DateTime.Now,
                    LastOpenedDate = DateTime.Now,
                    Type = PresentationType.Normal,
                    GridAlignEnable = true,
                    FullName = newPresentationFullPath,
                    ShortName = newPresentationFullPath,
                    FullRoot = newPresentationPath,
                    RootProjectPaths = { result.WorkspacePath }, //the current default root workspace folder of the newly created stage
                    Title = stageTitle,
                    Description = result.Description,
                    UserName = AppInfo.Instance.ActiveUser.UserName,
                    PreviewImage = previewImage,
                    AllowDelete = true,
                    AllowMods = true,
                    Sheets = new List<PresentationSheetModel>
                    {
                        new PresentationSheetModel
                        {
                            Background = new PresentationBackgroundModel
                            {
                                Background = new PresentationImageModel
                                {
                                    Source = destBGImagePath,
                                }
                            },
                            Items = new List<PresentationLibraryModel>
                            {
                                new PresentationLibraryModel
                                {
                                    Folders =new List<PresentationFolderModel>
                                    {
                                        new PresentationFolderModel { Path = result.WorkspacePath }
                                    }
                                },
                            }
                        }
                    }
                };

                // Only NewWorkspace saves as Add. NewWorkspaceFromFolder and EditExitingWorkspace
                // both save as Edit.
                if (workspaceEditMode == WorkspaceEditMode.NewWorkspace)
                {
                    await presentationIOService.ProcessSavePresentationAccessCheckOnly(library, newPres, AddEditMode.Add, false);
                }
                else
                {
                    await presentationIOService.ProcessSavePresentationAccessCheckOnly(library, newPres, AddEditMode.Edit, false);
                }

                // Update recently used workspace parent folders
                var parentFolder = Path.GetDirectoryName(result.WorkspacePath);
                // Remove-then-insert keeps each folder once with the newest first. For example,
                // [B, A, C] after using A becomes [A, B, C]. Contains uses the list's own
                // equality.
                if (settings.RecentWorkspaceParentFolders.Contains(parentFolder))
                {
                    settings.RecentWorkspaceParentFolders.Remove(parentFolder);
                }
                settings.RecentWorkspaceParentFolders.Insert(0, parentFolder);
                // The settings are saved after the list changes, so the reorder is stored.
                await settings.SaveAsync();
            }

            // Clears the busy state on the success path.
            scvm.DeQueueIsBusy(settings);
            return true;

            // Returns true only when a stage whose first root path matches inputPath exists and
            // the mode is not EditExitingWorkspace. The caller then stops, whether the user picked
            // OK and the stage started or picked Cancel. In edit mode a match is expected and the
            // function returns false.
            async Task<bool> CheckIfStageFileAlreadyExistInThisPath(string inputPath)
            {
                var vm = Locator.Current.GetService<MainMenuViewModel>();

                // Like the edit lookup, this checks only the current tab's list, so a stage listed
                // under the other tab is not found.
                var presentations = (AppInfo.Instance.CurrentWorkspaceTab == Fennedor.Reactiv.Enums.WorkspaceTabEnum.Public) ? vm.PublicPresentations.Items : vm.PrivatePresentations.Items;
                var alreadyFoundExistingPresentation = presentations
                    .FirstOrDefault(x => (x.RootProjectPaths.Count > 0 && PathsEqual(x.RootProjectPaths[0], inputPath))); //inputPath is always assumed to be the root or workspace path (same same here!)

                if ((alreadyFoundExistingPresentation != null))
                {
                    if (workspaceEditMode != WorkspaceEditMode.EditExitingWorkspace)
                    {
                        var sectionText = LocalizationProviderHelper.GetLocalizedValue<string>("StartPresentation");

                        // The Whiteboard app asks about entering the whiteboard instead of
                        // starting a presentation.
                        if (AppInfo.Instance.CurrentApp == AppID.Whiteboard)
                        {
                            sectionText = LocalizationProviderHelper.GetLocalizedValue<string>("EnterWhiteboard");
                        }

                        // The prompt is shown through UIThreadHelper, because this function can
                        // run after awaits that may have left the UI thread. Only OK starts the
                        // stage.
                        if (await UIThreadHelper.RunAsync(() =>
                            {
                                var message =
                                    $"There is an existing Presentation found in {inputPath} exist.... {sectionText} ?";
                                var caption = "Existing Presentation";
                                var buttons = StandardMessageBoxButton.OKCancel;
                                var image = StandardMessageBoxImage.Information;
                                String[] buttonsLabels = null;

                                return Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(
                                    message,
                                    caption,
                                    buttons,
                                    image,
                                    isModal: true);
                            }) == StandardMessageBoxResult.OK)
                        {
                            // Awaiting the command's execution waits for StartPresentation to
                            // finish before this function returns true.
                            await vm.StartPresentation.Execute(alreadyFoundExistingPresentation);

                        }

                        return true;
                    }
                }

                return false;
            }
        }


    }
}

/*
 * Saves presentation models to disk for a library view model, removes workspace folders from that
 * library, and opens folders in Windows Explorer. Both save methods run their work inside the
 * active user's Impersonate call. They check folder access, call Presentation.SaveToFileAsync and,
 * unless dialogs are skipped, show a Yes/No popup that offers to start the presentation; on wall
 * SKUs that popup is placed near the most recent trigger. After a successful save, and once
 * impersonation has returned, a PresentationEvent carrying the add/edit mode is sent on the
 * ReactiveUI MessageBus. The only mutable state is the path of the last removed scribble storage
 * folder: ProcessDeletePresentationFolder sets it and the next ProcessSavePresentation consumes
 * it.
 */
using Ookii.Dialogs.Wpf;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Scribble.Events;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services;
using Fennedor.Views;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// The scribble path handoff between delete and save lives in an instance field, so it only
    /// works when both calls go through the same instance of this service.
    /// </summary>
    public class PresentationIOService : IEnableLogger
    {

        /// <summary>
        /// Empty means nothing is pending. ProcessDeletePresentationFolder sets it when the removed
        /// folder held scribble data, and CheckScribbleDataDefaultPath clears it once that path no
        /// longer has a scribble data folder.
        /// </summary>
        private string lastScribbleDataPath = string.Empty;
        private readonly PlayerSettings PlayerSettings = Locator.Current.GetService<PlayerSettings>();

        public PresentationIOService()
        {

        }
        /// <summary>
        /// Removes a folder from the library through UIThreadHelper.RunAsync and keeps the list
        /// usable afterwards: it is never left empty, and a single remaining folder is marked as
        /// the default. A null item returns at once without touching the library.
        /// </summary>
        public async Task ProcessDeletePresentationFolder(FolderViewModel item, LibraryViewModel lvm)
        {
            if (item == null)
            {
                return;
            }

            await UIThreadHelper.RunAsync(() =>
            {
                // An item that is not in the collection changes nothing, and that includes the
                // remembered scribble path.
                if (lvm.Folders.Contains(item))
                {
                    if (item.IsScribbleStorageFolder)
                    {
                        lastScribbleDataPath = item.Path;
                    }

                    lvm.Folders.Remove(item);
                    // Removing the last folder leaves a placeholder with a null AbsolutePath. Its
                    // path can be edited only when the active user is not a CloudUser.
                    if (lvm.Folders.Count <= 0)
                    {
                        FolderViewModel vm = new FolderViewModel
                        {
                            AbsolutePath = null,
                            CanEditWorkspacePath = AppInfo.Instance.ActiveUser is Models.UserManagement.CloudUser ? false : true
                        };
                        lvm.Folders.Add(vm);
                    }

                    // This also runs when exactly one real folder is left, so that survivor
                    // becomes the default folder, not only the new placeholder.
                    if (lvm.Folders.Count == 1)
                    {
                        lvm.Folders[0].DefaultFolder = true;
                    }
                }
            });

        }

        /// <summary>
        /// Accepts a title that is not null, empty or whitespace and is not exactly
        /// AppInfo.BLANK_PROJECT_TITLE; the comparison is ordinal and case-sensitive. The lvm
        /// argument is not read. ProcessSavePresentation applies the same rule inline.
        /// </summary>
        public bool ProcessCheckTitle(LibraryViewModel lvm, PresentationModel presentation)
        {
            if (string.IsNullOrWhiteSpace(presentation.Title))
            {
                return false;
            }

            if (presentation.Title.Equals(AppInfo.BLANK_PROJECT_TITLE))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A shorter save path that skips the folder-count, title and scribble-path checks of
        /// ProcessSavePresentation. It writes the presentation as it is, without computing
        /// FullName, ShortName or FullRoot, then follows the same dialog, root-path and event
        /// steps.
        /// </summary>
        public async Task<bool> ProcessSavePresentationAccessCheckOnly(LibraryViewModel lvm, PresentationModel presentation, AddEditMode addEditMode = AddEditMode.Add, bool skipDialogs = false)
        {
            bool result = await AppInfo.Instance.ActiveUser.Impersonate<Task<bool>>(async () =>
            {
                var smbs = Locator.Current.GetService<IStandardMessageBoxService>();
                var mainMenuViewModel = Locator.Current.GetService<MainMenuViewModel>();

                // Write permission on every library folder is the only gate before the file is
                // written.
                if (!CheckIfFolderIsAccessable(lvm, smbs))
                {
                    return false;
                }

                bool success = false;
                try
                {
                    await Presentation.SaveToFileAsync(presentation);
                    success = true;
                }
                catch (Exception e)
                {
                    // On a failed write the error is logged and false is returned straight away,
                    // so no dialog is shown and no PresentationEvent is sent.
                    this.Log().Error(e, "Save Presentation Error");
                    return false;
                }

                if (!skipDialogs)
                {
                    string message;
                    if (success)
                    {
                        message = LocalizationProviderHelper.GetLocalizedValue<string>("SaveSuccessful");
                    }
                    else
                    {
                        message = LocalizationProviderHelper.GetLocalizedValue<string>("SaveFailed");
                    }

                    await Task.Delay(1);
                    StandardMessageBoxResult sbmResult = await UIThreadHelper.RunAsync(async () =>
                    {
                        UiPlacement.EnsureHooked();

                        bool isWall = AppInfo.Instance != null && AppInfo.Instance.IsWallSku;

                        var dlg = new PopupMessageBox
                        {
                            Title = message,
                            Text = LocalizationProviderHelper.GetLocalizedValue<string>("StartPresentation"),
                            UseButtonIcons = true,
                            ImageKind = StandardMessageBoxImage.Question,
                            MessageBoxButtons = StandardMessageBoxButton.YesNo
                        };

                        // The owner is the first active application window, or the main window
                        // when none is active. It can be null when no application or window
                        // exists.
                        var owner = Application.Current?.Windows?.OfType<Window>().FirstOrDefault(w => w.IsActive)
                                   ?? Application.Current?.MainWindow;

                        // Off the wall SKU the popup is centered on the owner, and any custom
                        // callback is cleared.
                        if (!isWall && owner != null)
                        {
                            dlg.Placement = PlacementMode.Center;
                            dlg.PlacementTarget = owner;
                            dlg.CustomPopupPlacementCallback = null;
                        }

                        // Custom placement needs three things: a trigger rectangle recorded within
                        // the last 15 seconds, a rectangle that is not empty, and an owner. On a
                        // wall SKU without them, the placement properties are left as the popup
                        // already has them.
                        if (isWall
                            && UiPlacement.TryGetLastTriggerRectScreen(TimeSpan.FromSeconds(15), out var recentSource, out var rectScreen)
                            && rectScreen != Rect.Empty && owner != null)
                        {
                            try
                            {
                                // Converts the trigger's screen rectangle into coordinates
                                // relative to the owner. For example, an owner origin of (100,50)
                                // and a trigger at (300,200) give a top-left of (200,150).
                                var ownerOriginScreen = owner.PointToScreen(new Point(0, 0));
                                var buttonTopLeft = new Point(rectScreen.Left - ownerOriginScreen.X, rectScreen.Top - ownerOriginScreen.Y);
                                // The width and height are raised to at least 1, so a degenerate
                                // rectangle still gives a usable anchor.
                                var buttonSize = new Size(Math.Max(1, rectScreen.Width), Math.Max(1, rectScreen.Height));

                                dlg.PlacementTarget = owner;
                                dlg.Placement = PlacementMode.Custom;

                                dlg.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
                                {
                                    // The popup is centered horizontally on the trigger. For
                                    // example, an 80 px trigger at x=200 with a 300 px popup gives
                                    // 200 + (80 - 300) / 2 = 90.
                                    double desiredX = buttonTopLeft.X + (buttonSize.Width - popupSize.Width) / 2.0;

                                    double belowY = buttonTopLeft.Y + buttonSize.Height + 10;
                                    double aboveY = buttonTopLeft.Y - popupSize.Height - 10;
                                    // The popup goes 10 px below the trigger if it fits within the
                                    // owner's height minus a 10 px margin, and otherwise 10 px
                                    // above it. For example, a 40 px trigger at y=150 with a 150
                                    // px popup in an 800 px owner gives a below position of 200,
                                    // and 200 + 150 = 350 is at most 790, so it stays below.
                                    double desiredY = (belowY + popupSize.Height <= targetSize.Height - 10) ? belowY : aboveY;

                                    // The clamps keep a 10 px margin on every edge. A clamp can
                                    // move the popup over the trigger when neither the space above
                                    // nor the space below is enough.
                                    if (desiredX < 10) desiredX = 10;
                                    if (desiredX + popupSize.Width > targetSize.Width - 10)
                                        desiredX = targetSize.Width - popupSize.Width - 10;

                                    if (desiredY < 10) desiredY = 10;
                                    if (desiredY + popupSize.Height > targetSize.Height - 10)
                                        desiredY = targetSize.Height - popupSize.Height - 10;

                                    return new[] { new CustomPopupPlacement(new Point(desiredX, desiredY), PopupPrimaryAxis.None) };
                                };
                            }
                            catch
                            {
                                dlg.PlacementTarget = owner;
                                dlg.Placement = PlacementMode.Center;
                                dlg.CustomPopupPlacementCallback = null;
                            }
                        }

                        return await dlg.ShowAsync();
                    });

                    // Gives the presentation the first library folder as its root project path
                    // when it has none, provided that folder has a non-blank path. This happens
                    // before StartPresentation runs.
                    if (presentation.RootProjectPaths.Count == 0 && lvm.Folders != null && lvm.Folders.Count > 0 && !string.IsNullOrWhiteSpace(lvm.Folders[0].AbsolutePath))
                    {
                        presentation.RootProjectPaths.Add(lvm.Folders[0].AbsolutePath);
                    }

                    if (sbmResult == StandardMessageBoxResult.Yes)
                    {
                        // The command runs with empty success and error handlers, so anything it
                        // reports is discarded here.
                        mainMenuViewModel.StartPresentation.Execute(presentation).Subscribe(_ => { }, _ => { });
                    }
                }

                return success;
            });
            
            // The event is sent outside the impersonated block, and only when the save returned
            // true.
            if (result)
            {
                MessageBus.Current.SendMessage(new Fennedor.Reactiv.Scribble.Events.PresentationEvent(presentation, addEditMode));
            }
            
            return result;
        }

        /// <summary>
        /// The full save. It checks the library and title, applies the pending scribble path,
        /// checks write access, works out the file location the first time a new presentation is
        /// saved, writes the file, and then follows the same dialog and event steps as
        /// ProcessSavePresentationAccessCheckOnly.
        /// </summary>
        public async Task<bool> ProcessSavePresentation(LibraryViewModel lvm, PresentationModel presentation, AddEditMode addEditMode = AddEditMode.Add, bool skipDialogs = false)
        {
            bool result = await AppInfo.Instance.ActiveUser.Impersonate<Task<bool>>(async () =>
            {
                var smbs = Locator.Current.GetService<IStandardMessageBoxService>();
                var mainMenuViewModel = Locator.Current.GetService<MainMenuViewModel>();

                // An empty folder list stops the save; the warning box is shown only when dialogs
                // are allowed.
                if (lvm.Folders.Count < 1)
                {
                    if (!skipDialogs)
                    {
                        await smbs.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("FolderRequired"),
                        StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning, true);
                    }
                    return false;
                }

                // This is the same title rule as ProcessCheckTitle. A rejected title returns false
                // without showing any message.
                if (string.IsNullOrWhiteSpace(presentation.Title))
                {
                    return false;
                }

                if (presentation.Title.Equals(AppInfo.BLANK_PROJECT_TITLE))
                {
                    return false;
                }

                // The pending scribble path is applied before the access check, so the first
                // folder can be marked as scribble storage even when the save fails later.
                if (!CheckScribbleDataDefaultPath(lvm, smbs))
                {
                    return false;
                }

                // On SKUs other than IWB, the first folder entry must also be non-null.
                if (!AppInfo.Instance.IsIwbSku)
                {
                    if (lvm.Folders.Count < 1)
                        return false; /// Don't allow empty workspace path

                    if (lvm.Folders[0] == null)
                        return false; /// Don't allow empty workspace path
                }

                if (!CheckIfFolderIsAccessable(lvm, smbs))
                {
                    return false;
                }

                List<FolderViewModel> removeFolders = new List<FolderViewModel>();
                var acceptedMedia = Fennedor.Reactiv.Helpers.Media.GetSupportedExtensions();
                foreach (var item in removeFolders)
                {
                    await ProcessDeletePresentationFolder(item, lvm);
                }

                bool success = false;
                // Saving a presentation for the first time?
                if (addEditMode == AddEditMode.Add && string.IsNullOrEmpty(presentation.FullName))
                {
                    // For example, a FullRoot of D:\Work and a Title of Demo give
                    // D:\Work\Demo.stage. That path is passed through CreateUniquePathAsync, and
                    // the result becomes FullName.
                    string filePath = System.IO.Path.Combine(presentation.FullRoot,
                        presentation.Title + ".stage");

                    presentation.FullName = await Fennedor.Helpers.IO.Util.CreateUniquePathAsync(filePath);
                    presentation.RootPath = string.Empty; // Should be empty because it's at the root; otherwise, this will save the root path within the root path
                }

                presentation.ShortName = System.IO.Path.Combine(presentation.FullName);


                try
                {
                    // FullRoot is recomputed on every save. When RootPath is empty, Path.Combine
                    // returns FullName unchanged; when RootPath is rooted, it replaces FullName
                    // entirely.
                    presentation.FullRoot = System.IO.Path.Combine(presentation.FullName, presentation.RootPath);

                    await Presentation.SaveToFileAsync(presentation);
                    success = true;
                }
                catch (Exception e)
                {
                    // In this path a failed write is logged at Info level. False is returned, so
                    // no dialog is shown and no event is sent.
                    this.Log().Info(e, "Save Presentation");
                    return false;
                }

                if (!skipDialogs)
                {
                    string message;
                    if (success)
                    {
                        message = LocalizationProviderHelper.GetLocalizedValue<string>("SaveSuccessful");
                    }
                    else
                    {
                        message = LocalizationProviderHelper.GetLocalizedValue<string>("SaveFailed");
                    }

                    await Task.Delay(0);
                    StandardMessageBoxResult sbmResult = await UIThreadHelper.RunAsync(async () =>
                    {
                        UiPlacement.EnsureHooked();

                        bool isWall = AppInfo.Instance != null && AppInfo.Instance.IsWallSku;

                        var dlg = new PopupMessageBox
                        {
                            Title = message,
                            Text = LocalizationProviderHelper.GetLocalizedValue<string>("StartPresentation"),
                            UseButtonIcons = true,
                            ImageKind = StandardMessageBoxImage.Question,
                            MessageBoxButtons = StandardMessageBoxButton.YesNo
                        };

                        var owner = Application.Current?.Windows?.OfType<Window>().FirstOrDefault(w => w.IsActive)
                                   ?? Application.Current?.MainWindow;

                        if (!isWall && owner != null)
                        {
                            dlg.Placement = PlacementMode.Center;
                            dlg.PlacementTarget = owner;
                            dlg.CustomPopupPlacementCallback = null;
                        }

                        if (isWall
                            && UiPlacement.TryGetLastTriggerRectScreen(TimeSpan.FromSeconds(15), out var recentSource, out var rectScreen)
                            && rectScreen != Rect.Empty && owner != null)
                        {
                            try
                            {
                                var ownerOriginScreen = owner.PointToScreen(new Point(0, 0));
                                var buttonTopLeft = new Point(rectScreen.Left - ownerOriginScreen.X, rectScreen.Top - ownerOriginScreen.Y);
                                var buttonSize = new Size(Math.Max(1, rectScreen.Width), Math.Max(1, rectScreen.Height));

                                dlg.PlacementTarget = owner;
                                dlg.Placement = PlacementMode.Custom;

                                // Same placement rule as in ProcessSavePresentationAccessCheckOnly: centered on
                                // the trigger, below if it fits, otherwise above, clamped to a 10
                                // px margin.
                                dlg.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
                                {
                                    double desiredX = buttonTopLeft.X + (buttonSize.Width - popupSize.Width) / 2.0;

                                    double belowY = buttonTopLeft.Y + buttonSize.Height + 10;
                                    double aboveY = buttonTopLeft.Y - popupSize.Height - 10;
                                    double desiredY = (belowY + popupSize.Height <= targetSize.Height - 10) ? belowY : aboveY;

                                    if (desiredX < 10) desiredX = 10;
                                    if (desiredX + popupSize.Width > targetSize.Width - 10)
                                        desiredX = targetSize.Width - popupSize.Width - 10;

                                    if (desiredY < 10) desiredY = 10;
                                    if (desiredY + popupSize.Height > targetSize.Height - 10)
                                        desiredY = targetSize.Height - popupSize.Height - 10;

                                    return new[] { new CustomPopupPlacement(new Point(desiredX, desiredY), PopupPrimaryAxis.None) };
                                };
                            }
                            catch
                            {
                                dlg.PlacementTarget = owner;
                                dlg.Placement = PlacementMode.Center;
                                dlg.CustomPopupPlacementCallback = null;
                            }
                        }

                        return await dlg.ShowAsync();
                    });

                    // Same root-path rule as in ProcessSavePresentationAccessCheckOnly; it runs before
                    // StartPresentation is executed.
                    if (presentation.RootProjectPaths.Count == 0 && lvm.Folders != null && lvm.Folders.Count > 0 && !string.IsNullOrWhiteSpace(lvm.Folders[0].AbsolutePath))
                    {
                        presentation.RootProjectPaths.Add(lvm.Folders[0].AbsolutePath);
                    }

                    if (sbmResult == StandardMessageBoxResult.Yes)
                    {
                        mainMenuViewModel.StartPresentation.Execute(presentation).Subscribe(_ => { }, _ => { });
                    }
                }

                return success;
            });

            if (result)
            {
                MessageBus.Current.SendMessage(new Fennedor.Reactiv.Scribble.Events.PresentationEvent(presentation, addEditMode));
            }

            return result;
        }

        /// <summary>
        /// Returns false at the first folder whose AbsolutePath lacks write permission, and true
        /// when every folder passes or the list is empty. The message box service argument is not
        /// used.
        /// </summary>
        private bool CheckIfFolderIsAccessable(LibraryViewModel lvm, IStandardMessageBoxService smbs)
        {
            foreach (FolderViewModel folder in lvm.Folders)
            {
                if (!Fennedor.Helpers.IO.Directory.HasWritePermission(folder.AbsolutePath))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// When a scribble folder was removed earlier and the library still has folders, this marks
        /// the first folder as scribble storage. It then forgets the remembered path if that path
        /// no longer contains the scribble data folder. It returns true in every case, so its
        /// effect lies in these changes.
        /// </summary>
        private bool CheckScribbleDataDefaultPath(LibraryViewModel lvm, IStandardMessageBoxService smbs)
        {
            if (lastScribbleDataPath != string.Empty && lvm.Folders.Count >= 1)
            {
                lvm.Folders[0].IsScribbleStorageFolder = true;
                // The checked directory is the removed folder's path joined with
                // ReactivSuite.ScribbleDataFolderName.
                string directory = System.IO.Path.Combine(lastScribbleDataPath, ReactivSuite.ScribbleDataFolderName);
                if (!Fennedor.Helpers.IO.Directory.Exists(directory))
                {
                    lastScribbleDataPath = string.Empty;
                }
            }

            return true;

        }

        /// <summary>
        /// Opens the folder's AbsolutePath in Explorer on a thread-pool task. A null folder returns
        /// without doing anything.
        /// </summary>
        public async Task ProcessLaunchExplorer(FolderViewModel folder)
        {
            if (folder == null)
            {
                return;
            }

            await Task.Run(() =>
            {
                try
                {
                    // Any exception from starting Explorer is caught and ignored, so the caller
                    // gets no sign of failure.
                    Process.Start("explorer.exe", folder.AbsolutePath);
                }
                catch (Exception)
                {
                }

            });

        }

        /// <summary>
        /// The same as the folder overload, but the path is passed to Explorer as given. There is
        /// no null check, and start failures are ignored in the same way.
        /// </summary>
        public async Task ProcessLaunchExplorer(string path)
        {
            await Task.Run(() =>
            {
                try
                {
                    Process.Start("explorer.exe", path);
                }
                catch (Exception)
                {
                }

            });
        }


    }
}

/*
 * Shows a file or folder picker as a modal dialog and returns the items the user chose. Each
 * public overload turns its folder argument (model, DirectoryInfo or string) into a path string,
 * picks a selection mode, and ends in ShowDialogInternalAsync. That method stores the mode and
 * masks on the service, initializes a picker view model, sizes the window with
 * BuildWindowSettings, and shows it through the IWindowHostService resolved from Splat's locator.
 * Items come back only when the dialog closes with OK; otherwise the result is empty.
 */
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Enums;
using Splat;
using System.Windows;
using Fennedor.Services;
using Fennedor.Reactiv.ViewModels.Dialogs;

namespace Fennedor.Reactiv.Services.FileIO
{
    public class ReactivFilePickerService : Fennedor.Interfaces.IFileExplorerService
    {
        /// <summary>
        /// These two properties are overwritten by every dialog call, so they describe only the
        /// most recent one.
        /// </summary>
        public HashSet<string> FileMasks { get; private set; }
        public FileSelectionEnum SelectionMode { get; private set; }

        public Task<BaseFSModel> ShowFolderDialogAsync(ReactiveObject ownerViewModel, string title)
        {
            return ShowFolderDialogAsync(ownerViewModel, string.Empty, title);
        }

        public async Task<BaseFSModel> ShowFolderDialogAsync(ReactiveObject ownerViewModel, BaseFSModel parentFolder, string title)
        {
            // PhysicalPath wins over Path; a null folder, or one with both values null, starts the
            // dialog with an empty path.
            var initialPath = parentFolder?.PhysicalPath ?? parentFolder?.Path ?? string.Empty;
            return await ShowFolderDialogAsync(ownerViewModel, initialPath, title);
        }

        public async Task<BaseFSModel> ShowFolderDialogAsync(ReactiveObject ownerViewModel, DirectoryInfo parentFolder, string title)
        {
            var initialPath = parentFolder?.FullName ?? string.Empty;
            return await ShowFolderDialogAsync(ownerViewModel, initialPath, title);
        }

        public async Task<BaseFSModel> ShowFolderDialogAsync(ReactiveObject ownerViewModel, string parentFolder, string title)
        {
            var result = await ShowDialogInternalAsync(ownerViewModel, parentFolder, FileSelectionEnum.Folder, Helpers.FileMasks.All, title);
            // Folder mode yields the first chosen item, or the default when nothing was chosen or
            // the dialog was cancelled.
            return result.FirstOrDefault();
        }

        public async Task<List<BaseFSModel>> ShowFileDialogAsync(ReactiveObject ownerViewModel, bool singleSelect, FileMasks masks, string title)
        {
            var mode = singleSelect ? FileSelectionEnum.SingleFile : FileSelectionEnum.MultiFile;
            return await ShowDialogInternalAsync(ownerViewModel, string.Empty, mode, masks, title);
        }

        public async Task<List<BaseFSModel>> ShowFileDialogAsync(ReactiveObject ownerViewModel, bool singleSelect, DirectoryInfo parentFolder, FileMasks masks, string title)
        {
            var mode = singleSelect ? FileSelectionEnum.SingleFile : FileSelectionEnum.MultiFile;
            return await ShowDialogInternalAsync(ownerViewModel, parentFolder?.FullName ?? string.Empty, mode, masks, title);
        }

        public async Task<List<BaseFSModel>> ShowDialogAsync(ReactiveObject ownerViewModel, DirectoryInfo parentFolder, FileSelectionEnum mode, FileMasks masks, string title)
        {
            return await ShowDialogInternalAsync(ownerViewModel, parentFolder?.FullName ?? string.Empty, mode, masks, title);
        }

        private async Task<List<BaseFSModel>> ShowDialogInternalAsync(ReactiveObject ownerViewModel, string initialPath, FileSelectionEnum mode, FileMasks masks, string title)
        {
            try
            {
                // This runs inside the try, so a failure here is logged and yields an empty list
                // instead of propagating.
                Helpers.ImpersonationTempPathHelper.EnsureWritableProcessTempPath();
                SelectionMode = mode;
                // Null masks leave FileMasks null.
                FileMasks = masks?.IWBMask;

                var vm = new ReactivFilePickerViewModel();
                vm.Initialize(mode, masks, title, initialPath);

                var settings = BuildWindowSettings(vm.Title);

                var dialogResult = await Locator.Current.GetService<IWindowHostService>().ShowDialogAsync<StandardMessageBoxResult>(
                    settings,
                    ownerViewModel,
                    vm);

                if (dialogResult == StandardMessageBoxResult.OK)
                {
                    // ToList gives the caller its own list, and a null ResultItems becomes an
                    // empty one.
                    return vm.ResultItems?.ToList() ?? new List<BaseFSModel>();
                }

                return new List<BaseFSModel>();
            }
            catch (Exception e)
            {
                // This also covers a missing IWindowHostService registration: GetService then
                // returns null, and the call on it throws.
                LogHost.Default.Error(e, "Failed to show ReactivFilePicker.", "ShowDialogInternalAsync");
                return new List<BaseFSModel>();
            }
        }

        /// <summary>
        /// Sizes the dialog in logical units from the screen of the main window, or the primary
        /// screen when there is no main window.
        /// </summary>
        private static WindowHostSettings BuildWindowSettings(string title)
        {
            var ownerWindow = System.Windows.Application.Current?.MainWindow;
            var screen = ownerWindow != null ? Fennedor.Helpers.Screen.FromWindow(ownerWindow) : Fennedor.Helpers.Screen.PrimaryScreen;

            var dpi = screen?.DpiScale ?? new System.Windows.Point(1.0, 1.0);
            var workArea = screen?.WorkingArea ?? System.Windows.Rect.Empty;
            // The work area is divided by the DPI scale, e.g. 2880 wide at scale 1.5 gives 1920.
            // Without a screen or a positive scale, 1920×1080 is assumed.
            var logicalW = (workArea != System.Windows.Rect.Empty && dpi.X > 0) ? workArea.Width / dpi.X : 1920.0;
            var logicalH = (workArea != System.Windows.Rect.Empty && dpi.Y > 0) ? workArea.Height / dpi.Y : 1080.0;

            var maxW = logicalW;
            if (AppInfo.Instance != null && AppInfo.Instance.IsWallSku)
            {
                // Width is capped at 16:9 of the height, so a 1080-high area allows at most 1920.
                maxW = Math.Min(logicalW, logicalH * 16.0 / 9.0);
            }

            // The defaults are 55% of the area, held between the 400×250 floors and the area
            // itself. At 1080 high that is 594; at 400 high, 55% is 220, so the floor of 250
            // applies.
            var defaultH = Math.Min(logicalH, Math.Max(250, logicalH * 0.55));
            var defaultW = Math.Min(maxW, Math.Max(400, maxW * 0.55));

            try
            {
                var ui = AppInfo.Instance?.PlayerSettings?.ReactivFilePickerUi;
                if (ui != null)
                {
                    // Saved sizes replace the defaults under the same clamping, and non-positive
                    // values are ignored.
                    if (ui.WindowWidth.HasValue && ui.WindowWidth.Value > 0)
                    {
                        defaultW = Math.Min(maxW, Math.Max(400, ui.WindowWidth.Value));
                    }

                    if (ui.WindowHeight.HasValue && ui.WindowHeight.Value > 0)
                    {
                        defaultH = Math.Min(logicalH, Math.Max(250, ui.WindowHeight.Value));
                    }
                }
            }
            catch
            {
            }

            // MinWidth and MinHeight repeat the 400 and 250 floors used in the clamping above.
            return new WindowHostSettings
            {
                Title = title ?? string.Empty,
                ShowMaxRestoreButton = false,
                ShowMinButton = false,
                ShowFullScreenButton = false,
                SizeToContent = SizeToContent.Manual,
                Width = defaultW,
                Height = defaultH,
                MinWidth = 400,
                MinHeight = 250,
                DefaultToCenter = false,
                SaveWindowPosition = false,
                CenterOverTriggerHorizontally = true,
                EnableEnhancedTouch = false
            };
        }
    }
}

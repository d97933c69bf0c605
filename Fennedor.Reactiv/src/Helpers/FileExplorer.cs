using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using Fennedor.Interfaces;
using Fennedor.Reactiv.Models.FileIO;

namespace Fennedor.Reactiv.Helpers
{
    /// <summary>
    /// The app's folder and file pickers as paths (over IFileExplorerService, the picker dialog),
    /// and the library's "explorer" button, which opens the Windows explorer on a folder. A null
    /// path means the user picked nothing.
    /// </summary>
    public static class FileExplorer
    {
        /// <summary>While set, the picker also offers the removable drives (media on a stick).</summary>
        public static bool ShowRemovableDrives { get; set; }

        private static IFileExplorerService Service => Locator.Current.GetService<IFileExplorerService>();

        public static async Task<string> SelectFolderAsync(ReactiveObject ownerViewModel, string initialPath = null)
        {
            var folder = await Service.ShowFolderDialogAsync(ownerViewModel, initialPath ?? string.Empty, null);
            return GetPath(folder);
        }

        /// <summary>Picks a folder starting at model's folder; adminMode lets an administrator browse every drive.</summary>
        public static async Task<string> SelectFolderAsync(ReactiveObject ownerViewModel, BaseFSModel model, bool adminMode)
        {
            var oldRemovable = ShowRemovableDrives;
            ShowRemovableDrives = oldRemovable || adminMode;
            try
            {
                var folder = await Service.ShowFolderDialogAsync(ownerViewModel, model, null);
                return GetPath(folder);
            }
            finally
            {
                ShowRemovableDrives = oldRemovable;
            }
        }

        public static Task<string> SelectFileAsync(ReactiveObject ownerViewModel, FileMasks masks, string title)
        {
            return SelectFileAsync(ownerViewModel, null, masks, title);
        }

        public static async Task<string> SelectFileAsync(ReactiveObject ownerViewModel, string initialPath, FileMasks masks, string title)
        {
            var folder = string.IsNullOrWhiteSpace(initialPath) ? null : new DirectoryInfo(initialPath);
            var files = await Service.ShowFileDialogAsync(ownerViewModel, true, folder, masks, title);
            return GetPath(files?.FirstOrDefault());
        }

        /// <summary>Opens the Windows explorer on folderPath.</summary>
        public static Task ShowExplorerAsync(ReactiveObject ownerViewModel, string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || !System.IO.Directory.Exists(folderPath))
            {
                LogHost.Default.Warn($"Explorer not opened, no folder: {folderPath}");
                return Task.CompletedTask;
            }

            try
            {
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folderPath + "\"") { UseShellExecute = false });
            }
            catch (Exception e)
            {
                LogHost.Default.Error(e, "Failed to open explorer.");
            }
            return Task.CompletedTask;
        }

        private static string GetPath(BaseFSModel model)
        {
            if (model == null)
                return null;
            return string.IsNullOrEmpty(model.PhysicalPath) ? model.Path : model.PhysicalPath;
        }
    }
}

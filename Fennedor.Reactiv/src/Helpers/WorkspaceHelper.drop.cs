/*
 * Handles a drop on the shell. In copy mode, each dropped path is copied into the first root path
 * of the current presentation, recursively for folders and through the active user's file
 * operations, while the shell's copying flag is set. Otherwise the dropped files are used where
 * they lie. Each resulting file that FolderViewModel turns into an item is then placed on the
 * shell as a scatter item.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Splat;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Helpers
{
    public static partial class WorkspaceHelper
    {
        /// <summary>
        /// Files and folders dropped on the shell in a workspace: with copyToWorkspace they are first copied
        /// into the current workspace's folder (folders with their content; replaceExisting overwrites files
        /// of the same name, else those are kept), then each file the canvas can show is placed on it.
        /// </summary>
        public static async Task AddFilesAndFolders(UserControl shellView, string[] paths, bool copyToWorkspace, bool replaceExisting)
        {
            if (paths == null || paths.Length == 0)
                return;
            var user = AppInfo.Instance.ActiveUser;
            // This is null when there is no current presentation or it has no root paths. The drop
            // then falls back to the no-copy branch even when copyToWorkspace is set.
            var workspaceFolder = AppInfo.Instance.CurrentPresentation?.RootProjectPaths.FirstOrDefault();
            List<string> files;

            if (copyToWorkspace && !string.IsNullOrWhiteSpace(workspaceFolder))
            {
                files = new List<string>();
                var shell = Locator.Current.GetService<IShellContentViewModel>();
                // The flag is cleared in finally, so a failing copy does not leave it set. The
                // exception still leaves this method, and no item is placed.
                if (shell != null) shell.FileDropCopyingInProgress = true;
                try
                {
                    // Paths are copied one after another, each awaited before the next starts.
                    foreach (var path in paths)
                        await CopyIntoAsync(user, path, workspaceFolder, replaceExisting, files);
                }
                finally
                {
                    if (shell != null) shell.FileDropCopyingInProgress = false;
                }
            }
            else
            {
                // Without copying, dropped folders and paths that no longer exist are left out.
                files = paths.Where(File.Exists).ToList();
            }

            foreach (var file in files)
            {
                var item = FolderViewModel.CreateFileObject(file);
                // Files for which CreateFileObject returns null are skipped.
                if (item != null)
                    ScatterViewHelper.GenerateScatterItemFromFilePath(shellView, item);
            }
        }

        private static async Task CopyIntoAsync(Models.UserManagement.BaseUser user, string source, string destFolder, bool replaceExisting, List<string> copiedFiles)
        {
            if (Directory.Exists(source))
            {
                // Trimming the trailing separator keeps the folder name: a source ending in
                // "Photos\" gives "Photos", where GetFileName alone would return an empty string.
                var target = Path.Combine(destFolder, Path.GetFileName(source.TrimEnd('\\', '/')));
                user.Directory_CreateDirectory(target);
                foreach (var entry in Directory.EnumerateFileSystemEntries(source))
                    await CopyIntoAsync(user, entry, target, replaceExisting, copiedFiles);
            }
            else if (File.Exists(source))
            {
                var dest = Path.Combine(destFolder, Path.GetFileName(source));
                // A same-named file kept because replaceExisting is false is still added to
                // copiedFiles, so the existing file is placed on the canvas.
                if (replaceExisting || !user.File_Exists(dest))
                    await user.File_CopyAsync(source, dest, true);
                copiedFiles.Add(dest);
            }
        }
    }
}

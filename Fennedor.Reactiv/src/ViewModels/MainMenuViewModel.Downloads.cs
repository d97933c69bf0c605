using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Splat;
using Fennedor.Services.Tools.Models;
using Fennedor.Services.WindowsServices;

namespace Fennedor.Reactiv.ViewModels
{
    // The list of workspace files a phone may download (Remote Connect): the watcher calls
    // SetFileDownloadListFnF whenever a supported file in the open workspace changes.
    public partial class MainMenuViewModel
    {
        private readonly object fileDownloadListLock = new object();

        /// <summary>
        /// Fire and forget: rebuilds the download list from the open workspace's folders on a pool
        /// thread and hands it to the keyboard service. Without an open workspace nothing is sent
        /// (leaving the workspace clears the list).
        /// </summary>
        public void SetFileDownloadListFnF()
        {
            var presentation = AppInfo.Instance?.CurrentPresentation;
            if (presentation == null)
            {
                return;
            }

            var roots = presentation.RootProjectPaths.ToList();
            Task.Run(() =>
            {
                try
                {
                    // One refresh at a time, so a burst of watcher events sends complete lists in order.
                    lock (fileDownloadListLock)
                    {
                        var list = AppInfo.Instance.ActiveUser.Impersonate(() => BuildFileDownloadList(roots));
                        ServiceManager.Keyboard.UpdateDownloadList(list);
                    }
                }
                catch (Exception ex)
                {
                    LogHost.Default.Error(ex, "Failed to update the download list.", nameof(SetFileDownloadListFnF));
                }
            });
        }

        // One node per existing workspace root; below it the supported files and the folders that are
        // not the app's own (cache, thumbnails) and not hidden.
        internal static List<FileDownloadModel> BuildFileDownloadList(IEnumerable<string> rootPaths)
        {
            var list = new List<FileDownloadModel>();
            foreach (var root in rootPaths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var dir = new DirectoryInfo(root);
                if (!dir.Exists)
                {
                    continue;
                }
                list.Add(AddFolder(dir, null));
            }
            return list;
        }

        private static FileDownloadModel AddFolder(DirectoryInfo dir, FileDownloadModel parent)
        {
            var node = new FileDownloadModel { Name = dir.Name, Path = dir.FullName, IsFile = false, Parent = parent, Children = new List<FileDownloadModel>() };
            foreach (var sub in dir.GetDirectories().OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                if (sub.Attributes.HasFlag(FileAttributes.Hidden) || ReactivSuite.IsSpecialFolder(sub.Name))
                {
                    continue;
                }
                node.Children.Add(AddFolder(sub, node));
            }
            foreach (var file in dir.GetFiles().OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                if (file.Attributes.HasFlag(FileAttributes.Hidden) || !ReactivSuite.IsSupportedFile(file.FullName, false))
                {
                    continue;
                }
                node.Children.Add(new FileDownloadModel { Name = file.Name, Path = file.FullName, Size = file.Length, IsFile = true, Parent = node });
            }
            return node;
        }
    }
}

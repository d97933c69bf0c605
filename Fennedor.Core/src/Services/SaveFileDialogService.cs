/*
 * Shows the WPF SaveFileDialog on the application's dispatcher and reports the chosen path through
 * a SaveFileDialogResult. The ShowAsync overloads end in one method that sets the start folder and
 * file name from initialPath and lets SetupDialog apply caption, filter and checks. It then shows
 * the dialog inside a BeginInvoke callback and completes a TaskCompletionSource with the outcome.
 * The synchronous Show wraps that method with ASyncHelper.ToSyncFunc.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Fennedor.Helpers;
using System.Windows.Threading;
using System.Windows.Interop;
using Microsoft.Win32;

namespace Fennedor.Services
{
    public class SaveFileDialogService : ISaveFileDialogService
    {
        /// <summary>
        /// Displays the dialog. Should not be called from the UI thread.
        /// </summary>
        public bool Show(string caption, out string filePath)
        {
            return Show(caption, String.Empty, String.Empty, out filePath);
        }

        /// <summary>
        /// Displays the dialog. Should not be called from the UI thread.
        /// </summary>
        public bool Show(string caption, string filter, out string filePath)
        {
            return Show(caption, filter, String.Empty, out filePath);
        }


        /// <summary>
        /// Displays the dialog. Should not be called from the UI thread.
        /// </summary>
        public bool Show(string caption, string filter, string initialPath, out string filePath)
        {
            var result = ASyncHelper.ToSyncFunc(this.ShowAsync, caption, filter, initialPath);
            filePath = result.FilePath;
            return result.Success;
        }

        /// <summary>
        /// Displays the dialog without blocking UI thread.
        /// </summary>
        public Task<SaveFileDialogResult> ShowAsync(string caption)
        {
            return ShowAsync(caption, String.Empty, String.Empty);
        }

        /// <summary>
        /// Displays the dialog without blocking UI thread.
        /// </summary>
        public Task<SaveFileDialogResult> ShowAsync(string caption, string filter)
        {
            return ShowAsync(caption, filter, String.Empty);
        }

        /// <summary>
        /// Displays the dialog without blocking UI thread.
        /// </summary>
        public Task<SaveFileDialogResult> ShowAsync(string caption, string filter, string initialPath)
        {
            var completion = new TaskCompletionSource<SaveFileDialogResult>();
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                bool success;
                var sfd = new SaveFileDialog();
                // A blank path keeps the defaults and an existing directory becomes the start
                // folder. Any other path is split into folder and file name, and its extension
                // picks the filter entry. For example, C:\out\report.csv with filter "CSV|*.csv"
                // starts in C:\out with report.csv and filter index 1.
                if (String.IsNullOrWhiteSpace(initialPath))
                {
                    sfd.InitialDirectory = String.Empty;
                    sfd.FileName = String.Empty;
                    sfd.FilterIndex = 1;
                }
                else if (System.IO.Directory.Exists(initialPath))
                {
                    sfd.InitialDirectory = initialPath;
                    sfd.FileName = String.Empty;
                    sfd.FilterIndex = 1;
                }
                else
                {
                    sfd.InitialDirectory = Path.GetDirectoryName(initialPath);
                    sfd.FileName = Path.GetFileName(initialPath);
                    sfd.FilterIndex = GetFilterIndex(filter, Path.GetExtension(initialPath));
                }
                // Runs after the initial path is applied, so an override still sees the folder,
                // file name and filter index chosen above.
                SetupDialog(caption, filter, sfd);
                var w = System.Windows.Application.Current.MainWindow;
                using (new Win32CenterDialogHelper(new WindowInteropHelper(w).Handle))
                {
                    // GetValueOrDefault turns a null result into false.
                    success = sfd.ShowDialog(w).GetValueOrDefault();
                }
                
                // A cancelled dialog yields an empty path.
                completion.SetResult(new SaveFileDialogResult(success, success ? sfd.FileName : String.Empty));
            }));
            return completion.Task;
        }

        /// <summary>
        /// The target file need not exist, but its folder must. Choosing an existing file asks
        /// before overwriting it.
        /// </summary>
        protected virtual void SetupDialog(string caption, string filter, SaveFileDialog sfd)
        {
            sfd.CheckFileExists = false;
            sfd.CheckPathExists = true;
            sfd.OverwritePrompt = true;
            sfd.Filter = filter;
            sfd.DefaultExt = GetDefaultExt(filter);
            sfd.Title = caption;
        }

        /// <summary>
        /// Returns the first extension among the '|'-separated patterns, for example .csv for
        /// "CSV|*.csv|All|*.*", or an empty string for an empty filter.
        /// </summary>
        private static string GetDefaultExt(string filter)
        {
            var split = filter.Split('|');
            int len = split.Length / 2;

            for (int i = 0; i < len; ++i)
            {
                var ext = split[i * 2 + 1].Split(';');
                foreach (var e in ext)
                {
                    var s = Path.GetExtension(e);
                    if (!String.IsNullOrEmpty(s))
                        return s;
                }
            }

            return String.Empty;
        }

        /// <summary>
        /// Returns the 1-based index of the first entry whose patterns include varExtension,
        /// ignoring case, or 1 if none matches.
        /// </summary>
        private static int GetFilterIndex(string filter, string varExtension)
        {
            var split = filter.Split('|');
            int len = split.Length / 2;
            for (int i = 0; i < len; ++i)
            {
                var ext = split[i * 2 + 1].Split(';');
                foreach (var e in ext)
                {
                    var s = Path.GetExtension(e);
                    if (String.Equals(s, varExtension, StringComparison.CurrentCultureIgnoreCase))
                        return i + 1;
                }
            }

            return 1;
        }
    }

    /// <summary>
    /// FilePath is empty when Success is false.
    /// </summary>
    public class SaveFileDialogResult
    {
        public SaveFileDialogResult(bool success, string filePath)
        {
            this.Success = success;
            this.FilePath = filePath;
        }

        public bool Success { get; private set; }

        public string? FilePath { get; private set; }
    }
}

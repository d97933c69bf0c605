using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Forms;
using Fennedor.Helpers;

namespace Fennedor.Services
{
    public class FolderBrowserDialogService : IFolderBrowserDialogService
    {
        /// <summary>
        /// Shows the dialog and saves the user's selections to the output variable.
        /// </summary>
        /// <param name="caption">The title of the dialog.</param>
        /// <param name="directoryPath">The selected directory.</param>
        /// <returns>True if the user clicked "OK"; otherwise, false.</returns>
        public bool Show(string caption, out string directoryPath)
        {
            return Show(caption, String.Empty, out directoryPath);
        }

        /// <summary>
        /// Shows the dialog and saves the user's selections to the output variable.
        /// </summary>
        /// <param name="caption">The title of the dialog.</param>
        /// <param name="initialPath">The initial path param</param>
        /// <param name="directoryPath">The selected directory.</param>
        /// <returns>True if the user clicked "OK"; otherwise, false.</returns>
        public bool Show(string caption, string initialPath, out string directoryPath)
        {
            var result = ASyncHelper.ToSyncFunc(this.ShowAsync, caption, initialPath);
            directoryPath = result.DirectoryPath;
            return result.Success;
        }

        /// <summary>
        /// Displays the folder browser without blocking the calling thread
        /// </summary>
        public Task<FolderBrowserDialogResult> ShowAsync(string caption)
        {
            return ShowAsync(caption, String.Empty);
        }

        /// <summary>
        /// Displays the folder browser without blocking the calling thread
        /// </summary>
        public Task<FolderBrowserDialogResult> ShowAsync(string caption, string initialPath)
        {
            // Completed from a dispatcher callback, so the task only finishes once the modal
            // picker has closed.
            var completion = new TaskCompletionSource<FolderBrowserDialogResult>();
            // BeginInvoke queues the picker on the UI thread; waiting on the result from the UI
            // thread itself would deadlock.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var fbd = new FolderBrowserDialog
                {
                    SelectedPath = initialPath,
                    Description = caption,
                    ShowNewFolderButton = true,
                };
                bool success;
                var ownerWindow = new Win32Window(System.Windows.Application.Current.MainWindow);
                // The helper is disposed right after the picker closes, so centring covers only
                // this one dialog.
                using (new Win32CenterDialogHelper(ownerWindow.Handle))
                {
                    success = fbd.ShowDialog(ownerWindow) == DialogResult.OK;
                }
                // On cancel, the path is the empty string rather than whatever the picker had
                // selected.
                completion.SetResult(new FolderBrowserDialogResult(success, success ? fbd.SelectedPath : string.Empty));
            }));
            return completion.Task;
        }

        /// <summary>
        /// Adapts the WPF main window to the Windows Forms owner interface so the picker is modal
        /// to it.
        /// </summary>
        private class Win32Window : System.Windows.Forms.IWin32Window
        {
            private WindowInteropHelper helper;

            public Win32Window(System.Windows.Window owner)
            {
                helper = new WindowInteropHelper(owner);
            }

            public IntPtr Handle
            {
                get { return helper.Handle; }
            }
        }
    }

    public class FolderBrowserDialogResult
    {
        public FolderBrowserDialogResult(bool success, string directoryPath)
        {
            this.Success = success;
            this.DirectoryPath = directoryPath;
        }

        public bool Success { get; private set; }

        public string? DirectoryPath { get; private set; }
    }
}

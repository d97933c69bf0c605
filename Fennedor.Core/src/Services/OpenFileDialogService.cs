/*
 * Shows the WPF OpenFileDialog on the application's dispatcher and reports the chosen file or
 * files through an OpenFileDialogResult. Every ShowAsync overload ends in one method that builds
 * and shows the dialog inside a BeginInvoke callback. That method completes a TaskCompletionSource
 * with the outcome, so the returned task finishes only after the user closes the dialog. The
 * synchronous Show overloads pass that method to ASyncHelper.ToSyncFunc and unpack the result. The
 * filter string is also parsed to pick a default extension and a starting filter entry.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Fennedor.Helpers;
using System.Windows.Threading;
using System.Windows.Interop;

namespace Fennedor.Services
{
    public class OpenFileDialogService : IOpenFileDialogService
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
            // The last argument turns multiselect off, so FilePath gives the one chosen path, or
            // an empty string after cancel.
            var result = ASyncHelper.ToSyncFunc(this.ShowAsync, caption, filter, initialPath, false);
            filePath = result.FilePath;
            return result.Success;
        }

        /// <summary>
        /// Displays the dialog. Should not be called from the UI thread.
        /// </summary>
        public bool Show(string caption, out string[] filePaths)
        {
            return Show(caption, String.Empty, String.Empty, out filePaths);
        }

        /// <summary>
        /// Displays the dialog. Should not be called from the UI thread.
        /// </summary>
        public bool Show(string caption, string filter, out string[] filePaths)
        {
            return Show(caption, filter, String.Empty, out filePaths);
        }


        /// <summary>
        /// Displays the dialog. Should not be called from the UI thread.
        /// </summary>
        public bool Show(string caption, string filter, string initialPath, out string[] filePaths)
        {
            // Takes the same path as the single-file form but with multiselect on, so FilePaths
            // holds every chosen file, or is empty after cancel.
            var result = ASyncHelper.ToSyncFunc(this.ShowAsync, caption, filter, initialPath, true);
            filePaths = result.FilePaths;
            return result.Success;
        }

        /// <summary>
        /// Displays the dialog without blocking UI thread.
        /// </summary>
        public Task<OpenFileDialogResult> ShowAsync(string caption)
        {
            return ShowAsync(caption, String.Empty, String.Empty, false);
        }

        /// <summary>
        /// Displays the dialog without blocking UI thread.
        /// </summary>
        public Task<OpenFileDialogResult> ShowAsync(string caption, string filter)
        {
            return ShowAsync(caption, filter, String.Empty, false);
        }

        /// <summary>
        /// Displays the dialog without blocking UI thread.
        /// </summary>
        public Task<OpenFileDialogResult> ShowAsync(string caption, string filter, string initialPath)
        {
            return ShowAsync(caption, filter, initialPath, false);
        }

        /// <summary>
        /// Displays the dialog without blocking UI thread.
        /// </summary>
        public Task<OpenFileDialogResult> ShowAsync(string caption, bool multiselect)
        {
            return ShowAsync(caption, String.Empty, String.Empty, multiselect);
        }

        /// <summary>
        /// Displays the dialog without blocking UI thread.
        /// </summary>
        public Task<OpenFileDialogResult> ShowAsync(string caption, string filter, bool multiselect)
        {
            return ShowAsync(caption, filter, String.Empty, multiselect);
        }

        /// <summary>
        /// Displays the dialog without blocking UI thread.
        /// </summary>
        public Task<OpenFileDialogResult> ShowAsync(string caption, string filter, string initialPath, bool multiselect)
        {
            var completion = new TaskCompletionSource<OpenFileDialogResult>();
            // BeginInvoke queues the work on the UI dispatcher and returns at once, so this method
            // does not wait for the dialog; awaiting the returned task does.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var ofd = new OpenFileDialog
                {
                    CheckFileExists = true,
                    CheckPathExists = true,
                    Filter = filter,
                    Title = caption,
                    Multiselect = multiselect
                };
                ofd.DefaultExt = GetDefaultExt(filter);

                // A blank initialPath keeps the dialog's defaults, an existing directory becomes
                // the start folder, and anything else is read as a file path. For example, with
                // filter "Text|*.txt|All|*.*" and initialPath C:\docs\a.TXT, the dialog opens in
                // C:\docs with file name a.TXT and filter index 1, because .txt matches .TXT
                // ignoring case.
                if (String.IsNullOrWhiteSpace(initialPath))
                {
                    ofd.InitialDirectory = String.Empty;
                    ofd.FileName = String.Empty;
                    ofd.FilterIndex = 1;
                }
                else if (System.IO.Directory.Exists(initialPath))
                {
                    ofd.InitialDirectory = initialPath;
                    ofd.FileName = String.Empty;
                    ofd.FilterIndex = 1;
                }
                else
                {
                    ofd.InitialDirectory = Path.GetDirectoryName(initialPath);
                    ofd.FileName = Path.GetFileName(initialPath);
                    ofd.FilterIndex = GetFilterIndex(filter, Path.GetExtension(initialPath));
                }
                bool success;
                // The application's main window owns the dialog, and the helper built from its
                // handle lives only while ShowDialog runs.
                var w = System.Windows.Application.Current.MainWindow;
                using (new Win32CenterDialogHelper(new WindowInteropHelper(w).Handle))
                {
                    // ShowDialog returns bool?, and a null counts as failure.
                    success = ofd.ShowDialog(w).GetValueOrDefault(false);
                }
                OpenFileDialogResult result;
                if (multiselect)
                {
                    // On cancel both branches give an empty array, so the result's FilePath
                    // returns an empty string.
                    result = new OpenFileDialogResult(success, success ? ofd.FileNames : Array.Empty<string>());
                }
                else
                {
                    result = new OpenFileDialogResult(success, success ? new string[] { ofd.FileName } : Array.Empty<string>());
                }
                completion.SetResult(result);
            }));
            return completion.Task;
        }

        /// <summary>
        /// A filter alternates description and pattern entries separated by '|', with patterns
        /// inside an entry separated by ';'. The first pattern that has an extension wins; for
        /// example, "Images|*.png;*.jpg" yields .png. An empty filter splits into one piece, so len
        /// is 0 and the result is empty.
        /// </summary>
        private static string GetDefaultExt(string filter)
        {
            var split = filter.Split('|');
            // Integer division drops a trailing description that has no pattern, so an odd piece
            // count never reads past the array.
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
        /// Returns the 1-based position of the first entry whose patterns include varExtension,
        /// ignoring case, or 1 when none does. For example, "Text|*.txt|Images|*.png;*.jpg" with
        /// .JPG gives 2.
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

    public class OpenFileDialogResult
    {
        public OpenFileDialogResult(bool success, string[] filePaths)
        {
            this.Success = success;
            this.FilePaths = filePaths;
        }

        public bool Success { get; private set; }

        public string[] FilePaths { get; private set; }

        /// <summary>
        /// Returns the first path, or an empty string when there is none, so single-selection
        /// callers need not check the array.
        /// </summary>
        public string FilePath
        {
            get
            {
                if (this.FilePaths.Length > 0)
                {
                    return this.FilePaths[0];
                }

                return String.Empty;
            }
        }
    }
}

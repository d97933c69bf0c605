/*
 * Saves a finished screen recording from a temporary file under a user-chosen folder and name,
 * then closes the dialog. OkButtonCommand runs ProcessOkButtonCommand on a pool thread. That
 * method builds the .mp4 path inside Workspace.Impersonate and rejects a name that already exists.
 * It then starts a separate unawaited task that copies the temp file, opens the containing folder
 * through PresentationIOService and moves the temp file. The dialog closes as soon as the
 * existence check passes, so later file errors appear only as message boxes. Closing and error
 * display both go through UIThreadHelper.
 */
using ReactiveUI;
using Splat;
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Models.UserManagement;
using Fennedor.Reactiv.Services;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    /// <summary>
    /// Session must be assigned before OK is invoked, because SetDialogResult calls Session.Close
    /// on it directly.
    /// </summary>
    public class ScreenRecordDialogViewModel : ReactiveObject<StandardMessageBoxResult>, IDialogHostSessionRequired, IDisposable
    {
        bool disposed;
        public IDialogHostSession Session { get; set; }

        /// <summary>
        /// Owns the OK command; Dispose(true) disposes it and then sets the field to null.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        private string tempFilePath = null;
        public string TempFilePath
        {
            get { return tempFilePath; }
            set { this.RaiseAndSetIfChanged(ref tempFilePath, value); }
        }

        private string saveDirectory = null;
        public string SaveDirectory
        {
            get { return saveDirectory; }
            set { this.RaiseAndSetIfChanged(ref saveDirectory, value); }
        }

        private string saveFileName = null;
        public string SaveFileName
        {
            get { return saveFileName; }
            set { this.RaiseAndSetIfChanged(ref saveFileName, value); }
        }

        private string errorMessage = null;
        public string ErrorMessage
        {
            get { return errorMessage; }
            set { this.RaiseAndSetIfChanged(ref errorMessage, value); }
        }

        public ReactiveCommand<Unit, Unit> OkButtonCommand { get; private set; }

        public ScreenRecordDialogViewModel()
        {
            // The command's task is the one returned by ProcessOkButtonCommand, so the command
            // counts as executing until that outer task finishes, not until the inner copy task
            // does.
            this.OkButtonCommand = ReactiveCommand.CreateFromTask<Unit>(ProcessOkButtonCommand).DisposeWith(disposables);
        }

        private Task<Unit> ProcessOkButtonCommand()
        {
            // The whole body runs on a thread-pool thread, which is why dialog closing and message
            // boxes below are routed through UIThreadHelper.
            return Task.Run(async () =>
            {
                try
                {
                    await Workspace.Impersonate(async () =>
                    {
                        // Create final save file path
                        string newPath = Path.Combine(SaveDirectory, SaveFileName + ".mp4");

                        // If the file exists, then throw
                        if (await Fennedor.Helpers.IO.File.ExistsAsync(newPath))
                        {
                            // The bare IOException goes to the outer IOException handler and shows
                            // "The file already exists."; SetDialogResult is skipped, so the
                            // dialog stays open. Example: SaveDirectory "C:\Videos" and
                            // SaveFileName "demo" give C:\Videos\demo.mp4, checked before anything
                            // is written.
                            throw new IOException();
                        }

                        // Not awaited: the Impersonate callback returns once this task starts. The
                        // copy, folder launch and move therefore run after the dialog closes, and
                        // their exceptions are caught by the handlers inside this task, not the
                        // outer ones.
                        Task.Run(async () =>
                        {
                            try
                            {
                                // Copy it to the save file name
                                await BaseUser.CopyAsync(TempFilePath, newPath, true);

                                // Launch explorer view after copying
                                var presentationIOService = Locator.Current.GetService<PresentationIOService>();
                                // The folder of the new file, e.g. C:\Videos for
                                // C:\Videos\demo.mp4, is what gets opened.
                                string directory = Path.GetDirectoryName(newPath);
                                await presentationIOService.ProcessLaunchExplorer(directory);

                                // Runs only after the copy and the folder launch have completed,
                                // and uses the same destination path as the copy.
                                await Fennedor.Helpers.IO.File.MoveAsync(TempFilePath, newPath);
                            }
                            catch (PathTooLongException)
                            {
                                SetErrorMessage("File name too long.");
                            }
                            catch (DirectoryNotFoundException)
                            {
                                SetErrorMessage("Directory not found.");
                            }
                            catch (IOException)
                            {
                                // Any other IOException from the copy or the move also shows this
                                // message, whatever its actual cause.
                                SetErrorMessage("The file already exists.");
                            }
                            catch (ArgumentException)
                            {
                                SetErrorMessage("The file name contains invalid chararacters.");
                            }
                            catch (UnauthorizedAccessException)
                            {
                                SetErrorMessage("Invalid permission to change filename.");
                            }
                            catch (NotSupportedException)
                            {
                                SetErrorMessage("Name is an invalid format");
                            }
                        });
                    });
                    // Reached only if Impersonate returned without throwing. An existing file or a
                    // bad path therefore keeps the dialog open with an error shown.
                    SetDialogResult(StandardMessageBoxResult.OK);
                }
                catch (PathTooLongException)
                {
                    // PathTooLongException and DirectoryNotFoundException derive from IOException.
                    // They must be caught before it to get their own messages, because C# rejects
                    // a catch placed after a catch for its base type.
                    SetErrorMessage("File name too long.");
                }
                catch (DirectoryNotFoundException)
                {
                    SetErrorMessage("Directory not found.");
                }
                catch (IOException)
                {
                    SetErrorMessage("The file already exists.");
                }
                catch (ArgumentException)
                {
                    // Path.Combine throws ArgumentNullException, a subclass of ArgumentException,
                    // when SaveDirectory or SaveFileName is null. An unset field therefore also
                    // shows this message.
                    SetErrorMessage("The file name contains invalid chararacters.");
                }
                catch (UnauthorizedAccessException)
                {
                    SetErrorMessage("Invalid permission to change filename.");
                }
                catch (NotSupportedException)
                {
                    SetErrorMessage("Name is an invalid format");
                }

                // The listed exception types are reported as message boxes instead of faulting the
                // command, so for them the task completes with Unit.Default.
                return Unit.Default;
            });
        }

        private void SetDialogResult(StandardMessageBoxResult message)
        {
            // Session.Close is marshalled to the UI thread because the caller runs on a pool
            // thread.
            UIThreadHelper.Run(() => Session.Close(message));
        }

        private void SetErrorMessage(string message)
        {
            // The warning uses the localized "ErrorWhileSaving" title. Nothing here closes the
            // dialog, so after an outer error the user can change the name and press OK again.
            UIThreadHelper.Run(async () =>
            {
                await Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBoxAsync(message, LocalizationProviderHelper.GetLocalizedValue<string>("ErrorWhileSaving"), icon: StandardMessageBoxImage.Warning);
            });
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. Managed disposables are touched only
        /// when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources.
                    disposables?.Dispose();
                    disposables = null;
                }

                disposed = true;
            }
        }

        ~ScreenRecordDialogViewModel()
        {
            // Disposing is false on the finalizer path, so the CompositeDisposable is left alone
            // there.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running again after an explicit Dispose.
            GC.SuppressFinalize(this);
        }
    }
}

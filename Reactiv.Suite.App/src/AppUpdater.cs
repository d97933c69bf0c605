/*
 * Checks a tray service for a newer installer, starts its download, derives a version string from
 * the installer's file name, and, once the user agrees in a dialog, launches the installer and
 * requests an application shutdown. CheckAndStartSoftwareUpdate runs on a worker thread and sets
 * NewUpdateFileName, VersionStr and NewUpdateFilePath. AskUserToStartUpdate then reads VersionStr
 * for the dialog, and RunUpdateEXE reads NewUpdateFileName. The updateView field is non-null only
 * while the dialog is open, and during that time a check returns an empty string.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Fennedor.Reactiv.Views;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.Services;
using System.Reactive.Subjects;
using Fennedor.Reactiv.Resources;
using Fennedor.Services.WindowsServices;
using Fennedor.Reactiv.ProxyClasses;
using System.Threading.Tasks;
using Fennedor.Services;
using Fennedor.Services.Tools.Models;
using Fennedor.Services.Tools.Enums;

namespace Fennedor.Reactiv
{
    public class AppUpdater : IAppUpdater, IEnableLogger
    {
        private AppUpdateView updateView;
        /// <summary>
        /// Static, so every instance shares it: only one CheckForUpdate call runs at a time across
        /// the process.
        /// </summary>
        private static readonly SemaphoreSlim asyncLock = new SemaphoreSlim(1, 1);

        public Task<string> CheckAndStartSoftwareUpdate(bool showDownloadDialog = false)
        {
            return Task.Run(() =>
            {
                // While the update dialog is showing, no check is made and the result is an empty
                // string.
                if (updateView == null)
                {
                    asyncLock.Wait();
                    string updateCheckResult = ServiceManager.TrayApp.CheckForUpdate();
                    asyncLock.Release();

                    // An empty or whitespace answer becomes UnableToCheckForUpdate, and the three
                    // failure statuses are passed back unchanged.
                    if (string.IsNullOrWhiteSpace(updateCheckResult))
                        return AppUpdateCheckStatus.UnableToCheckForUpdate.ToString();
                    else if (updateCheckResult == AppUpdateCheckStatus.UpdateCheckFailed.ToString() ||
                        updateCheckResult == AppUpdateCheckStatus.ErrorRetreivingUpdate.ToString() ||
                        updateCheckResult == AppUpdateCheckStatus.UnableToCheckForUpdate.ToString())
                    {
                        return updateCheckResult;
                    }

                    //No newer version
                    if (updateCheckResult == AppUpdateCheckStatus.NoUpdateFound.ToString())
                        return AppUpdateCheckStatus.NoUpdateFound.ToString();

                    // Any other answer is taken to be the installer's file name.
                    NewUpdateFileName = updateCheckResult;

                    if (showDownloadDialog)
                    {
                        if (StartDownload())
                        {
                            IDisposable downloadCompleteDisp = null;

                            // The variable is declared first so the handler can dispose its own
                            // subscription after the first completion notification and after the
                            // dialog has closed.
                            downloadCompleteDisp = UpdateDownloadComplete.Subscribe(async x =>
                            {
                                await AskUserToStartUpdate();
                                downloadCompleteDisp.Dispose();
                            });
                        }
                    }
                    else if (!StartDownload())
                    {
                        // No download started (one is running already, or updates are disabled):
                        // nothing will report completion.
                        return AppUpdateCheckStatus.UploadAlreadyInProgress.ToString();
                    }

                    // For example, "Setup.4.2.1_x64.exe" becomes "Setup.4.2.1", and removing
                    // everything up to the first dot leaves "4.2.1". With no dot, IndexOf gives
                    // -1, so nothing is removed.
                    string version = NewUpdateFileName.Replace("_x64.exe", string.Empty);
                    version = version.Remove(0, version.IndexOf(".") + 1);
                    VersionStr = version;
                    NewUpdateFilePath = Path.Combine(AppInfo.Instance.ApplicationCommonDataPath, "updates", NewUpdateFileName);

                    return VersionStr;
                }

                return string.Empty;
            });
        }

        public async Task AskUserToStartUpdate()
        {
            await UIThreadHelper.RunAsync(() =>
            {
                if (updateView == null)
                {
                    // The first callback acts only on a true answer: it signals RequestWait, sends
                    // event log data, closes all windows, and then starts the installer. The
                    // second callback calls this method again, which shows a new dialog only if
                    // updateView has been cleared by then.
                    updateView = new AppUpdateView(VersionStr, async (update) =>
                    {
                        if (update)
                        {
                            requestWait.OnNext(true);

                            await EventLogHelper.Instance.SendData(false);

                            AppInfo.Instance.CloseAllOpenWindowsAndDialogs();

                            RunUpdateEXE();
                        }
                    }
                    , () => {
                        AskUserToStartUpdate();
                    });

                    // ShowDialog blocks until the dialog closes; clearing the field afterwards
                    // lets later checks and prompts proceed.
                    updateView.ShowDialog();
                    updateView.Dispose();
                    updateView = null;
                }
            });

        }

        public void RunUpdateEXE()
        {
            LogHost.Log(this).Info("Starting Update Application");

            string updatesFolder = Path.Combine(AppInfo.Instance.ApplicationCommonDataPath, "updates");
            string updateExePath = (updatesFolder + @"\" + NewUpdateFileName);
            // A file name that resolves outside the updates folder, such as one containing "..\",
            // is never started.
            if (IsInsideFolder(updateExePath, updatesFolder) && Fennedor.Helpers.IO.File.Exists(updateExePath))
            {
                try
                {
                    // Shutdown is requested only if Process.Start returns without throwing.
                    var process = System.Diagnostics.Process.Start(updateExePath);
                    Locator.Current.GetService<IApplicationShutdownService>()
                        .RequestShutDown(ShutdownState.UpdatingApplication);
                }
                catch
                {
                    LogHost.Log(this).Error("*Possible* System.ComponentModel.Win32Exception -> Access is denied - within AppUpdater.cs - RunUpdateEXE()");
                    // On failure, the error message box is deferred to a shutdown callback, and
                    // the open windows are still closed.
                    Locator.Current.GetService<IApplicationShutdownService>().RegisterShutdownCallbackAsync(x =>
                    {
                        var messageBoxService = Locator.Current.GetService<IStandardMessageBoxService>();
                        return UIThreadHelper.RunAsync(() => messageBoxService.ShowMessageBoxAsync(NonTranslatedStrings.UpdateFailed, StandardMessageBoxButton.OK, StandardMessageBoxImage.Error, true));
                    });

                    AppInfo.Instance.CloseAllOpenWindowsAndDialogs();
                }
            }
        }

        private static bool IsInsideFolder(string path, string folder)
        {
            try
            {
                string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // A path that GetFullPath rejects is treated as lying outside the folder.
                return false;
            }
        }

        public bool StartDownload()
        {
            return ServiceManager.TrayApp.StartDownloadingUpdate();
        }

        public IObservable<bool> UpdateDownloadComplete
        {
            get
            {
                return ServiceManager.TrayApp.UpdateDownloadComplete;
            }
        }

        public IObservable<UploadStatusModel> DownloadProgress
        {
            get
            {
                return ServiceManager.TrayApp.DownloadProgress;
            }
        }

        /// <summary>
        /// Emits true just before the installer launch sequence, so subscribers can show a waiting
        /// state.
        /// </summary>
        private Subject<bool> requestWait = new Subject<bool>();
        public IObservable<bool> RequestWait
        {
            get
            {
                return requestWait;
            }
        }

        /// <summary>
        /// Stays empty until a check finds an update.
        /// </summary>
        public string VersionStr { get; private set; } = string.Empty;

        public string NewUpdateFileName { get; private set; }

        public string NewUpdateFilePath { get; private set; }
    }
}

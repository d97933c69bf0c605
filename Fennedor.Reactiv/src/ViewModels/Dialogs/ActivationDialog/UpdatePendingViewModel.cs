/*
 * Checks for an application update while the activation dialog is shown and reports download
 * progress and readiness through bindable flags. CheckOrRunUpdate starts a background task, marks
 * the section complete at once and returns a task. That task finishes false when no updater is
 * registered or no update applies, and true when the updater reports the download complete.
 * CheckForUpdate asks the IAppUpdater to check and start downloading, and launches the installer
 * right away if its file already exists. Progress and completion arrive as observables that are
 * moved to the main thread before they touch the bound properties.
 */
using ReactiveUI;
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Fennedor.Helpers;
using Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog;

namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog
{
    using Splat;

    public class UpdatePendingViewModel : WizardViewModelBase
    {
        private bool _ShowUpdateProgress = false;

        public bool ShowUpdateProgress
        {
            get => _ShowUpdateProgress;

            set
            {
                this.RaiseAndSetIfChanged(ref _ShowUpdateProgress, value);
            }
        }

        private double _UpdateDownloadProgress = 0;

        public double UpdateDownloadProgress
        {
            get => _UpdateDownloadProgress;

            set
            {
                this.RaiseAndSetIfChanged(ref _UpdateDownloadProgress, value);
            }
        }

        private bool _UpdateDownloadAndReady = false;

        public bool UpdateDownloadAndReady
        {
            get => _UpdateDownloadAndReady; set
            {
                this.RaiseAndSetIfChanged(ref _UpdateDownloadAndReady, value);
            }
        }

        private bool _UpdateIsDownloading = false;

        public bool UpdateIsDownloading
        {
            get => _UpdateIsDownloading;
            set
            {
                this.RaiseAndSetIfChanged(ref _UpdateIsDownloading, value);
            }
        }

        private string newAppVersion;

        public string NewAppVersion
        {
            get => newAppVersion;
            set
            {
                this.RaiseAndSetIfChanged(ref newAppVersion, value);
            }
        }

        /// <summary>
        /// Replaced on every CheckOrRunUpdate call; the completion handler reads this field when it
        /// fires, so it resolves whichever source is current then.
        /// </summary>
        private TaskCompletionSource<bool> tcs;

        public Task<bool> CheckOrRunUpdate()
        {
            tcs = new TaskCompletionSource<bool>();

            Task.Run(async () =>
            {
                var upd = Locator.Current.GetService<IAppUpdater>();
                var playerSettings = Locator.Current.GetService<PlayerSettings>();

                // Without a registered updater the result is false and no check is made.
                if (upd != null)
                {
                    var checkForUpdate = await CheckForUpdate(playerSettings);

                    if (checkForUpdate)
                    {
                        var updaterDisp = new CompositeDisposable();
                        var progressUpdater = upd;
                        if (progressUpdater != null)
                        {
                            // Any positive progress clears the ready flag and shows the progress
                            // display; a zero reading only updates the value.
                            progressUpdater.DownloadProgress.ObserveOn(RxApp.MainThreadScheduler).Subscribe(x =>
                            {
                                UpdateDownloadProgress = x.Progress;

                                if (x.Progress > 0)
                                {
                                    UpdateDownloadAndReady = false;
                                    ShowUpdateProgress = true;
                                }
                            }).DisposeWith(updaterDisp);
                        }
                        var completeUpdater = upd;
                        if (completeUpdater != null)
                        {
                            // On completion progress is pinned to 100 and the ready flag is
                            // raised. Both subscriptions are disposed through updaterDisp, and the
                            // returned task resolves true.
                            completeUpdater.UpdateDownloadComplete.ObserveOn(RxApp.MainThreadScheduler).Subscribe(x =>
                            {
                                UpdateDownloadProgress = 100;
                                ShowUpdateProgress = false;
                                UpdateDownloadAndReady = true;
                                updaterDisp?.Dispose();
                                tcs.TrySetResult(true);
                            }).DisposeWith(updaterDisp);
                        }
                    }
                    else
                    {
                        tcs.TrySetResult(false);
                    }
                }
                else
                {
                    tcs.TrySetResult(false);
                }
            });

            // Set synchronously, before the background check has produced any result.
            SectionComplete = true;

            return tcs.Task;
        }

        /// <summary>
        /// Returns false when internet checks are bypassed, when the updater reports no version (an
        /// update already shown, or one of the listed statuses), or when an exception is thrown. Any
        /// other returned string is the new version, whose download has started.
        /// </summary>
        private async Task<bool> CheckForUpdate(Reactiv.PlayerSettings playerSettings)
        {
            // With internet checks bypassed no request is made and the result is false.
            if (!playerSettings.BypassInternetChecksOnMenuEntry)
            {
                try
                {
                    var appUpdater = Locator.Current.GetService<IAppUpdater>();

                    // The call returns either a version string or the name of an
                    // AppUpdateCheckStatus value, so statuses are told apart from versions by
                    // comparing against each enum name's ToString.
                    var newVersion = await appUpdater
                            ?.CheckAndStartSoftwareUpdate(false);

                    if (string.IsNullOrEmpty(newVersion)
                        || newVersion == Fennedor.Services.Tools.Enums.AppUpdateCheckStatus.UploadAlreadyInProgress.ToString()
                        || newVersion == Fennedor.Services.Tools.Enums.AppUpdateCheckStatus.NoUpdateFound.ToString()
                        || newVersion == Fennedor.Services.Tools.Enums.AppUpdateCheckStatus.UpdateCheckFailed.ToString()
                        || newVersion == Fennedor.Services.Tools.Enums.AppUpdateCheckStatus.ErrorRetreivingUpdate.ToString()
                        || newVersion == Fennedor.Services.Tools.Enums.AppUpdateCheckStatus.UnableToCheckForUpdate.ToString()
                       )
                    {
                        UpdateIsDownloading = false;
                        UpdateDownloadAndReady = false;
                    }
                    else
                    {
                        // An installer already on disk is run immediately and both flags are set;
                        // otherwise only UpdateIsDownloading is set, and progress arrives through
                        // the DownloadProgress subscription.
                        if (!string.IsNullOrEmpty(appUpdater.NewUpdateFilePath) && Fennedor.Helpers.IO.File.Exists(appUpdater.NewUpdateFilePath))
                        {
                            UpdateDownloadAndReady = true;
                            UpdateIsDownloading = true;
                            appUpdater.RunUpdateEXE();
                        }
                        else
                        {
                            UpdateDownloadAndReady = false;
                            UpdateIsDownloading = true;
                        }

                        NewAppVersion = newVersion;
                        UpdateDownloadProgress = 0.0;

                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged at Info level and fall through to the false return.
                    this.Log().Info("Activation Check For Update exception: " + ex.Message);
                }
            }
            return false;
        }
    }
}

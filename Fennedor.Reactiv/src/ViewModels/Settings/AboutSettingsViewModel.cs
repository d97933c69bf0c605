using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using Fennedor.Services;
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.WindowsServices;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The About page: the application title, the licence agreement, and the update state. On
    /// activation the tray app is asked for an update (ServiceManager.TrayApp); a found update is
    /// downloaded by the tray app, whose progress and completion come back here.
    /// </summary>
    public class AboutSettingsViewModel : SettingsSelectionBase, IEnableLogger
    {
        public AboutSettingsViewModel(PlayerSettings playerSettings, string appTitle)
            : base(playerSettings, "About", "Information", false)
        {
            AppTitle = appTitle;

            this.WhenActivated((CompositeDisposable d) =>
            {
                if (!AppIsUpToDate && !UpdateDownloadAndReady && !ShowUpdateProgress)
                {
                    CheckForUpdateAsync().ToObservable().Subscribe().DisposeWith(d);
                }
            });
        }

        public string AppTitle { get; }

        private bool appIsUpToDate;
        public bool AppIsUpToDate
        {
            get => appIsUpToDate;
            private set => this.RaiseAndSetIfChanged(ref appIsUpToDate, value);
        }

        private bool updateConnectionError;
        public bool UpdateConnectionError
        {
            get => updateConnectionError;
            private set => this.RaiseAndSetIfChanged(ref updateConnectionError, value);
        }

        private bool showUpdateProgress;
        public bool ShowUpdateProgress
        {
            get => showUpdateProgress;
            private set => this.RaiseAndSetIfChanged(ref showUpdateProgress, value);
        }

        private bool updateDownloadAndReady;
        public bool UpdateDownloadAndReady
        {
            get => updateDownloadAndReady;
            private set => this.RaiseAndSetIfChanged(ref updateDownloadAndReady, value);
        }

        private int downloadProgress;
        public int DownloadProgress
        {
            get => downloadProgress;
            private set => this.RaiseAndSetIfChanged(ref downloadProgress, value);
        }

        /// <summary>
        /// Asks the tray app for an update and starts its download when one is found.
        /// </summary>
        public async Task CheckForUpdateAsync()
        {
            string status;
            try
            {
                status = await Task.Run(() => ServiceManager.TrayApp.CheckForUpdate());
            }
            catch (Exception e)
            {
                this.Log().Error(e, "Update check failed");
                status = null;
            }
            ApplyUpdateStatus(status);

            if (SWUpdateViewModel.IsInstallerName(status))
            {
                var trayApp = ServiceManager.TrayApp;
                trayApp.DownloadProgress.Subscribe(x => DownloadProgress = x.Progress);
                trayApp.UpdateDownloadComplete.Where(x => x).Take(1).Subscribe(_ =>
                {
                    ShowUpdateProgress = false;
                    UpdateDownloadAndReady = true;
                });
                ShowUpdateProgress = await Task.Run(() => trayApp.StartDownloadingUpdate());
                UpdateConnectionError = !ShowUpdateProgress;
            }
        }

        /// <summary>
        /// Maps the tray app's answer: no update means up to date, an installer name (a found
        /// update) means not, and anything else (no answer, a failure) is a connection error.
        /// </summary>
        public void ApplyUpdateStatus(string status)
        {
            if (status == AppUpdateCheckStatus.NoUpdateFound.ToString())
            {
                UpdateConnectionError = false;
                AppIsUpToDate = true;
            }
            else if (SWUpdateViewModel.IsInstallerName(status))
            {
                UpdateConnectionError = false;
                AppIsUpToDate = false;
            }
            else
            {
                AppIsUpToDate = false;
                UpdateConnectionError = true;
            }
        }

        /// <summary>
        /// Shows the licence agreement for reading (not the first-launch acceptance).
        /// </summary>
        public async Task ShowEULA()
        {
            var eula = new EULADialogViewModel { IsFirstLoad = false };
            await Locator.Current.GetService<IDialogHostService>().ShowDialogAsync<CustomMessageBoxResult>(eula);
        }
    }
}

using System;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.WindowsServices;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Settings page for software updates: automatic updating and how often to look
    /// (PlayerSettings), and "check now" / "download now", which go to the tray app through the
    /// Windows-services facade (the tray app downloads and installs).
    /// </summary>
    public class SWUpdateViewModel : SettingsSelectionBase, IEnableLogger
    {
        public SWUpdateViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "Update", "Update", false)
        {
            var notChecking = this.WhenAnyValue(x => x.IsBusy, busy => !busy);

            CheckForUpdateCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                IsBusy = true;
                try
                {
                    UpdateStatus = await Task.Run(() => ServiceManager.TrayApp.CheckForUpdate());
                }
                catch (Exception e)
                {
                    this.Log().Error(e, "Update check failed");
                    UpdateStatus = AppUpdateCheckStatus.UnableToCheckForUpdate.ToString();
                }
                finally
                {
                    IsBusy = false;
                }
            }, notChecking);

            var updateFound = this.WhenAnyValue(x => x.UpdateStatus, x => x.IsBusy,
                (status, busy) => !busy && IsInstallerName(status));
            DownloadUpdateCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                DownloadStarted = await Task.Run(() => ServiceManager.TrayApp.StartDownloadingUpdate());
            }, updateFound);
        }

        public ReactiveCommand<Unit, Unit> CheckForUpdateCommand { get; }

        public ReactiveCommand<Unit, Unit> DownloadUpdateCommand { get; }

        /// <summary>
        /// The tray app's answer to a check is the installer's file name when an update was found,
        /// else an AppUpdateCheckStatus name.
        /// </summary>
        public static bool IsInstallerName(string status)
        {
            return !string.IsNullOrEmpty(status) && !Enum.IsDefined(typeof(AppUpdateCheckStatus), status);
        }

        /// <summary>
        /// The tray app's answer to the last check.
        /// </summary>
        private string updateStatus;
        public string UpdateStatus
        {
            get => updateStatus;
            private set => this.RaiseAndSetIfChanged(ref updateStatus, value);
        }

        private bool downloadStarted;
        public bool DownloadStarted
        {
            get => downloadStarted;
            private set => this.RaiseAndSetIfChanged(ref downloadStarted, value);
        }

        public bool AutoUpdate
        {
            get => PlayerSettings.IsAutoUpdate == true;
            set
            {
                PlayerSettings.IsAutoUpdate = value;
                PlayerSettings.Save();
                this.RaisePropertyChanged();
            }
        }

        public int CheckForUpdateIntervalInMinutes
        {
            get => PlayerSettings.CheckForUpdateIntervalInMinutes;
            set
            {
                if (value <= 0)
                    return;
                PlayerSettings.CheckForUpdateIntervalInMinutes = value;
                PlayerSettings.Save();
                this.RaisePropertyChanged();
            }
        }
    }
}

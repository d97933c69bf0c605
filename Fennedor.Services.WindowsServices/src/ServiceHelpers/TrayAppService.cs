/*
 * Locates and launches the tray app executable, and wraps single IPC requests to it: visibility,
 * notifications, kiosk mode, update checks and update downloads. The constructor resolves
 * TrayAppPath and, if the tray reports it is not running, starts it without waiting.
 * StartDownloadingUpdate begins a five-second poll that pushes progress to DownloadProgress and
 * signals UpdateDownloadComplete at 100 percent. Each IPC call passes a default reply value of its
 * own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.Tools.Helpers;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using Fennedor.Services.Tools.Internal.Enums.Config;
using Fennedor.Services.Tools.Internal.Models;
using Fennedor.Services.Tools.Models;
using Fennedor.Services.Tools.Settings;
using Fennedor.Services.WindowsServices.Helpers;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Splat;

namespace Fennedor.Services.WindowsServices.ServiceHelpers
{
    public class TrayAppService : Splat.IEnableLogger
    {
        /// <summary>
        /// Subscription of the current polling timer. It is disposed when a new poll starts and
        /// when progress reaches 100.
        /// </summary>
        IDisposable stopDisp;
        /// <summary>
        /// Read by SetTrayAppPath in the constructor, so it must be set before this service is
        /// created.
        /// </summary>
        public static bool IsIWB { get; set; }


        /// <summary>
        /// Fed only by the polling timer and exposed read-only through DownloadProgress and
        /// UpdateDownloadComplete.
        /// </summary>
        readonly Subject<UploadStatusModel> downloadProgress = new Subject<UploadStatusModel>();
        readonly Subject<bool> updateDownloadComplete = new Subject<bool>();


        internal TrayAppService()
        {
            // StartTrayApp is not awaited here, so the constructor returns before the launch and
            // its two-second pause.
            SetTrayAppPath();
            if (!IsTrayAppRunning && !string.IsNullOrEmpty(TrayAppPath))
            {
                StartTrayApp();
            }
        }

        /// <summary>
        /// Search order is the dev layout first: a sibling folder of this assembly's parent
        /// directory. Then comes Program Files (x86)\Fennedor. For an IWB that is not a wall SKU,
        /// each location also tries the WALL executable when the IWB one is missing. If nothing
        /// exists, TrayAppPath stays null and StartTrayApp does nothing.
        /// </summary>
        private void SetTrayAppPath()
        {
            var dirInfo = GetInstallDir();
            var trayAppFolder = IsIWB ? "Fennedor.Services.TrayAppIWB" : "Fennedor.Services.TrayAppPRO";
            var trayAppFile = IsIWB ? "Fennedor.Services.TrayAppIWB.exe" : "Fennedor.Services.TrayAppPRO.exe";
            var isWall = false;
            if (IsIWB)
            {
                isWall = TrayAppInfo.IsWallSku(RegestryHelper.LocalMachine.GetString("SKU", "IWB"));
                if (isWall)
                {
                    trayAppFolder = "Fennedor.Services.TrayAppWALL";
                    trayAppFile = "Fennedor.Services.TrayAppWALL.exe";
                }
            }
            // Parent is the directory above the one holding this assembly.
            var devPath = Path.Combine(dirInfo.Parent.FullName, trayAppFolder, trayAppFile);

            if (IsIWB && !isWall && !File.Exists(devPath))
            {
                //Try To find wall version in earlier versions.
                var wallPath = Path.Combine(dirInfo.Parent.FullName, "Fennedor.Services.TrayAppWALL", "Fennedor.Services.TrayAppWALL.exe");
                if (File.Exists(wallPath))
                {
                    devPath = wallPath;
                }
            }
            if (File.Exists(devPath))
            {
                TrayAppPath = devPath;
            }
            else
            {
                // On 32-bit Windows this folder is the ordinary Program Files.
                var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                var prodPath = Path.Combine(programFiles, "Fennedor", trayAppFolder, trayAppFile);
                if (IsIWB && !isWall && !File.Exists(prodPath))
                {
                    //Try To find wall version in earlier versions.
                    var wallPath = Path.Combine(programFiles, "Fennedor", "Fennedor.Services.TrayAppWALL", "Fennedor.Services.TrayAppWALL.exe");
                    if (File.Exists(wallPath))
                    {
                        prodPath = wallPath;
                    }
                }
                if (File.Exists(prodPath))
                {
                    TrayAppPath = prodPath;
                }
            }
        }

        public bool StartDownloadingUpdate()
        {
            // The default reply is Yes, so a tray that does not answer makes this return false,
            // like any reply other than Started.
            var reply = IpcManager.TrayApp.SendMessage<TrayAppEnum>(TrayAppEnum.StartUpdateDownload, TrayAppEnum.Yes);
            // The tray answers Started when the download began; progress polling begins then.
            if (reply == TrayAppEnum.Started)
            {
                StartUpdatePolling();
                return true;
            }
            return false;
        }

        private void StartUpdatePolling()
        {
            // Disposing first keeps only one polling timer alive when downloads are restarted.
            stopDisp?.Dispose();
            stopDisp = Observable.Interval(TimeSpan.FromSeconds(5)).Subscribe(x =>
            {
                var status = IpcManager.TrayApp.SendMessage<UploadStatusModel>(TrayAppEnum.GetDownloadProgress, null);
                // A null status is skipped and polling continues. Completion is signalled only
                // when Progress equals exactly 100.
                if (status != null)
                {
                    downloadProgress.OnNext(status);
                    if (status.Progress == 100)
                    {
                        updateDownloadComplete.OnNext(true);
                        stopDisp.Dispose();
                    }
                }
            });
        }


        /// <summary>
        /// Runs on the thread pool, and IsTrayAppRunning itself costs an IPC round trip. After a
        /// launch, awaiting callers resume only after a two-second pause. Launch errors are logged
        /// to both loggers and are not rethrown.
        /// </summary>
        public Task StartTrayApp()
        {
            return Task.Run(async () =>
            {
                if (!IsTrayAppRunning && !string.IsNullOrEmpty(TrayAppPath) && File.Exists(TrayAppPath))
                {
                    try
                    {
                        Process.Start(TrayAppPath);
                        await Task.Delay(2000);
                    }
                    catch (Exception ex)
                    {
                        this.Log().Error(ex);
                        Logger.LogError(ex, true);
                    }
                }
            });
        }

        public bool SetTrayAppVisibility(bool show)
        {
            // Uses the executing assembly's version, whereas CheckForUpdate uses the entry
            // assembly's.
            var fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            var req = new ShowTrayModel
            {
                ReactivName = ServiceManager.ReactivAppTitle,
                ReactivVersion = fvi.FileVersion,
                Visible = show
            };
            return IpcManager.TrayApp.SendMessage<bool, ShowTrayModel>(TrayAppEnum.ShowTray, req, false);
        }

        /// <summary>
        /// Sets the tray's current version (the app's file version) first: the tray compares the
        /// update source's version with it. No answer is UnableToCheckForUpdate.
        /// </summary>
        public string CheckForUpdate()
        {
            var fvi = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
            IpcManager.TrayApp.SendMessage<bool, string>(TrayAppEnum.SetVersion, fvi.FileVersion, false);
            // The reply is a status name as a string. The default is the UnableToCheckForUpdate
            // name.
            return IpcManager.TrayApp.SendMessage<string>(TrayAppEnum.CheckForUpdate, AppUpdateCheckStatus.UnableToCheckForUpdate.ToString());
        }

        /// <summary>
        /// Each read sends an IPC message. No answer reads as false, which makes StartTrayApp
        /// attempt a launch.
        /// </summary>
        public bool IsTrayAppRunning { get { return IpcManager.TrayApp.SendMessage<bool>(TrayAppEnum.TrayAppIsRunning, false); } }
        public int IpcPort { get { return TrayAppSettings.IpcPort; } }

        public string TrayAppPath { get; private set; }
        /// <summary>
        /// Read through the config service's IPC channel, not the tray channel, with false as the
        /// default.
        /// </summary>
        public bool KioskMode { get { return IpcManager.ConfigService.TrayApp.SendMessage<bool>(TrayAppConfigEnum.KioskMode_Get, false); } }

        #region Downloading Updates
        public IObservable<bool> UpdateDownloadComplete => updateDownloadComplete;


        public IObservable<UploadStatusModel> DownloadProgress => downloadProgress;
        #endregion

        public bool ShowNotification(string message)
        {
            return IpcManager.TrayApp.SendMessage<bool, string>(TrayAppEnum.ShowNotification, message, false);
        }

        /// <summary>
        /// The folder holding this assembly, which SetTrayAppPath uses to find the dev layout.
        /// </summary>
        private DirectoryInfo GetInstallDir()
        {
            var fi = new FileInfo(Assembly.GetExecutingAssembly().Location);
            return fi.Directory;
        }
    }
}

/*
 * Gives the process one shared, lazily created instance of each helper service, and keeps some of
 * their state current through a timer and an IPC listener. Init stores the IWB flag, warms up the
 * Reactiv admin password in the background, and starts a 10-second DispatcherTimer that drives
 * Refresh. It also runs one Refresh at once and starts an IpcServer. Refresh polls the config and
 * keyboard services, may refresh O365 data, and compares the current drives with Windows.DriveList
 * to raise a drive-changed event. Incoming IPC requests are decoded on the thread pool and
 * dispatched to KeyboardService events or to the media event service.
 */
#pragma warning disable CA1806

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using ShadowSense.Services;
using Fennedor.Services.Events;
using Fennedor.Services.Models;
using Fennedor.Services.Tools.Enums.Config;
using Fennedor.Services.Tools.Helpers;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using Fennedor.Services.Tools.Internal.Enums;
using Fennedor.Services.Tools.Internal.Models;
using Fennedor.Services.Tools.Internal.Models.ServerData;
using Fennedor.Services.Tools.Internal.Settings;
using Fennedor.Services.Tools.Models;
using Fennedor.Services.WindowsServices.ServiceHelpers;
using ZetaIpc.Runtime.Server;
using Splat;

namespace Fennedor.Services.WindowsServices
{
    /// <summary>
    ///
    /// </summary>
    public class ServiceManager : Splat.IEnableLogger
    {
        /// <summary>
        /// ExecutionAndPublication ensures each service is constructed at most once, even if
        /// several threads touch a property for the first time together.
        /// </summary>
        private static readonly Lazy<ConfigServiceService> csLazy = new Lazy<ConfigServiceService>(
            () => new ConfigServiceService(), LazyThreadSafetyMode.ExecutionAndPublication);
        private static readonly Lazy<FileIOService> fiLazy = new Lazy<FileIOService>(
            () => new FileIOService(), LazyThreadSafetyMode.ExecutionAndPublication);
        private static readonly Lazy<HotspotService> hsLazy = new Lazy<HotspotService>(
            () => new HotspotService(), LazyThreadSafetyMode.ExecutionAndPublication);
        /// <summary>
        /// Reading Keyboard first forces FileIO to be created, so KeyboardService receives the
        /// shared FileIOService instance.
        /// </summary>
        private static readonly Lazy<KeyboardService> kLazy = new Lazy<KeyboardService>(
            () => new KeyboardService(FileIO), LazyThreadSafetyMode.ExecutionAndPublication);
        /// <summary>
        /// Reading Network first creates Keyboard, and through it FileIO, so all three services are
        /// built in that order.
        /// </summary>
        private static readonly Lazy<NetworkService> nLazy = new Lazy<NetworkService>(
            () => new NetworkService(Keyboard), LazyThreadSafetyMode.ExecutionAndPublication);
        private static readonly Lazy<O365BoardServices> o365Lazy = new Lazy<O365BoardServices>(
            () => new O365BoardServices(), LazyThreadSafetyMode.ExecutionAndPublication);
        private static readonly Lazy<ReactivService> rsLazy = new Lazy<ReactivService>(
            () => new ReactivService(), LazyThreadSafetyMode.ExecutionAndPublication);
        /// <summary>
        /// If no IShadowSenseService is registered with the Splat locator, the cached value is null
        /// for the life of the process, so ShadowSenseDevices can return null.
        /// </summary>
        private static readonly Lazy<ShadowSenseServiceProxy> sssLazy = new Lazy<ShadowSenseServiceProxy>(
            () => Splat.Locator.Current.GetService<IShadowSenseService>() is IShadowSenseService service ? new ShadowSenseServiceProxy(service) : null,
            LazyThreadSafetyMode.ExecutionAndPublication);
        private static readonly Lazy<WindowsService> wLazy = new Lazy<WindowsService>(
            () => new WindowsService(), LazyThreadSafetyMode.ExecutionAndPublication);
        private static readonly Lazy<TrayAppService> taLazy = new Lazy<TrayAppService>(
            () => new TrayAppService(), LazyThreadSafetyMode.ExecutionAndPublication);
        /// <summary>
        ///
        /// </summary>
        internal static ServiceManager Instance { get; } = new ServiceManager();

        /// <summary>
        /// Refresh clears and refills these two sets on each pass, then assigns these same set
        /// objects to the DriveChangedEventArgs it raises.
        /// </summary>
        private static readonly HashSet<DriveInfo> addedDrives = new HashSet<DriveInfo>();
        private static readonly HashSet<DriveInfo> removedDrives = new HashSet<DriveInfo>();
        /// <summary>
        /// Makes a timer tick return at once while an earlier Refresh is still awaiting its
        /// background work.
        /// </summary>
        private static bool refreshInProgress = false;
        internal static bool startServices = false;

        /// <summary>
        /// Sets or gets a value determining if this instance is running on a device that will receive ShadowSense support.
        /// </summary>
        public static bool IsIWB { get => IpcManager.IsIWB; set { IpcManager.IsIWB = value; Network.InitKeyboardIP(); } }

        /// <summary>
        ///
        /// </summary>
        public static string ReactivAppTitle { get; set; }
        /// <summary>
        ///
        /// </summary>
        public static IntPtr CurrentWindowPtr { get; set; }
        /// <summary>
        ///
        /// </summary>
        public static ConfigServiceService ConfigService => csLazy.Value;
        /// <summary>
        /// Attempts to refresh the cached automation configuration if the stored path matches <paramref name="configFilePath"/>.
        /// </summary>
        /// <param name="configFilePath">The updated configuration file path.</param>
        /// <returns><see langword="true"/> when the update was accepted; otherwise <see langword="false"/>.</returns>
        public static bool TryUpdateAutomationConfigFile(string configFilePath)
        {
            // Null, empty or whitespace-only paths return false without any IPC call.
            if (string.IsNullOrWhiteSpace(configFilePath))
            {
                return false;
            }

            try
            {
                // The config service's bool reply is the result. Because the catch turns any IPC
                // exception into false, a rejected path and an unreachable service look the same
                // to callers.
                return IpcManager.ConfigService.Config.SendMessage<bool, string>(ConfigEnum.AutomationConfigFile, configFilePath, false);
            }
            catch
            {
                // Swallow any IPC errors.
                return false;
            }
        }
        /// <summary>
        ///
        /// </summary>
        public static FileIOService FileIO => fiLazy.Value;
        /// <summary>
        /// Shared HotspotService, created on first access like the other service properties.
        /// </summary>
        public static HotspotService Hotspot => hsLazy.Value;
        /// <summary>
        ///
        /// </summary>
        public static KeyboardService Keyboard => kLazy.Value;
        /// <summary>
        ///
        /// </summary>
        public static NetworkService Network => nLazy.Value;
        /// <summary>
        ///
        /// </summary>
        public static O365BoardServices O365Board => o365Lazy.Value;
        /// <summary>
        ///
        /// </summary>
        public static ReactivService Reactiv => rsLazy.Value;
        /// <summary>
        ///
        /// </summary>
        public static ShadowSenseServiceProxy ShadowSenseDevices => sssLazy.Value;
        /// <summary>
        ///
        /// </summary>
        public static WindowsService Windows => wLazy.Value;
        /// <summary>
        ///
        /// </summary>
        public static TrayAppService TrayApp => taLazy.Value;

        /// <summary>
        /// Only the static Instance is ever constructed. All services and state are static.
        /// </summary>
        private ServiceManager() { }

        /// <summary>
        /// Initializes the Windows service manager instance.
        /// </summary>
        public static void Init(bool isIWB)
        {
            // The IsIWB setter also calls Network.InitKeyboardIP, so this line creates the FileIO,
            // Keyboard and Network services.
            IsIWB = isIWB;
            // TrayAppService keeps its own static flag, so it must be set separately.
            TrayAppService.IsIWB = isIWB;

            // The admin password is read on a thread-pool thread and the value is discarded; only
            // the getter's own work matters. Any exception it throws is ignored.
            Task.Run(() =>
            {
                try
                {
                    _ = Reactiv.AdminPassword;
                }
                catch { }
            });

            // The timer belongs to the calling thread's Dispatcher, so ticks fire only while that
            // dispatcher is pumping messages. ContextIdle priority lets ticks yield to pending
            // input and rendering.
            var timer = new DispatcherTimer(DispatcherPriority.ContextIdle)
            {
                Interval = TimeSpan.FromSeconds(10),
            };
            timer.Tick += Refresh;
            timer.Start();
            // Runs the first pass at once instead of waiting 10 seconds for the first tick.
            Refresh(null, null);

            try
            {
                // If the server cannot start, for example because the port is taken, the error is
                // only logged. Init still returns with the refresh timer running.
                var ipcServer = new IpcServer();
                ipcServer.ReceivedRequest += IpcServer_ReceivedRequest;
                ipcServer.Start(ReactivSettings.IpcPort);
            }
            catch (Exception ex)
            {
                Splat.LogHost.Default.Error(ex, ex.Message, "Init");
            }
        }

        /// <summary>
        /// This is an async void handler, so the timer and Init never observe its completion. The
        /// flag is the only thing that keeps passes from overlapping.
        /// </summary>
        private static async void Refresh(object sender, EventArgs e)
        {
            if (refreshInProgress)
            {
                return;
            }

            refreshInProgress = true;
            // Runs on the calling dispatcher thread before the rest of the work is moved to the
            // thread pool.
            Network?.CheckInternet();

            await Task.Run(async () =>
            {
                try
                {
                    // A null or empty version reply marks the config service as not running.
                    // Keyboard.IsRunning comes from a separate ping over the network-service
                    // channel.
                    ConfigService.Version = IpcManager.ConfigService.Config.SendMessage<string>(ConfigEnum.GetVersion, string.Empty);
                    ConfigService.IsRunning = !string.IsNullOrEmpty(ConfigService.Version);
                    Keyboard.IsRunning = IpcManager.NetworkService.SendMessage<bool>(KeyboardEnum.Ping, false);

                    // O365 data is refreshed only when every condition in CanRefresh holds.
                    if (CanRefresh())
                    {
                        await O365Board.RefreshData(O365Board.O365Email, O365Board.CurrentCalendar, CurrentWindowPtr);
                    }

                    // Takes a snapshot of the drives present right now for this pass.
                    var drives = DriveInfo.GetDrives().ToHashSet();
                    addedDrives.Clear();
                    // A drive counts as added when no entry in Windows.DriveList has the same root
                    // path. Matching uses RootDirectory.FullName, not object identity. For
                    // example, an old list of C:\ and D:\ against current drives C:\ and E:\ gives
                    // added {E:\}.
                    foreach (var drive in drives)
                    {
                        var found = false;
                        foreach (var driveOld in Windows.DriveList)
                        {
                            if (driveOld.RootDirectory.FullName == drive.RootDirectory.FullName)
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            addedDrives.Add(drive);
                        }
                    }

                    removedDrives.Clear();
                    // The reverse check finds removed drives. In the same example, D:\ has no
                    // current match, so removed is {D:\}.
                    foreach (var driveOld in Windows.DriveList)
                    {
                        var found = false;
                        foreach (var drive in drives)
                        {
                            if (drive.RootDirectory.FullName == driveOld.RootDirectory.FullName)
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            removedDrives.Add(driveOld);
                        }
                    }

                    // The event is raised only when at least one drive was added or removed.
                    // DriveList carries the full current set, not just the changes.
                    if (addedDrives.Count > 0 || removedDrives.Count > 0)
                    {
                        await Windows.RaiseDriveChangedEventAsync(new DriveChangedEventArgs
                        {
                            DriveList = drives,
                            DrivesAdded = addedDrives,
                            DrivesRemoved = removedDrives,
                        });
                    }
                }
                catch (Exception e)
                {
                    // Any failure in the version poll, the ping, the O365 refresh or the drive
                    // comparison skips the rest of this pass. The error is logged under "Refresh".
                    Splat.LogHost.Default.Error(e, e.Message, "Refresh");
                }
            });


            // Cleared only after the background work finishes, so the next tick can start a new
            // pass.
            refreshInProgress = false;
        }

        /// <summary>
        /// All five must hold: IWB mode, a non-zero window handle, an available network, a
        /// signed-in O365 session, and an elapsed interval. For example, with LastChecked at 10:00
        /// and a five-minute RefreshInterval, a refresh is allowed only after 10:05 local time.
        /// </summary>
        private static bool CanRefresh() => IsIWB && CurrentWindowPtr != IntPtr.Zero && NetworkInterface.GetIsNetworkAvailable() && O365Board.IsSignedIn && O365Board.LastChecked.Add(O365Board.RefreshInterval) < DateTime.Now;

        private static void IpcServer_ReceivedRequest(object sender, ReceivedRequestEventArgs args)
        {
            // The handler returns at once, and each request is processed on the thread pool.
            // Requests can therefore be handled concurrently and out of arrival order.
            Task.Run(() =>
            {
                try
                {
                    var request = string.Empty;
                    try
                    {
                        // Base64 decoding is tried first. If it throws, the raw request text is
                        // parsed as-is.
                        request = DataConverter.Base64Decode(args.Request);
                    }
                    catch
                    {
                        // Did not convert...old verion?
                        request = args.Request;
                    }

                    // The outer envelope must deserialize to ReactivAppReturnData, or the request
                    // is dropped. Its Data field is a second serialized payload, parsed according
                    // to DataType.
                    if (Serialization.Deserialize<ReactivAppReturnData>(request, null) is ReactivAppReturnData requestData)
                    {
                        // DataType values without a case are ignored.
                        switch (requestData.DataType)
                        {
                            case ReactivAppEnum.FileUploaded:
                                Keyboard.InvokeFileUploaded(Serialization.Deserialize<FileUploadModel>(requestData.Data, null));
                                break;
                            case ReactivAppEnum.DownloadFileList:
                                Keyboard.InvokeDownloadFileList(Serialization.Deserialize<FileDownloadRequestModel>(requestData.Data, null));
                                break;
                            case ReactivAppEnum.UserListChanged:
                                Keyboard.InvokeUserListUpdated(Serialization.Deserialize<List<KeyboardUserModel>>(requestData.Data, null));
                                break;
                            case ReactivAppEnum.TextUploaded:
                                Keyboard.InvokeTextUploaded(Serialization.Deserialize<UploadedTextModel>(requestData.Data, null));
                                break;
                            case ReactivAppEnum.AutomationRequest:
                                // An automation event is acted on only when it deserializes,
                                // reports Success, and has a non-blank Path.
                                if (Serialization.Deserialize<MilaFen.Core.Models.AutomationRequestEvent>(requestData.Data, null) is MilaFen.Core.Models.AutomationRequestEvent automation
                                    && automation.Success
                                    && !string.IsNullOrWhiteSpace(automation.Path))
                                {
                                    // Paths are compared case-insensitively, so "/API/Media/Add"
                                    // with Id 5 calls AddMedia(5, SubId). Add and remove need an
                                    // Id, clear does not, and any other path is ignored.
                                    if (automation.Path.Equals("/api/media/add", StringComparison.OrdinalIgnoreCase)
                                        && automation.Id.HasValue)
                                    {
                                        MilaFen.Core.Services.MediaEventService.AddMedia(automation.Id.Value, automation.SubId);
                                    }
                                    else if (automation.Path.Equals("/api/media/remove", StringComparison.OrdinalIgnoreCase)
                                        && automation.Id.HasValue)
                                    {
                                        MilaFen.Core.Services.MediaEventService.RemoveMedia(automation.Id.Value);
                                    }
                                    else if (automation.Path.Equals("/api/media/clear", StringComparison.OrdinalIgnoreCase))
                                    {
                                        MilaFen.Core.Services.MediaEventService.ClearAll();
                                    }
                                }
                                break;
                        }
                    }
                }
                catch
                {
                    // Swallow any invalid IPC payloads so the functionality remains active
                }
            });
        }
    }
}

/*
 * Tracks ShadowSense devices attached in normal HID mode or in DFU mode and hands out device
 * objects for them. Device-change notifications for the two interface GUIDs feed
 * OnDeviceNotifyAttached and OnDeviceNotifyRemoved. These keep InfoCache, keyed case-insensitively
 * by device path, in step and publish inserts and removals on the subjects. GetDevice serves only
 * HID paths already in InfoCache, and DeviceCache builds the device object on first request and
 * holds it only weakly. Running gates the handlers: Stop, and UninstallAndRescan while it works,
 * clear both caches, while Start or the end of a rescan enumerates again and raises a refresh
 * event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading.Tasks;
using HidLibrary;
using ShadowSense.Upgrade;
using ShadowSense;

namespace ShadowSense.Services
{
    public class ShadowSenseService : IShadowSenseService, IDisposable
    {
        /// <summary>
        /// Folder searched for UsbUninstaller.exe, also handed to every ShadowSenseDevice that
        /// DeviceCache builds.
        /// </summary>
        private string applicationPath;
        /// <summary>
        /// Optional. When set, its Save and Restore bracket the external uninstaller run in
        /// UninstallAndRescanAsync.
        /// </summary>
        private IShadowSenseFocus focus;
        private IDeviceNotification notification;
        private Subject<ShadowSenseDeviceInfo> deviceInsertedObservable;
        private Subject<ShadowSenseDeviceInfo> deviceRemovedObservable;
        private Subject<ShadowSenseRefreshType> deviceRefreshObservable;
        private InfoCache infoCache;
        private DeviceCache deviceCache;

        /// <summary>
        /// Holds the subjects, the notification subscriptions and any DeviceNotification the
        /// service created itself. A notification passed in by the caller is never added here, so
        /// the caller keeps ownership of it.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        #region Constructors
        public ShadowSenseService()
        {
            // Constructors without an IDeviceNotification create their own and add it to
            // disposables, so Dispose releases it. Those given one leave its disposal to the
            // caller.
            var notification = new DeviceNotification();
            disposables.Add(notification);
            Initialize(GetApplicationPath(), notification, null);
        }

        public ShadowSenseService(IShadowSenseFocus focus)
        {
            var notification = new DeviceNotification();
            disposables.Add(notification);
            Initialize(GetApplicationPath(), notification, focus);
        }

        public ShadowSenseService(IDeviceNotification notification)
        {
            Initialize(GetApplicationPath(), notification, null);
        }

        public ShadowSenseService(IDeviceNotification notification, IShadowSenseFocus focus)
        {
            Initialize(GetApplicationPath(), notification, focus);
        }

        public ShadowSenseService(string applicationPath)
        {
            var notification = new DeviceNotification();
            disposables.Add(notification);
            Initialize(applicationPath, notification, null);
        }

        public ShadowSenseService(string applicationPath, IShadowSenseFocus focus)
        {
            var notification = new DeviceNotification();
            disposables.Add(notification);
            Initialize(applicationPath, notification, focus);
        }

        public ShadowSenseService(string applicationPath, IDeviceNotification notification)
        {
            Initialize(applicationPath, notification, null);
        }

        public ShadowSenseService(string applicationPath, IDeviceNotification notification, IShadowSenseFocus focus)
        {
            Initialize(applicationPath, notification, focus);
        }

        private static string GetApplicationPath()
        {
            // Directory holding the entry assembly's file; constructors without an applicationPath
            // use this one.
            return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }

        private void Initialize(string applicationPath, IDeviceNotification notification, IShadowSenseFocus focus)
        {
            this.applicationPath = applicationPath;
            this.notification = notification;
            this.focus = focus;
            // The subjects exist before the subscriptions below, so the handlers always have
            // somewhere to publish.
            disposables.Add(deviceInsertedObservable = new Subject<ShadowSenseDeviceInfo>());
            disposables.Add(deviceRemovedObservable = new Subject<ShadowSenseDeviceInfo>());
            disposables.Add(deviceRefreshObservable = new Subject<ShadowSenseRefreshType>());
            // Subscriptions come before Register. The handlers ignore every event until Running is
            // set at the end of Initialize, and by then both caches exist.
            disposables.Add(this.notification.DeviceAttachedObservable.Subscribe(OnDeviceNotifyAttached));
            disposables.Add(this.notification.DeviceRemovedObservable.Subscribe(OnDeviceNotifyRemoved));
            this.notification.Register(ShadowSenseDetect.HidGuid);
            this.notification.Register(ShadowSenseDetect.DfuGuid);
            deviceCache = new DeviceCache(applicationPath);
            infoCache = new InfoCache();
            // Seeds the info cache with the HID and DFU devices present now. Later changes arrive
            // only through the notification handlers or a restart.
            infoCache.AddRange(ShadowSenseDetect.EnumerateHidDeviceInfo());
            infoCache.AddRange(ShadowSenseDetect.EnumerateDfuDeviceInfo());
            Running = true;
        }
        #endregion

        #region Methods
        public bool Running { get; private set; }

        /// <summary>
        /// Each list is a snapshot copied under the cache lock, so later changes to the cache do
        /// not show in a list already returned.
        /// </summary>
        public IList<ShadowSenseDeviceInfo> AllDevices => infoCache.GetList(info => true);

        public IList<ShadowSenseDeviceInfo> HidDevices => infoCache.GetList(info => info.DeviceMode == DeviceMode.Normal);

        /// <summary>
        /// DFU here means any mode other than Normal and NotFound.
        /// </summary>
        public IList<ShadowSenseDeviceInfo> DfuDevices => infoCache.GetList(info => info.DeviceMode != DeviceMode.Normal && info.DeviceMode != DeviceMode.NotFound);

        public IObservable<ShadowSenseDeviceInfo> DeviceInsertedObservable => deviceInsertedObservable;

        public IObservable<ShadowSenseDeviceInfo> DeviceRemovedObservable => deviceRemovedObservable;

        public IObservable<ShadowSenseRefreshType> DeviceRefreshObservable => deviceRefreshObservable;

        /// <summary>
        /// Does nothing when already running. Otherwise re-enumerates both kinds of device, then
        /// raises StopAndStart on DeviceRefreshObservable.
        /// </summary>
        public void Start()
        {
            if (Running)
            {
                return;
            }
            infoCache.AddRange(ShadowSenseDetect.EnumerateHidDeviceInfo());
            infoCache.AddRange(ShadowSenseDetect.EnumerateDfuDeviceInfo());
            Running = true;
            deviceRefreshObservable.OnNext(ShadowSenseRefreshType.StopAndStart);
        }

        /// <summary>
        /// Running is cleared first, so the notification handlers stop touching the caches. The
        /// caller is then blocked for 100 ms before both caches are emptied. Any cached device
        /// objects still alive are disposed. No event is raised here.
        /// </summary>
        public void Stop()
        {
            if (!Running)
            {
                return;
            }
            Running = false;
            Task.Delay(100).GetAwaiter().GetResult();
            infoCache.RemoveAll();
            deviceCache.RemoveAll();
        }

        /// <summary>
        /// Accepts both HID and DFU paths. Returns null for an empty, unrecognised or uncached
        /// path, and for every path while stopped, since Stop empties the cache.
        /// </summary>
        public ShadowSenseDeviceInfo GetInfo(string devicePath)
        {
            if (string.IsNullOrEmpty(devicePath))
            {
                return null;
            }
            if (!ShadowSenseDetect.HidDevicePathValid(devicePath) && !ShadowSenseDetect.DfuDevicePathValid(devicePath))
            {
                return null;
            }
            infoCache.TryGetValue(devicePath, out ShadowSenseDeviceInfo info);
            return info;
        }

        /// <summary>
        /// Only HID paths give a device, because a DFU path fails the validity check. The path must
        /// also be in the info cache, so the device must have been enumerated or reported attached.
        /// DeviceCache then returns the live object or builds a new one.
        /// </summary>
        public IShadowSenseDevice GetDevice(string devicePath, bool ensureDevice)
        {
            if (string.IsNullOrEmpty(devicePath))
            {
                return null;
            }
            if (!ShadowSenseDetect.HidDevicePathValid(devicePath))
            {
                return null;
            }
            if (!infoCache.TryGetValue(devicePath, out ShadowSenseDeviceInfo info))
            {
                return null;
            }
            return deviceCache.GetOrAdd(devicePath, ensureDevice);
        }

        /// <summary>
        /// The connection type names the link the bar is reached over; HID and the UB-100 bridge
        /// both carry HID reports and give the same device. A UART link is not supported by this
        /// service and gives null.
        /// </summary>
        public IShadowSenseDevice GetDevice(string devicePath, bool ensureDevice, ConnectionType connectionType)
        {
            return connectionType == ConnectionType.UART ? null : GetDevice(devicePath, ensureDevice);
        }

        /// <summary>
        /// Runs the blocking lookup, which may open the device, on the thread pool.
        /// </summary>
        public async Task<IShadowSenseDevice> GetDeviceAsync(string devicePath, bool ensureDevice, ConnectionType connectionType)
        {
            return await Task.Run(() => { return GetDevice(devicePath, ensureDevice, connectionType); });
        }

        private const int ERROR_SUCCESS = 0;
        private const int ERROR_INVALID_OPERATION = 0x10DD;
        private const int ERROR_GEN_FAILURE = 0x1F; //31
        private const int ERROR_NOT_SUPPORTED = 0x32; //50
        private const int ERROR_UAC_PROMPT_CANCELED = unchecked((int)0x80004005);

        /// <summary>
        /// Starts the program elevated through the shell and completes the task with its exit code
        /// when the program ends. Failures become codes rather than exceptions. A start that throws
        /// Win32Exception, for example when the elevation prompt is refused, gives that exception's
        /// ErrorCode; other start or ExitCode failures map to the constants above.
        /// </summary>
        private static Task<int> RunProcessAsync(string filename, string arguments)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(filename, arguments)
                {
                    UseShellExecute = true,
                    Verb = "runas",  //request administrator token
                    WindowStyle = ProcessWindowStyle.Hidden
                },
                EnableRaisingEvents = true
            };
            // The task completes only when SetResult runs, either in the Exited handler or in one
            // of the catch blocks below. Each of these paths detaches the handler and disposes the
            // process first.
            var tcs = new TaskCompletionSource<int>();
            EventHandler handler = null;
            handler = (sender, args) =>
            {
                int exitCode;
                try
                {
                    // Reading ExitCode can throw. Each failure is mapped to a code, so the task
                    // still gets a result.
                    exitCode = process.ExitCode;
                }
                catch (NotSupportedException)
                {
                    exitCode = ERROR_NOT_SUPPORTED;
                }
                catch (InvalidOperationException)
                {
                    exitCode = ERROR_INVALID_OPERATION;
                }
                catch (Exception)
                {
                    exitCode = ERROR_GEN_FAILURE;
                }

                process.Exited -= handler;
                process.Dispose();
                tcs.SetResult(exitCode);
            };
            process.Exited += handler;
            try
            {
                // If Start throws, Exited never fires, so each catch block must complete the task
                // itself or callers would wait forever.
                process.Start();
            }
            catch (Win32Exception w32e)
            {
                process.Exited -= handler;
                process.Dispose();
                tcs.SetResult(w32e.ErrorCode);
            }
            catch (InvalidOperationException)
            {
                process.Exited -= handler;
                process.Dispose();
                tcs.SetResult(ERROR_INVALID_OPERATION);
            }
            catch (Exception)
            {
                process.Exited -= handler;
                process.Dispose();
                tcs.SetResult(ERROR_GEN_FAILURE);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Blocking wrappers that run the async version through CallSynchronous; a null path is
        /// passed on as no device path.
        /// </summary>
        public UninstallAndRescanAsyncResult UninstallAndRescan(bool runAsExternalApp)
        {
            return CallSynchronous(async () =>
            {
                return await UninstallAndRescanAsync(null, runAsExternalApp);
            });
        }

        public UninstallAndRescanAsyncResult UninstallAndRescan(string devicePath, bool runAsExternalApp)
        {
            return CallSynchronous(async () =>
            {
                return await UninstallAndRescanAsync(devicePath, runAsExternalApp);
            });
        }

        public Task<UninstallAndRescanAsyncResult> UninstallAndRescanAsync(bool runAsExternalApp)
        {
            return UninstallAndRescanAsync(null, runAsExternalApp);
        }

        public async Task<UninstallAndRescanAsyncResult> UninstallAndRescanAsync(string devicePath, bool runAsExternalApp)
        {
            var success = true;
            var reboot = false;
            var win32ErrorCode = 0;
            // Only a running service is paused, in the same way Stop pauses it. It is restored at
            // the end with a fresh enumeration and an UninstallAndRescan refresh event.
            var stopAndStart = Running;
            if (stopAndStart)
            {
                Running = false;
                await Task.Delay(100);
                infoCache.RemoveAll();
                deviceCache.RemoveAll();
            }
            if (runAsExternalApp)
            {
                // Runs UsbUninstaller.exe from applicationPath, elevated. The device path is
                // passed in quotes with any quotes inside it removed, so a"b becomes "ab"; with no
                // path, the argument string is empty.
                var exe = Path.Combine(applicationPath, "UsbUninstaller.exe");
                if (File.Exists(exe))
                {
                    focus?.Save();
                    win32ErrorCode = await RunProcessAsync(exe, string.IsNullOrEmpty(devicePath) ? string.Empty : "\"" + devicePath.Replace("\"", string.Empty) + "\"");
                    focus?.Restore();
                    // Any non-zero code, including the codes RunProcessAsync maps its failures to,
                    // counts as failure. Reboot stays false on this path.
                    if (win32ErrorCode != ERROR_SUCCESS)
                    {
                        success = false;
                    }
                }
                else
                {
                    // A missing uninstaller is reported as ERROR_INVALID_OPERATION without
                    // starting anything.
                    win32ErrorCode = ERROR_INVALID_OPERATION;
                    success = false;
                }
            }
            else
            {
                // Uninstalls in process, then always scans for hardware changes, even after a
                // failed uninstall. When both fail, the scan's error code overwrites the
                // uninstall's and is the one returned.
                var uninstallAsyncResult = await ShadowSenseDetect.UninstallAsync(string.IsNullOrEmpty(devicePath) ? null : devicePath);
                if (uninstallAsyncResult.Failed)
                {
                    success = false;
                    win32ErrorCode = uninstallAsyncResult.Win32ErrorCode;
                }
                reboot = uninstallAsyncResult.Reboot;
                var scanForHardwareChangesAsyncResult = await ShadowSenseDetect.ScanForHardwareChangesAsync();
                if (scanForHardwareChangesAsyncResult.Failed)
                {
                    success = false;
                    win32ErrorCode = scanForHardwareChangesAsyncResult.Win32ErrorCode;
                }
            }
            // Restarts only if this call paused the service, so a service that was already stopped
            // stays stopped and raises nothing.
            if (stopAndStart)
            {
                infoCache.AddRange(ShadowSenseDetect.EnumerateHidDeviceInfo());
                infoCache.AddRange(ShadowSenseDetect.EnumerateDfuDeviceInfo());
                Running = true;
                deviceRefreshObservable.OnNext(ShadowSenseRefreshType.UninstallAndRescan);
            }
            return new UninstallAndRescanAsyncResult(success, reboot, win32ErrorCode);
        }

        public async Task<ShadowSenseDeviceInfo> GetInfoAsync(string devicePath)
        {
            return await Task.Run(() => { return GetInfo(devicePath); });
        }

        public async Task<IShadowSenseDevice> GetDeviceAsync(string devicePath, bool ensureDevice)
        {
            return await Task.Run(() => { return GetDevice(devicePath, ensureDevice); });
        }

        /// <summary>
        /// Ignored while not running. The path is classed as HID or DFU, and its details are read
        /// from the device again. A path whose info cannot be found is neither cached nor
        /// announced. Add replaces any older entry for the same path.
        /// </summary>
        private void OnDeviceNotifyAttached(DeviceNotificationEventArgs e)
        {
            if (Running)
            {
                if (ShadowSenseDetect.HidDevicePathValid(e.DevicePath))
                {
                    ShadowSenseDeviceInfo info = ShadowSenseDetect.FindHidDeviceInfo(e.DevicePath);
                    if (info != null)
                    {
                        infoCache.Add(info);
                        deviceInsertedObservable.OnNext(info);
                    }
                }
                else if (ShadowSenseDetect.DfuDevicePathValid(e.DevicePath))
                {
                    ShadowSenseDeviceInfo info = ShadowSenseDetect.FindDfuDeviceInfo(e.DevicePath);
                    if (info != null)
                    {
                        infoCache.Add(info);
                        deviceInsertedObservable.OnNext(info);
                    }
                }
            }
        }

        /// <summary>
        /// Only a path that was in the info cache raises DeviceRemovedObservable. A HID removal
        /// also disposes and drops the cached device object. DFU paths never have one, since
        /// GetDevice serves HID paths only.
        /// </summary>
        private void OnDeviceNotifyRemoved(DeviceNotificationEventArgs e)
        {
            if (Running)
            {
                if (ShadowSenseDetect.HidDevicePathValid(e.DevicePath))
                {
                    ShadowSenseDeviceInfo info = infoCache.Remove(e.DevicePath);
                    if (info != null)
                    {
                        deviceCache.Remove(e.DevicePath);
                        deviceRemovedObservable.OnNext(info);
                    }
                }
                else if (ShadowSenseDetect.DfuDevicePathValid(e.DevicePath))
                {
                    ShadowSenseDeviceInfo info = infoCache.Remove(e.DevicePath);
                    if (info != null)
                    {
                        deviceRemovedObservable.OnNext(info);
                    }
                }
            }
        }

        /// <summary>
        /// Unregisters both GUIDs, then disposes the subjects, subscriptions and any self-created
        /// notification, then both caches. The caches are nulled afterwards, so a second call
        /// leaves them alone.
        /// </summary>
        public void Dispose()
        {
            notification.Unregister(ShadowSenseDetect.HidGuid);
            notification.Unregister(ShadowSenseDetect.DfuGuid);
            disposables.Dispose();
            if (deviceCache != null)
            {
                deviceCache.Dispose();
                deviceCache = null;
            }
            if (infoCache != null)
            {
                infoCache.Dispose();
                infoCache = null;
            }
        }

        /// <summary>
        /// Runs the async work on a thread-pool thread, where its awaits do not resume on the
        /// caller's synchronization context. GetResult then blocks without waiting on a context the
        /// caller itself holds.
        /// </summary>
        protected static TData CallSynchronous<TData>(Func<Task<TData>> action)
        {
            return Task.Run(action).GetAwaiter().GetResult();
        }

        #endregion

        #region Cache
        /// <summary>
        /// Device info keyed by device path, compared case-insensitively, so paths that differ only
        /// in letter case share one entry. Every member except Dispose locks on the instance.
        /// </summary>
        class InfoCache : IDisposable
        {
            private Dictionary<string, ShadowSenseDeviceInfo> cache;

            public InfoCache()
            {
                cache = new Dictionary<string, ShadowSenseDeviceInfo>(StringComparer.InvariantCultureIgnoreCase);
            }

            public List<ShadowSenseDeviceInfo> GetList(Func<ShadowSenseDeviceInfo, bool> predicate)
            {
                List<ShadowSenseDeviceInfo> list;
                lock (this)
                {
                    list = cache.Values.Where(predicate).ToList();
                }
                return list;
            }

            public bool TryGetValue(string path, out ShadowSenseDeviceInfo info)
            {
                lock (this)
                {
                    return cache.TryGetValue(path, out info);
                }
            }

            /// <summary>
            /// Replaces any entry with the same path, so the newest info for a re-attached device
            /// wins.
            /// </summary>
            public void Add(ShadowSenseDeviceInfo info)
            {
                lock (this)
                {
                    if (cache.TryGetValue(info.DevicePath, out ShadowSenseDeviceInfo existingInfo))
                    {
                        cache.Remove(info.DevicePath);
                    }
                    cache.Add(info.DevicePath, info);
                }
            }

            /// <summary>
            /// Applies the same replace rule as Add to the whole sequence under one lock. A
            /// sequence that lists a path twice keeps the last entry.
            /// </summary>
            public void AddRange(IEnumerable<ShadowSenseDeviceInfo> list)
            {
                lock (this)
                {
                    foreach (var info in list)
                    {
                        if (cache.TryGetValue(info.DevicePath, out ShadowSenseDeviceInfo existingInfo))
                        {
                            cache.Remove(info.DevicePath);
                        }
                        cache.Add(info.DevicePath, info);
                    }
                }
            }

            /// <summary>
            /// Returns the removed info, or null when the path was not cached. The removal handler
            /// uses that null to skip its event.
            /// </summary>
            public ShadowSenseDeviceInfo Remove(string path)
            {
                ShadowSenseDeviceInfo info;
                lock (this)
                {
                    if (cache.TryGetValue(path, out info))
                    {
                        cache.Remove(path);
                    }
                }
                return info;
            }

            public void RemoveAll()
            {
                lock (this)
                {
                    cache.Clear();
                }
            }

            public void Dispose()
            {
                if (cache != null)
                {
                    cache.Clear();
                    cache = null;
                }
            }
        }

        /// <summary>
        /// Device objects by path, held through weak references so the cache alone does not keep
        /// them alive. An object that has been collected is built again on the next request.
        /// </summary>
        class DeviceCache : IDisposable
        {
            private string applicationPath;
            private Dictionary<string, WeakReference<IShadowSenseDevice>> cache;

            public DeviceCache(string applicationPath)
            {
                this.applicationPath = applicationPath;
                cache = new Dictionary<string, WeakReference<IShadowSenseDevice>>(StringComparer.InvariantCultureIgnoreCase);
            }

            /// <summary>
            /// Has three cases. A live cached object is returned as is. A collected one is rebuilt
            /// into the same weak reference, or its entry is dropped when the path no longer
            /// enumerates. An unknown path is added only when creation succeeds. Opening for
            /// ensureOpen happens outside the lock and matters only for an object that was closed
            /// since, because new objects come back open from CreateShadowSenseDevice.
            /// </summary>
            public IShadowSenseDevice GetOrAdd(string path, bool ensureOpen)
            {
                IShadowSenseDevice device;
                lock (this)
                {
                    if (cache.TryGetValue(path, out WeakReference<IShadowSenseDevice> weak))
                    {
                        if (!weak.TryGetTarget(out device))
                        {
                            device = CreateHidDevice(path);
                            if (device != null)
                            {
                                weak.SetTarget(device);
                            }
                            else
                            {
                                cache.Remove(path);
                            }
                        }
                    }
                    else
                    {
                        device = CreateHidDevice(path);
                        if (device != null)
                        {
                            weak = new WeakReference<IShadowSenseDevice>(device);
                            cache.Add(path, weak);
                        }
                    }
                }
                if (ensureOpen && device != null && !device.IsOpen)
                {
                    device.OpenDevice();
                }
                return device;
            }

            /// <summary>
            /// Disposes the live object if there is one and drops the entry. It then forces a
            /// garbage collection and waits for pending finalizers while still holding the lock, so
            /// the call blocks until those finalizers have run.
            /// </summary>
            public void Remove(string path)
            {
                IShadowSenseDevice device = null;
                lock (this)
                {
                    if (cache.TryGetValue(path, out WeakReference<IShadowSenseDevice> weak))
                    {
                        weak.TryGetTarget(out device);
                        cache.Remove(path);
                    }
                    if (device != null)
                    {
                        device.Dispose();
                    }
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }

            /// <summary>
            /// Does the same as Remove for every entry, with a single collection at the end.
            /// Objects already collected are skipped, since there is nothing left to dispose.
            /// </summary>
            public void RemoveAll()
            {
                lock (this)
                {
                    foreach (var weak in cache.Values)
                    {
                        if (weak.TryGetTarget(out IShadowSenseDevice device))
                        {
                            if (device != null)
                            {
                                device.Dispose();
                            }
                        }
                    }
                    cache.Clear();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }

            /// <summary>
            /// RemoveAll runs first because it needs the dictionary. A second call finds cache null
            /// and does nothing.
            /// </summary>
            public void Dispose()
            {
                if (cache != null)
                {
                    RemoveAll();
                    cache = null;
                }
            }

            /// <summary>
            /// Enumerates with the arguments shown and keeps the devices whose usage page is -256
            /// and whose path matches case-insensitively. A device object is built from the first
            /// match; the result is null when nothing matches.
            /// </summary>
            private IShadowSenseDevice CreateHidDevice(string devicePath)
            {
                var enumerator = new HidFastReadEnumerator();
                return enumerator.Enumerate(9299, new int[] { 256 })
                    .Where(x => x.Capabilities.UsagePage == -256 && x.DevicePath.Equals(devicePath, StringComparison.InvariantCultureIgnoreCase))
                    .Select(x => CreateShadowSenseDevice(x as HidFastReadDevice)).FirstOrDefault();
            }

            private IShadowSenseDevice CreateShadowSenseDevice(HidFastReadDevice device)
            {
                // Opens the HID device before wrapping it, so a freshly built ShadowSenseDevice is
                // already open.
                device.OpenDevice();
                var attributes = device.Attributes.Version;
                var capabilities = device.Attributes.Version;
                return new ShadowSenseDevice(device, applicationPath);
            }
        }
        #endregion
    }
}

/*
 * Drives a firmware upgrade of a ShadowSense frame and its slaves over USB. OpenUpgradeFileAsync
 * parses a file into the shared field file, which both later calls read, so it must run first.
 * GetUpgradeInfoAsync reads the frame's versions and slave count and builds the list of devices to
 * write. LaunchUpgradeAsync takes that list, detaches the frame into DFU mode if needed, writes
 * each image in one UpdateDevice session and waits for the frame to come back, ending with exactly
 * one error or completion message.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using ShadowSense.Services;

namespace ShadowSense.Upgrade
{
    /// <summary>
    /// Firmware upgrade of a frame: open an upgrade file, work out what it will change on the
    /// frame's master and slaves, then run it with progress, error and completion events.
    /// </summary>
    public interface IShadowSenseDeviceDFU : IDisposable
    {
        IShadowSenseTextDFU Text { get; set; }

        /// <summary>Run UsbUninstaller.exe (elevated) when the driver has to be reinstalled.</summary>
        bool RunUsbUninstallerAsApp { get; set; }

        /// <summary>
        /// Progress events carry batch, device and step percentages, each from 0 to 100.
        /// </summary>
        IObservable<UpgradeProgressEventArgs> UpgradeProgressObservable { get; }

        IObservable<UpgradeErrorEventArgs> UpgradeErrorObservable { get; }

        IObservable<UpgradeCompleteEventArgs> UpgradeCompleteObservable { get; }

        /// <summary>
        /// On success the parsed file is kept for the later calls and the result gives its target
        /// name and version; on failure the result carries the exception message.
        /// </summary>
        Task<OpenUpgradeFileAsyncResult> OpenUpgradeFileAsync(string filePath);

        /// <summary>
        /// Compares the opened file with the frame at devicePath. A frame in normal mode is left
        /// running unless detach is set; its slave count then comes from the media
        /// configuration (none there: the result fails). With detach, or for a frame already in
        /// DFU mode, the bootloader is asked.
        /// </summary>
        Task<GetUpgradeInfoAsyncResult> GetUpgradeInfoAsync(string devicePath, bool detach);

        /// <summary>
        /// Runs the upgrade; the result comes as exactly one error or completion event.
        /// </summary>
        Task LaunchUpgradeAsync(UpgradeInfo upgradeInfo);
    }

    /// <summary>
    /// Holds one opened file at a time; each OpenUpgradeFileAsync replaces it for every later info
    /// and upgrade call.
    /// </summary>
    public class ShadowSenseDeviceDFU : IShadowSenseDeviceDFU
    {
        /// <summary>
        /// Every wait for the frame to leave or reappear gives up after this long.
        /// </summary>
        private static readonly TimeSpan NotifyTimeout = TimeSpan.FromSeconds(15);

        private readonly IShadowSenseService service;
        /// <summary>
        /// Gives the slave count kept in media configuration for a device name; when it is null a
        /// default-constructed result is checked instead.
        /// </summary>
        private readonly Func<string, Task<GetNumberOfSlavesFromMediaAsyncResult>> getNumberOfSlavesFromMedia;
        private readonly Subject<UpgradeProgressEventArgs> progress = new Subject<UpgradeProgressEventArgs>();
        private readonly Subject<UpgradeErrorEventArgs> errors = new Subject<UpgradeErrorEventArgs>();
        private readonly Subject<UpgradeCompleteEventArgs> completed = new Subject<UpgradeCompleteEventArgs>();
        /// <summary>
        /// Written by OpenUpgradeFileAsync on a pool thread and read once at the start of the other
        /// calls; null until an open succeeds, and again after one fails.
        /// </summary>
        private UpgradeFile file;
        private IShadowSenseTextDFU text = new ShadowSenseTextDFU();

        public ShadowSenseDeviceDFU(IShadowSenseService service, Func<string, Task<GetNumberOfSlavesFromMediaAsyncResult>> getNumberOfSlavesFromMedia)
        {
            this.service = service;
            this.getNumberOfSlavesFromMedia = getNumberOfSlavesFromMedia;
        }

        public IShadowSenseTextDFU Text
        {
            get => this.text;
            // A null assignment falls back to the English defaults, so Text is never null.
            set => this.text = value ?? new ShadowSenseTextDFU();
        }

        public bool RunUsbUninstallerAsApp { get; set; }

        public IObservable<UpgradeProgressEventArgs> UpgradeProgressObservable => this.progress;

        public IObservable<UpgradeErrorEventArgs> UpgradeErrorObservable => this.errors;

        public IObservable<UpgradeCompleteEventArgs> UpgradeCompleteObservable => this.completed;

        public Task<OpenUpgradeFileAsyncResult> OpenUpgradeFileAsync(string filePath)
        {
            // Reading and parsing run on the thread pool, and any exception from either becomes a
            // failed result instead of being thrown.
            return Task.Run(() =>
            {
                try
                {
                    var parsed = UpgradeFile.Parse(File.ReadAllBytes(filePath));
                    this.file = parsed;
                    return new OpenUpgradeFileAsyncResult(parsed.TargetName, new ShadowSenseVersion(parsed.Version));
                }
                catch (Exception ex)
                {
                    // Clearing the field means a failed open also discards any file opened before
                    // it.
                    this.file = null;
                    return new OpenUpgradeFileAsyncResult(ex.Message);
                }
            });
        }

        /// <summary>
        /// A target above the current version gives Upgrade, an equal one Reinstall, a lower one
        /// Downgrade; with no current version the status is Unknown.
        /// </summary>
        private static UpgradeStatus Compare(ShadowSenseVersion target, ShadowSenseVersion current)
        {
            if (current == null) return UpgradeStatus.Unknown;
            var order = target.CompareTo(current);
            return order > 0 ? UpgradeStatus.Upgrade : order == 0 ? UpgradeStatus.Reinstall : UpgradeStatus.Downgrade;
        }

        public async Task<GetUpgradeInfoAsyncResult> GetUpgradeInfoAsync(string devicePath, bool detach)
        {
            // Read once, so a file reopened meanwhile cannot change the plan halfway through.
            var upgradeFile = this.file;
            if (upgradeFile == null)
            {
                return new GetUpgradeInfoAsyncResult(DeviceError.BadParameter, UpgradeRequest.None, this.Text.PrepareDnloadImageFailed());
            }

            // The service's own record comes first; otherwise the form of the path decides between
            // the HID lookup and the DFU lookup.
            var info = this.service.GetInfo(devicePath)
                ?? (ShadowSenseDetect.HidDevicePathValid(devicePath) ? ShadowSenseDetect.FindHidDeviceInfo(devicePath) : ShadowSenseDetect.FindDfuDeviceInfo(devicePath));
            if (info == null)
            {
                return new GetUpgradeInfoAsyncResult(DeviceError.OpenDriverError, UpgradeRequest.CheckForAppDevice, this.Text.CheckForAppDeviceFailed());
            }

            var upgradeInfo = new UpgradeInfo { DevicePath = devicePath, DeviceName = info.DeviceName };
            ShadowSenseVersion masterVersion;
            int slaves;

            // Only this branch leaves the frame running; every other case gets its answers from
            // the bootloader.
            if (info.DeviceMode == DeviceMode.Normal && !detach)
            {
                masterVersion = info.DeviceVersion;
                var media = this.getNumberOfSlavesFromMedia != null ? await this.getNumberOfSlavesFromMedia(info.DeviceName) : new GetNumberOfSlavesFromMediaAsyncResult();
                // No count for the frame: no plan.
                if (!media.Successful) return new GetUpgradeInfoAsyncResult(DeviceError.BadParameter, UpgradeRequest.GetDFUSlaveInfo, this.Text.GetDFUSlaveInfoFailed());
                slaves = media.NumberOfSlaves;
            }
            else
            {
                // A frame not in normal mode is already in DFU or a similar mode and is queried at
                // its own path.
                var dfuPath = devicePath;
                if (info.DeviceMode == DeviceMode.Normal)
                {
                    // After a detach the frame appears under a new DFU path, which replaces the
                    // plan's path so LaunchUpgradeAsync opens the DFU device directly.
                    var detached = await this.DetachAsync(devicePath);
                    if (detached.error != null)
                    {
                        return new GetUpgradeInfoAsyncResult(detached.error.Error, detached.error.FailedRequest, detached.error.DeviceErrorMessage);
                    }
                    dfuPath = detached.path;
                    upgradeInfo.DevicePath = dfuPath;
                }

                using (var device = new UpdateDevice())
                {
                    // Each failure returns at once, and the using block then disposes the device
                    // without a CloseAsync.
                    var open = await device.OpenAsync(dfuPath);
                    if (open.Failed) return new GetUpgradeInfoAsyncResult(open.Error, UpgradeRequest.Open, this.Text.OpenConnectionToDeviceFailed());
                    var name = await device.GetDFUDeviceNameAsync(-1);
                    if (name.Failed) return new GetUpgradeInfoAsyncResult(name.Error, UpgradeRequest.GetDFUDeviceName, this.Text.GetDFUDeviceNameFailed());
                    var slaveInfo = await device.GetDFUSlaveInfoAsync();
                    if (slaveInfo.Failed) return new GetUpgradeInfoAsyncResult(slaveInfo.Error, UpgradeRequest.GetDFUSlaveInfo, this.Text.GetDFUSlaveInfoFailed());
                    await device.CloseAsync();

                    // The name reported in DFU mode goes through GetMediaName and replaces the
                    // name from the first lookup, so it can later be compared with the file's
                    // target name.
                    upgradeInfo.DeviceName = ShadowSenseUtil.GetMediaName(name.DeviceName);
                    masterVersion = new ShadowSenseVersion(name.VersionFlash);
                    slaves = slaveInfo.Slaves.Length;
                    // Tells LaunchUpgradeAsync to skip the detach, since the frame is already in
                    // DFU mode.
                    upgradeInfo.MasterInDfuMode = true;
                }
            }

            var targetVersion = new ShadowSenseVersion(upgradeFile.Version);
            upgradeInfo.NumberOfSlaves = slaves;
            // The master entry always comes first with SlaveId -1, and errors about it are
            // reported under that id.
            upgradeInfo.Devices = new System.Collections.Generic.List<UpgradeDeviceInfo>
            {
                new UpgradeDeviceInfo { SlaveId = -1, DeviceName = upgradeInfo.DeviceName, CurrentVersion = masterVersion, TargetVersion = targetVersion, UpgradeStatus = Compare(targetVersion, masterVersion) },
            };
            // Without a slave image only the master is planned, though NumberOfSlaves still holds
            // the count; 3 slaves and a slave image give four entries with ids -1, 0, 1 and 2.
            if (upgradeFile.SlaveImage != null)
            {
                for (short slave = 0; slave < slaves; slave++)
                {
                    // Slaves run the firmware release of their master.
                    upgradeInfo.Devices.Add(new UpgradeDeviceInfo { SlaveId = slave, DeviceName = upgradeInfo.DeviceName, CurrentVersion = masterVersion, TargetVersion = targetVersion, UpgradeStatus = Compare(targetVersion, masterVersion) });
                }
            }

            return new GetUpgradeInfoAsyncResult(upgradeInfo);
        }

        /// <summary>
        /// batch covers the whole device list, device the image currently written, step only the
        /// current step.
        /// </summary>
        private void Report(double batch, double device, string deviceActivity, double step, string stepActivity)
        {
            this.progress.OnNext(new UpgradeProgressEventArgs
            {
                BatchPercentage = batch,
                DevicePercentage = device,
                DeviceActivity = deviceActivity,
                StepPercentage = step,
                StepActivity = stepActivity,
            });
        }

        /// <summary>
        /// Sends the detach to a frame in normal mode and waits until it has left and come back
        /// as a DFU device. Gives the DFU path, or the error.
        /// </summary>
        private async Task<(string path, UpgradeErrorEventArgs error)> DetachAsync(string devicePath)
        {
            // Every detach failure is reported against the master (-1) and the original
            // normal-mode path.
            UpgradeErrorEventArgs Error(DeviceError e, UpgradeRequest r, string m) => new UpgradeErrorEventArgs(-1, devicePath, e, r, m);

            // Both waits are subscribed before the detach is sent, so a notification that follows
            // it quickly is not missed; the removal must carry this frame's path, compared without
            // regard to case.
            var removed = this.service.DeviceRemovedObservable
                .Where(d => string.Equals(d.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase))
                .FirstAsync().Timeout(NotifyTimeout).ToTask();
            // The arrival is the first new path that looks like a DFU device, from whichever frame
            // it comes.
            var attached = this.service.DeviceInsertedObservable
                .Where(d => ShadowSenseDetect.DfuDevicePathValid(d.DevicePath))
                .FirstAsync().Timeout(NotifyTimeout).ToTask();

            var device = this.service.GetDevice(devicePath, true);
            if (device == null)
            {
                return (null, Error(DeviceError.OpenDriverError, UpgradeRequest.Detach, this.Text.SendAppDetachFailed()));
            }

            var detach = await device.HidDetachAsync(0);
            if (detach.Failed)
            {
                return (null, Error(DeviceError.VendorRqPb, UpgradeRequest.Detach, this.Text.SendAppDetachFailed()));
            }

            try
            {
                // A frame that does not disappear within NotifyTimeout ends the detach with a
                // timeout error.
                await removed;
            }
            catch (TimeoutException)
            {
                return (null, Error(DeviceError.Timeout, UpgradeRequest.DetachWaitForNotifyRemoved, this.Text.DetachWaitForNotifyRemovedTimeout()));
            }

            try
            {
                // The new DFU path is what every later step opens.
                return ((await attached).DevicePath, null);
            }
            catch (TimeoutException)
            {
                // The DFU driver may be missing: reinstall the drivers and look once more.
                await this.service.UninstallAndRescanAsync(this.RunUsbUninstallerAsApp);
                // After the rescan, the first DFU device the service knows is taken, whichever
                // frame it belongs to.
                var dfu = this.service.DfuDevices.FirstOrDefault();
                return dfu != null
                    ? (dfu.DevicePath, null)
                    : (null, Error(DeviceError.Timeout, UpgradeRequest.DetachWaitForNotifyAttached, this.Text.DetachWaitForNotifyAttachedTimeout()));
            }
        }

        public Task LaunchUpgradeAsync(UpgradeInfo upgradeInfo)
        {
            // Runs on the thread pool, and the returned task completes only after the error or
            // completion event has been raised.
            return Task.Run(async () =>
            {
                var result = await this.UpgradeAsync(upgradeInfo);
                if (result.error != null)
                {
                    this.errors.OnNext(result.error);
                }
                else
                {
                    // The completion event carries the HID path under which the frame came back,
                    // which can differ from the path in the plan.
                    this.completed.OnNext(new UpgradeCompleteEventArgs(result.path));
                }
            });
        }

        private async Task<(string path, UpgradeErrorEventArgs error)> UpgradeAsync(UpgradeInfo upgradeInfo)
        {
            // As in GetUpgradeInfoAsync, the file is read once here and used throughout.
            var upgradeFile = this.file;
            string path = upgradeInfo?.DevicePath;
            UpgradeErrorEventArgs Error(short slave, DeviceError e, UpgradeRequest r, string m) => new UpgradeErrorEventArgs(slave, path, e, r, m);

            // Without a master image or a device list nothing can run; this is reported as
            // BadParameter against the master.
            if (upgradeFile == null || upgradeFile.MasterImage == null || upgradeInfo?.Devices == null)
            {
                return (path, Error(-1, DeviceError.BadParameter, UpgradeRequest.None, this.Text.PrepareDnloadImageFailed()));
            }

            var info = this.service.GetInfo(path);
            var mode = info?.DeviceMode ?? DeviceMode.NotFound;
            // The name check is skipped when AllowMismatch is set and for frames in recovery or
            // bootloader mode; a frame the service cannot find counts as NotFound and must still
            // match.
            if (!upgradeInfo.AllowMismatch && mode != DeviceMode.Recovery && mode != DeviceMode.Bootloader &&
                !string.Equals(upgradeInfo.DeviceName, upgradeFile.TargetName, StringComparison.OrdinalIgnoreCase))
            {
                return (path, Error(-1, DeviceError.BadParameter, UpgradeRequest.CheckForDfuDevice, this.Text.CheckForDfuDeviceFailed()));
            }

            var devices = upgradeInfo.Devices;
            // Each device gets an equal share of the batch; with a master and two slaves that is
            // 33.3 %, so the entry at index 2 starts at 66.7 %.
            double perDevice = 100.0 / devices.Count;

            // A plan made from a frame left in normal mode needs the detach here, and path then
            // follows the frame to its DFU path for every later error.
            if (!upgradeInfo.MasterInDfuMode)
            {
                this.Report(0, 0, this.Text.UpgradeMasterForDevice(upgradeInfo.DeviceName), 0, this.Text.SendAppDetachOperation());
                var detached = await this.DetachAsync(path);
                if (detached.error != null) return (path, detached.error);
                path = detached.path;
            }

            // Subscribed while the frame is still in DFU mode, so its return as an HID device
            // after leaving cannot slip past; the first HID path of any frame is taken.
            var returned = this.service.DeviceInsertedObservable
                .Where(d => ShadowSenseDetect.HidDevicePathValid(d.DevicePath))
                .FirstAsync().Timeout(NotifyTimeout).ToTask();

            using (var device = new UpdateDevice())
            {
                var open = await device.OpenAsync(path);
                if (open.Failed) return (path, Error(-1, open.Error, UpgradeRequest.Open, this.Text.OpenConnectionToDeviceFailed()));

                // The device is brought to its idle state before any other request, and its error
                // names the request that failed.
                var idle = await device.EnsureIdleModeAsync();
                if (idle.Failed) return (path, Error(-1, idle.Error, idle.FailedRequest, this.Text.EnsureIdleModeFailed()));

                for (int index = 0; index < devices.Count; index++)
                {
                    var target = devices[index];
                    var image = target.IsMaster ? upgradeFile.MasterImage : upgradeFile.SlaveImage;
                    var activity = target.IsMaster
                        ? this.Text.UpgradeMasterForDevice(upgradeInfo.DeviceName)
                        : this.Text.UpgradeSlaveForDevice(target.SlaveId, upgradeInfo.DeviceName);
                    double batchStart = index * perDevice;

                    // Selection 0 is the master and slave n is selected as n + 1, so slave 0 is
                    // selection 1.
                    var select = await device.SelectSlaveAsync(target.IsMaster ? 0 : target.SlaveId + 1);
                    if (select.Failed) return (path, Error(target.SlaveId, select.Error, UpgradeRequest.SelectSlave, this.Text.SelectSlaveFailed()));

                    // Maps progress into this device's slice of the batch: with perDevice 33.3 and
                    // the device at 50 %, index 1 reports 33.3 + 16.7 = 50 % overall.
                    var step = await this.WriteImageAsync(device, image, (devicePercent, stepPercent, stepActivity) =>
                        this.Report(batchStart + (devicePercent * perDevice / 100.0), devicePercent, activity, stepPercent, stepActivity));
                    if (step.error != DeviceError.NoError)
                    {
                        return (path, Error(target.SlaveId, step.error, step.request, step.message));
                    }
                }

                // Before leaving DFU mode the master is selected again, and the first element
                // address of the master image is passed to the leave request.
                this.Report(100, 100, this.Text.UpgradeSuccess(), 0, this.Text.LeaveDfuModeOperation());
                var select0 = await device.SelectSlaveAsync(0);
                // A failed selection is passed on as the leave result, so it is reported as a
                // leave failure.
                var leave = select0.Failed ? select0 : await device.LeaveDFUModeAsync(upgradeFile.MasterImage.Elements[0].Address);
                if (leave.Failed) return (path, Error(-1, leave.Error, UpgradeRequest.LeaveDFUMode, this.Text.LeaveDfuModeFailed()));
            }

            try
            {
                // The run succeeds only once the frame reappears as an HID device, and that new
                // path becomes the result.
                var back = await returned;
                this.Report(100, 100, this.Text.UpgradeSuccess(), 100, this.Text.UpgradeSuccess());
                return (back.DevicePath, null);
            }
            catch (TimeoutException)
            {
                // After a timeout the error still names the DFU path that was written.
                return (path, Error(-1, DeviceError.Timeout, UpgradeRequest.ReturnWaitForNotifyAttached, this.Text.ReturnWaitForNotifyAttachedTimeout()));
            }
        }

        /// <summary>
        /// Erases the sectors the image covers, downloads it block by block and reads it back to
        /// compare. Progress: erase 0-30 %, download 30-80 %, verify 80-100 % of the device.
        /// </summary>
        private async Task<(DeviceError error, UpgradeRequest request, string message)> WriteImageAsync(UpdateDevice device, UpgradeFile.Target image, Action<double, double, string> report)
        {
            // Cuts each element into TransferSize pieces, rounding up, and lists each piece's
            // start address: with a transfer size of 2048, a 5000-byte element at address A gives
            // A, A+2048 and A+4096.
            var sectors = image.Elements
                .SelectMany(e => Enumerable.Range(0, (e.Data.Length + UpdateDevice.TransferSize - 1) / UpdateDevice.TransferSize)
                    .Select(i => (uint)(e.Address + (i * UpdateDevice.TransferSize))))
                .ToList();

            for (int i = 0; i < sectors.Count; i++)
            {
                // Sectors are erased one at a time, and the first failure stops the whole image.
                report(30.0 * i / sectors.Count, 100.0 * i / sectors.Count, this.Text.EraseBlockOperation(i + 1, sectors.Count));
                var erase = await device.EraseAsync(sectors[i]);
                if (erase.Failed) return (erase.Error, UpgradeRequest.Erase, this.Text.EraseBlockFailed(i + 1, sectors.Count));
            }

            // The download and verify passes cut the elements the same way, so their block count
            // equals the sector count.
            int blocks = sectors.Count;
            int done = 0;
            foreach (var element in image.Elements)
            {
                var pointer = await device.SetAddressPointerAsync(element.Address);
                if (pointer.Failed) return (pointer.Error, UpgradeRequest.SetAddressPointer, this.Text.DnloadPreparationFailed());
                // Block numbers restart at 2 for every element, once the address pointer is at its
                // start; offset and block advance together.
                for (int offset = 0, block = 2; offset < element.Data.Length; offset += UpdateDevice.TransferSize, block++)
                {
                    report(30 + (50.0 * done / blocks), 100.0 * done / blocks, this.Text.DnloadBlockOperation(done + 1, blocks));
                    // The last piece of an element is shorter when its length is not a multiple of
                    // TransferSize.
                    var chunk = element.Data.Skip(offset).Take(UpdateDevice.TransferSize).ToArray();
                    var dnload = await device.DnloadAsync((ushort)block, chunk);
                    if (dnload.Failed) return (dnload.Error, UpgradeRequest.Dnload, this.Text.DnloadBlockFailed(done + 1, blocks));
                    done++;
                }
            }

            done = 0;
            foreach (var element in image.Elements)
            {
                var pointer = await device.SetAddressPointerAsync(element.Address);
                if (pointer.Failed) return (pointer.Error, UpgradeRequest.SetAddressPointer, this.Text.UploadPreparationFailed());
                for (int offset = 0, block = 2; offset < element.Data.Length; offset += UpdateDevice.TransferSize, block++)
                {
                    report(80 + (20.0 * done / blocks), 100.0 * done / blocks, this.Text.VerifyUpgradeOperation());
                    var expected = element.Data.Skip(offset).Take(UpdateDevice.TransferSize).ToArray();
                    // A full-size buffer is read for every block, but only as many bytes as the
                    // image piece holds are compared, so bytes past the end of an element are
                    // ignored.
                    var buffer = new byte[UpdateDevice.TransferSize];
                    var upload = await device.UploadAsync((ushort)block, buffer);
                    if (upload.Failed) return (upload.Error, UpgradeRequest.Upload, this.Text.UploadBlockFailed(done + 1, blocks));
                    // The first block that differs ends the run, reported as a read error.
                    if (!buffer.Take(expected.Length).SequenceEqual(expected)) return (DeviceError.ErrorWhileReading, UpgradeRequest.VerifyUpgrade, this.Text.VerifyUpgradeFailed());
                    done++;
                }
            }

            // NoError with a null message is what UpgradeAsync takes as success.
            return (DeviceError.NoError, UpgradeRequest.None, null);
        }

        /// <summary>
        /// Disposing the subjects unsubscribes their observers without sending them a completion.
        /// </summary>
        public void Dispose()
        {
            this.progress.Dispose();
            this.errors.Dispose();
            this.completed.Dispose();
        }
    }
}

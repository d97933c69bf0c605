/*
 * Gives the rest of the program asynchronous access to one device through the DfuDriver handle
 * kept in handle. Each public method runs a blocking driver call on a thread-pool task and turns
 * the driver's integer result into a DeviceError result. OpenAsync stores the handle, every later
 * call uses it, and CloseAsync or Dispose releases it. Bootloader commands are downloads to block
 * 0 whose first byte is the command code, followed by status polling, and queries that return data
 * then upload block 0 and send Abort. A typical run is EnsureIdleModeAsync, then erase and
 * address-pointer commands, then DnloadAsync from block 2, then LeaveDFUModeAsync; the calls share
 * the handle with no locking, so overlapping calls reach the device in whatever order their tasks
 * run.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ShadowSense.Services;

namespace ShadowSense.Upgrade
{
    /// <summary>
    /// A bar in DFU mode, driven through the DFU driver: DFU 1.1 requests plus the DfuSe
    /// commands of download block 0 (set address, erase) and the bootloader's own commands
    /// (select slave, device name, slave list). Every call returns a result carrying a
    /// DeviceError; none throws.
    /// </summary>
    public class UpdateDevice : IDisposable
    {
        public const uint FlashStart = 0x08000000;
        public const int TransferSize = 1024;

        private const byte CommandSetAddress = 0x21;
        private const byte CommandErase = 0x41;
        private const byte CommandSelectSlave = 0x50;
        private const byte CommandDeviceName = 0x51;
        private const byte CommandSlaveInfo = 0x52;

        /// <summary>
        /// IntPtr.Zero means closed. Only OpenAsync, CloseAsync and Dispose check IsOpen; every
        /// other method passes the field to the driver as it is and reports whatever error the
        /// driver returns.
        /// </summary>
        private IntPtr handle = IntPtr.Zero;
        private bool disposed;

        public string DevicePath { get; private set; }

        public bool IsOpen => this.handle != IntPtr.Zero;

        public Task<UpdateDeviceAsyncResult> OpenAsync(string devicePath)
        {
            return Task.Run(() =>
            {
                // A second open is refused before the driver is called, so the handle already held
                // is kept and can still be closed.
                if (this.IsOpen) return new UpdateDeviceAsyncResult(DeviceError.PipesAreOpen);
                var error = (DeviceError)DfuDriver.Open(devicePath, out this.handle);
                // DevicePath changes only on success, so a failed open leaves the path of the
                // earlier device in place.
                if (error == DeviceError.NoError) this.DevicePath = devicePath;
                return new UpdateDeviceAsyncResult(error);
            });
        }

        public Task<UpdateDeviceAsyncResult> CloseAsync()
        {
            return Task.Run(() =>
            {
                if (!this.IsOpen) return new UpdateDeviceAsyncResult(DeviceError.DriverIsClosed);
                var error = (DeviceError)DfuDriver.Close(this.handle);
                // The handle is cleared even when Close reports an error, so IsOpen is false
                // afterwards and a retry returns DriverIsClosed.
                this.handle = IntPtr.Zero;
                return new UpdateDeviceAsyncResult(error);
            });
        }

        public Task<UpdateDeviceGetDeviceDescriptorAsyncResult> GetDeviceDescriptorAsync()
        {
            return Task.Run(() =>
            {
                // Standard 18-byte device descriptor. BitConverter reads in host byte order, which
                // matches USB's little-endian fields on little-endian hosts; class, subclass,
                // protocol and string-index fields are not copied and stay 0.
                var raw = new byte[18];
                var error = (DeviceError)DfuDriver.GetDeviceDescriptor(this.handle, raw);
                if (error != DeviceError.NoError) return new UpdateDeviceGetDeviceDescriptorAsyncResult(error);
                return new UpdateDeviceGetDeviceDescriptorAsyncResult(error, new USB_DEVICE_DESCRIPTOR
                {
                    bLength = raw[0],
                    bDescriptorType = raw[1],
                    bcdUSB = BitConverter.ToUInt16(raw, 2),
                    bMaxPacketSize0 = raw[7],
                    idVendor = BitConverter.ToUInt16(raw, 8),
                    idProduct = BitConverter.ToUInt16(raw, 10),
                    bcdDevice = BitConverter.ToUInt16(raw, 12),
                    bNumConfigurations = raw[17],
                });
            });
        }

        public Task<UpdateDeviceGetStatusAsyncResult> GetStatusAsync()
        {
            return Task.Run(() => this.GetStatus());
        }

        private UpdateDeviceGetStatusAsyncResult GetStatus()
        {
            // Layout: bStatus, a 3-byte poll timeout, bState, iString.
            var raw = new byte[6];
            var error = (DeviceError)DfuDriver.GetStatus(this.handle, raw);
            if (error != DeviceError.NoError) return new UpdateDeviceGetStatusAsyncResult(error);
            return new UpdateDeviceGetStatusAsyncResult(error, new DFU_STATUS
            {
                bStatus = raw[0],
                bwPollTimeout = new[] { raw[1], raw[2], raw[3] },
                bState = raw[4],
                iString = raw[5],
            });
        }

        public Task<UpdateDeviceAsyncResult> ClrStatusAsync()
        {
            return Task.Run(() => new UpdateDeviceAsyncResult((DeviceError)DfuDriver.ClrStatus(this.handle)));
        }

        public Task<UpdateDeviceAsyncResult> AbortAsync()
        {
            return Task.Run(() => new UpdateDeviceAsyncResult((DeviceError)DfuDriver.Abort(this.handle)));
        }

        /// <summary>
        /// Brings the device to dfuIDLE: clears an error status, aborts any other state.
        /// </summary>
        public Task<UpdateDeviceWithRequestAsyncResult> EnsureIdleModeAsync()
        {
            return Task.Run(() =>
            {
                var status = this.GetStatus();
                if (status.Failed) return new UpdateDeviceWithRequestAsyncResult(status.Error, UpgradeRequest.EnsureIdleMode);
                // Only one corrective request is sent, and its return value is ignored; the second
                // GetStatus decides the result. For example, a device in state 5 gets Abort, and
                // if it then reports 2 the call succeeds.
                if (status.DfuStatus.bState == DfuState.DfuError)
                {
                    DfuDriver.ClrStatus(this.handle);
                }
                else if (status.DfuStatus.bState != DfuState.DfuIdle)
                {
                    DfuDriver.Abort(this.handle);
                }

                status = this.GetStatus();
                // A device that answers but is still not idle yields VendorRqPb; a failed status
                // read passes on the driver's error.
                return status.Successful && status.DfuStatus.bState == DfuState.DfuIdle
                    ? new UpdateDeviceWithRequestAsyncResult()
                    : new UpdateDeviceWithRequestAsyncResult(status.Failed ? status.Error : DeviceError.VendorRqPb, UpgradeRequest.EnsureIdleMode);
            });
        }

        /// <summary>
        /// Download one block, then poll the status until the device leaves its busy states.
        /// A device that reports dfuERROR fails the step.
        /// </summary>
        private UpdateDeviceWithRequestAsyncResult DnloadAndGetStatus(ushort block, byte[] data, UpgradeRequest request)
        {
            var error = (DeviceError)DfuDriver.Dnload(this.handle, data, (uint)data.Length, block);
            if (error != DeviceError.NoError) return new UpdateDeviceWithRequestAsyncResult(error, request);

            // The loop makes at most 100 polls. With a poll timeout of {0x32,0,0} each wait is 50
            // ms, so a device stuck busy fails with Timeout after about 5 s.
            for (int poll = 0; poll < 100; poll++)
            {
                var status = this.GetStatus();
                if (status.Failed)
                {
                    // A device that reset after the last download is gone; leaving DFU mode ends so.
                    return request == UpgradeRequest.LeaveDFUMode
                        ? new UpdateDeviceWithRequestAsyncResult()
                        : new UpdateDeviceWithRequestAsyncResult(status.Error, request);
                }

                var state = status.DfuStatus.bState;
                // The error status is cleared before returning, so the next request does not start
                // in dfuERROR.
                if (state == DfuState.DfuError)
                {
                    DfuDriver.ClrStatus(this.handle);
                    return new UpdateDeviceWithRequestAsyncResult(DeviceError.VendorRqPb, request);
                }

                // Any state other than the two busy ones counts as finished, including
                // dfuDNLOAD-IDLE and the manifest states.
                if (state != DfuState.DfuDnbusy && state != DfuState.DfuDnloadSync)
                {
                    return new UpdateDeviceWithRequestAsyncResult();
                }

                // The floor of 1 ms keeps a device reporting a zero timeout from being polled in a
                // tight loop; in that case the 100 polls take at least 100 ms.
                Thread.Sleep(Math.Max(1, status.DfuStatus.PollTimeout));
            }

            return new UpdateDeviceWithRequestAsyncResult(DeviceError.Timeout, request);
        }

        private UpdateDeviceWithRequestAsyncResult Command(UpgradeRequest request, byte command, params byte[] arguments)
        {
            // The command byte goes first, then its arguments, always as block 0. For example,
            // SetAddressPointerAsync(0x08000000) sends {0x21,0x00,0x00,0x00,0x08} on a
            // little-endian host.
            return this.DnloadAndGetStatus(0, new[] { command }.Concat(arguments).ToArray(), request);
        }

        public Task<UpdateDeviceWithRequestAsyncResult> SelectSlaveAsync(int slave)
        {
            // The cast keeps only the low byte, so slave 256 selects 0.
            return Task.Run(() => this.Command(UpgradeRequest.SelectSlave, CommandSelectSlave, (byte)slave));
        }

        public Task<UpdateDeviceWithRequestAsyncResult> SetAddressPointerAsync(uint address)
        {
            return Task.Run(() => this.Command(UpgradeRequest.SetAddressPointer, CommandSetAddress, BitConverter.GetBytes(address)));
        }

        public Task<UpdateDeviceWithRequestAsyncResult> EraseAsync(uint address)
        {
            return Task.Run(() => this.Command(UpgradeRequest.Erase, CommandErase, BitConverter.GetBytes(address)));
        }

        public Task<UpdateDeviceWithRequestAsyncResult> MassEraseAsync()
        {
            // Erase with no address bytes, which is what sets it apart from the page erase of
            // EraseAsync.
            return Task.Run(() => this.Command(UpgradeRequest.MassErase, CommandErase));
        }

        /// <summary>Writes one block of data; block 2 is at the address pointer.</summary>
        public Task<UpdateDeviceWithRequestAsyncResult> DnloadAsync(ushort block, byte[] data)
        {
            // The caller numbers the blocks. Block 0 is where Command sends its commands, so data
            // sent there is read as a command.
            return Task.Run(() => this.DnloadAndGetStatus(block, data, UpgradeRequest.Dnload));
        }

        /// <summary>Reads one block into buffer; block 2 is at the address pointer.</summary>
        public Task<UpdateDeviceReadAsyncResult> UploadAsync(ushort block, byte[] buffer)
        {
            return Task.Run(() =>
            {
                var error = (DeviceError)DfuDriver.Upload(this.handle, buffer, (uint)buffer.Length, block);
                // Abort is sent whatever the upload returned, to take the device out of the upload
                // state; its own result is ignored.
                DfuDriver.Abort(this.handle);
                // On success the count is always the full buffer length, because the driver call
                // gives no byte count.
                return new UpdateDeviceReadAsyncResult(error, error == DeviceError.NoError ? buffer.Length : 0);
            });
        }

        /// <summary>
        /// Asks the bootloader for its name, mode and versions. timeout is the longest wait in
        /// milliseconds for the answer; a negative value waits as long as it takes.
        /// </summary>
        public Task<UpdateDeviceGetDFUDeviceNameAsyncResult> GetDFUDeviceNameAsync(int timeout)
        {
            var task = Task.Run(() =>
            {
                var command = this.Command(UpgradeRequest.GetDFUDeviceName, CommandDeviceName);
                // A failed command is tagged GetDFUDeviceName, but a failed upload is tagged
                // Upload, so the caller can tell which step failed.
                if (command.Failed) return new UpdateDeviceGetDFUDeviceNameAsyncResult(command.Error, UpgradeRequest.GetDFUDeviceName);

                var buffer = new byte[64];
                var error = (DeviceError)DfuDriver.Upload(this.handle, buffer, (uint)buffer.Length, 0);
                DfuDriver.Abort(this.handle);
                if (error != DeviceError.NoError) return new UpdateDeviceGetDFUDeviceNameAsyncResult(error, UpgradeRequest.Upload);

                // mode, DFU version, flash version, name length, name
                DeviceMode mode;
                // Byte 0 maps 1 to Recovery and 2 to Bootloader; every other value, including 0,
                // is treated as Dfu.
                switch (buffer[0])
                {
                    case 1: mode = DeviceMode.Recovery; break;
                    case 2: mode = DeviceMode.Bootloader; break;
                    default: mode = DeviceMode.Dfu; break;
                }
                // Byte 5 holds the name length, and the ASCII name starts at byte 6.
                var name = Encoding.ASCII.GetString(buffer, 6, buffer[5]);
                // Bytes 1–2 and 3–4 are read as 16-bit versions in host byte order.
                return new UpdateDeviceGetDFUDeviceNameAsyncResult(name, mode, BitConverter.ToUInt16(buffer, 1), BitConverter.ToUInt16(buffer, 3));
            });

            // A negative timeout returns the work task itself, with no limit.
            if (timeout < 0) return task;
            // When the delay wins, Timeout is returned but the work task keeps running on the
            // handle and its result is dropped. A timeout of 0 almost always reports Timeout.
            return Task.Run(async () =>
                await Task.WhenAny(task, Task.Delay(timeout)) == task ? await task : new UpdateDeviceGetDFUDeviceNameAsyncResult(DeviceError.Timeout, UpgradeRequest.GetDFUDeviceName));
        }

        public Task<UpdateDeviceGetDFUSlaveInfoAsyncResult> GetDFUSlaveInfoAsync()
        {
            return Task.Run(() =>
            {
                var command = this.Command(UpgradeRequest.GetDFUSlaveInfo, CommandSlaveInfo);
                if (command.Failed) return new UpdateDeviceGetDFUSlaveInfoAsyncResult(command.Error, UpgradeRequest.GetDFUSlaveInfo);

                var buffer = new byte[64];
                var error = (DeviceError)DfuDriver.Upload(this.handle, buffer, (uint)buffer.Length, 0);
                DfuDriver.Abort(this.handle);
                if (error != DeviceError.NoError) return new UpdateDeviceGetDFUSlaveInfoAsyncResult(error, UpgradeRequest.Upload);

                // Byte 0 is the count and the slave numbers follow it. Take stops at the end of
                // the buffer, so a count above 63 yields only 63 entries.
                var slaves = buffer.Skip(1).Take(buffer[0]).Select(b => (int)b).ToArray();
                return new UpdateDeviceGetDFUSlaveInfoAsyncResult(DeviceError.NoError, slaves);
            });
        }

        /// <summary>
        /// Sets the address to start from and sends the empty download that ends DFU mode; the
        /// device then resets into its application.
        /// </summary>
        public Task<UpdateDeviceWithRequestAsyncResult> LeaveDFUModeAsync(uint address)
        {
            return Task.Run(() =>
            {
                // A failed pointer command is returned unchanged, and the empty download is not
                // sent.
                var pointer = this.Command(UpgradeRequest.SetAddressPointer, CommandSetAddress, BitConverter.GetBytes(address));
                if (pointer.Failed) return pointer;
                return this.DnloadAndGetStatus(0, new byte[0], UpgradeRequest.LeaveDFUMode);
            });
        }

        public void Dispose()
        {
            // Dispose can be called more than once. It closes synchronously and ignores the
            // driver's result.
            if (this.disposed) return;
            this.disposed = true;
            if (this.IsOpen)
            {
                DfuDriver.Close(this.handle);
                this.handle = IntPtr.Zero;
            }
        }
    }
}

// Stand-in for the DFU driver calls of the ShadowSense library's UpdateDevice (the USB DFU
// driver DLL of the bootloader). Same call forms: a handle per opened device, DFU class
// requests on it, a DeviceError code (NoError = 0x12340000) as result. Devices are the
// SimulatedDfuDevice entries of the simulated bus.
using System;
using System.Collections.Concurrent;
using HidLibrary.Simulation;

namespace ShadowSense.Upgrade
{
    public static class DfuDriver
    {
        public const uint NoError = 0x12340000;
        public const uint BadParameter = 0x12340002;
        public const uint OpenDriverError = 0x12340005;
        public const uint DriverIsClosed = 0x1234000B;
        public const uint VendorRqPb = 0x1234000C;
        public const uint ErrorWhileReading = 0x1234000D;
        public const uint ErrorWhileWriting = 0x1234000F;

        private static readonly ConcurrentDictionary<long, SimulatedDfuDevice> handles = new ConcurrentDictionary<long, SimulatedDfuDevice>();
        private static long nextHandle;

        private static SimulatedDfuDevice DeviceOf(IntPtr handle)
        {
            return handles.TryGetValue(handle.ToInt64(), out var device) && device.IsPlugged ? device : null;
        }

        public static uint Open(string devicePath, out IntPtr handle)
        {
            handle = IntPtr.Zero;
            var device = SimulatedBus.Find(devicePath) as SimulatedDfuDevice;
            if (device == null) return OpenDriverError;
            var id = System.Threading.Interlocked.Increment(ref nextHandle);
            handles[id] = device;
            handle = new IntPtr(id);
            return NoError;
        }

        public static uint Close(IntPtr handle)
        {
            return handles.TryRemove(handle.ToInt64(), out _) ? NoError : DriverIsClosed;
        }

        /// <summary>The standard 18-byte device descriptor.</summary>
        public static uint GetDeviceDescriptor(IntPtr handle, byte[] descriptor)
        {
            var device = DeviceOf(handle);
            if (device == null) return DriverIsClosed;
            if (descriptor == null || descriptor.Length < 18) return BadParameter;
            Array.Clear(descriptor, 0, 18);
            descriptor[0] = 18;
            descriptor[1] = 1;
            descriptor[2] = 0x00; descriptor[3] = 0x02;
            descriptor[7] = 64;
            BitConverter.GetBytes((ushort)device.VendorId).CopyTo(descriptor, 8);
            BitConverter.GetBytes((ushort)device.ProductId).CopyTo(descriptor, 10);
            BitConverter.GetBytes((ushort)device.Version).CopyTo(descriptor, 12);
            descriptor[17] = 1;
            return NoError;
        }

        public static uint Dnload(IntPtr handle, byte[] buffer, uint length, ushort blockNumber)
        {
            var device = DeviceOf(handle);
            if (device == null) return DriverIsClosed;
            var data = new byte[length];
            if (length > 0) Array.Copy(buffer, data, length);
            return device.Dnload(blockNumber, data) ? NoError : VendorRqPb;
        }

        public static uint Upload(IntPtr handle, byte[] buffer, uint length, ushort blockNumber)
        {
            var device = DeviceOf(handle);
            if (device == null) return DriverIsClosed;
            var data = new byte[length];
            if (!device.Upload(blockNumber, data, out int read)) return VendorRqPb;
            Array.Copy(data, buffer, Math.Min(read, buffer.Length));
            return NoError;
        }

        /// <summary>Six bytes: status, poll timeout (3), state, string index.</summary>
        public static uint GetStatus(IntPtr handle, byte[] status)
        {
            var device = DeviceOf(handle);
            if (device == null) return DriverIsClosed;
            device.GetStatus().CopyTo(status, 0);
            return NoError;
        }

        public static uint ClrStatus(IntPtr handle)
        {
            var device = DeviceOf(handle);
            if (device == null) return DriverIsClosed;
            device.ClrStatus();
            return NoError;
        }

        public static uint Abort(IntPtr handle)
        {
            var device = DeviceOf(handle);
            if (device == null) return DriverIsClosed;
            device.Abort();
            return NoError;
        }
    }
}

// Stand-in for the HidLibrary package (not served): only the members the ShadowSense library
// calls. Devices are not opened through the OS; every device is an entry of the simulated bus
// (Simulation/SimulatedBus.cs), so feature reports and input reports go to and come from a
// simulated sensor bar.
using System;
using System.Collections.Generic;
using System.Linq;
using HidLibrary.Simulation;

namespace HidLibrary
{
    public enum DeviceMode
    {
        NonOverlapped = 0,
        Overlapped = 1,
    }

    [Flags]
    public enum ShareMode
    {
        Exclusive = 0,
        ShareRead = 1,
        ShareWrite = 2,
    }

    public class HidDeviceData
    {
        public enum ReadStatus
        {
            Success = 0,
            WaitTimedOut = 1,
            WaitFail = 2,
            NoDataRead = 3,
            ReadError = 4,
            NotConnected = 5,
        }

        public HidDeviceData(ReadStatus status)
            : this(new byte[0], status)
        {
        }

        public HidDeviceData(byte[] data, ReadStatus status)
        {
            Data = data;
            Status = status;
        }

        public byte[] Data { get; private set; }

        public ReadStatus Status { get; private set; }
    }

    public class HidDeviceAttributes
    {
        public HidDeviceAttributes(int vendorId, int productId, int version)
        {
            VendorId = vendorId;
            ProductId = productId;
            Version = version;
        }

        public int VendorId { get; private set; }
        public int ProductId { get; private set; }
        public int Version { get; private set; }
        public string VendorHexId => "0x" + VendorId.ToString("X4");
        public string ProductHexId => "0x" + ProductId.ToString("X4");
    }

    public class HidDeviceCapabilities
    {
        public HidDeviceCapabilities(short usage, short usagePage)
        {
            Usage = usage;
            UsagePage = usagePage;
        }

        public short Usage { get; private set; }
        public short UsagePage { get; private set; }
        /// <summary>
        /// This stub fixes the input, output and feature report lengths at 64 bytes; HidLibrary
        /// takes them from the capabilities the device reports.
        /// </summary>
        public short InputReportByteLength => 64;
        public short OutputReportByteLength => 64;
        public short FeatureReportByteLength => 64;
    }

    public interface IHidDevice : IDisposable
    {
        string DevicePath { get; }
        bool IsOpen { get; }
        bool IsConnected { get; }
        HidDeviceAttributes Attributes { get; }
        HidDeviceCapabilities Capabilities { get; }
        void OpenDevice();
        void OpenDevice(DeviceMode readMode, DeviceMode writeMode, ShareMode shareMode);
        void CloseDevice();
        bool ReadFeatureData(out byte[] data, byte reportId = 0);
        bool WriteFeatureData(byte[] data);
        bool ReadProduct(out byte[] data);
        bool ReadSerialNumber(out byte[] data);
        bool ReadManufacturer(out byte[] data);
    }

    /// <summary>
    /// A handle on one simulated HID device. Reads and writes fail once the device is unplugged.
    /// </summary>
    public class HidFastReadDevice : IHidDevice
    {
        private readonly SimulatedHidDevice device;

        internal HidFastReadDevice(SimulatedHidDevice device)
        {
            this.device = device;
            Attributes = new HidDeviceAttributes(device.VendorId, device.ProductId, device.Version);
            Capabilities = new HidDeviceCapabilities(device.Usage, device.UsagePage);
        }

        public string DevicePath => device.DevicePath;
        public bool IsOpen { get; private set; }
        public bool IsConnected => device.IsPlugged;
        public HidDeviceAttributes Attributes { get; private set; }
        public HidDeviceCapabilities Capabilities { get; private set; }

        public void OpenDevice()
        {
            OpenDevice(DeviceMode.NonOverlapped, DeviceMode.NonOverlapped, ShareMode.ShareRead | ShareMode.ShareWrite);
        }

        public void OpenDevice(DeviceMode readMode, DeviceMode writeMode, ShareMode shareMode)
        {
            // This stub ignores the read, write and share modes and opens no OS handle, so the
            // device counts as open only if it is plugged; HidLibrary opens the device path with
            // those modes.
            IsOpen = device.IsPlugged;
        }

        public void CloseDevice()
        {
            IsOpen = false;
        }

        public bool ReadFeatureData(out byte[] data, byte reportId = 0)
        {
            data = new byte[0];
            if (!IsOpen || !device.IsPlugged) return false;
            return device.GetFeature(reportId, out data);
        }

        public bool WriteFeatureData(byte[] data)
        {
            if (!IsOpen || !device.IsPlugged) return false;
            return device.SetFeature(data);
        }

        public bool ReadProduct(out byte[] data)
        {
            // This and the serial number and manufacturer reads always succeed in this stub,
            // giving the simulated device's strings; HidLibrary asks the OS for each string and
            // returns false when that request fails.
            data = SimulatedHidDevice.ToUnicode(device.Product);
            return true;
        }

        public bool ReadSerialNumber(out byte[] data)
        {
            data = SimulatedHidDevice.ToUnicode(device.SerialNumber);
            return true;
        }

        public bool ReadManufacturer(out byte[] data)
        {
            data = SimulatedHidDevice.ToUnicode(device.Manufacturer);
            return true;
        }

        /// <summary>
        /// Waits up to timeout milliseconds for the next input report of the device.
        /// </summary>
        public HidDeviceData FastRead(int timeout)
        {
            if (!device.IsPlugged) return new HidDeviceData(HidDeviceData.ReadStatus.NotConnected);
            if (!IsOpen) return new HidDeviceData(HidDeviceData.ReadStatus.ReadError);
            var report = device.TakeInputReport(timeout);
            return report == null
                ? new HidDeviceData(HidDeviceData.ReadStatus.WaitTimedOut)
                : new HidDeviceData(report, HidDeviceData.ReadStatus.Success);
        }

        public void Dispose()
        {
            CloseDevice();
        }
    }

    public class HidFastReadEnumerator
    {
        public IEnumerable<IHidDevice> Enumerate()
        {
            return SimulatedBus.Devices.OfType<SimulatedHidDevice>().Select(d => (IHidDevice)new HidFastReadDevice(d)).ToList();
        }

        public IEnumerable<IHidDevice> Enumerate(int vendorId, params int[] productIds)
        {
            return SimulatedBus.Devices.OfType<SimulatedHidDevice>()
                .Where(d => d.VendorId == vendorId && (productIds == null || productIds.Length == 0 || productIds.Contains(d.ProductId)))
                .Select(d => (IHidDevice)new HidFastReadDevice(d)).ToList();
        }

        public IHidDevice GetDevice(string devicePath)
        {
            var device = SimulatedBus.Find(devicePath) as SimulatedHidDevice;
            return device == null ? null : new HidFastReadDevice(device);
        }

        public bool IsConnected(string devicePath)
        {
            return SimulatedBus.Find(devicePath) != null;
        }
    }
}

// Part of the HidLibrary stand-in: the simulated USB bus that takes the place of the OS device
// list. Tests (or a host run here) plug simulated devices in and out; discovery (Win32Native),
// HidLibrary and the DFU driver stand-in all look devices up here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace HidLibrary.Simulation
{
    public static class SimulatedBus
    {
        /// <summary>Device interface class of HID devices (the value HidD_GetHidGuid gives).</summary>
        public static readonly Guid HidInterfaceGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        private static readonly object sync = new object();
        private static readonly List<SimulatedDevice> devices = new List<SimulatedDevice>();

        /// <summary>Raised after a device is plugged in: device path and interface class.</summary>
        public static event Action<string, Guid> DeviceArrived;

        /// <summary>Raised after a device is unplugged: device path and interface class.</summary>
        public static event Action<string, Guid> DeviceRemoved;

        /// <summary>
        /// Setting that puts a bar on the bus when a program starts: SHADOWSENSE_SIMULATED_BAR =
        /// serial number, optionally followed by ":major.minor" (e.g. "SIM0001:11.20"). With
        /// SHADOWSENSE_SIMULATED_BAR_TEXT set to a file path, text typed through the bar's COM
        /// pass-through is appended to that file.
        /// </summary>
        static SimulatedBus()
        {
            var setting = Environment.GetEnvironmentVariable("SHADOWSENSE_SIMULATED_BAR");
            if (string.IsNullOrWhiteSpace(setting)) return;

            var parts = setting.Split(':');
            int major = 11, minor = 20;
            if (parts.Length > 1)
            {
                var version = parts[1].Split('.');
                int.TryParse(version[0], out major);
                if (version.Length > 1) int.TryParse(version[1], out minor);
            }

            var bar = new SimulatedSensorBar(parts[0].Trim(), major, minor)
            {
                TextLogPath = Environment.GetEnvironmentVariable("SHADOWSENSE_SIMULATED_BAR_TEXT"),
            };
            Plug(bar);
        }

        public static IList<SimulatedDevice> Devices
        {
            get { lock (sync) { return devices.ToList(); } }
        }

        public static void Plug(SimulatedDevice device)
        {
            lock (sync)
            {
                if (devices.Contains(device)) return;
                devices.Add(device);
                device.IsPlugged = true;
            }
            DeviceArrived?.Invoke(device.DevicePath, device.InterfaceGuid);
        }

        public static void Unplug(SimulatedDevice device)
        {
            lock (sync)
            {
                if (!devices.Remove(device)) return;
                device.IsPlugged = false;
            }
            DeviceRemoved?.Invoke(device.DevicePath, device.InterfaceGuid);
        }

        /// <summary>Unplugs every device.</summary>
        public static void Clear()
        {
            foreach (var device in Devices)
            {
                Unplug(device);
            }
        }

        public static SimulatedDevice Find(string devicePath)
        {
            if (devicePath == null) return null;
            lock (sync)
            {
                return devices.FirstOrDefault(d => string.Equals(d.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>Devices of one interface class in plug order; Guid.Empty lists all.</summary>
        public static IList<SimulatedDevice> ByInterface(Guid interfaceGuid)
        {
            lock (sync)
            {
                return devices.Where(d => interfaceGuid == Guid.Empty || d.InterfaceGuid == interfaceGuid).ToList();
            }
        }
    }

    /// <summary>
    /// One device on the simulated bus: the identity the OS would report for it.
    /// </summary>
    public abstract class SimulatedDevice
    {
        public string DevicePath { get; protected set; }
        public string InstanceId { get; protected set; }
        public Guid InterfaceGuid { get; protected set; }
        public int VendorId { get; protected set; }
        public int ProductId { get; protected set; }
        public int Version { get; set; }
        public string Product { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public bool IsPlugged { get; internal set; }

        internal static byte[] ToUnicode(string text)
        {
            var bytes = Encoding.Unicode.GetBytes((text ?? string.Empty) + "\0");
            var buffer = new byte[Math.Max(64, bytes.Length)];
            Array.Copy(bytes, buffer, bytes.Length);
            return buffer;
        }
    }

    /// <summary>
    /// A simulated HID device: answers feature reports and queues input reports.
    /// </summary>
    public abstract class SimulatedHidDevice : SimulatedDevice
    {
        private readonly BlockingCollection<byte[]> inputReports = new BlockingCollection<byte[]>(new ConcurrentQueue<byte[]>());

        public short Usage { get; protected set; }
        public short UsagePage { get; protected set; }

        /// <summary>A GET_FEATURE for reportId; false when the device does not answer.</summary>
        public abstract bool GetFeature(byte reportId, out byte[] data);

        /// <summary>A SET_FEATURE with data (report id first); false when the device refuses it.</summary>
        public abstract bool SetFeature(byte[] data);

        public void EnqueueInputReport(byte[] report)
        {
            inputReports.Add(report);
        }

        internal byte[] TakeInputReport(int timeout)
        {
            return inputReports.TryTake(out byte[] report, timeout) ? report : null;
        }
    }
}

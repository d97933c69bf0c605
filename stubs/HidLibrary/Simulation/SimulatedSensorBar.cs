// Part of the HidLibrary stand-in: a simulated ShadowSense sensor bar in normal (HID) mode.
// It keeps each settings block it is sent and sends it back when asked for it, acknowledges
// reads and writes with setup input reports, answers the revision report from its firmware
// version, records text typed through COM pass-through and emits touch input reports.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace HidLibrary.Simulation
{
    public class SimulatedSensorBar : SimulatedHidDevice
    {
        public const int BarVendorId = 0x2453;
        public const int BarProductId = 0x0100;

        private const byte Output = 0x20;
        private const byte SubId = 0xFF;
        private const byte RevisionReport = 0x02;
        private const byte SetupCommand = 0x55;
        private const byte ResetCalibrationCommand = 0x88;
        private const byte RebootCommand = 0x89;
        private const byte DetachCommand = 0x44;
        private const byte ComPassThroughReport = 0xFD;
        private const byte SerialReport = 0xFE;
        private const byte KeyboardPacket = 0x04;

        private const byte SetupInputReport = 0x0B;
        private const byte TouchInputReport = 0x0F;
        private const byte Ack = 0x33;
        private const byte Nak = 0x34;
        private const int ReportLength = 64;
        private const int TouchSlots = 10;
        private const ushort NoTouch = 0xFFF;

        private readonly object sync = new object();
        private readonly Dictionary<byte, byte[]> blocks = new Dictionary<byte, byte[]>();
        private readonly StringBuilder typedText = new StringBuilder();
        private readonly ushort[][] slots = new ushort[TouchSlots][];
        private byte[] pendingReply = new byte[ReportLength];

        /// <param name="serialNumber">Serial number, also part of the device path.</param>
        /// <param name="major">Firmware major version.</param>
        /// <param name="minor">Firmware minor version.</param>
        public SimulatedSensorBar(string serialNumber, int major = 11, int minor = 20, string product = "SSB-1234-5678")
        {
            VendorId = BarVendorId;
            ProductId = BarProductId;
            Usage = 0x01;
            UsagePage = unchecked((short)0xFF00);
            InterfaceGuid = SimulatedBus.HidInterfaceGuid;
            SerialNumber = serialNumber;
            Product = product;
            Manufacturer = "Simulated";
            SetFirmwareVersion(major, minor);
            InstanceId = $@"HID\VID_{BarVendorId:X4}&PID_{BarProductId:X4}&COL01\SIM&{serialNumber}";
            DevicePath = $@"\\?\hid#vid_{BarVendorId:x4}&pid_{BarProductId:x4}&col01#sim&{serialNumber.ToLowerInvariant()}#{{{InterfaceGuid}}}";

            var serial = Encoding.ASCII.GetBytes(serialNumber);
            blocks[SerialReport] = new[] { (byte)serial.Length }.Concat(serial).ToArray();
        }

        public int Major => (Version >> 8) & 0xFF;

        public int Minor => Version & 0xFF;

        public int Reboots { get; private set; }

        public int CalibrationResets { get; private set; }

        /// <summary>When set, writes are answered with a NAK instead of an ACK.</summary>
        public bool RefuseWrites { get; set; }

        /// <summary>Slave id of the last detach request, or null.</summary>
        public short? DetachedSlave { get; private set; }

        /// <summary>Raised after the bar acknowledged a detach into DFU mode (slave id).</summary>
        public event Action<SimulatedSensorBar, short> DetachRequested;

        /// <summary>When set, typed text is also appended to this file.</summary>
        public string TextLogPath { get; set; }

        public string TypedText
        {
            get { lock (sync) { return typedText.ToString(); } }
        }

        public void SetFirmwareVersion(int major, int minor)
        {
            Version = ((major & 0xFF) << 8) | (minor & 0xFF);
        }

        /// <summary>The settings block last written under a report id (without the header).</summary>
        public byte[] GetBlock(byte reportId)
        {
            lock (sync)
            {
                return blocks.TryGetValue(reportId, out var block) ? (byte[])block.Clone() : null;
            }
        }

        public override bool GetFeature(byte reportId, out byte[] data)
        {
            lock (sync)
            {
                if (reportId == Output)
                {
                    data = (byte[])pendingReply.Clone();
                    return true;
                }

                if (reportId == RevisionReport)
                {
                    data = new byte[9];
                    data[0] = RevisionReport;
                    data[2] = (byte)Major;
                    data[4] = (byte)Minor;
                    data[5] = 0x03;
                    return true;
                }
            }

            data = new byte[0];
            return false;
        }

        public override bool SetFeature(byte[] data)
        {
            if (data == null || data.Length < 2 || data[0] != Output) return false;

            var id = data[1];
            lock (sync)
            {
                switch (id)
                {
                    case SubId:
                        var requested = data[2];
                        var reply = new byte[ReportLength];
                        reply[0] = Output;
                        reply[1] = requested;
                        if (blocks.TryGetValue(requested, out var block))
                        {
                            Array.Copy(block, 0, reply, 2, Math.Min(block.Length, ReportLength - 2));
                        }
                        pendingReply = reply;
                        EnqueueInputReport(AckReport(0x20, Ack, requested));
                        return true;

                    case SetupCommand:
                        EnqueueInputReport(SetupReport());
                        return true;

                    case ResetCalibrationCommand:
                        blocks.Remove(0x03);
                        blocks.Remove(0x04);
                        CalibrationResets++;
                        break;

                    case RebootCommand:
                        Reboots++;
                        break;

                    case DetachCommand:
                        DetachedSlave = BitConverter.ToInt16(data, 2);
                        break;

                    case ComPassThroughReport:
                        if (data[2] == KeyboardPacket && data[3] > 0)
                        {
                            // The length byte counts the modifier byte that precedes the text.
                            var text = Encoding.ASCII.GetString(data, 5, data[3] - 1);
                            typedText.Append(text);
                            if (!string.IsNullOrEmpty(TextLogPath))
                            {
                                System.IO.File.AppendAllText(TextLogPath, text);
                            }
                        }
                        break;

                    default:
                        if (!RefuseWrites)
                        {
                            blocks[id] = data.Skip(2).ToArray();
                        }
                        break;
                }

                EnqueueInputReport(AckReport(0x21, RefuseWrites ? Nak : Ack, id));
            }

            if (id == DetachCommand && !RefuseWrites)
            {
                DetachRequested?.Invoke(this, DetachedSlave.Value);
                if (DetachRequested == null)
                {
                    DetachToDfu();
                }
            }

            return true;
        }

        /// <summary>Number of slaves the bar's bootloader reports in DFU mode.</summary>
        public int SlaveCount { get; set; } = 2;

        /// <summary>Target name of the bar's firmware (the name an upgrade file must carry).</summary>
        public string TargetName { get; set; } = "SSB12345678";

        /// <summary>
        /// Leaves the bus and comes back as the DFU device of the same bar, the way the bar
        /// restarts into its bootloader after a detach.
        /// </summary>
        public SimulatedDfuDevice DetachToDfu()
        {
            var dfu = new SimulatedDfuDevice(SerialNumber, TargetName, SlaveCount, Major, Minor) { ReturnsAs = this };
            System.Threading.Tasks.Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(50);
                SimulatedBus.Unplug(this);
                SimulatedBus.Plug(dfu);
            });
            return dfu;
        }

        /// <summary>Puts a finger down (or moves it) in slot 0-9; x and y run from 0 to 1.</summary>
        public void Touch(int slot, double x, double y, int width = 40)
        {
            lock (sync)
            {
                slots[slot] = new[] { (ushort)Math.Round(x * 0xFFF), (ushort)Math.Round(y * 0xFFF), (ushort)width };
                EnqueueInputReport(TouchReport());
            }
        }

        /// <summary>Lifts the finger of a slot.</summary>
        public void Lift(int slot)
        {
            lock (sync)
            {
                slots[slot] = null;
                EnqueueInputReport(TouchReport());
            }
        }

        private byte[] TouchReport()
        {
            var report = new byte[ReportLength];
            report[0] = TouchInputReport;
            for (int i = 0; i < TouchSlots; i++)
            {
                var slot = slots[i] ?? new[] { NoTouch, NoTouch, NoTouch };
                for (int j = 0; j < 3; j++)
                {
                    BitConverter.GetBytes(slot[j]).CopyTo(report, 1 + (i * 6) + (j * 2));
                }
            }
            return report;
        }

        private static byte[] AckReport(byte header, byte state, byte id)
        {
            var report = new byte[ReportLength];
            report[0] = SetupInputReport;
            report[1] = header;
            report[2] = header;
            report[3] = state;
            report[4] = id;
            return report;
        }

        private static byte[] SetupReport()
        {
            // One row, two bars of two cameras each, 60 horizontal, 40 vertical and 2 corner LEDs,
            // all cameras active.
            var report = new byte[ReportLength];
            report[0] = SetupInputReport;
            report[1] = 0x1F;
            report[2] = 0x1F;
            var fields = new byte[] { 1, 2, 2, 60, 40, 2, 1, 1, 1, 1 };
            fields.CopyTo(report, 3);
            return report;
        }
    }
}

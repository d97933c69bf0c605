// Part of the HidLibrary stand-in: a simulated sensor bar in DFU (firmware update) mode, as the
// DFU driver sees it. It follows DFU 1.1 with the DfuSe commands in download block 0 (set
// address 0x21, erase 0x41) and three commands of the bar's bootloader: select slave 0x50,
// device name 0x51, slave list 0x52. Flash is kept per target (0 = master, 1.. = slaves); a
// written image is only accepted on erased sectors. Leaving DFU mode (an empty download) resets
// the device: it leaves the bus and the bar comes back in HID mode with the firmware version
// found at the start of the master image ("SSFW", major, minor).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace HidLibrary.Simulation
{
    public enum SimulatedDfuMode : byte
    {
        Dfu = 0,
        Recovery = 1,
        Bootloader = 2,
    }

    public class SimulatedDfuDevice : SimulatedDevice
    {
        public const int DfuVendorId = 0x0483;
        public const int DfuProductId = 0xDF11;
        public static readonly Guid DfuInterfaceGuid = new Guid("3FE809AB-FB91-4CB5-A643-69670D52366E");

        public const uint FlashStart = 0x08000000;
        public const int SectorSize = 1024;
        public const int TransferSize = 1024;

        // DFU states and status codes (DFU 1.1).
        public const byte StateIdle = 2;
        public const byte StateDnloadIdle = 5;
        public const byte StateManifest = 7;
        public const byte StateUploadIdle = 9;
        public const byte StateError = 10;
        public const byte StatusOk = 0x00;
        public const byte StatusErrWrite = 0x03;
        public const byte StatusErrErase = 0x04;
        public const byte StatusErrAddress = 0x08;
        public const byte StatusErrUnknown = 0x0E;

        private readonly object sync = new object();
        private readonly Dictionary<int, Dictionary<uint, byte[]>> flash = new Dictionary<int, Dictionary<uint, byte[]>>();
        private uint addressPointer = FlashStart;
        private int selectedTarget;
        private byte[] pendingUpload;
        private byte state = StateIdle;
        private byte status = StatusOk;

        public SimulatedDfuDevice(string serialNumber, string deviceName, int slaves, int major, int minor, SimulatedDfuMode mode = SimulatedDfuMode.Dfu)
        {
            VendorId = DfuVendorId;
            ProductId = DfuProductId;
            InterfaceGuid = DfuInterfaceGuid;
            SerialNumber = serialNumber;
            DeviceName = deviceName;
            Mode = mode;
            Slaves = Enumerable.Range(1, slaves).ToArray();
            Version = ((major & 0xFF) << 8) | (minor & 0xFF);
            InstanceId = $@"USB\VID_{DfuVendorId:X4}&PID_{DfuProductId:X4}\SIM{serialNumber}";
            DevicePath = $@"\\?\usb#vid_{DfuVendorId:x4}&pid_{DfuProductId:x4}#sim{serialNumber.ToLowerInvariant()}#{{{InterfaceGuid}}}";
            for (int target = 0; target <= slaves; target++)
            {
                flash[target] = new Dictionary<uint, byte[]>();
            }
            WriteImage(0, FirmwareImage(major, minor));
        }

        /// <summary>The name the bootloader reports; an upgrade file must target it.</summary>
        public string DeviceName { get; private set; }

        public SimulatedDfuMode Mode { get; private set; }

        /// <summary>DFU protocol version scaled by 100.</summary>
        public int VersionDfu { get; set; } = 210;

        public int[] Slaves { get; private set; }

        /// <summary>The bar this device becomes when it leaves DFU mode (set by the bar on detach).</summary>
        public SimulatedSensorBar ReturnsAs { get; set; }

        public int Resets { get; private set; }

        /// <summary>A firmware image header as the simulated firmware carries it.</summary>
        public static byte[] FirmwareImage(int major, int minor, int length = 16)
        {
            var image = new byte[Math.Max(6, length)];
            Encoding.ASCII.GetBytes("SSFW").CopyTo(image, 0);
            image[4] = (byte)major;
            image[5] = (byte)minor;
            for (int i = 6; i < image.Length; i++) image[i] = (byte)(i * 7);
            return image;
        }

        /// <summary>Reads flash of a target; unwritten bytes read as 0xFF.</summary>
        public byte[] ReadFlash(int target, uint address, int length)
        {
            lock (sync)
            {
                var result = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    uint a = (uint)(address + i);
                    uint sector = a - ((a - FlashStart) % SectorSize);
                    result[i] = flash[target].TryGetValue(sector, out var data) ? data[a - sector] : (byte)0xFF;
                }
                return result;
            }
        }

        private void WriteImage(int target, byte[] image)
        {
            for (int i = 0; i < image.Length; i++)
            {
                uint a = (uint)(FlashStart + i);
                uint sector = a - ((a - FlashStart) % SectorSize);
                if (!flash[target].TryGetValue(sector, out var data))
                {
                    data = Enumerable.Repeat((byte)0xFF, SectorSize).ToArray();
                    flash[target][sector] = data;
                }
                data[a - sector] = image[i];
            }
        }

        private void Fail(byte code)
        {
            status = code;
            state = StateError;
        }

        /// <summary>DFU_DNLOAD. Block 0 carries a command, blocks 2.. carry data.</summary>
        public bool Dnload(ushort block, byte[] data)
        {
            SimulatedSensorBar returnsAs = null;
            lock (sync)
            {
                if (state == StateError) return false;
                data = data ?? new byte[0];

                if (data.Length == 0)
                {
                    // Leave DFU mode: manifest, then reset.
                    state = StateManifest;
                    returnsAs = ReturnsAs;
                }
                else if (block == 0)
                {
                    switch (data[0])
                    {
                        case 0x21:
                            addressPointer = BitConverter.ToUInt32(data, 1);
                            break;
                        case 0x41:
                            if (data.Length == 1)
                            {
                                flash[selectedTarget].Clear();
                            }
                            else
                            {
                                uint a = BitConverter.ToUInt32(data, 1);
                                if (a < FlashStart) { Fail(StatusErrAddress); return true; }
                                uint sector = a - ((a - FlashStart) % SectorSize);
                                flash[selectedTarget][sector] = Enumerable.Repeat((byte)0xFF, SectorSize).ToArray();
                            }
                            break;
                        case 0x50:
                            if (data[1] != 0 && !Slaves.Contains(data[1])) { Fail(StatusErrAddress); return true; }
                            selectedTarget = data[1];
                            break;
                        case 0x51:
                            pendingUpload = NameBlock();
                            break;
                        case 0x52:
                            pendingUpload = new[] { (byte)Slaves.Length }.Concat(Slaves.Select(s => (byte)s)).ToArray();
                            break;
                        default:
                            Fail(StatusErrUnknown);
                            return true;
                    }
                    state = StateDnloadIdle;
                }
                else if (block >= 2)
                {
                    uint start = (uint)(addressPointer + ((block - 2) * TransferSize));
                    for (int i = 0; i < data.Length; i++)
                    {
                        uint a = (uint)(start + i);
                        uint sector = a - ((a - FlashStart) % SectorSize);
                        if (a < FlashStart || !flash[selectedTarget].TryGetValue(sector, out var page)) { Fail(StatusErrWrite); return true; }
                        if (page[a - sector] != 0xFF) { Fail(StatusErrWrite); return true; }
                        page[a - sector] = data[i];
                    }
                    state = StateDnloadIdle;
                }
                else
                {
                    Fail(StatusErrUnknown);
                    return true;
                }
            }

            if (returnsAs != null || state == StateManifest)
            {
                Reset(returnsAs);
            }
            return true;
        }

        /// <summary>DFU_UPLOAD. Block 0 gives the answer of the last name/slave command.</summary>
        public bool Upload(ushort block, byte[] buffer, out int length)
        {
            lock (sync)
            {
                length = 0;
                if (state == StateError) return false;
                if (block == 0)
                {
                    if (pendingUpload == null) { Fail(StatusErrUnknown); return true; }
                    length = Math.Min(buffer.Length, pendingUpload.Length);
                    Array.Copy(pendingUpload, buffer, length);
                    pendingUpload = null;
                }
                else if (block >= 2)
                {
                    uint start = (uint)(addressPointer + ((block - 2) * buffer.Length));
                    var data = ReadFlash(selectedTarget, start, buffer.Length);
                    data.CopyTo(buffer, 0);
                    length = buffer.Length;
                }
                state = StateUploadIdle;
                return true;
            }
        }

        /// <summary>DFU_GETSTATUS: status, poll timeout (3 bytes), state, string index.</summary>
        public byte[] GetStatus()
        {
            lock (sync)
            {
                return new byte[] { status, 1, 0, 0, state, 0 };
            }
        }

        public void ClrStatus()
        {
            lock (sync)
            {
                status = StatusOk;
                state = StateIdle;
            }
        }

        public void Abort()
        {
            lock (sync)
            {
                if (state != StateError) state = StateIdle;
            }
        }

        private byte[] NameBlock()
        {
            // mode, DFU version (2 bytes), flash version (2 bytes), name length, name.
            var name = Encoding.ASCII.GetBytes(DeviceName);
            var block = new List<byte> { (byte)Mode };
            block.AddRange(BitConverter.GetBytes((ushort)VersionDfu));
            block.AddRange(BitConverter.GetBytes((ushort)FlashVersion()));
            block.Add((byte)name.Length);
            block.AddRange(name);
            return block.ToArray();
        }

        /// <summary>Packed version of the master image, or 0 when it has no valid header.</summary>
        public int FlashVersion()
        {
            var header = ReadFlash(0, FlashStart, 6);
            return Encoding.ASCII.GetString(header, 0, 4) == "SSFW" ? (header[4] << 8) | header[5] : 0;
        }

        private void Reset(SimulatedSensorBar returnsAs)
        {
            Resets++;
            SimulatedBus.Unplug(this);
            var version = FlashVersion();
            if (returnsAs != null && version != 0)
            {
                returnsAs.SetFirmwareVersion(version >> 8, version & 0xFF);
                SimulatedBus.Plug(returnsAs);
            }
        }
    }
}

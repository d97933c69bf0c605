using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ShadowSense.Upgrade
{
    /// <summary>
    /// An upgrade file in the DfuSe layout: prefix ("DfuSe", version, size, target count), per
    /// target a "Target" prefix (alternate setting, name, size, element count) and its elements
    /// (address, size, data), then the suffix (bcdDevice, product, vendor, bcdDFU, "UFD", length,
    /// CRC-32 of everything before the CRC). Target 0 is the master image, target 1 the image
    /// every slave gets.
    /// </summary>
    public class UpgradeFile
    {
        public class Element
        {
            public uint Address { get; set; }
            public byte[] Data { get; set; }
        }

        public class Target
        {
            public byte AlternateSetting { get; set; }
            public string Name { get; set; }
            public List<Element> Elements { get; } = new List<Element>();
        }

        public List<Target> Targets { get; } = new List<Target>();

        /// <summary>bcdDevice of the suffix: the firmware version, high byte major.</summary>
        public int Version { get; set; }

        public int VendorId { get; set; }

        public int ProductId { get; set; }

        public string TargetName => Targets.Count > 0 ? Targets[0].Name : string.Empty;

        public Target MasterImage => Targets.Find(t => t.AlternateSetting == 0);

        public Target SlaveImage => Targets.Find(t => t.AlternateSetting == 1);

        /// <summary>
        /// Reads and checks a file; throws InvalidDataException when it is not a valid upgrade
        /// file.
        /// </summary>
        public static UpgradeFile Parse(byte[] content)
        {
            if (content.Length < 11 + 16 || Encoding.ASCII.GetString(content, 0, 5) != "DfuSe")
                throw new InvalidDataException("No DfuSe prefix");

            var suffix = content.Length - 16;
            if (Encoding.ASCII.GetString(content, suffix + 8, 3) != "DFU" && Encoding.ASCII.GetString(content, suffix + 8, 3) != "UFD")
                throw new InvalidDataException("No DFU suffix");
            if (Crc32(content, 0, content.Length - 4) != BitConverter.ToUInt32(content, content.Length - 4))
                throw new InvalidDataException("CRC mismatch");

            var file = new UpgradeFile
            {
                Version = BitConverter.ToUInt16(content, suffix),
                ProductId = BitConverter.ToUInt16(content, suffix + 2),
                VendorId = BitConverter.ToUInt16(content, suffix + 4),
            };

            int targets = content[10];
            int offset = 11;
            for (int t = 0; t < targets; t++)
            {
                if (Encoding.ASCII.GetString(content, offset, 6) != "Target")
                    throw new InvalidDataException("No target prefix");
                var target = new Target
                {
                    AlternateSetting = content[offset + 6],
                    Name = BitConverter.ToUInt32(content, offset + 7) != 0
                        ? Encoding.ASCII.GetString(content, offset + 11, 255).Split('\0')[0]
                        : string.Empty,
                };
                uint elements = BitConverter.ToUInt32(content, offset + 270);
                offset += 274;
                for (int e = 0; e < elements; e++)
                {
                    uint address = BitConverter.ToUInt32(content, offset);
                    int size = (int)BitConverter.ToUInt32(content, offset + 4);
                    if (offset + 8 + size > suffix) throw new InvalidDataException("Element past end of file");
                    var data = new byte[size];
                    Array.Copy(content, offset + 8, data, 0, size);
                    target.Elements.Add(new Element { Address = address, Data = data });
                    offset += 8 + size;
                }
                file.Targets.Add(target);
            }

            if (file.Targets.Count == 0) throw new InvalidDataException("No targets");
            return file;
        }

        /// <summary>CRC-32 (reflected 0xEDB88320), start 0xFFFFFFFF, no final inversion.</summary>
        public static uint Crc32(byte[] data, int start, int length)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = start; i < start + length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return crc;
        }
    }
}

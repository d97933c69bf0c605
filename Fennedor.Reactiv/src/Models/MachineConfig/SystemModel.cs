/*
 * Plain data containers that describe a machine. SystemModel gathers build, OS, memory and
 * identity values, and holds lists of DisplayModel, ProcessorModel, VideoCardModel and TouchModel
 * entries. None of the types has logic: every property is freely settable, and the lists start out
 * null until something assigns them.
 */
using System.Collections.Generic;
using System.Globalization;
using static Fennedor.Helpers.Screen;

namespace Fennedor.Reactiv.Models.MachineConfig
{
    public class DisplayModel
    {
        public string VendorName { get; set; }
        public string VendorCode { get; set; }
        public string ModelName { get; set; }

        /// <summary>
        /// Held as a ushort, so values range from 0 to 65535.
        /// </summary>
        public ushort ManufacturerProductCode { get; set; }

        public string SerialNumber { get; set; }

        public int BitsPerPixel { get; set; }
        public double DpiX { get; set; }
        public double DpiY { get; set; }

        public double Width { get; set; }
        public double Height { get; set; }

        /// <summary>
        /// ScreenEdid comes from the statically imported Fennedor.Helpers.Screen.
        /// </summary>
        public ScreenEdid Edid { get; set; }
    }

    public class ProcessorModel
    {
        public string ProcessorName { get; set; }
        public string CpuCaption { get; set; }
        /// <summary>
        /// Clock speed, core count and power management support are kept as text, and nothing here
        /// parses them into numbers.
        /// </summary>
        public string MaxClockSpeed { get; set; }
        public string NumberOfEnabledCore { get; set; }
        public string PowerManagementSupported { get; set; }
    }

    public class TouchModel
    {
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string DriverVersion { get; set; }
        public string SerialNumber { get; set; }
    }

    public class VideoCardModel
    {
        public string Name { get; set; }
        public string DriverVersion { get; set; }
    }

    public class SystemModel
    {

        public string ReactivBuild { get; set; }

        /// <summary>
        /// Kept as text rather than a bool, and no format is enforced here.
        /// </summary>
        public string Is64Bit { get; set; }

        public string OSVersion { get; set; }

        public int WindowsRelease { get; set; }

        public string ClrVersion { get; set; }

        public string ComputerID { get; set; }

        public string MachineName { get; set; }

        /// <summary>
        /// Each memory figure has a raw ulong and a separate string form. They are independent
        /// setters, and nothing keeps the pair in step.
        /// </summary>
        public ulong TotalPhysicalMemory { get; set; }
        public string TotalPhysicalMemoryStr { get; set; }

        public ulong AvailablePhysicalMemory { get; set; }
        public string AvailablePhysicalMemoryStr { get; set; }

        public ulong TotalVirtualMemory { get; set; }
        public string TotalVirtualMemoryStr { get; set; }

        public ulong AvailableVirtualMemory { get; set; }
        public string AvailableVirtualMemoryStr { get; set; }


        public string SerialNumber { get; set; }

        public CultureInfo InstalledUICulture { get; set; }


        public List<DisplayModel> Displays { get; set; }

        public List<ProcessorModel> Processors { get; set; }

        public List<VideoCardModel> VideoCards { get; set; }

        public List<TouchModel> Touches { get; set; }
    }
}

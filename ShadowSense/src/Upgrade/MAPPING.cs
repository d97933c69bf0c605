using System.Runtime.InteropServices;

namespace ShadowSense.Upgrade
{
    /// <summary>
    /// Packed with no padding so the layout matches the native memory mapping record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MAPPING
    {
		// Number of the alternate interface
        public byte nAlternate;

        // Name of all Memories in the Mapping
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string Name;

        // Number of all Sectors in the Mapping
        public uint NbSectors;

        // Pointer to an array of Sectors
        [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)]
        public MAPPINGSECTOR[] pSectors;
    }
}

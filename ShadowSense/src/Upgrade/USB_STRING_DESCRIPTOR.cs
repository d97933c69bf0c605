using System.Runtime.InteropServices;

namespace ShadowSense.Upgrade
{
    /// <summary>
    /// Packed so the two header bytes sit next to each other, as in a USB string descriptor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USB_STRING_DESCRIPTOR
    {
        //*  Size of this descriptor in bytes
        public byte bLength;

        //*  STRING descriptor type
        public byte bDescriptorType;

        //*  Unicode encoded string data
        public string bString;
    }
}

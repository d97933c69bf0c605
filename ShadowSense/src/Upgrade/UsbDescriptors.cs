/*
 * The structs use Pack = 1, so each one marshals to its exact wire size with no padding: 18 bytes
 * for the device descriptor, 9 each for the configuration, interface and DFU functional
 * descriptors, 7 for the endpoint descriptor, 6 for DFU_STATUS and 18 for MAPPINGSECTOR. In the
 * shown code, UpdateDevice fills USB_DEVICE_DESCRIPTOR and DFU_STATUS field by field from byte
 * arrays rather than marshalling them. DfuState gives names to the values of DFU_STATUS.bState,
 * and DeviceNotificationEventArgs carries a device arrival or removal.
 */
using System;
using System.Runtime.InteropServices;

namespace ShadowSense.Upgrade
{
    // Standard USB and DFU 1.1 descriptors and the DFU status block, in their wire layout.

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USB_DEVICE_DESCRIPTOR
    {
        public byte bLength;
        public byte bDescriptorType;
        public ushort bcdUSB;
        public byte bDeviceClass;
        public byte bDeviceSubClass;
        public byte bDeviceProtocol;
        public byte bMaxPacketSize0;
        public ushort idVendor;
        public ushort idProduct;
        public ushort bcdDevice;
        public byte iManufacturer;
        public byte iProduct;
        public byte iSerialNumber;
        public byte bNumConfigurations;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USB_CONFIGURATION_DESCRIPTOR
    {
        public byte bLength;
        public byte bDescriptorType;
        public ushort wTotalLength;
        public byte bNumInterfaces;
        public byte bConfigurationValue;
        public byte iConfiguration;
        public byte bmAttributes;
        public byte MaxPower;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USB_INTERFACE_DESCRIPTOR
    {
        public byte bLength;
        public byte bDescriptorType;
        public byte bInterfaceNumber;
        public byte bAlternateSetting;
        public byte bNumEndpoints;
        public byte bInterfaceClass;
        public byte bInterfaceSubClass;
        public byte bInterfaceProtocol;
        public byte iInterface;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USB_ENDPOINT_DESCRIPTOR
    {
        public byte bLength;
        public byte bDescriptorType;
        public byte bEndpointAddress;
        public byte bmAttributes;
        public ushort wMaxPacketSize;
        public byte bInterval;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DFU_FUNCTIONAL_DESCRIPTOR
    {
        public byte bLength;
        public byte bDescriptorType;
        public byte bmAttributes;
        public ushort wDetachTimeOut;
        public ushort wTransfertSize;
        public ushort bcdDFUVersion;
    }

    /// <summary>
    /// Answer to DFU_GETSTATUS: status code, poll timeout (24 bits), state, string index.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DFU_STATUS
    {
        public byte bStatus;
        /// <summary>
        /// SizeConst keeps the three bytes inline when the struct is marshalled. In managed code
        /// the field is a reference that is null in a default struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] bwPollTimeout;
        public byte bState;
        public byte iString;

        /// <summary>
        /// Little-endian 24-bit value in milliseconds, with a null array read as 0. For example,
        /// {0x10,0x27,0x00} gives 16 + (0x27 &lt;&lt; 8) = 10000 ms.
        /// </summary>
        public int PollTimeout => bwPollTimeout == null ? 0 : bwPollTimeout[0] | (bwPollTimeout[1] << 8) | (bwPollTimeout[2] << 16);
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MAPPINGSECTOR
    {
        public uint dwStartAddress;
        public uint dwAliasedAddress;
        public uint dwSectorIndex;
        public uint dwSectorSize;
        public byte bSectorType;
        public byte UseForOperation;
    }

    /// <summary>
    /// DFU states (DFU 1.1, bState of DFU_STATUS).
    /// </summary>
    public static class DfuState
    {
        /// <summary>
        /// These are byte constants rather than an enum, so they compare directly with the raw
        /// bState byte. UpdateDevice tests against DfuIdle, DfuError, DfuDnbusy and DfuDnloadSync.
        /// </summary>
        public const byte AppIdle = 0;
        public const byte AppDetach = 1;
        public const byte DfuIdle = 2;
        public const byte DfuDnloadSync = 3;
        public const byte DfuDnbusy = 4;
        public const byte DfuDnloadIdle = 5;
        public const byte DfuManifestSync = 6;
        public const byte DfuManifest = 7;
        public const byte DfuManifestWaitReset = 8;
        public const byte DfuUploadIdle = 9;
        public const byte DfuError = 10;
    }

    /// <summary>
    /// A device interface arriving or leaving: the interface class and the device path.
    /// </summary>
    public class DeviceNotificationEventArgs : EventArgs
    {
        /// <summary>
        /// Both values are set only here; the private setters keep them fixed after construction.
        /// </summary>
        public DeviceNotificationEventArgs(Guid classGuid, string devicePath)
        {
            ClassGuid = classGuid;
            DevicePath = devicePath;
        }

        public Guid ClassGuid { get; private set; }

        public string DevicePath { get; private set; }
    }
}

/*
 * Finds the ShadowSense hardware on Windows through SetupAPI and the HID library, both in normal
 * HID mode and in DFU mode, and returns either device paths or filled ShadowSenseDeviceInfo
 * records. Each public Find and Enumerate method passes an interface class GUID and a per-path
 * delegate to one of eight private walkers. The delegate returns null to reject a path and any
 * object to accept it: Find walkers stop at the first acceptance, while Enumerate walkers collect
 * every acceptance in enumeration order. HID paths are confirmed by opening the device and reading
 * its IDs and usage page, and DFU paths are confirmed by path text and, for info, by opening an
 * UpdateDevice. The class also removes installed instances of the HID device through the class
 * installer and asks Plug and Play to re-enumerate the device tree. HidGuid is the only field
 * whose value is not written in source; the static constructor fetches it from the HID library.
 */
using Microsoft.Win32.SafeHandles;
using ShadowSense.Upgrade;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace ShadowSense.Services
{
    public static class ShadowSenseDetect
    {
        public static readonly Guid AppGuid = new Guid("CB799912-5029-420A-AEB1-34FC0A7D5726");
        /// <summary>
        /// Interface class GUID that every DFU finder and enumerator hands to the flat interface
        /// walkers.
        /// </summary>
        public static readonly Guid DfuGuid = new Guid("3FE809AB-FB91-4CB5-A643-69670D52366E");
        public static readonly Guid UsbGuid = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
        /// <summary>
        /// Assigned only in the static constructor, from the HID library. The HID walkers enumerate
        /// interfaces of this class.
        /// </summary>
        public static readonly Guid HidGuid;

        /// <summary>
        /// Runs before the first access to any static member, so HidGuid is already set when a HID
        /// finder passes it to SetupDiGetClassDevs.
        /// </summary>
        static ShadowSenseDetect()
        {
            Win32Native.HidD_GetHidGuid(out HidGuid);
        }

        #region Constants

        /// <summary>
        /// Compared numerically with the attributes read from an open HID handle. It is also
        /// formatted as four uppercase hex digits and searched for in path text: 0x2453 gives
        /// "VID_2453", and ProductId 0x100 gives "PID_0100".
        /// </summary>
        public const Int32 VendorId = 0x2453;
        public const Int32 ProductId = 0x100;
        /// <summary>
        /// DFU-mode identifiers, used only as path text: they become "VID_0483" and "PID_DF11" in
        /// DevicePathValid.
        /// </summary>
        public const Int32 DfuVendorId = 0x0483;
        public const Int32 DfuProductId = 0xdf11;
        public const Int32 Usage = 0x1;
        public const Int32 UsagePage = 0x008C;
        /// <summary>
        /// The value that a matching HID device must report in HIDP_CAPS.UsagePage. HidDeviceExists
        /// and CreateHidDeviceInfo both compare against it directly.
        /// </summary>
        public const Int32 UsagePageAlt = -256; // 0xFF00

        #endregion

        #region Methods

        /// <summary>
        /// Text-only test: true when the path contains "HID", "VID_2453" and "PID_0100" anywhere,
        /// ignoring case. No device is opened, so a path can pass even after the device has been
        /// unplugged.
        /// </summary>
        public static Boolean HidDevicePathValid(string devicePath)
        {
            return DevicePathValid(devicePath, "HID", VendorId, ProductId);
        }

        /// <summary>
        /// Gives the same answer as HidDevicePathValid, computed on a thread-pool thread by
        /// DevicePathValidAsync.
        /// </summary>
        public static async Task<Boolean> HidDevicePathValidAsync(string devicePath)
        {
            return await DevicePathValidAsync(devicePath, "HID", VendorId, ProductId);
        }

        /// <summary>
        /// Opens the path and checks three things in order: the HID attributes can be read, the
        /// vendor and product IDs equal VendorId and ProductId, and the top-level capabilities
        /// report UsagePageAlt. A failure at any step leaves the result false, and the using block
        /// closes the handle on every path out.
        /// </summary>
        public static Boolean HidDeviceExists(string devicePath)
        {
            Boolean returnValue = false;
            Win32Native.SECURITY_ATTRIBUTES attributes;

            attributes = new Win32Native.SECURITY_ATTRIBUTES();
            // nLength must hold the structure's own marshalled size for CreateFile to accept the
            // attributes.
            attributes.nLength = Marshal.SizeOf(attributes);
            attributes.lpSecurityDescriptor = IntPtr.Zero;
            attributes.bInheritHandle = true;

            // A desired access of 0 opens the device only for attribute and capability queries,
            // with no read or write access. Sharing both read and write lets the open succeed
            // while other handles to the same device exist.
            using (var deviceHandle = Win32Native.CreateFile(devicePath, 0, Win32Native.FILE_SHARE_READ | Win32Native.FILE_SHARE_WRITE, ref attributes, Win32Native.OPEN_EXISTING, 0, IntPtr.Zero))
            {
                // An invalid handle, for example for a device removed since enumeration, skips
                // straight to returning false.
                if (deviceHandle.HandleValid())
                {
                    Win32Native.HIDD_ATTRIBUTES attrib = new Win32Native.HIDD_ATTRIBUTES();
                    // HidD_GetAttributes needs Size set to the structure size before the call.
                    attrib.Size = System.Runtime.InteropServices.Marshal.SizeOf(attrib);
                    if (Win32Native.HidD_GetAttributes(deviceHandle, ref attrib))
                    {
                        if ((attrib.VendorID == ShadowSenseDetect.VendorId) && (attrib.ProductID == ShadowSenseDetect.ProductId))
                        {
                            Win32Native.HIDP_CAPS cap = new Win32Native.HIDP_CAPS();
                            IntPtr ptrToPreparsedData = new IntPtr();
                            // If HidD_GetPreparsedData fails, cap is never filled and the
                            // comparison below sees the value cap was constructed with.
                            if (Win32Native.HidD_GetPreparsedData(deviceHandle, ref ptrToPreparsedData))
                            {
                                Win32Native.HidP_GetCaps(ptrToPreparsedData, ref cap);
                                // Freeing inside the success branch pairs each successful
                                // HidD_GetPreparsedData with exactly one HidD_FreePreparsedData.
                                Win32Native.HidD_FreePreparsedData(ptrToPreparsedData);
                            }

                            // A composite HID device exposes one interface path per top-level
                            // collection. With the IDs already matched, only the collection whose
                            // usage page equals UsagePageAlt passes, and the device's other
                            // collections return false.
                            returnValue = (cap.UsagePage == UsagePageAlt);
                        }
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Runs the blocking open and queries on a thread-pool thread; the result equals
        /// HidDeviceExists for the same path.
        /// </summary>
        public static async Task<Boolean> HidDeviceExistsAsync(string devicePath)
        {
            return await Task.Run(new Func<Boolean>(delegate ()
            {
                return HidDeviceExists(devicePath);
            }));
        }

        /// <summary>
        /// Returns the first HID interface path, in SetupAPI enumeration order, that passes
        /// HidDeviceExists, or null when none does.
        /// </summary>
        public static String FindHidDevicePath()
        {
            return ShadowSenseDetect.FindDevice(
                ShadowSenseDetect.HidGuid,
                delegate (string path)
                {
                    // Returning null tells FindDevice to keep searching; any non-null value ends
                    // the walk and becomes the result.
                    if (!ShadowSenseDetect.HidDeviceExists(path)) return null;
                    return path;
                });
        }
        /// <summary>
        /// The caller's predicate runs first. Because || short-circuits, HidDeviceExists opens the
        /// device only for paths the predicate accepts.
        /// </summary>
        public static String FindHidDevicePath(Func<String, Boolean> validDevice)
        {
            return ShadowSenseDetect.FindDevice(
                ShadowSenseDetect.HidGuid,
                delegate (string path)
                {
                    if ((!validDevice(path)) || (!ShadowSenseDetect.HidDeviceExists(path))) return null;
                    return path;
                });
        }
        /// <summary>
        /// FindDeviceAsync awaits each candidate before reading the next interface, so devices are
        /// opened one after another, never in parallel.
        /// </summary>
        public static async Task<String> FindHidDevicePathAsync()
        {
            return await ShadowSenseDetect.FindDeviceAsync(
                ShadowSenseDetect.HidGuid,
                async delegate (string path)
                {
                    return (await HidDeviceExistsAsync(path)) ? path : null;
                });
        }
        /// <summary>
        /// Follows the synchronous predicate overload: a rejected path never reaches
        /// HidDeviceExistsAsync, so no handle is opened for it.
        /// </summary>
        public static async Task<String> FindHidDevicePathAsync(Func<String, Boolean> validDevice)
        {
            return await ShadowSenseDetect.FindDeviceAsync(
                ShadowSenseDetect.HidGuid,
                async delegate (string path)
                {
                    bool validPath = validDevice(path);
                    if (validPath)
                    {
                        validPath = await HidDeviceExistsAsync(path);
                    }
                    return validPath ? path : null;
                });
        }
        /// <summary>
        /// The asynchronous predicate is awaited for each path before the device is opened. A
        /// predicate that throws propagates out through FindDeviceAsync, whose using block still
        /// releases the device-info set.
        /// </summary>
        public static async Task<String> FindHidDevicePathAsync(Func<String, Task<Boolean>> validDevice)
        {
            return await ShadowSenseDetect.FindDeviceAsync(
                ShadowSenseDetect.HidGuid,
                async delegate (string path)
                {
                    bool validPath = await validDevice(path);
                    if (validPath)
                    {
                        validPath = await HidDeviceExistsAsync(path);
                    }
                    return validPath ? path : null;
                });
        }

        /// <summary>
        /// Collects every present HID interface path that passes HidDeviceExists. It returns an
        /// empty list, never null, when nothing matches or the device set cannot be created.
        /// </summary>
        public static IEnumerable<String> EnumerateHidDevicePaths()
        {
            return ShadowSenseDetect.EnumerateDevices(
                ShadowSenseDetect.HidGuid,
                delegate (string path)
                {
                    if (!ShadowSenseDetect.HidDeviceExists(path)) return null;
                    return path;
                });
        }
        /// <summary>
        /// Uses the same filter order as the predicate overload of FindHidDevicePath, but keeps
        /// going after a match and returns every accepted path in enumeration order.
        /// </summary>
        public static IEnumerable<String> EnumerateHidDevicePaths(Func<String, Boolean> validDevice)
        {
            return ShadowSenseDetect.EnumerateDevices(
                ShadowSenseDetect.HidGuid,
                delegate (string path)
                {
                    if ((!validDevice(path)) || (!ShadowSenseDetect.HidDeviceExists(path))) return null;
                    return path;
                });
        }
        /// <summary>
        /// Awaits HidDeviceExistsAsync for each path in turn; the list is handed back only after
        /// the whole walk finishes.
        /// </summary>
        public static async Task<IEnumerable<String>> EnumerateHidDevicePathsAsync()
        {
            return await ShadowSenseDetect.EnumerateDevicesAsync(
                ShadowSenseDetect.HidGuid,
                async delegate (string path)
                {
                    return (await HidDeviceExistsAsync(path)) ? path : null;
                });
        }
        /// <summary>
        /// Synchronous predicate followed by an asynchronous device check; a false predicate skips
        /// the open entirely.
        /// </summary>
        public static async Task<IEnumerable<String>> EnumerateHidDevicePathsAsync(Func<String, Boolean> validDevice)
        {
            return await ShadowSenseDetect.EnumerateDevicesAsync(
                ShadowSenseDetect.HidGuid,
                async delegate (string path)
                {
                    bool validPath = validDevice(path);
                    if (validPath)
                    {
                        validPath = await HidDeviceExistsAsync(path);
                    }
                    return validPath ? path : null;
                });
        }
        /// <summary>
        /// For each path, the predicate and then the device check are awaited, in that order.
        /// </summary>
        public static async Task<IEnumerable<String>> EnumerateHidDevicePathsAsync(Func<String, Task<Boolean>> validDevice)
        {
            return await ShadowSenseDetect.EnumerateDevicesAsync(
                ShadowSenseDetect.HidGuid,
                async delegate (string path)
                {
                    bool validPath = await validDevice(path);
                    if (validPath)
                    {
                        validPath = await HidDeviceExistsAsync(path);
                    }
                    return validPath ? path : null;
                });
        }

        /// <summary>
        /// No separate existence check happens here. CreateHidDeviceInfo applies the path text test
        /// and the same attribute and usage-page checks, returning null for any HID interface that
        /// is not this device.
        /// </summary>
        public static ShadowSenseDeviceInfo FindHidDeviceInfo()
        {
            return ShadowSenseDetect.FindDevice(
                ShadowSenseDetect.HidGuid,
                delegate (string path)
                {
                    return ShadowSenseDetect.CreateHidDeviceInfo(path);
                });
        }
        /// <summary>
        /// Still walks the whole HID interface set, comparing each enumerated path to devicePath
        /// with invariant culture and ignoring case; only the matching path is opened. If
        /// devicePath is null, Equals is false for every path and the result is null.
        /// </summary>
        public static ShadowSenseDeviceInfo FindHidDeviceInfo(String devicePath)
        {
            return ShadowSenseDetect.FindDevice(
                ShadowSenseDetect.HidGuid,
                delegate (string path)
                {
                    if (!path.Equals(devicePath, StringComparison.InvariantCultureIgnoreCase)) return null;
                    return ShadowSenseDetect.CreateHidDeviceInfo(path);
                });
        }
        /// <summary>
        /// The predicate sees each raw enumerated path before any device is opened, so rejecting a
        /// path costs no handle.
        /// </summary>
        public static ShadowSenseDeviceInfo FindHidDeviceInfo(Func<String, Boolean> validDevice)
        {
            return ShadowSenseDetect.FindDevice(
                ShadowSenseDetect.HidGuid,
                delegate (string path)
                {
                    if (!validDevice(path)) return null;
                    return ShadowSenseDetect.CreateHidDeviceInfo(path);
                });
        }
        /// <summary>
        /// CreateHidDeviceInfoAsync moves each open onto the thread pool, but candidates are still
        /// tried one after another.
        /// </summary>
        public static async Task<ShadowSenseDeviceInfo> FindHidDeviceInfoAsync()
        {
            return await ShadowSenseDetect.FindDeviceAsync(
                ShadowSenseDetect.HidGuid,
                async delegate (string path)
                {
                    return await CreateHidDeviceInfoAsync(path);
                });
        }
        /// <summary>
        /// The comparison happens before the await, so only the matching path costs a thread-pool
        /// hop and a device open.
        /// </summary>
        public static async Task<ShadowSenseDeviceInfo> FindHidDeviceInfoAsync(String devicePath)
        {
            return await ShadowSenseDetect.FindDeviceAsync(
                ShadowSenseDetect.HidGuid,
                async delegate (string path)
                {
                    return path.Equals(devicePath, StringComparison.InvariantCultureIgnoreCase) ? await CreateHidDeviceInfoAsync(path) : null;
                });
        }
        /// <summary>
        /// A path the predicate rejects yields null without opening the device.
        /// </summary>
        public static async Task<ShadowSenseDeviceInfo> FindHidDeviceInfoAsync(Func<String, Boolean> validDevice)
        {
            return await ShadowSenseDetect.FindDeviceAsync(
                ShadowSenseDetect.HidGuid,
                async delegate (string path)
                {
                    return validDevice(path) ? await CreateHidDeviceInfoAsync(path) : null;
                });
        }
        /// <summary>
        /// The awaited predicate result picks the branch: true creates info for the path, and false
        /// returns null so the walk moves on.
        /// </summary>
        public static async Task<ShadowSenseDeviceInfo> FindHidDeviceInfoAsync(Func<String, Task<Boolean>> validDevice)
        {
            return await ShadowSenseDetect.FindDeviceAsync(
                ShadowSenseDetect.HidGuid,
                async delegate (string path)
                {
                    return await validDevice(path) ? await CreateHidDeviceInfoAsync(path) : null;
                });
        }

        /// <summary>
        /// Builds info for every HID interface that CreateHidDeviceInfo accepts. Interfaces that do
        /// not match add nothing, so the list may be empty but is never null.
        /// </summary>
        public static IEnumerable<ShadowSenseDeviceInfo> EnumerateHidDeviceInfo()
        {
            return ShadowSenseDetect.EnumerateDevices(
                ShadowSenseDetect.HidGuid,
                delegate (string path)
                {
                    return ShadowSenseDetect.CreateHidDeviceInfo(path);
                });
        }
        /// <summary>
        /// Returns a list holding info only for interfaces whose path equals devicePath, ignoring
        /// case; any other interface is skipped without being opened.
        /// </summary>
        public static IEnumerable<ShadowSenseDeviceInfo> EnumerateHidDeviceInfo(String devicePath)
        {
            return ShadowSenseDetect.EnumerateDevices(
                ShadowSenseDetect.HidGuid,
                delegate (string path)
                {
                    if (!path.Equals(devicePath, StringComparison.InvariantCultureIgnoreCase)) return null;
                    return ShadowSenseDetect.CreateHidDeviceInfo(path);
                });
        }
        /// <summary>
        /// Predicate-filtered form of EnumerateHidDeviceInfo(); the predicate runs before any open,
        /// and CreateHidDeviceInfo still applies its own checks afterwards.
        /// </summary>
        public static IEnumerable<ShadowSenseDeviceInfo> EnumerateHidDeviceInfo(Func<String, Boolean> validDevice)
        {
            return ShadowSenseDetect.EnumerateDevices(
                ShadowSenseDetect.HidGuid,
                delegate (string path)
                {
                    if (!validDevice(path)) return null;
                    return ShadowSenseDetect.CreateHidDeviceInfo(path);
                });
        }
        /// <summary>
        /// Each interface's info is built on the thread pool and awaited before the next interface
        /// is read.
        /// </summary>
        public static async Task<IEnumerable<ShadowSenseDeviceInfo>> EnumerateHidDeviceInfoAsync()
        {
            return await ShadowSenseDetect.EnumerateDevicesAsync(
                ShadowSenseDetect.HidGuid,
                async delegate (string path)
                {
                    return await CreateHidDeviceInfoAsync(path);
                });
        }
        /// <summary>
        /// A non-matching path returns null at once; only equal paths are opened.
        /// </summary>
        public static async Task<IEnumerable<ShadowSenseDeviceInfo>> EnumerateHidDeviceInfoAsync(String devicePath)
        {
            return await ShadowSenseDetect.EnumerateDevicesAsync(
                ShadowSenseDetect.HidGuid,
                async delegate (string path)
                {
                    return path.Equals(devicePath, StringComparison.InvariantCultureIgnoreCase) ? await CreateHidDeviceInfoAsync(path) : null;
                });
        }
        /// <summary>
        /// The synchronous predicate decides whether CreateHidDeviceInfoAsync runs for a path.
        /// </summary>
        public static async Task<IEnumerable<ShadowSenseDeviceInfo>> EnumerateHidDeviceInfoAsync(Func<String, Boolean> validDevice)
        {
            return await ShadowSenseDetect.EnumerateDevicesAsync(
                ShadowSenseDetect.HidGuid,
                async delegate (string path)
                {
                    return validDevice(path) ? await CreateHidDeviceInfoAsync(path) : null;
                });
        }
        /// <summary>
        /// The predicate's task completes before any device open for that path begins.
        /// </summary>
        public static async Task<IEnumerable<ShadowSenseDeviceInfo>> EnumerateHidDeviceInfoAsync(Func<String, Task<Boolean>> validDevice)
        {
            return await ShadowSenseDetect.EnumerateDevicesAsync(
                ShadowSenseDetect.HidGuid,
                async delegate (string path)
                {
                    return await validDevice(path) ? await CreateHidDeviceInfoAsync(path) : null;
                });
        }


        // DFU device
        public static Boolean DfuDevicePathValid(String devicePath)
        {
            // Text-only test for DFU mode: the path must contain "USB", "VID_0483" and "PID_DF11",
            // ignoring case. This is the only check a DFU path gets before an UpdateDevice is
            // opened on it.
            return DevicePathValid(devicePath, "USB", DfuVendorId, DfuProductId);
        }
        /// <summary>
        /// Runs the same text test on a thread-pool thread.
        /// </summary>
        public static async Task<Boolean> DfuDevicePathValidAsync(String devicePath)
        {
            return await DevicePathValidAsync(devicePath, "USB", DfuVendorId, DfuProductId);
        }

        /// <summary>
        /// True when a present DFU interface has exactly this path, ignoring case, and that path
        /// passes DfuDevicePathValid. The device itself is never opened.
        /// </summary>
        public static Boolean DfuDeviceExists(String devicePath)
        {
            return FindDfuDevicePath((String path) => path.Equals(devicePath, StringComparison.InvariantCultureIgnoreCase)) != null;
        }

        /// <summary>
        /// Asynchronous form of DfuDeviceExists: the same equality and text tests, awaited through
        /// FindDfuDevicePathAsync.
        /// </summary>
        public static async Task<Boolean> DfuDeviceExistsAsync(String devicePath)
        {
            return (await FindDfuDevicePathAsync((String path) => path.Equals(devicePath, StringComparison.InvariantCultureIgnoreCase))) != null;
        }

        /// <summary>
        /// Uses the flat interface walk: DFU interfaces are enumerated across the whole set by a
        /// single index rather than per device element. Returns the first path that passes the text
        /// test, or null.
        /// </summary>
        public static String FindDfuDevicePath()
        {
            return ShadowSenseDetect.FindInterface(
                ShadowSenseDetect.DfuGuid,
                delegate (string path)
                {
                    if (!ShadowSenseDetect.DfuDevicePathValid(path)) return null;
                    return path;
                });
        }

        /// <summary>
        /// The predicate is checked first, and the text test only runs for paths it accepts.
        /// </summary>
        public static String FindDfuDevicePath(Func<String, Boolean> validDevice)
        {
            return ShadowSenseDetect.FindInterface(
                ShadowSenseDetect.DfuGuid,
                delegate (string path)
                {
                    if ((!validDevice(path)) || (!ShadowSenseDetect.DfuDevicePathValid(path))) return null;
                    return path;
                });
        }

        /// <summary>
        /// Each path's text test is awaited in turn; the first path that passes is returned.
        /// </summary>
        public static async Task<String> FindDfuDevicePathAsync()
        {
            return await ShadowSenseDetect.FindInterfaceAsync(
                ShadowSenseDetect.DfuGuid,
                async delegate (string path)
                {
                    return (await DfuDevicePathValidAsync(path)) ? path : null;
                });
        }

        /// <summary>
        /// A rejected path skips the text test and yields null for that candidate.
        /// </summary>
        public static async Task<String> FindDfuDevicePathAsync(Func<String, Boolean> validDevice)
        {
            return await ShadowSenseDetect.FindInterfaceAsync(
                ShadowSenseDetect.DfuGuid,
                async delegate (string path)
                {
                    bool validPath = validDevice(path);
                    if (validPath)
                    {
                        validPath = await DfuDevicePathValidAsync(path);
                    }
                    return validPath ? path : null;
                });
        }

        /// <summary>
        /// Awaits the caller's predicate, then the text test, for each path in order.
        /// </summary>
        public static async Task<String> FindDfuDevicePathAsync(Func<String, Task<Boolean>> validDevice)
        {
            return await ShadowSenseDetect.FindInterfaceAsync(
                ShadowSenseDetect.DfuGuid,
                async delegate (string path)
                {
                    bool validPath = await validDevice(path);
                    if (validPath)
                    {
                        validPath = await DfuDevicePathValidAsync(path);
                    }
                    return validPath ? path : null;
                });
        }

        /// <summary>
        /// Returns every DFU interface path that passes the text test, as a list that is empty when
        /// nothing matches.
        /// </summary>
        public static IEnumerable<String> EnumerateDfuDevicePaths()
        {
            return EnumerateInterfaces(
                DfuGuid,
                delegate (string path)
                {
                    if (!ShadowSenseDetect.DfuDevicePathValid(path)) return null;
                    return path;
                });
        }

        /// <summary>
        /// Predicate first, then the text test; every path that passes both is kept.
        /// </summary>
        public static IEnumerable<String> EnumerateDfuDevicePaths(Func<String, Boolean> validDevice)
        {
            return EnumerateInterfaces(
                DfuGuid,
                delegate (string path)
                {
                    if ((!validDevice(path)) || (!ShadowSenseDetect.DfuDevicePathValid(path))) return null;
                    return path;
                });
        }

        /// <summary>
        /// Collects all DFU paths whose awaited text test is true.
        /// </summary>
        public static async Task<IEnumerable<String>> EnumerateDfuDevicePathsAsync()
        {
            return await ShadowSenseDetect.EnumerateInterfacesAsync(
                DfuGuid,
                async delegate (string path)
                {
                    return (await DfuDevicePathValidAsync(path)) ? path : null;
                });
        }

        /// <summary>
        /// Paths rejected by the predicate never reach DfuDevicePathValidAsync.
        /// </summary>
        public static async Task<IEnumerable<String>> EnumerateDfuDevicePathsAsync(Func<String, Boolean> validDevice)
        {
            return await ShadowSenseDetect.EnumerateInterfacesAsync(
                DfuGuid,
                async delegate (string path)
                {
                    bool validPath = validDevice(path);
                    if (validPath)
                    {
                        validPath = await DfuDevicePathValidAsync(path);
                    }
                    return validPath ? path : null;
                });
        }

        /// <summary>
        /// Both checks are awaited per path before the next interface is read.
        /// </summary>
        public static async Task<IEnumerable<String>> EnumerateDfuDevicePathsAsync(Func<String, Task<Boolean>> validDevice)
        {
            return await ShadowSenseDetect.EnumerateInterfacesAsync(
                DfuGuid,
                async delegate (string path)
                {
                    bool validPath = await validDevice(path);
                    if (validPath)
                    {
                        validPath = await DfuDevicePathValidAsync(path);
                    }
                    return validPath ? path : null;
                });
        }

        /// <summary>
        /// Validates the path text, then calls CreateDfuDeviceInfo, which opens the device and asks
        /// for its name and versions. The first device that yields info wins.
        /// </summary>
        public static ShadowSenseDeviceInfo FindDfuDeviceInfo()
        {
            return ShadowSenseDetect.FindInterface(
                ShadowSenseDetect.DfuGuid,
                delegate (string path)
                {
                    if (!ShadowSenseDetect.DfuDevicePathValid(path)) return null;
                    return ShadowSenseDetect.CreateDfuDeviceInfo(path);
                });
        }

        /// <summary>
        /// Both the equality check and the text test must pass before the device is opened.
        /// </summary>
        public static ShadowSenseDeviceInfo FindDfuDeviceInfo(string devicePath)
        {
            return ShadowSenseDetect.FindInterface(
                ShadowSenseDetect.DfuGuid,
                delegate (string path)
                {
                    if ((!path.Equals(devicePath, StringComparison.InvariantCultureIgnoreCase)) || (!ShadowSenseDetect.DfuDevicePathValid(path))) return null;
                    return ShadowSenseDetect.CreateDfuDeviceInfo(path);
                });
        }

        /// <summary>
        /// The caller's predicate, the text test and the device open run in that order, each only
        /// if the previous one passed.
        /// </summary>
        public static ShadowSenseDeviceInfo FindDfuDeviceInfo(Func<String, Boolean> validDevice)
        {
            return ShadowSenseDetect.FindInterface(
                ShadowSenseDetect.DfuGuid,
                delegate (string path)
                {
                    if ((!validDevice(path)) || (!ShadowSenseDetect.DfuDevicePathValid(path))) return null;
                    return ShadowSenseDetect.CreateDfuDeviceInfo(path);
                });
        }

        /// <summary>
        /// Each candidate is validated, then opened and queried, before the next one is tried.
        /// </summary>
        public static async Task<ShadowSenseDeviceInfo> FindDfuDeviceInfoAsync()
        {
            return await ShadowSenseDetect.FindInterfaceAsync(
                ShadowSenseDetect.DfuGuid,
                async delegate (string path)
                {
                    return await DfuDevicePathValidAsync(path) ? await CreateDfuDeviceInfoAsync(path) : null;
                });
        }

        /// <summary>
        /// The equality check comes first, so DfuDevicePathValidAsync and the device open run only
        /// for the matching path.
        /// </summary>
        public static async Task<ShadowSenseDeviceInfo> FindDfuDeviceInfoAsync(string devicePath)
        {
            return await ShadowSenseDetect.FindInterfaceAsync(
                ShadowSenseDetect.DfuGuid,
                async delegate (string path)
                {
                    bool validPath = path.Equals(devicePath, StringComparison.InvariantCultureIgnoreCase);
                    if (validPath)
                    {
                        validPath = await DfuDevicePathValidAsync(path);
                    }
                    return validPath ? await CreateDfuDeviceInfoAsync(path) : null;
                });
        }

        /// <summary>
        /// A path the predicate accepts still has to pass the text test before info is created.
        /// </summary>
        public static async Task<ShadowSenseDeviceInfo> FindDfuDeviceInfoAsync(Func<String, Boolean> validDevice)
        {
            return await ShadowSenseDetect.FindInterfaceAsync(
                ShadowSenseDetect.DfuGuid,
                async delegate (string path)
                {
                    bool validPath = validDevice(path);
                    if (validPath)
                    {
                        validPath = await DfuDevicePathValidAsync(path);
                    }
                    return validPath ? await CreateDfuDeviceInfoAsync(path) : null;
                });
        }

        /// <summary>
        /// Awaits the caller's predicate, then the text test, then the device query for each
        /// candidate.
        /// </summary>
        public static async Task<ShadowSenseDeviceInfo> FindDfuDeviceInfoAsync(Func<String, Task<Boolean>> validDevice)
        {
            return await ShadowSenseDetect.FindInterfaceAsync(
                ShadowSenseDetect.DfuGuid,
                async delegate (string path)
                {
                    bool validPath = await validDevice(path);
                    if (validPath)
                    {
                        validPath = await DfuDevicePathValidAsync(path);
                    }
                    return validPath ? await CreateDfuDeviceInfoAsync(path) : null;
                });
        }

        /// <summary>
        /// No path test happens at this level. CreateDfuDeviceInfo repeats DfuDevicePathValid and
        /// returns null for paths that fail it, so those paths drop out of the list.
        /// </summary>
        public static IEnumerable<ShadowSenseDeviceInfo> EnumerateDfuDeviceInfo()
        {
            return EnumerateInterfaces(
                DfuGuid,
                delegate (string path)
                {
                    return ShadowSenseDetect.CreateDfuDeviceInfo(path);
                });
        }

        /// <summary>
        /// Only paths equal to devicePath, ignoring case, are passed to CreateDfuDeviceInfo.
        /// </summary>
        public static IEnumerable<ShadowSenseDeviceInfo> EnumerateDfuDeviceInfo(String devicePath)
        {
            return EnumerateInterfaces(
                DfuGuid,
                delegate (string path)
                {
                    if (!path.Equals(devicePath, StringComparison.InvariantCultureIgnoreCase)) return null;
                    return ShadowSenseDetect.CreateDfuDeviceInfo(path);
                });
        }

        /// <summary>
        /// The predicate filters raw paths, and CreateDfuDeviceInfo still applies the text test and
        /// the open.
        /// </summary>
        public static IEnumerable<ShadowSenseDeviceInfo> EnumerateDfuDeviceInfo(Func<String, Boolean> validDevice)
        {
            return EnumerateInterfaces(
                DfuGuid,
                delegate (string path)
                {
                    if (!validDevice(path)) return null;
                    return ShadowSenseDetect.CreateDfuDeviceInfo(path);
                });
        }

        /// <summary>
        /// Info for each DFU interface is awaited in turn, and any null results are left out of the
        /// list.
        /// </summary>
        public static async Task<IEnumerable<ShadowSenseDeviceInfo>> EnumerateDfuDeviceInfoAsync()
        {
            return await ShadowSenseDetect.EnumerateInterfacesAsync(
                ShadowSenseDetect.DfuGuid,
                async delegate (string path)
                {
                    return await CreateDfuDeviceInfoAsync(path);
                });
        }

        /// <summary>
        /// The equality check runs before the await, so only matching paths open a device.
        /// </summary>
        public static async Task<IEnumerable<ShadowSenseDeviceInfo>> EnumerateDfuDeviceInfoAsync(String devicePath)
        {
            return await ShadowSenseDetect.EnumerateInterfacesAsync(
                ShadowSenseDetect.DfuGuid,
                async delegate (string path)
                {
                    return (path.Equals(devicePath, StringComparison.InvariantCultureIgnoreCase)) ? await CreateDfuDeviceInfoAsync(path) : null;
                });
        }

        /// <summary>
        /// Paths the predicate rejects contribute nothing and are not opened.
        /// </summary>
        public static async Task<IEnumerable<ShadowSenseDeviceInfo>> EnumerateDfuDeviceInfoAsync(Func<String, Boolean> validDevice)
        {
            return await ShadowSenseDetect.EnumerateInterfacesAsync(
                ShadowSenseDetect.DfuGuid,
                async delegate (string path)
                {
                    return validDevice(path) ? await CreateDfuDeviceInfoAsync(path) : null;
                });
        }

        /// <summary>
        /// The predicate's task is awaited before any device is opened for that path.
        /// </summary>
        public static async Task<IEnumerable<ShadowSenseDeviceInfo>> EnumerateDfuDeviceInfoAsync(Func<String, Task<Boolean>> validDevice)
        {
            return await ShadowSenseDetect.EnumerateInterfacesAsync(
                ShadowSenseDetect.DfuGuid,
                async delegate (string path)
                {
                    return await validDevice(path) ? await CreateDfuDeviceInfoAsync(path) : null;
                });
        }

        #endregion

        #region Support Methods

        /// <summary>
        /// Two-level walk. SetupDiGetClassDevs builds a set of present devices that expose the guid
        /// interface class; each device element is enumerated by index, then each of that element's
        /// interfaces of the class, and each interface path goes to createDevice. The first
        /// non-null result is returned at once, and the using block releases the set. A null result
        /// means the set was invalid or empty, or every path was rejected.
        /// </summary>
        private static TDevice FindDevice<TDevice>(Guid guid, Func<String, TDevice> createDevice) where TDevice : class
        {
            // DIGCF_DEVICEINTERFACE makes guid an interface class rather than a setup class, and
            // DIGCF_PRESENT leaves out devices that are not currently attached.
            using (var deviceInfoSet = Win32Native.SetupDiGetClassDevs(
                ref guid,
                IntPtr.Zero,
                IntPtr.Zero,
                Win32Native.DIGCF_DEVICEINTERFACE | Win32Native.DIGCF_PRESENT))
            {
                // An invalid set handle is treated as finding no devices, not as an error.
                if (deviceInfoSet.HandleValid())
                {
                    // One SP_DEVINFO_DATA is reused for every index: SetupDiEnumDeviceInfo
                    // overwrites its contents, and the cbSize set once stays valid.
                    Win32Native.SP_DEVINFO_DATA deviceInfoData = ShadowSenseDetect.CreateDeviceInfoData();
                    Int32 deviceIndex = 0;
                    // The loop ends when SetupDiEnumDeviceInfo returns false, which happens past
                    // the last element or on any other failure.
                    while (Win32Native.SetupDiEnumDeviceInfo(deviceInfoSet, deviceIndex, ref deviceInfoData))
                    {
                        Win32Native.SP_DEVICE_INTERFACE_DATA deviceInterfaceData = ShadowSenseDetect.CreateDeviceInterfaceData();
                        // The interface index restarts at 0 for each device element because it
                        // counts only that element's interfaces.
                        Int32 deviceInterfaceIndex = 0;
                        while (Win32Native.SetupDiEnumDeviceInterfaces(deviceInfoSet, ref deviceInfoData, ref guid, deviceInterfaceIndex, ref deviceInterfaceData))
                        {
                            String devicePath = ShadowSenseDetect.GetDevicePath(deviceInfoSet, deviceInterfaceData);
                            // A path that cannot be read is skipped without calling createDevice.
                            if (devicePath != null)
                            {
                                TDevice device = createDevice(devicePath);
                                if (device != null) return device;
                            }
                            // Incremented whether or not the path was accepted, so each interface
                            // is offered once.
                            deviceInterfaceIndex++;
                        }
                        deviceIndex++;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same walk as FindDevice, but every non-null result is appended in enumeration order and
        /// the walk always runs to the end. The list is returned even when the set handle is
        /// invalid.
        /// </summary>
        private static IEnumerable<TDevice> EnumerateDevices<TDevice>(Guid guid, Func<String, TDevice> createDevice) where TDevice : class
        {
            List<TDevice> devices = new List<TDevice>();

            using (var deviceInfoSet = Win32Native.SetupDiGetClassDevs(
                ref guid,
                IntPtr.Zero,
                IntPtr.Zero,
                Win32Native.DIGCF_DEVICEINTERFACE | Win32Native.DIGCF_PRESENT))
            {
                if (deviceInfoSet.HandleValid())
                {
                    Win32Native.SP_DEVINFO_DATA deviceInfoData = ShadowSenseDetect.CreateDeviceInfoData();
                    Int32 deviceIndex = 0;
                    while (Win32Native.SetupDiEnumDeviceInfo(deviceInfoSet, deviceIndex, ref deviceInfoData))
                    {
                        Win32Native.SP_DEVICE_INTERFACE_DATA deviceInterfaceData = ShadowSenseDetect.CreateDeviceInterfaceData();
                        Int32 deviceInterfaceIndex = 0;
                        while (Win32Native.SetupDiEnumDeviceInterfaces(deviceInfoSet, ref deviceInfoData, ref guid, deviceInterfaceIndex, ref deviceInterfaceData))
                        {
                            String devicePath = ShadowSenseDetect.GetDevicePath(deviceInfoSet, deviceInterfaceData);
                            if (devicePath != null)
                            {
                                TDevice device = createDevice(devicePath);
                                if (device != null) devices.Add(device);
                            }
                            deviceInterfaceIndex++;
                        }
                        deviceIndex++;
                    }
                }
            }

            return devices;
        }

        /// <summary>
        /// Async form of FindDevice. createDevice is awaited per path, so the next interface is not
        /// read until the previous candidate completes. The device-info set stays open across those
        /// awaits and is released when the method returns or throws.
        /// </summary>
        private static async Task<TDevice> FindDeviceAsync<TDevice>(Guid guid, Func<String, Task<TDevice>> createDevice) where TDevice : class
        {
            using (var deviceInfoSet = Win32Native.SetupDiGetClassDevs(
                ref guid,
                IntPtr.Zero,
                IntPtr.Zero,
                Win32Native.DIGCF_DEVICEINTERFACE | Win32Native.DIGCF_PRESENT))
            {
                if (deviceInfoSet.HandleValid())
                {
                    Win32Native.SP_DEVINFO_DATA deviceInfoData = ShadowSenseDetect.CreateDeviceInfoData();
                    Int32 deviceIndex = 0;
                    while (Win32Native.SetupDiEnumDeviceInfo(deviceInfoSet, deviceIndex, ref deviceInfoData))
                    {
                        Win32Native.SP_DEVICE_INTERFACE_DATA deviceInterfaceData = ShadowSenseDetect.CreateDeviceInterfaceData();
                        Int32 deviceInterfaceIndex = 0;
                        while (Win32Native.SetupDiEnumDeviceInterfaces(deviceInfoSet, ref deviceInfoData, ref guid, deviceInterfaceIndex, ref deviceInterfaceData))
                        {
                            string devicePath = ShadowSenseDetect.GetDevicePath(deviceInfoSet, deviceInterfaceData);
                            if (devicePath != null)
                            {
                                TDevice device = await createDevice(devicePath);
                                if (device != null) return device;
                            }
                            deviceInterfaceIndex++;
                        }
                        deviceIndex++;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Async form of EnumerateDevices: results are gathered in a local list, and the whole list
        /// becomes the task's result.
        /// </summary>
        private static async Task<IEnumerable<TDevice>> EnumerateDevicesAsync<TDevice>(Guid guid, Func<String, Task<TDevice>> createDevice) where TDevice : class
        {
            List<TDevice> devices = new List<TDevice>();

            using (var deviceInfoSet = Win32Native.SetupDiGetClassDevs(
                ref guid,
                IntPtr.Zero,
                IntPtr.Zero,
                Win32Native.DIGCF_DEVICEINTERFACE | Win32Native.DIGCF_PRESENT))
            {
                if (deviceInfoSet.HandleValid())
                {
                    Win32Native.SP_DEVINFO_DATA deviceInfoData = ShadowSenseDetect.CreateDeviceInfoData();
                    Int32 deviceIndex = 0;
                    while (Win32Native.SetupDiEnumDeviceInfo(deviceInfoSet, deviceIndex, ref deviceInfoData))
                    {
                        Win32Native.SP_DEVICE_INTERFACE_DATA deviceInterfaceData = ShadowSenseDetect.CreateDeviceInterfaceData();
                        Int32 deviceInterfaceIndex = 0;
                        while (Win32Native.SetupDiEnumDeviceInterfaces(deviceInfoSet, ref deviceInfoData, ref guid, deviceInterfaceIndex, ref deviceInterfaceData))
                        {
                            String devicePath = ShadowSenseDetect.GetDevicePath(deviceInfoSet, deviceInterfaceData);
                            if (devicePath != null)
                            {
                                TDevice device = await createDevice(devicePath);
                                if (device != null) devices.Add(device);
                            }
                            deviceInterfaceIndex++;
                        }
                        deviceIndex++;
                    }
                }
            }

            return devices;
        }

        /// <summary>
        /// Flat walk. Passing IntPtr.Zero as the device element to SetupDiEnumDeviceInterfaces
        /// enumerates every interface of the guid class in the set by a single index, without
        /// visiting device elements. The first non-null createDevice result ends the walk.
        /// </summary>
        private static TDevice FindInterface<TDevice>(Guid guid, Func<String, TDevice> createDevice) where TDevice : class
        {
            using (var deviceInfoSet = Win32Native.SetupDiGetClassDevs(
                ref guid,
                IntPtr.Zero,
                IntPtr.Zero,
                Win32Native.DIGCF_DEVICEINTERFACE | Win32Native.DIGCF_PRESENT))
            {
                if (deviceInfoSet.HandleValid())
                {
                    Int32 deviceInterfaceIndex = 0;
                    while (true)
                    {
                        // A fresh interface structure is created for each index, so no field from
                        // the previous interface carries over.
                        Win32Native.SP_DEVICE_INTERFACE_DATA deviceInterfaceData = ShadowSenseDetect.CreateDeviceInterfaceData();
                        // A false return, past the last interface or on any failure, is the loop's
                        // only exit other than a match.
                        if (!Win32Native.SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref guid, deviceInterfaceIndex, ref deviceInterfaceData))
                        {
                            break;
                        }
                        else
                        {
                            String devicePath = ShadowSenseDetect.GetDevicePath(deviceInfoSet, deviceInterfaceData);
                            if (devicePath != null)
                            {
                                TDevice device = createDevice(devicePath);
                                if (device != null) return device;
                            }
                            deviceInterfaceIndex++;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Flat walk that collects every non-null createDevice result; it returns an empty list
        /// when the set is invalid or empty.
        /// </summary>
        private static IEnumerable<TDevice> EnumerateInterfaces<TDevice>(Guid guid, Func<String, TDevice> createDevice) where TDevice : class
        {
            List<TDevice> devices = new List<TDevice>();

            using (var deviceInfoSet = Win32Native.SetupDiGetClassDevs(
                ref guid,
                IntPtr.Zero,
                IntPtr.Zero,
                Win32Native.DIGCF_DEVICEINTERFACE | Win32Native.DIGCF_PRESENT))
            {
                if (deviceInfoSet.HandleValid())
                {
                    Int32 deviceInterfaceIndex = 0;
                    while (true)
                    {
                        Win32Native.SP_DEVICE_INTERFACE_DATA deviceInterfaceData = ShadowSenseDetect.CreateDeviceInterfaceData();
                        if (!Win32Native.SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref guid, deviceInterfaceIndex, ref deviceInterfaceData))
                        {
                            break;
                        }
                        else
                        {
                            String devicePath = ShadowSenseDetect.GetDevicePath(deviceInfoSet, deviceInterfaceData);
                            if (devicePath != null)
                            {
                                TDevice device = createDevice(devicePath);
                                if (device != null) devices.Add(device);
                            }
                            deviceInterfaceIndex++;
                        }
                    }
                }
            }

            return devices;
        }

        /// <summary>
        /// Async flat walk that returns the first accepted result; candidates are awaited one at a
        /// time while the set stays open.
        /// </summary>
        private static async Task<TDevice> FindInterfaceAsync<TDevice>(Guid guid, Func<String, Task<TDevice>> createDevice) where TDevice : class
        {
            using (var deviceInfoSet = Win32Native.SetupDiGetClassDevs(
                ref guid,
                IntPtr.Zero,
                IntPtr.Zero,
                Win32Native.DIGCF_DEVICEINTERFACE | Win32Native.DIGCF_PRESENT))
            {
                if (deviceInfoSet.HandleValid())
                {
                    Int32 deviceInterfaceIndex = 0;
                    while (true)
                    {
                        Win32Native.SP_DEVICE_INTERFACE_DATA deviceInterfaceData = ShadowSenseDetect.CreateDeviceInterfaceData();
                        if (!Win32Native.SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref guid, deviceInterfaceIndex, ref deviceInterfaceData))
                        {
                            break;
                        }
                        else
                        {
                            string devicePath = ShadowSenseDetect.GetDevicePath(deviceInfoSet, deviceInterfaceData);
                            if (devicePath != null)
                            {
                                TDevice device = await createDevice(devicePath);
                                if (device != null) return device;
                            }
                            deviceInterfaceIndex++;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Async flat walk that collects all accepted results in enumeration order.
        /// </summary>
        private static async Task<IEnumerable<TDevice>> EnumerateInterfacesAsync<TDevice>(Guid guid, Func<String, Task<TDevice>> createDevice) where TDevice : class
        {
            List<TDevice> devices = new List<TDevice>();

            using (var deviceInfoSet = Win32Native.SetupDiGetClassDevs(
                ref guid,
                IntPtr.Zero,
                IntPtr.Zero,
                Win32Native.DIGCF_DEVICEINTERFACE | Win32Native.DIGCF_PRESENT))
            {
                if (deviceInfoSet.HandleValid())
                {
                    Int32 deviceInterfaceIndex = 0;
                    while (true)
                    {
                        Win32Native.SP_DEVICE_INTERFACE_DATA deviceInterfaceData = ShadowSenseDetect.CreateDeviceInterfaceData();
                        if (!Win32Native.SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref guid, deviceInterfaceIndex, ref deviceInterfaceData))
                        {
                            break;
                        }
                        else
                        {
                            String devicePath = ShadowSenseDetect.GetDevicePath(deviceInfoSet, deviceInterfaceData);
                            if (devicePath != null)
                            {
                                TDevice device = await createDevice(devicePath);
                                if (device != null) devices.Add(device);
                            }
                            deviceInterfaceIndex++;
                        }
                    }
                }
            }

            return devices;
        }

        /// <summary>
        /// Every SetupAPI input structure must carry its own marshalled size in cbSize. The other
        /// fields start zeroed and are filled by the enumeration call.
        /// </summary>
        private static Win32Native.SP_DEVICE_INTERFACE_DATA CreateDeviceInterfaceData()
        {
            return new Win32Native.SP_DEVICE_INTERFACE_DATA
            {
                cbSize = Marshal.SizeOf(typeof(Win32Native.SP_DEVICE_INTERFACE_DATA)),
                interfaceClassGuid = Guid.Empty,
                flags = 0x0,
                reserved = IntPtr.Zero
            };
        }
        /// <summary>
        /// Reused across SetupDiEnumDeviceInfo calls; on input only cbSize matters.
        /// </summary>
        private static Win32Native.SP_DEVINFO_DATA CreateDeviceInfoData()
        {
            return new Win32Native.SP_DEVINFO_DATA
            {
                cbSize = Marshal.SizeOf(typeof(Win32Native.SP_DEVINFO_DATA)),
                devInst = 0,
                classGuid = Guid.Empty,
                reserved = IntPtr.Zero
            };
        }
        private static Win32Native.SP_DEVICE_INTERFACE_DETAIL_DATA CreateDeviceInterfaceDetailData()
        {
            // The conditional binds more loosely than +, so cbSize is 8 when pointers are 8 bytes
            // and 4 plus the character size otherwise, for example 4 + 2 = 6 with two-byte
            // characters. SetupAPI compares cbSize with the fixed header size, not with the
            // marshalled size of the whole structure.
            return new Win32Native.SP_DEVICE_INTERFACE_DETAIL_DATA
            {
                cbSize = (IntPtr.Size == 8 ? 8 : 4 + Marshal.SystemDefaultCharSize) // do not use sizeof(SP_DEVICE_INTERFACE_DETAIL_DATA)
            };
        }

        /// <summary>
        /// Makes two calls to SetupDiGetDeviceInterfaceDetail. The first, with no output structure,
        /// only fills requiredSize, and its failure result is ignored. The second passes the detail
        /// structure with that size and, on success, yields its DevicePath. Returns null on
        /// failure, which every walker treats as a path to skip.
        /// </summary>
        private static string GetDevicePath(SafeDeviceInfoListHandle deviceInfoSet, Win32Native.SP_DEVICE_INTERFACE_DATA deviceInterfaceData)
        {
            Int32 requiredSize = 0;
            Win32Native.SP_DEVICE_INTERFACE_DETAIL_DATA deviceInterfaceDetailData = ShadowSenseDetect.CreateDeviceInterfaceDetailData();

            // get the buffer size
            Win32Native.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref deviceInterfaceData, IntPtr.Zero, 0, ref requiredSize, IntPtr.Zero);

            // get the interface detailed data
            if (Win32Native.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref deviceInterfaceData, ref deviceInterfaceDetailData, requiredSize, ref requiredSize, IntPtr.Zero))
            {
                return deviceInterfaceDetailData.DevicePath;
            }

            return null;
        }

        /// <summary>
        /// Returns null unless the path passes the HID text test and the opened device matches
        /// VendorId, ProductId and UsagePageAlt, the same checks HidDeviceExists makes. On a match
        /// it fills the mode, the version and three strings read from the open handle; a string
        /// that cannot be read becomes String.Empty rather than null.
        /// </summary>
        public static ShadowSenseDeviceInfo CreateHidDeviceInfo(String devicePath)
        {
            // The cheap text test runs first, so no handle is opened for paths that belong to
            // other devices.
            if (!HidDevicePathValid(devicePath)) return null;

            Win32Native.SECURITY_ATTRIBUTES attributes;

            attributes = new Win32Native.SECURITY_ATTRIBUTES();
            attributes.nLength = Marshal.SizeOf(attributes);
            attributes.lpSecurityDescriptor = IntPtr.Zero;
            attributes.bInheritHandle = true;

            using (var deviceHandle = Win32Native.CreateFile(devicePath, 0, Win32Native.FILE_SHARE_READ | Win32Native.FILE_SHARE_WRITE, ref attributes, Win32Native.OPEN_EXISTING, 0, IntPtr.Zero))
            {
                if (deviceHandle.HandleValid())
                {
                    Win32Native.HIDD_ATTRIBUTES attrib = new Win32Native.HIDD_ATTRIBUTES();
                    attrib.Size = System.Runtime.InteropServices.Marshal.SizeOf(attrib);
                    if (Win32Native.HidD_GetAttributes(deviceHandle, ref attrib))
                    {
                        if ((attrib.VendorID == ShadowSenseDetect.VendorId) && (attrib.ProductID == ShadowSenseDetect.ProductId))
                        {
                            Win32Native.HIDP_CAPS cap = new Win32Native.HIDP_CAPS();
                            IntPtr ptrToPreparsedData = new IntPtr();
                            if (Win32Native.HidD_GetPreparsedData(deviceHandle, ref ptrToPreparsedData))
                            {
                                Win32Native.HidP_GetCaps(ptrToPreparsedData, ref cap);
                                Win32Native.HidD_FreePreparsedData(ptrToPreparsedData);
                            }

                            if (cap.UsagePage == UsagePageAlt)
                            {
                                ShadowSenseDeviceInfo deviceInfo = new ShadowSenseDeviceInfo();

                                deviceInfo.DevicePath = devicePath;
                                deviceInfo.DeviceMode = DeviceMode.Normal;
                                // VersionNumber is split into its high and low bytes: for example,
                                // 0x0203 gives (0x0203 & 0xFF00) >> 8 = 2 and 0x0203 & 0xFF = 3.
                                deviceInfo.DeviceVersion = new ShadowSenseVersion((attrib.VersionNumber & 0xFF00) >> 8, attrib.VersionNumber & 0xFF);
                                // A HID-mode device reports no DFU version here, so the
                                // parameterless version object is stored.
                                deviceInfo.DfuVersion = new ShadowSenseVersion();

                                // 0xFE bytes hold 127 UTF-16 characters. The same buffer is passed
                                // to all three string queries without being cleared in between.
                                byte[] buffer = new byte[0xFE];
                                // ref buffer[0] passes the address of the first array element, so
                                // the native call writes straight into the managed array.
                                if (Win32Native.HidD_GetProductString(deviceHandle, ref buffer[0], buffer.Length))
                                {
                                    // The bytes are decoded as UTF-16 and cut at the first NUL, so
                                    // the terminator and everything after it is dropped. The
                                    // product name then goes through ShadowSenseUtil.GetMediaName.
                                    String deviceName = System.Text.Encoding.Unicode.GetString(buffer).Split((char)0x00)[0];
                                    deviceInfo.DeviceName = ShadowSenseUtil.GetMediaName(deviceName);
                                }
                                else
                                {
                                    deviceInfo.DeviceName = String.Empty;
                                }

                                if (Win32Native.HidD_GetSerialNumberString(deviceHandle, ref buffer[0], buffer.Length))
                                {
                                    // The serial number is stored as decoded, without the
                                    // GetMediaName step applied to the product name.
                                    String serialNumber = System.Text.Encoding.Unicode.GetString(buffer).Split((char)0x00)[0];
                                    deviceInfo.SerialNumber = serialNumber;
                                }
                                else
                                {
                                    deviceInfo.SerialNumber = String.Empty;
                                }

                                if (Win32Native.HidD_GetManufacturerString(deviceHandle, ref buffer[0], buffer.Length))
                                {
                                    String manufacturer = System.Text.Encoding.Unicode.GetString(buffer).Split((char)0x00)[0];
                                    deviceInfo.Manufacturer = manufacturer;
                                }
                                else
                                {
                                    deviceInfo.Manufacturer = String.Empty;
                                }

                                return deviceInfo;
                            }
                        }
                    }
                }
            }

            // Reached when the handle is invalid, the attributes cannot be read, the IDs differ or
            // the usage page differs.
            return null;
        }

        /// <summary>
        /// Moves the blocking open and queries to the thread pool; the result equals
        /// CreateHidDeviceInfo for the same path.
        /// </summary>
        public static async Task<ShadowSenseDeviceInfo> CreateHidDeviceInfoAsync(String devicePath)
        {
            return await Task.Run(new Func<ShadowSenseDeviceInfo>(delegate ()
            {
                return CreateHidDeviceInfo(devicePath);
            }));
        }

        /// <summary>
        /// Synchronous wrapper over CreateDfuDeviceInfoAsync. Task.Run starts the async work on a
        /// thread-pool thread with no synchronization context, so its awaits can resume without the
        /// blocked calling thread. GetAwaiter().GetResult() rethrows the original exception rather
        /// than an AggregateException.
        /// </summary>
        public static ShadowSenseDeviceInfo CreateDfuDeviceInfo(String devicePath)
        {
            return Task.Run<ShadowSenseDeviceInfo>(async () =>
            {
                return await CreateDfuDeviceInfoAsync(devicePath);
            }).GetAwaiter().GetResult();
        }
        public static async Task<ShadowSenseDeviceInfo> CreateDfuDeviceInfoAsync(String devicePath)
        {
            // Text test first: paths of other USB devices never reach UpdateDevice.
            if (!DfuDevicePathValid(devicePath)) return null;

            // The using block disposes the UpdateDevice on every exit, including the early null
            // return when the open fails and any exception from the awaits.
            using (var device = new UpdateDevice())
            {
                // A failed open returns null, so the walkers skip this path just as they skip one
                // that fails the text test.
                if ((await device.OpenAsync(devicePath)).Failed) return null;

                // The info object is created before the query so that both branches below fill the
                // same instance. The query's argument uses unchecked because 0xFFFFFFFE is above
                // Int32.MaxValue, and the cast keeps its bit pattern as a negative int.
                var deviceInfo = new ShadowSenseDeviceInfo();

                // get DFU device information (version code, mode, etc.)
                var result = await device.GetDFUDeviceNameAsync(unchecked((int)0xFFFFFFFE));

                // On success every field comes from the device's reply, with the flash version and
                // the DFU version kept as separate values.
                if (result.Successful)
                {
                    deviceInfo.DeviceName = ShadowSenseUtil.GetMediaName(result.DeviceName);
                    deviceInfo.DevicePath = devicePath;
                    deviceInfo.DeviceVersion = new ShadowSenseVersion(result.VersionFlash);
                    deviceInfo.DfuVersion = new ShadowSenseVersion(result.VersionDfu);
                    deviceInfo.DeviceMode = result.DeviceMode;
                }
                else
                {
                    // A device that opened but did not answer the name query is still reported,
                    // with a blank name and versions and DeviceMode.Unnamed_Dfu, so callers can
                    // tell it apart from a path that failed to open.
                    deviceInfo.DeviceName = String.Empty;
                    deviceInfo.DevicePath = devicePath;
                    deviceInfo.DeviceVersion = new ShadowSenseVersion();
                    deviceInfo.DfuVersion = new ShadowSenseVersion();
                    deviceInfo.DeviceMode = DeviceMode.Unnamed_Dfu;
                }

                // Neither string is read from a DFU device here, so both are always empty in DFU
                // info.
                deviceInfo.SerialNumber = String.Empty;
                deviceInfo.Manufacturer = String.Empty;

                // Closed explicitly before returning; Dispose from the using block still runs
                // afterwards.
                await device.CloseAsync();

                return deviceInfo;
            }
        }

        /// <summary>
        /// Case-insensitive substring test: the mode, "VID_" followed by vid as four uppercase hex
        /// digits, and "PID_" followed by pid the same way must all appear somewhere in the path.
        /// With vid 0x0483 and pid 0xdf11 it looks for "VID_0483" and "PID_DF11", and a path
        /// missing any one of them gives false. A null devicePath throws NullReferenceException.
        /// </summary>
        private static Boolean DevicePathValid(string devicePath, string mode, Int32 vid, Int32 pid)
        {
            return !(devicePath.IndexOf(mode, StringComparison.InvariantCultureIgnoreCase) < 0 ||
                devicePath.IndexOf(string.Format("VID_{0:X4}", vid), StringComparison.InvariantCultureIgnoreCase) < 0 ||
                devicePath.IndexOf(string.Format("PID_{0:X4}", pid), StringComparison.InvariantCultureIgnoreCase) < 0);
        }

        /// <summary>
        /// The same test without the mode text, used by Uninstall on device instance IDs rather
        /// than on interface paths.
        /// </summary>
        private static Boolean DevicePathValid(string devicePath, Int32 vid, Int32 pid)
        {
            return !(devicePath.IndexOf(string.Format("VID_{0:X4}", vid), StringComparison.InvariantCultureIgnoreCase) < 0 ||
                    devicePath.IndexOf(string.Format("PID_{0:X4}", pid), StringComparison.InvariantCultureIgnoreCase) < 0);
        }

        /// <summary>
        /// Wraps a pure string check in Task.Run; the result is identical to the synchronous form.
        /// </summary>
        private static async Task<Boolean> DevicePathValidAsync(string devicePath, string mode, Int32 vid, Int32 pid)
        {
            return await Task.Run(new Func<Boolean>(delegate ()
            {
                return ShadowSenseDetect.DevicePathValid(devicePath, mode, vid, pid);
            }));
        }

        #endregion

        /// <summary>
        /// Asks the configuration manager for the instance ID of the devnode. On any result other
        /// than CR_SUCCESS it returns an empty string, which then fails the VID/PID test so the
        /// device is skipped. The builder's capacity of 200 characters is the length passed to
        /// CM_Get_Device_ID.
        /// </summary>
        private static string GetDeviceId(int hDevInfo)
        {
            StringBuilder deviceID = new StringBuilder(200);
            if (Win32Native.CM_Get_Device_ID(hDevInfo, deviceID, deviceID.Capacity, 0) != Win32Native.CR_SUCCESS)
                deviceID.Clear();
            return deviceID.ToString();
        }

        /// <summary>
        /// Same as calling Uninstall with a null path.
        /// </summary>
        public static UninstallAsyncResult Uninstall()
        {
            return Uninstall(null);
        }
        /// <summary>
        /// Walks every present device of every setup class. For each one whose instance ID contains
        /// "VID_2453" and "PID_0100", it asks the class installer to remove the device globally,
        /// then reads the install parameters to see whether a restart or reboot is needed. Failures
        /// do not stop the walk: successful turns false and errorCode keeps the Win32 code of the
        /// latest failure, so several failures report only the last one.
        /// </summary>
        public static UninstallAsyncResult Uninstall(String devicePath)
        {
            Boolean successful = true;
            Boolean unplugBytesRequired = false;
            Int32 errorCode = 0;

            if (String.IsNullOrEmpty(devicePath))
            {
                devicePath = null;
            }

            try
            {
                // DIGCF_ALLCLASSES with no GUID builds a set of all present devices regardless of
                // class, so the VID/PID test below is the only filter.
                using (var iteratorHandle = Win32Native.SetupDiGetClassDevs(
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    Win32Native.DIGCF_PRESENT | Win32Native.DIGCF_ALLCLASSES))
                {
                    if (iteratorHandle.HandleValid())
                    {
                        Win32Native.SP_DEVINFO_DATA iterator = new Win32Native.SP_DEVINFO_DATA()
                        {
                            cbSize = Marshal.SizeOf(typeof(Win32Native.SP_DEVINFO_DATA)),
                            devInst = 0,
                            classGuid = Guid.Empty,
                            reserved = IntPtr.Zero
                        };

                        // The loop ends on the first false from SetupDiEnumDeviceInfo, and the
                        // same SP_DEVINFO_DATA is refilled for each index.
                        for (Int32 iteratorIndex = 0; Win32Native.SetupDiEnumDeviceInfo(iteratorHandle, iteratorIndex, ref iterator); iteratorIndex++)
                        {
                            // devInst of the current element is turned into its instance ID for
                            // the text test; a device whose ID cannot be read yields an empty
                            // string and is skipped.
                            if (!ShadowSenseDetect.DevicePathValid(ShadowSenseDetect.GetDeviceId(iterator.devInst), VendorId, ProductId)) continue;

                            Int32 paramsSize = Marshal.SizeOf(typeof(Win32Native.SP_REMOVEDEVICE_PARAMS));

                            // The header names DIF_REMOVE as the install function, and
                            // DI_REMOVEDEVICE_GLOBAL asks for removal from all hardware profiles
                            // rather than from one profile.
                            var structure = new Win32Native.SP_REMOVEDEVICE_PARAMS()
                            {
                                ClassInstallHeader = new Win32Native.SP_CLASSINSTALL_HEADER()
                                {
                                    cbSize = Marshal.SizeOf(typeof(Win32Native.SP_CLASSINSTALL_HEADER)),
                                    InstallFunction = Win32Native.DIF_REMOVE
                                },
                                Scope = Win32Native.DI_REMOVEDEVICE_GLOBAL,
                                HwProfile = 0
                            };

                            // The parameters must be attached to the element before
                            // SetupDiCallClassInstaller runs, because it reads them when
                            // performing DIF_REMOVE.
                            if (Win32Native.SetupDiSetClassInstallParams(iteratorHandle, ref iterator, ref structure, paramsSize))
                            {
                                if (Win32Native.SetupDiCallClassInstaller(Win32Native.DIF_REMOVE, iteratorHandle, ref iterator))
                                {
                                    // SP_DEVINSTALL_PARAMS is laid out differently for 8-byte and
                                    // 4-byte pointers, so IntPtr.Size picks the structure that
                                    // matches the running process.
                                    if (IntPtr.Size == 8)
                                    {
                                        var parameters = new Win32Native.SP_DEVINSTALL_PARAMS_64()
                                        {
                                            cbSize = Marshal.SizeOf(typeof(Win32Native.SP_DEVINSTALL_PARAMS_64))
                                        };

                                        if (Win32Native.SetupDiGetDeviceInstallParams(iteratorHandle, ref iterator, ref parameters))
                                        {
                                            // Either DI_NEEDRESTART or DI_NEEDREBOOT set after
                                            // removal sets unplugBytesRequired, and no later
                                            // device clears it again.
                                            if ((parameters.Flags & (Win32Native.DI_NEEDRESTART | Win32Native.DI_NEEDREBOOT)) != 0x0)
                                            {
                                                unplugBytesRequired = true;
                                            }
                                        }
                                        else
                                        {
                                            // GetLastWin32Error is read straight after the failing
                                            // call, before any other interop call can overwrite
                                            // the stored code.
                                            errorCode = Marshal.GetLastWin32Error();
                                            successful = false;
                                        }
                                    }
                                    else
                                    {
                                        var parameters = new Win32Native.SP_DEVINSTALL_PARAMS_32()
                                        {
                                            cbSize = Marshal.SizeOf(typeof(Win32Native.SP_DEVINSTALL_PARAMS_32))
                                        };

                                        if (Win32Native.SetupDiGetDeviceInstallParams(iteratorHandle, ref iterator, ref parameters))
                                        {
                                            // Same restart check for the 4-byte-pointer layout.
                                            if ((parameters.Flags & (Win32Native.DI_NEEDRESTART | Win32Native.DI_NEEDREBOOT)) != 0x0)
                                            {
                                                unplugBytesRequired = true;
                                            }
                                        }
                                        else
                                        {
                                            errorCode = Marshal.GetLastWin32Error();
                                            successful = false;
                                        }
                                    }
                                }
                                else
                                {
                                    // The class installer refused or failed the removal; the walk
                                    // continues with the next device.
                                    errorCode = Marshal.GetLastWin32Error();
                                    successful = false;
                                }
                            }
                            else
                            {
                                // The removal parameters could not be attached, so the class
                                // installer is not called for this device.
                                errorCode = Marshal.GetLastWin32Error();
                                successful = false;
                            }
                        }
                    }
                }

                // successful is true only if every matching device got through all three calls. No
                // matching device at all also yields true with error code 0.
                return new UninstallAsyncResult(successful, unplugBytesRequired, errorCode);
            }
            catch (Exception ex)
            {
                // An exception ends the walk. The result keeps successful and unplugBytesRequired
                // as they stood at that point and takes its error code from the exception chain.
                return new UninstallAsyncResult(successful, unplugBytesRequired, ExceptionToWin32ErrorCode(ex));
            }
        }
        /// <summary>
        /// Runs the blocking removal walk on a thread-pool thread; devicePath is passed through
        /// unchanged.
        /// </summary>
        public static async Task<UninstallAsyncResult> UninstallAsync(String devicePath)
        {
            return await Task.Run(new Func<UninstallAsyncResult>(delegate ()
            {
                return Uninstall(devicePath);
            }));
        }

        /// <summary>
        /// Locates the root of the device tree by passing a null device ID, then asks Plug and Play
        /// to re-enumerate from there, so newly attached or removed hardware shows up. Both calls
        /// must return CR_SUCCESS for a true result with code 0. Because &amp;&amp; short-circuits,
        /// re-enumeration is not attempted when locating the root fails.
        /// </summary>
        public static ScanForHardwareChangesAsyncResult ScanForHardwareChanges()
        {
            try
            {
                Int32 devInst = 0;
                if (Win32Native.CM_Locate_DevNode(ref devInst, null, Win32Native.CM_LOCATE_DEVNODE_NORMAL) == Win32Native.CR_SUCCESS &&
                    Win32Native.CM_Reenumerate_DevNode(devInst, Win32Native.CM_REENUMERATE_NORMAL) == Win32Native.CR_SUCCESS)
                    return new ScanForHardwareChangesAsyncResult(true, 0);
                else
                    return new ScanForHardwareChangesAsyncResult(false, Marshal.GetLastWin32Error());
            }
            catch (Exception ex)
            {
                // Interop or marshalling exceptions become a false result instead of propagating
                // to the caller.
                return new ScanForHardwareChangesAsyncResult(false, ExceptionToWin32ErrorCode(ex));
            }
        }
        /// <summary>
        /// Runs the re-enumeration on a thread-pool thread and returns the same result object
        /// ScanForHardwareChanges builds.
        /// </summary>
        public static async Task<ScanForHardwareChangesAsyncResult> ScanForHardwareChangesAsync()
        {
            return await Task.Run(new Func<ScanForHardwareChangesAsyncResult>(delegate ()
            {
                return ScanForHardwareChanges();
            }));
        }

        /// <summary>
        /// Walks the InnerException chain until it meets a Win32Exception and returns that
        /// exception's ErrorCode, or 0 when no exception in the chain is one. For example, an
        /// exception wrapping a Win32Exception yields the inner exception's code.
        /// </summary>
        private static Int32 ExceptionToWin32ErrorCode(Exception e)
        {
            if (e is Win32Exception win32Exception)
            {
                return (win32Exception).ErrorCode;
            }
            else if (e.InnerException != null)
            {
                return ExceptionToWin32ErrorCode(e.InnerException);
            }
            else
            {
                return 0;
            }
        }
    }
}

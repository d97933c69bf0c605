/*
 * Describes one detected device by its path, name, mode, firmware and DFU versions, serial number
 * and manufacturer. Its identity rests only on DevicePath, compared without regard to case.
 * Ordering, equality and hashing all use that path, so two instances with different names or
 * versions but the same path count as equal. Clone copies the version objects so that a copy can
 * be changed without touching the source.
 */
using System;

namespace ShadowSense.Services
{
    public class ShadowSenseDeviceInfo : IComparable<ShadowSenseDeviceInfo>, IComparable, IEquatable<ShadowSenseDeviceInfo>, ICloneable
    {
        /// <summary>
        /// Parameterless consructor - runtimes initialising eg DataGridView
        /// </summary>
        public ShadowSenseDeviceInfo()
        {
            // A default instance has an empty path, so IsEmpty is true until the path is set.
            DevicePath = string.Empty;
            DeviceName = string.Empty;
            DeviceMode = DeviceMode.Normal;
            DeviceVersion = new ShadowSenseVersion();
            DfuVersion = new ShadowSenseVersion();
            SerialNumber = string.Empty;
            Manufacturer = string.Empty;
        }

        public ShadowSenseDeviceInfo(string devicePath, string deviceName, DeviceMode deviceMode, ShadowSenseVersion deviceVersion, string serialNumber, string manufacturer)
        {
            DevicePath = devicePath;
            DeviceName = deviceName;
            DeviceMode = deviceMode;
            DeviceVersion = deviceVersion;
            // No DFU version is passed here, so a default version object is used instead of null.
            DfuVersion = new ShadowSenseVersion();
            SerialNumber = serialNumber;
            Manufacturer = manufacturer;
        }

        public ShadowSenseDeviceInfo(string devicePath, string deviceName, DeviceMode deviceMode, ShadowSenseVersion deviceVersion, ShadowSenseVersion dfuVersion)
        {
            DevicePath = devicePath;
            DeviceName = deviceName;
            DeviceMode = deviceMode;
            DeviceVersion = deviceVersion;
            DfuVersion = dfuVersion;
            SerialNumber = string.Empty;
            Manufacturer = string.Empty;
        }

        /// <summary>
        /// Backs Clone: the strings are shared, while both version objects are cloned so the copy
        /// does not share them with the source.
        /// </summary>
        private ShadowSenseDeviceInfo(ShadowSenseDeviceInfo src)
        {
            DevicePath = src.DevicePath;
            DeviceName = src.DeviceName;
            DeviceMode = src.DeviceMode;
            DeviceVersion = src.DeviceVersion.Clone();
            DfuVersion = src.DfuVersion.Clone();
            SerialNumber = src.SerialNumber;
            Manufacturer = src.Manufacturer;
        }

        public bool IsEmpty { get { return string.IsNullOrEmpty(DevicePath); } }
        public string DevicePath { get; internal set; }
        public string DeviceName { get; internal set; }
        public DeviceMode DeviceMode { get; internal set; }
        public ShadowSenseVersion DeviceVersion { get; internal set; }
        public ShadowSenseVersion DfuVersion { get; internal set; }
        public string SerialNumber { get; internal set; }
        public string Manufacturer { get; internal set; }

        #region IComparable

        public int CompareTo(ShadowSenseDeviceInfo other)
        {
            if (other == null) { throw new ArgumentNullException("other"); }
            // Orders by DevicePath alone, ignoring case, so sorting a list orders devices by path.
            return string.Compare(DevicePath, other.DevicePath, StringComparison.InvariantCultureIgnoreCase);
        }

        #endregion IComparable

        #region IComparable

        public int CompareTo(object obj)
        {
            if (obj == null) { throw new ArgumentNullException("obj"); }
            // Any object other than a ShadowSenseDeviceInfo throws InvalidCastException instead of
            // being ordered.
            if (!(obj is ShadowSenseDeviceInfo)) { throw new InvalidCastException("obj"); }
            return CompareTo((ShadowSenseDeviceInfo)obj);
        }

        #endregion IComparable

        #region IEquatable

        public bool Equals(ShadowSenseDeviceInfo other)
        {
            // A null argument throws ArgumentNullException rather than returning false.
            if (other == null) { throw new ArgumentNullException("other"); }
            return string.Equals(DevicePath, other.DevicePath, StringComparison.InvariantCultureIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) { throw new ArgumentNullException("obj"); }
            // A non-null object of another type returns false, while null still throws.
            return (obj is ShadowSenseDeviceInfo) && Equals((ShadowSenseDeviceInfo)obj);
        }

        #endregion IEquatable

        public override string ToString()
        {
            // SerialNumber and Manufacturer are not included in this text.
            return string.Format("DeviceName = {0}, DeviceMode = {1}, DevicePath = {2}, DeviceVersion = {3}, DfuVersion = {4}", DeviceName, DeviceMode, DevicePath, DeviceVersion, DfuVersion);
        }

        public override int GetHashCode()
        {
            // The path is lowercased before hashing, so paths that differ only in case, which
            // Equals treats as equal, give the same hash. DevicePath must be non-null here.
            return DevicePath.ToLower().GetHashCode();
        }

        public ShadowSenseDeviceInfo Clone()
        {
            return new ShadowSenseDeviceInfo(this);
        }

        #region ICloneable

        object ICloneable.Clone()
        {
            return Clone();
        }

        #endregion ICloneable
    }
}

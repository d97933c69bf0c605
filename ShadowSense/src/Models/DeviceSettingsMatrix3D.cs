using System;

namespace ShadowSense.Models
{
    /// <summary>
    /// The 3x3 touch transform sent to the device, M11 through M33 by row and column. A new
    /// matrix is the identity.
    /// </summary>
    [Serializable]
    public class DeviceSettingsMatrix3D : ICloneable
    {
        public double M11 { get; set; } = 1;
        public double M12 { get; set; }
        public double M13 { get; set; }
        public double M21 { get; set; }
        public double M22 { get; set; } = 1;
        public double M23 { get; set; }
        public double M31 { get; set; }
        public double M32 { get; set; }
        public double M33 { get; set; } = 1;

        public DeviceSettingsMatrix3D Clone()
        {
            return (DeviceSettingsMatrix3D)MemberwiseClone();
        }

        object ICloneable.Clone()
        {
            return Clone();
        }
    }
}

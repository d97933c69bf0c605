/*
 * Byte ids for incoming feature reports, which are not numbered in sequence; members from
 * CalibrationData 0x03 to VirtualButton 0x0E, and ToggleDebugLED, ComPassThrough and Serial, share
 * their values with the same-named OutFeatureReport members.
 */
namespace ShadowSense
{
    /// <summary>
    /// Defines the available downstream parts of the HID Report structure. 
    /// </summary>
    public enum InFeatureReport : byte
    {
        /// <summary>
        /// 0x02 has no OutFeatureReport counterpart; that enum starts with Configuration at 0x01.
        /// </summary>
        Revision_Number = 0x02,
        CalibrationData = 0x03,
        CalibrationDataEx = 0x04,
        PowerMode = 0x05,
        ScreenMask = 0x06,
        TouchModes = 0x07,
        TouchTransform = 0x08,
        Stylus = 0x09,
        RegionsMask = 0x0A,
        Water = 0x0B,
        StylusShadows = 0x0C,
        AuxiliaryPort = 0x0D,
        VirtualButton = 0x0E,
        Input = 0x20,
        MaxContacts = 0x24,
        ToggleDebugLED = 0x77,
        ComPassThrough = 0xFD,
        Serial = 0xFE,
    }
}

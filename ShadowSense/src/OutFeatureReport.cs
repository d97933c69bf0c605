/*
 * Byte ids for outgoing feature reports, sparse rather than sequential; most share their value
 * with an InFeatureReport member of the same name, SetPowerMode matches PowerMode at 0x05, and
 * Output matches Input at 0x20.
 */
namespace ShadowSense
{
    /// <summary>
    /// Defines the available upstream parts of the HID Report structure. 
    /// </summary>
    public enum OutFeatureReport : byte
    {
        /// <summary>
        /// 0x01 exists only in this direction; InFeatureReport has no 0x01 member.
        /// </summary>
        Configuration = 0x01,
        CalibrationData = 0x03,
        CalibrationDataEx = 0x04,
        SetPowerMode = 0x05,
        ScreenMask = 0x06,
        TouchModes = 0x07,
        TouchTransform = 0x08,
        Stylus = 0x09,
        RegionsMask = 0x0A,
        Water = 0x0B,
        StylusShadows = 0x0C,
        AuxiliaryPort = 0x0D,
        VirtualButton = 0x0E,
        UsbMirror = 0x12,
        Output = 0x20,
        DFU = 0x44,
        Setup = 0x55,
        ToggleDebugLED = 0x77,
        /// <summary>
        /// ResetCalibration, Reboot, DFU, Setup, UsbMirror and SubID have no InFeatureReport
        /// counterpart.
        /// </summary>
        ResetCalibration = 0x88,
        Reboot = 0x89,
        ComPassThrough = 0xFD,
        Serial = 0xFE,
        SubID = 0xFF,
    }
}

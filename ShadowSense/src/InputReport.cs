namespace ShadowSense
{
    /// <summary>
    /// Defines the upstream parts of the HID Report structure. 
    /// </summary>
    public enum InputReport : byte
    {
        /// <summary>
        /// The IDs are not in numeric order. Stdrtdata is 0x00, so a default value maps to it.
        /// </summary>
        SetupData = 0x0B, //Input report
        CameraData = 0x0C, //Input report
        AngleData = 0x09, //Input report
        LedData = 0x0A, //Input report
        NVISAngle = 0x0D, //Input report
        TouchData = 0x0F, //Input report
        ShapeData = 0x10, //Input report
        /// <summary>
        /// CameraStatus has no input report comment, unlike the others.
        /// </summary>
        CameraStatus = 0x1B,
        SensorRev = 0x2B, //Input report
        Stdrtdata = 0x00, //Input report
    }
}

namespace ShadowSense
{
    /// <summary>
    /// Specifies the possible parity types for the serial port settings.
    /// </summary>
    public enum Parity : byte
    {
        /// <summary>
        /// Byte values written into the serial port settings.
        /// </summary>
        None = 0x00,
        Odd = 0x01,
        Even = 0x02,
    }
}

namespace ShadowSense
{
    /// <summary>
    /// Specifies the stop bits.
    /// </summary>
    public enum StopBits : byte
    {
        /// <summary>
        /// Stop bits are encoded as One 0x00 and Two 0x01, so the byte is not the stop bit count
        /// itself.
        /// </summary>
        One = 0x00,
        Two = 0x01,
    }
}

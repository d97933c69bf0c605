namespace ShadowSense.Events
{
    /// <summary>
    /// Acknowledge codes read from the device. The values must match the device exactly: 0x32 to
    /// 0x36 in order, with 0xFE and 0xFF set apart.
    /// </summary>
    public enum AcknowledgeState : byte
    {
        /// <summary>
        /// Value used when now message being acknowledged. (IDLE)
        /// </summary>
        Idle = (byte)0x32,

        /// <summary>
        /// Valid message acknowledging request. (ACK)
        /// </summary>
        Ok = (byte)0x33,

        /// <summary>
        /// Failure response for a request. (NAK)
        /// </summary>
        Fail = (byte)0x34,

        /// <summary>
        /// CRC Failure acknowledgment. (CRC_FAIL)
        /// </summary>
        CRCFail = (byte)0x35,

        /// <summary>
        /// Received request was canceled.
        /// </summary>
        Canceled = (byte)0x36,

        /// <summary>
        /// Received request is unsupported. (UNSUPPORTED)
        /// </summary>
        Unsupported = (byte)0xFE,

        /// <summary>
        /// Received request did not complete. (TIMEOUT)
        /// </summary>
        Timeout = (byte)0xFF,
    }
}

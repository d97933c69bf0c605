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

        // Host-side states and the names other API generations use for the same outcomes. A name
        // that means a device state above is an alias of it, so Successful/Failed read the same
        // whichever vocabulary a handler uses.

        /// <summary>The device is not open, nothing was sent.</summary>
        Offline = (byte)0x40,

        /// <summary>The request could not be formatted or its reply could not be parsed.</summary>
        DeviceReportFormattingFailed = (byte)0x41,

        /// <summary>The pipe the request needs is not active.</summary>
        PipeNotActive = (byte)0x42,

        DeviceReportSuccessReceived = Ok,
        DeviceReportFailureReceived = Fail,
        OperationNotSupported = Unsupported,

        Acknowledged = Ok,
        WriteFail = Fail,
        FormatFail = DeviceReportFormattingFailed,
        NotSupported = Unsupported,

        Success = Ok,
        BadResponse = Fail,
        MalformedData = DeviceReportFormattingFailed,
        NotConnected = Offline,
    }
}

namespace ShadowSense
{
    /// <summary>
    /// An enumeration of the status types.
    /// </summary>
    public enum ShadowSenseApiRequestStatus
    {
        /// <summary>
        /// No errors.
        /// </summary>
        Ok,

        /// <summary>
        /// Device link canceled.
        /// </summary>
        Canceled,

        /// <summary>
        /// A request to/from the device has timed out.
        /// </summary>
        Timeout,

        /// <summary>
        /// An exception occurred.
        /// </summary>
        Exception,
    }
}

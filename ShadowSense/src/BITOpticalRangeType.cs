namespace ShadowSense
{
    /// <summary>
    /// Used for IBIT test.
    /// </summary>
    public enum BITOpticalRangeType : byte
    {
        /// <summary>
        /// Within optical range
        /// </summary>
        LED_WOR = 0,

        /// <summary>
        /// Under optical range
        /// </summary>
        LED_UOR = 1,

        /// <summary>
        /// Over optical range
        /// </summary>
        LED_OOR = 2,

        /// <summary>
        /// Skipped test because of linearity errors.
        /// </summary>
        LED_SKIP = 3,

        /// <summary>
        /// Sensor/LED data missing.
        /// </summary>
        MISSING = 0xff,
    }
}

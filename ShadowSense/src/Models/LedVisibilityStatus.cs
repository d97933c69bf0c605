namespace ShadowSense.Models
{
    /// <summary>
    /// Identifies the result of group verification.
    /// </summary>
    public enum LedVisibilityStatus : byte
    {
        /// <summary>
        /// Skipped is 0, the default for a new value. An unset status therefore reads as skipped,
        /// not as good or bad.
        /// </summary>
        Skipped,
        GroupVisibilityGood,
        GroupVisibilityBad,
        VisibilityNotFound,
        VisibilityNoneOK,
        VisibilityNoneBad,
        VisibilityMismatch,
        VisibilityGood,
        VisibilityBadTooLow,
        VisibilityBadTooHigh,
    }
}

namespace ShadowSense
{
    /// <summary>
    /// An enumeration of the valid touch type values.
    /// </summary>
    public enum TouchType
    {
        /// <summary>
        /// A stylus touch type.
        /// </summary>
        Stylus,

        /// <summary>
        /// A finger touch type.
        /// </summary>
        Touch,
    }
}

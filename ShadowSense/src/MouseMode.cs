namespace ShadowSense
{
    /// <summary>
    /// Specifies the various mouse modes that are available.
    /// </summary>
    public enum MouseMode : byte
    {
        /// <summary>
        /// Disables the virtual mouse emulation.
        /// </summary>
        Disabled = 0x00,

        /// <summary>
        /// Standard mouse emulation.
        /// </summary>
        Normal = 0x01,

        /// <summary>
        /// Left button emulation on touch down.
        /// </summary>
        ClickTouchDown = 0x02,

        /// <summary>
        /// Left button emulation on touch up.
        /// </summary>
        ClickTouchUp = 0x03,
    }
}

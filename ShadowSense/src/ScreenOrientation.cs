namespace ShadowSense
{
    /// <summary>
    /// Identifies the display orientation.
    /// </summary>
    public enum ScreenOrientation : byte
    {
        /// <summary>
        /// Landscape Display Orientation
        /// </summary>
        Landscape = 0,

        /// <summary>
        /// Portrait Display Orientation
        /// </summary>
        Portrait = 1,

        /// <summary>
        /// Landscape-flipped Display Orientation
        /// </summary>
        LandscapeFlipped = 2,

        /// <summary>
        /// Portrait-flipped Display Orientation
        /// </summary>
        PortraitFlipped = 3,
    };
}

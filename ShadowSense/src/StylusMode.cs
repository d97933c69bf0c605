namespace ShadowSense
{
    /// <summary>
    /// The uses for a stylus
    /// </summary>
    public enum StylusMode
    {
        /// <summary>
        /// A pen used to draw
        /// </summary>
        Draw,

        /// <summary>
        /// An eraser
        /// </summary>
        Erase
    }
}

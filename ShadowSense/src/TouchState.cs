namespace ShadowSense
{
    /// <summary>
    /// An enumeration of possible states for a touch object.
    /// </summary>
    public enum TouchState
    {
        /// <summary>
        /// The touch is new.
        /// </summary>
        TouchDown,

        /// <summary>
        /// The touch has been removed from the surface.
        /// </summary>
        TouchUp,

        /// <summary>
        /// An existing touch has changed position.
        /// </summary>
        TouchMove,
    }
}

namespace ShadowSense.Models
{
    /// <summary>
    /// The value of each member follows its declaration order, from Horizontal at 0 up to
    /// RightVertical at 4. Reordering the members changes the stored byte.
    /// </summary>
    public enum LedBarAlignment : byte
    {
        /// <summary>
        /// TLR-BL
        /// </summary>
        Horizontal,

        /// <summary>
        /// TL-BL Vertical
        /// </summary>
        LeftVertical,

        /// <summary>
        /// TL-TR Corner
        /// </summary>
        LeftCorner,

        /// <summary>
        /// BL-BR Corner
        /// </summary>
        RightCorner,

        /// <summary>
        /// TR-BR Vertical
        /// </summary>
        RightVertical,
    }
}

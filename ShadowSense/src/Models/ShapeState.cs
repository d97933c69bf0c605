namespace ShadowSense.Models
{
    /// <summary>
    /// Defines the shape state states.
    /// </summary>
    public enum ShapeState
    {
        /// <summary>
        /// Values start at 1, so a default (0) is neither ShapeUp nor ShapeMove.
        /// </summary>
        ShapeUp = 1,
        ShapeMove = 2
    }
}

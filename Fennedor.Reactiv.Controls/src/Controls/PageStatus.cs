namespace Fennedor.Reactiv.Controls
{
    /// <summary>
    /// 0: Defaul value
    /// 1: Mouse Down on a Page
    /// 2: We are dragging the mouse, but the pointer was not captured by the page
    /// 3: Animation has completed
    /// 4: Turning animation is in progress
    /// </summary>
    public enum PageStatus
    {
        /// <summary>
        /// The summary's value 3 maps to DropAnimation and value 4 to TurnAnimation.
        /// </summary>
        None,
        Dragging,
        DraggingWithoutCapture,
        DropAnimation,
        TurnAnimation
    }
}

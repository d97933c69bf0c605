namespace Fennedor.Reactiv.Controls
{
    /// <summary>
    /// Shared touch-scroll state of the library strips: CurrentMode is set while an item is being
    /// resized or dragged (so the strip does not scroll with it), DragAlways while the whole strip
    /// fits in its viewer (nothing to scroll, so any movement starts a drag), and EnableClick tells
    /// tap handlers whether a tap may act. Written from its callers.
    /// </summary>
    public class ScrollModeClass
    {
        public static ScrollModeClass Instance { get; } = new ScrollModeClass();

        private ScrollModeClass()
        {
        }

        public bool CurrentMode { get; set; }

        public bool DragAlways { get; set; }

        public bool EnableClick { get; set; } = true;
    }
}

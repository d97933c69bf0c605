namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// A view model behind a browser control that WebService drives: whether the browser is up,
    /// and the edge swipe gestures in progress.
    /// </summary>
    public interface IWebViewModel
    {
        bool IsBrowserInitialized { get; set; }

        bool LeftGestureActive { get; set; }

        bool RightGestureActive { get; set; }
    }
}

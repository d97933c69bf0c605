using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Whether a canvas item (ScatterViewItem) is shown full screen. Items, the canvas, the shell
    /// (navigation column), the library and the browser listen to
    /// <see cref="IsScatterItemFullScreenObservable"/>; the item whose annotation layer has
    /// FullScreenEnabled goes to or returns from full screen.
    /// </summary>
    public class FullScreenService
    {
        /// <summary>One change of the full-screen state.</summary>
        public class FullScreenData
        {
            public FullScreenData(bool isFullScreen, bool skipAnimation, bool isUserAction)
            {
                IsFullScreen = isFullScreen;
                SkipAnimation = skipAnimation;
                IsUserAction = isUserAction;
            }

            public bool IsFullScreen { get; }

            /// <summary>The item jumps to (or back from) full screen without animating.</summary>
            public bool SkipAnimation { get; }

            /// <summary>False when the program leaves full screen by itself (e.g. to open a browser).</summary>
            public bool IsUserAction { get; }
        }

        private readonly BehaviorSubject<FullScreenData> state = new BehaviorSubject<FullScreenData>(new FullScreenData(false, true, false));

        /// <summary>The current state at subscription, then each change.</summary>
        public IObservable<FullScreenData> IsScatterItemFullScreenObservable => state.AsObservable();

        public bool IsFullScreen => state.Value.IsFullScreen;

        /// <summary>Enters or leaves full screen; a request for the current state is not published again.</summary>
        public void ToggleScatterViewItemFullScreen(bool isFullScreen, bool skipAnimation, bool isUserAction)
        {
            if (state.Value.IsFullScreen == isFullScreen)
                return;
            state.OnNext(new FullScreenData(isFullScreen, skipAnimation, isUserAction));
        }
    }
}

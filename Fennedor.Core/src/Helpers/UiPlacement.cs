/*
 * Remembers where the user last clicked or pressed so dialogs can be placed near it. Once
 * EnsureHooked registers class handlers, each button or menu click records the element's screen
 * rectangle and each mouse, touch or stylus press records a 1x1 rectangle at the press point,
 * stored under one lock with the owner window and a UTC timestamp. The two trigger lookups return
 * that state only if it is newer than a caller-given age, Capture and Restore save and put back
 * the trigger state, and a separate dialog rectangle is stored and read the same way.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Fennedor.Helpers
{
    public static class UiPlacement
    {
        /// <summary>
        /// Guards every read and write of the static fields below so readers see the element,
        /// window, rectangle and timestamp from the same recording.
        /// </summary>
        private static readonly object _gate = new object();
        private static WeakReference<FrameworkElement> _lastTrigger = new WeakReference<FrameworkElement>(null);
        private static WeakReference<Window> _lastTriggerWindow = new WeakReference<Window>(null);
        /// <summary>
        /// Screen rectangles are in device pixels as returned by PointToScreen; Rect.Empty and
        /// DateTime.MinValue mean nothing has been recorded.
        /// </summary>
        private static Rect _lastTriggerRectScreen = Rect.Empty;
        private static DateTime _lastTriggerUtc = DateTime.MinValue;
        private static Rect _lastDialogRectScreen = Rect.Empty;
        private static DateTime _lastDialogUtc = DateTime.MinValue;

        /// <summary>
        /// Copy of the trigger fields only; the dialog rectangle and its time are not included.
        /// </summary>
        public readonly struct Snapshot
        {
            internal readonly WeakReference<FrameworkElement> LastTrigger;
            internal readonly WeakReference<Window> LastTriggerWindow;
            internal readonly Rect LastTriggerRectScreen;
            internal readonly DateTime LastTriggerUtc;

            internal Snapshot(WeakReference<FrameworkElement> lastTrigger, WeakReference<Window> lastTriggerWindow, Rect lastTriggerRectScreen, DateTime lastTriggerUtc)
            {
                LastTrigger = lastTrigger;
                LastTriggerWindow = lastTriggerWindow;
                LastTriggerRectScreen = lastTriggerRectScreen;
                LastTriggerUtc = lastTriggerUtc;
            }
        }

        /// <summary>
        /// Lets a caller save the trigger state before an action that may overwrite it and put it
        /// back afterwards with Restore.
        /// </summary>
        public static Snapshot Capture()
        {
            lock (_gate)
            {
                return new Snapshot(_lastTrigger, _lastTriggerWindow, _lastTriggerRectScreen, _lastTriggerUtc);
            }
        }

        public static void SetLastDialogRectScreen(Rect rectScreen)
        {
            // An empty rectangle is ignored, leaving any earlier dialog rectangle and time in
            // place.
            if (rectScreen == Rect.Empty) return;
            lock (_gate)
            {
                _lastDialogRectScreen = rectScreen;
                _lastDialogUtc = DateTime.UtcNow;
            }
        }

        public static bool TryGetLastDialogRectScreen(TimeSpan maxAge, out Rect rectScreen, out DateTime utc)
        {
            rectScreen = Rect.Empty;
            utc = DateTime.MinValue;

            DateTime ts;
            Rect rect;
            lock (_gate)
            {
                ts = _lastDialogUtc;
                rect = _lastDialogRectScreen;
            }
            // Checks run outside the lock on the copied values: never set, older than maxAge (for
            // example recorded 2.5 s ago with a maxAge of 2 s), or empty each yield false with the
            // outputs left empty.
            if (ts == DateTime.MinValue) return false;
            if (DateTime.UtcNow - ts > maxAge) return false;
            if (rect == Rect.Empty) return false;

            rectScreen = rect;
            utc = ts;
            return true;
        }

        public static void Restore(Snapshot snapshot)
        {
            lock (_gate)
            {
                // A default Snapshot has null references, so they are replaced with empty ones;
                // its timestamp is then DateTime.MinValue, which makes both trigger lookups return
                // false.
                _lastTrigger = snapshot.LastTrigger ?? new WeakReference<FrameworkElement>(null);
                _lastTriggerWindow = snapshot.LastTriggerWindow ?? new WeakReference<Window>(null);
                _lastTriggerRectScreen = snapshot.LastTriggerRectScreen;
                _lastTriggerUtc = snapshot.LastTriggerUtc;
            }
        }
        private static int _hooked;

        public static void EnsureHooked()
        {
            // The first caller swaps 0 for 1 and registers; every later caller sees 1 and returns,
            // so the class handlers, which apply process-wide to each type, are added once.
            if (Interlocked.Exchange(ref _hooked, 1) == 1)
                return;

            // Passing true for handledEventsToo records clicks and presses even when another
            // handler has already marked the event handled.
            EventManager.RegisterClassHandler(
                typeof(ButtonBase),
                ButtonBase.ClickEvent,
                new RoutedEventHandler(OnTriggerClick),
                true);

            EventManager.RegisterClassHandler(
                typeof(MenuItem),
                MenuItem.ClickEvent,
                new RoutedEventHandler(OnTriggerClick),
                true);

            // Touch / stylus-based callers (e.g. senders that use OriginalSource) are covered via preview events.
            EventManager.RegisterClassHandler(
                typeof(UIElement),
                UIElement.PreviewMouseDownEvent,
                new MouseButtonEventHandler(OnTriggerMouseDown),
                true);

            // Registered on UIElement, the preview handlers run for every element on the tunneling
            // route, so one press can call the handler several times and the last call wins.
            EventManager.RegisterClassHandler(
                typeof(UIElement),
                UIElement.PreviewTouchDownEvent,
                new EventHandler<TouchEventArgs>(OnTriggerTouchDown),
                true);

            EventManager.RegisterClassHandler(
                typeof(UIElement),
                UIElement.PreviewStylusDownEvent,
                new StylusDownEventHandler(OnTriggerStylusDown),
                true);
        }

        /// <summary>
        /// For a button with the default release click mode, Click arrives after the press, so this
        /// whole-element rectangle replaces the 1x1 press point recorded by the preview handlers.
        /// </summary>
        private static void OnTriggerClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe)
                SetLastTrigger(fe);
        }

        private static void OnTriggerMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Prefer OriginalSource because it tends to be the actual hit-tested element.
            FrameworkElement fe = e.OriginalSource as FrameworkElement ?? sender as FrameworkElement;
            // When OriginalSource is not a FrameworkElement, such as a text element inside a
            // control, sender is used instead, and sender changes with each element along the
            // route.
            if (fe == null) return;

            try
            {
                // Capture where the mouse was pressed (click point) instead of the whole element rect.
                Point clickLocal = e.GetPosition(fe);
                // PointToScreen throws when the element is not connected to a presentation source;
                // the empty catch then leaves the previous trigger untouched.
                Point clickScreen = fe.PointToScreen(clickLocal);
                SetLastTriggerAtScreenPoint(fe, clickScreen);
            }
            catch
            {
                // ignore
            }
        }

        private static void OnTriggerTouchDown(object sender, TouchEventArgs e)
        {
            FrameworkElement fe = e.OriginalSource as FrameworkElement ?? sender as FrameworkElement;
            if (fe == null) return;

            try
            {
                // Capture where the touch occurred (touch point) instead of the whole element rect.
                Point clickLocal = e.GetTouchPoint(fe).Position;
                Point clickScreen = fe.PointToScreen(clickLocal);
                SetLastTriggerAtScreenPoint(fe, clickScreen);
            }
            catch
            {
                // ignore
            }
        }

        private static void OnTriggerStylusDown(object sender, StylusDownEventArgs e)
        {
            FrameworkElement fe = e.OriginalSource as FrameworkElement ?? sender as FrameworkElement;
            if (fe == null) return;

            try
            {
                // Capture where the stylus pressed (tap point) instead of the whole element rect.
                Point clickLocal = e.GetPosition(fe);
                Point clickScreen = fe.PointToScreen(clickLocal);
                SetLastTriggerAtScreenPoint(fe, clickScreen);
            }
            catch
            {
                // ignore
            }
        }

        public static void SetLastTrigger(FrameworkElement element)
        {
            if (element == null) return;

            Rect screenRect = Rect.Empty;
            Window owner = null;
            try
            {
                owner = Window.GetWindow(element);
                double w = element.ActualWidth;
                // Width falls back from ActualWidth to RenderSize and then to 1, so an element not
                // yet laid out still gives a non-zero rectangle; height works the same way.
                if (w <= 0) w = element.RenderSize.Width;
                if (w <= 0) w = 1;
                double h = element.ActualHeight;
                if (h <= 0) h = element.RenderSize.Height;
                if (h <= 0) h = 1;

                // Converting two corners gives the rectangle in device pixels, so a 100 by 40
                // button at 150% DPI yields a 150 by 60 rectangle; Rect orders the corners if a
                // transform flips them.
                var p0 = element.PointToScreen(new Point(0, 0));
                var p1 = element.PointToScreen(new Point(w, h));
                screenRect = new Rect(p0, p1);
            }
            catch
            {
                // ignore
            }

            // If conversion failed, the element and window are still recorded with Rect.Empty, so
            // TryGetLastTriggerRectScreen then returns false while TryGetLastTrigger can still
            // succeed.
            SetLastTriggerCore(element, owner, screenRect);
        }

		        /// <summary>
		        /// Allows non-control triggers (e.g. WebView2) to anchor modal placement without holding a WPF element reference.
		        /// The rect must be in screen coordinates (same space as PointToScreen).
		        /// </summary>
		        public static void SetLastTriggerRectScreen(Rect rectScreen, Window ownerWindow = null)
		        {
		            if (rectScreen == Rect.Empty) return;

		            lock (_gate)
		            {
		                // The element reference is cleared so TryGetLastTrigger returns false for
		                // this trigger, while TryGetLastTriggerRectScreen returns the given
		                // rectangle, plus the window if it is non-null and still visible.
		                _lastTrigger = new WeakReference<FrameworkElement>(null);
		                _lastTriggerWindow = new WeakReference<Window>(ownerWindow);
		                _lastTriggerRectScreen = rectScreen;
		                _lastTriggerUtc = DateTime.UtcNow;
		            }
		        }

		        private static void SetLastTriggerAtScreenPoint(FrameworkElement element, Point screenPoint)
        {
            if (element == null) return;

            Window owner = null;
            try { owner = Window.GetWindow(element); }
            catch { }

            // Represent the trigger as a 1x1 px rect at the click point.
            Rect screenRect = new Rect(screenPoint, new Size(1, 1));

            SetLastTriggerCore(element, owner, screenRect);
        }

        private static void SetLastTriggerCore(FrameworkElement element, Window owner, Rect rectScreen)
        {
            lock (_gate)
            {
                _lastTrigger = new WeakReference<FrameworkElement>(element);
                _lastTriggerWindow = new WeakReference<Window>(owner);
                _lastTriggerRectScreen = rectScreen;
                _lastTriggerUtc = DateTime.UtcNow;
            }
        }

        public static bool TryGetLastTrigger(TimeSpan maxAge, out FrameworkElement element)
        {
            element = null;

            WeakReference<FrameworkElement> weakRef;
            DateTime ts;
            lock (_gate)
            {
                weakRef = _lastTrigger;
                ts = _lastTriggerUtc;
            }

            // The reference and time are read under the lock and checked outside it; the rectangle
            // is not checked, so an element recorded with an empty rectangle still qualifies.
            if (weakRef == null)
                return false;

            if (ts == DateTime.MinValue)
                return false;

            if (DateTime.UtcNow - ts > maxAge)
                return false;

            if (!weakRef.TryGetTarget(out FrameworkElement fe) || fe == null)
                return false;

            // Verify the element is still alive (window still open)
            try
            {
                // If the caller is not on the element's dispatcher thread, the method returns
                // false rather than touching the element from the wrong thread.
                if (fe.Dispatcher != null && !fe.Dispatcher.CheckAccess())
                    return false;

                var src = PresentationSource.FromVisual(fe);
                if (src == null)
                    return false;
            }
            catch
            {
                return false;
            }

            element = fe;
            return true;
        }

        public static bool TryGetLastTriggerRectScreen(TimeSpan maxAge, out Window ownerWindow, out Rect rectScreen)
        {
            ownerWindow = null;
            rectScreen = Rect.Empty;

            WeakReference<Window> weakRef;
            DateTime ts;
            Rect rect;
            lock (_gate)
            {
                weakRef = _lastTriggerWindow;
                ts = _lastTriggerUtc;
                rect = _lastTriggerRectScreen;
            }

            if (ts == DateTime.MinValue)
                return false;

            if (DateTime.UtcNow - ts > maxAge)
                return false;

            if (rect == Rect.Empty)
                return false;

            // Unlike TryGetLastTrigger, a missing or unusable window does not fail the lookup;
            // only ownerWindow is set to null and the rectangle is still returned.
            if (weakRef != null)
            {
                weakRef.TryGetTarget(out ownerWindow);
                // Verify window is still alive/visible (not shut down or closed)
                try
                {
                    if (ownerWindow != null)
                    {
                        // The window is dropped if hidden, detached from its presentation source
                        // or its dispatcher is shutting down; reading these from another thread
                        // throws, which the catch also turns into a null window.
                        if (!ownerWindow.IsVisible || ownerWindow.Visibility != Visibility.Visible)
                            ownerWindow = null;
                        // Also check that the window's presentation source still exists
                        else if (PresentationSource.FromVisual(ownerWindow) == null)
                            ownerWindow = null;
                        // Check if the dispatcher is shutting down
                        else if (ownerWindow.Dispatcher != null && ownerWindow.Dispatcher.HasShutdownStarted)
                            ownerWindow = null;
                    }
                }
                catch
                {
                    ownerWindow = null;
                }
            }

            rectScreen = rect;
            return true;
        }
    }
}

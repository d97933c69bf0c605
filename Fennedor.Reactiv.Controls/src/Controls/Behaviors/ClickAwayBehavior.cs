/*
 * Raises a ClickAway routed event on the associated element when the mouse, touch or stylus is
 * pressed anywhere in its window outside that element. The behavior subscribes to the window's
 * tunneling preview press events only while it is enabled and the element is loaded and visible.
 * UpdateWindowHooks re-checks those conditions on every Loaded, Unloaded and IsVisibleChanged
 * event and on every IsEnabled change. Depending on the result it calls HookWindow or
 * UnhookWindow, and the window field records whether the handlers are currently attached.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Input;
using Fennedor.Core;

namespace Fennedor.Reactiv.Controls.Behaviors
{
    public class ClickAwayBehavior : Behavior<FrameworkElement>
    {
        /// <summary>
        /// Window whose handlers are attached. It is non-null exactly while the three preview
        /// handlers are subscribed, and HookWindow and UnhookWindow rely on this to avoid
        /// subscribing twice or leaving handlers behind.
        /// </summary>
        private Window window;

        protected override void OnAttached()
        {
            base.OnAttached();

            // The window is hooked on visibility and load changes rather than here, because the
            // element may not be in a window yet.
            AssociatedObject.IsVisibleChanged += AssociatedObject_IsVisibleChanged;
            AssociatedObject.Loaded += AssociatedObject_Loaded;
            AssociatedObject.Unloaded += AssociatedObject_Unloaded;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.IsVisibleChanged -= AssociatedObject_IsVisibleChanged;
            AssociatedObject.Loaded -= AssociatedObject_Loaded;
            AssociatedObject.Unloaded -= AssociatedObject_Unloaded;

            // Removes the handlers from the window; otherwise it would keep invoking them on a
            // behavior that no longer has an associated element.
            UnhookWindow();

            base.OnDetaching();
        }

        private void AssociatedObject_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.UpdateWindowHooks();
        }

        private void AssociatedObject_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.UpdateWindowHooks();
        }

        private void AssociatedObject_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.UpdateWindowHooks();
        }

        private void UpdateWindowHooks()
        {
            FrameworkElement fe = this.AssociatedObject;

            // Any change to one of these four conditions reaches this method, either through the
            // three element event handlers or through OnIsEnableChanged.
            if(this.IsEnabled && fe != null && fe.IsLoaded && fe.IsVisible)
            {
                this.HookWindow();
            }
            else
            {
                this.UnhookWindow();
            }
        }

        private void HookWindow()
        {
            // A non-null window means the handlers are already attached, so repeated Loaded or
            // visibility events don't add a second subscription.
            if (this.window == null)
            {
                this.window = Window.GetWindow(this.AssociatedObject);
                this.window.PreviewMouseDown += Window_PreviewMouseDown;
                this.window.PreviewTouchDown += Window_PreviewTouchDown;
                this.window.PreviewStylusDown += Window_PreviewStylusDown;
            }
        }

        private void UnhookWindow()
        {
            if (this.window != null)
            {
                this.window.PreviewMouseDown -= Window_PreviewMouseDown;
                this.window.PreviewTouchDown -= Window_PreviewTouchDown;
                this.window.PreviewStylusDown -= Window_PreviewStylusDown;

                // Clearing the field makes the next HookWindow look the window up again through
                // Window.GetWindow.
                this.window = null;
            }
        }

        #region Events

        /// <summary>
        /// Window preview events tunnel, so this runs for every press in the window before the
        /// pressed element handles it. Presses whose device is a TouchDevice are skipped here and
        /// left to the touch handler.
        /// </summary>
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.Device is TouchDevice)
            {
                return;
            }

            // IsMouseOver also counts the element's descendants, so a click on a child of the
            // element does not count as a click-away.
            if (!this.AssociatedObject.IsMouseOver)
            {
                var eventArgs = new RoutedEventArgs
                {
                    RoutedEvent = ClickAwayEvent,
                };
                this.AssociatedObject.RaiseEvent(eventArgs);
            }
        }

        private void Window_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            // Touches coming from a MouseTouchDevice are skipped here.
            if (e.Device is MouseTouchDevice)
            {
                return;
            }

            // AreAnyTouchesOver also includes descendants, so a touch on a child is not a
            // click-away.
            if (!this.AssociatedObject.AreAnyTouchesOver)
            {
                var eventArgs = new RoutedEventArgs
                {
                    RoutedEvent = ClickAwayEvent,
                };
                this.AssociatedObject.RaiseEvent(eventArgs);
            }
        }

        private void Window_PreviewStylusDown(object sender, StylusDownEventArgs e)
        {
            // Only presses whose device is a StylusDevice are considered.
            if (!(e.Device is StylusDevice))
            {
                return;
            }

            if (!this.AssociatedObject.IsStylusOver)
            {
                var eventArgs = new RoutedEventArgs
                {
                    RoutedEvent = ClickAwayEvent,
                };
                this.AssociatedObject.RaiseEvent(eventArgs);
            }
        }

        #endregion

        #region IsEnabled

        /// <summary>
        /// Defaults to true, so the window is hooked as soon as the element is loaded and visible.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register(
                "IsEnabled",
                typeof(bool),
                typeof(ClickAwayBehavior),
                new PropertyMetadata(true, OnIsEnableChanged));

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        /// <summary>
        /// Toggling IsEnabled re-evaluates the hooks at once: false detaches from the window and
        /// true re-attaches if the element qualifies.
        /// </summary>
        private static void OnIsEnableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ClickAwayBehavior cab = d as ClickAwayBehavior;
            if (cab != null)
            {
                cab.UpdateWindowHooks();
            }
        }

        #endregion

        /// <summary>
        /// Direct routing means the event is raised on the associated element only. Only handlers
        /// registered on that element receive it, and it does not bubble to ancestors.
        /// </summary>
        public static readonly RoutedEvent ClickAwayEvent =
            EventManager.RegisterRoutedEvent(
                "ClickAway",
                RoutingStrategy.Direct,
                typeof(RoutedEventHandler),
                typeof(RoutedEventArgs));

        /// <summary>
        /// This Add/Remove pair lets XAML attach a ClickAway handler as an attached event. Targets
        /// that are not a UIElement are ignored.
        /// </summary>
        public static void AddClickAwayHandler(DependencyObject d, RoutedEventHandler handler)
        {
            UIElement el = d as UIElement;
            if (el != null)
            {
                el.AddHandler(ClickAwayEvent, handler);
            }
        }

        public static void RemoveClickAwayHandler(DependencyObject d, RoutedEventHandler handler)
        {
            UIElement el = d as UIElement;
            if (el != null)
            {
                el.RemoveHandler(ClickAwayEvent, handler);
            }
        }
    }
}

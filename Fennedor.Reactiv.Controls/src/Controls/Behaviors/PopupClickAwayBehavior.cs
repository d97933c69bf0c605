/*
 * Raises the PopupClickAway routed event on a Popup when a mouse, touch or stylus press lands in
 * its window outside the popup and outside an optional IgnoreElement. The window's preview down
 * events are hooked only while the behavior is enabled and the popup is loaded and open.
 * UpdateWindowHooks rechecks that on Opened, Closed, Unloaded and each IsEnabled change. The
 * window field holds the hooked window, and null means nothing is hooked, so hooking and unhooking
 * each take effect once per cycle. The event is Direct, so listeners must be added on the Popup
 * itself, for example through AddPopupClickAwayHandler.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;
using Fennedor.Core;
using Fennedor.Input;

namespace Fennedor.Reactiv.Controls.Behaviors
{
    public class PopupClickAwayBehavior : Behavior<Popup>
    {
        /// <summary>
        /// IsEnabled defaults to true; its change callback re-evaluates the hooks, so toggling it
        /// while the popup is open takes effect at once.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register(nameof(IsEnabled), typeof(bool), typeof(PopupClickAwayBehavior), new PropertyMetadata(true, OnIsEnableChanged));
        /// <summary>
        /// A press over IgnoreElement does not count as clicking away.
        /// </summary>
        public static readonly DependencyProperty IgnoreElementProperty = DependencyProperty.Register(nameof(IgnoreElement), typeof(UIElement), typeof(PopupClickAwayBehavior), new PropertyMetadata(null));

        /// <summary>
        /// Direct routing means only handlers on the Popup itself receive this event.
        /// </summary>
        public static readonly RoutedEvent PopupClickAwayEvent = EventManager.RegisterRoutedEvent("PopupClickAway", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(RoutedEventArgs));

        private Window window;

        #region Window Events

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Opened += AssociatedObject_Opened;
            AssociatedObject.Closed += AssociatedObject_Closed;
            AssociatedObject.Unloaded += AssociatedObject_Unloaded;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.Opened -= AssociatedObject_Opened;
            AssociatedObject.Closed -= AssociatedObject_Closed;
            AssociatedObject.Unloaded -= AssociatedObject_Unloaded;
            // Detaching also drops the window subscriptions, which would otherwise keep this
            // behavior referenced from the window.
            UnhookWindow();
            base.OnDetaching();
        }

        private void AssociatedObject_Unloaded(object sender, RoutedEventArgs e)
        {
            UpdateWindowHooks();
        }

        private void AssociatedObject_Closed(object sender, EventArgs e)
        {
            UpdateWindowHooks();
        }

        private void AssociatedObject_Opened(object sender, EventArgs e)
        {
            UpdateWindowHooks();
        }

        private void UpdateWindowHooks()
        {
            Popup popup = AssociatedObject;
            if (IsEnabled && popup != null && popup.IsLoaded && popup.IsOpen)
            {
                HookWindow();
            }
            else
            {
                UnhookWindow();
            }
        }

        private void HookWindow()
        {
            // Subscribes only once; another Opened while already hooked leaves the existing
            // subscription alone.
            if (window == null)
            {
                window = Window.GetWindow(AssociatedObject);
                window.PreviewMouseDown += Window_PreviewMouseDown;
                window.PreviewTouchDown += Window_PreviewTouchDown;
                window.PreviewStylusDown += Window_PreviewStylusDown;
            }
        }

        private void UnhookWindow()
        {
            if (window != null)
            {
                window.PreviewMouseDown -= Window_PreviewMouseDown;
                window.PreviewTouchDown -= Window_PreviewTouchDown;
                window.PreviewStylusDown -= Window_PreviewStylusDown;
                // Clearing the field lets the next HookWindow look up the window again.
                window = null;
            }
        }

        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse events promoted from stylus or touch carry a StylusDevice and are skipped, so
            // one press is not also reported as a mouse press.
            if (e.StylusDevice != null)
                return;

            if (!AssociatedObject.IsMouseOver)
            {
                if (IgnoreElement == null || !IgnoreElement.IsMouseOver)
                {
                    RoutedEventArgs newEventArgs = new RoutedEventArgs()
                    {
                        RoutedEvent = PopupClickAwayEvent
                    };
                    AssociatedObject.RaiseEvent(newEventArgs);
                }
            }
        }

        private void Window_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            // Touches from a MouseTouchDevice are ignored here.
            if (e.Device is MouseTouchDevice)
                return;

            if (!AssociatedObject.AreAnyTouchesOver)
            {
                if (IgnoreElement == null || !IgnoreElement.AreAnyTouchesOver)
                {
                    RoutedEventArgs newEventArgs = new RoutedEventArgs()
                    {
                        RoutedEvent = PopupClickAwayEvent
                    };
                    AssociatedObject.RaiseEvent(newEventArgs);
                }
            }
        }

        private void Window_PreviewStylusDown(object sender, StylusDownEventArgs e)
        {
            // Only devices that InputHelpers.IsStylus accepts are considered.
            if (!InputHelpers.IsStylus(e.StylusDevice))
                return;

            if (!AssociatedObject.IsStylusOver)
            {
                if (IgnoreElement == null || !IgnoreElement.IsStylusOver)
                {
                    RoutedEventArgs newEventArgs = new RoutedEventArgs()
                    {
                        RoutedEvent = PopupClickAwayEvent
                    };
                    AssociatedObject.RaiseEvent(newEventArgs);
                }
            }
        }

        #endregion Window Events

        #region IsEnabled Property

        public bool IsEnabled
        {
            get => (bool)GetValue(IsEnabledProperty);
            set => SetValue(IsEnabledProperty, value);
        }

        private static void OnIsEnableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PopupClickAwayBehavior behavior)
                behavior.UpdateWindowHooks();
        }

        #endregion IsEnabled Property

        #region IgnoreElement Property

        public UIElement IgnoreElement
        {
            get => (UIElement)GetValue(IgnoreElementProperty);
            set => SetValue(IgnoreElementProperty, value);
        }

        #endregion IgnoreElement Property

        #region Event Registration

        public static void AddPopupClickAwayHandler(DependencyObject d, RoutedEventHandler handler)
        {
            // Follows the Add/Remove...Handler naming WPF uses for attached events in XAML;
            // targets that are not UIElements are ignored without error.
            if (d is UIElement element)
                element.AddHandler(PopupClickAwayEvent, handler);
        }

        public static void RemovePopupClickAwayHandler(DependencyObject d, RoutedEventHandler handler)
        {
            if (d is UIElement element)
                element.RemoveHandler(PopupClickAwayEvent, handler);
        }

        #endregion Event Registration 
    }
}

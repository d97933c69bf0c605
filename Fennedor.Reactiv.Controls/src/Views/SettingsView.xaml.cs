using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using Splat;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Controls.Services;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services.Tools;
using Fennedor.Views;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        private Control previousTextBoxBaseWithFocus;

        /// <summary>
        /// Touch/pen drag scrolling for the settings window.
        /// </summary>
        private ScrollViewer dragScrollViewer;
        private Point dragScrollStartPos;
        private Point dragScrollLastPos;
        private bool dragScrollActive;
        private int dragScrollPointerId = -1;

        private CompositeDisposable disposables = new CompositeDisposable();

        public SettingsView()
        {
            InitializeComponent();
            this.Loaded +=SettingsView_Loaded;
            this.Unloaded += SettingsView_Unloaded;
            // handledEventsToo is true so drag tracking still sees touches that child controls
            // have already marked handled.
            Root.AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>(Root_PreviewTouchDown), true);
            Root.AddHandler(UIElement.PreviewTouchMoveEvent, new EventHandler<TouchEventArgs>(Root_PreviewTouchMove), true);
            Root.AddHandler(UIElement.PreviewTouchUpEvent, new EventHandler<TouchEventArgs>(Root_PreviewTouchUp), true);
            Root.AddHandler(UIElement.TouchLeaveEvent, new EventHandler<TouchEventArgs>(Root_TouchLeave), true);
            // This must run even when an inner ListBox or ScrollViewer has already handled the
            // wheel, so it can redirect scrolling to a viewer that can actually move.
            Root.AddHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(Root_MouseWheel), handledEventsToo: true);

        }

        private void SettingsView_Unloaded(object sender, RoutedEventArgs e)
        {
            UIAnimationHelper.ReleaseOpacityAnimator(Root);
            Root.Opacity = 0;
            Dispatcher?.BeginInvoke(() => 
            {
                UIAnimationHelper.OpacityToAnimator(Root, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
            }, DispatcherPriority.ContextIdle);
            var keyboardService = Locator.Current.GetService<OnScreenKeyboardService>();

            // lets failsafe clear the onscreen keyboard service to hide the floating keyboard, in case the settings badge button 
            // was clicked immediately prior to it coming up from the bottom... 
            keyboardService?.ResetOwner();
            WindowHostView windowHostView = Util.FindParent<WindowHostView>(this);
     
            var viewmodel = this.DataContext as SettingsViewModel;
            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            if (viewmodel != null && windowHostView != null && playerSettings != null)
            {
                // Position and size are stored on unload. The size comes from the view-model
                // values that SettingsView_SizeChanged keeps current, not from this control's own
                // size.
                playerSettings.SettingsWindowTopLeft = new Point(windowHostView.Left, windowHostView.Top);
                playerSettings.SettingsWindowSize = new Size(viewmodel.WindowWidth, viewmodel.WindowHeight);
            }
            // Handlers added in Loaded are removed here so a later reload does not attach them a
            // second time.
            PreviewKeyUp -= OnKeyPressUp;
            SizeChanged -= SettingsView_SizeChanged;

            disposables?.Dispose();

            // Drag state is reset so a contact cut off by unload does not leave a stale pointer
            // id; while that id is not -1, every new touch is ignored.
            StopDragScroll();
        }

        private void SettingsView_Loaded(object sender, RoutedEventArgs e)
        {
            Focusable = true;

            Keyboard.Focus(this);
            PreviewKeyUp += OnKeyPressUp;
            SizeChanged += SettingsView_SizeChanged;
            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            var viewmodel = this.DataContext as SettingsViewModel;

            var keyboardService = Locator.Current.GetService<OnScreenKeyboardService>();
            // DataContext must be a SettingsViewModel and the keyboard service must be registered,
            // or this line throws.
            keyboardService.SetOwnerAndKeyboardView(this, isMainAppUIKeyboard: false, null, previousTextBoxBaseWithFocus, viewmodel.FloatingKeyboardViewModel);

            // Rows get fixed scaled heights. With scale 1.5 the header row is 147 and the
            // breadcrumb row is 60.
            Root.RowDefinitions[0].Height = new GridLength(98 * playerSettings.UIScaleFactor);
            Root.RowDefinitions[1].Height = new GridLength(40 * playerSettings.UIScaleFactor);

            BreadcrumbGrid.ColumnDefinitions[0].Width = new GridLength(25 * playerSettings.UIScaleFactor);
            BreadcrumbGrid.ColumnDefinitions[1].Width = new GridLength(20 * playerSettings.UIScaleFactor);

            BrandingImage.Height = 60 * playerSettings.UIScaleFactor;
            MainHeader.FontSize = 44 * playerSettings.UIScaleFactor;
            BreadcrumbIcon.Width = 25 * playerSettings.UIScaleFactor;
            BreadcrumbIcon.Height = 25 * playerSettings.UIScaleFactor;
            Crumb.Margin = new Thickness(30 * playerSettings.UIScaleFactor, 0, 0, 0);
            SelectText.FontSize = 40 * playerSettings.UIScaleFactor;

            // Post-layout nudge: after the panel has measured with settings UI-scale,
            // clamp to this monitor's work area.
            var windowHostView = Util.FindParent<WindowHostView>(this);
            if (windowHostView != null)
            {
                // ContextIdle runs after layout has applied the scaled sizes, so ActualWidth and
                // ActualHeight already include them.
                Dispatcher?.BeginInvoke(() =>
                {
                    try
                    {
                        var screen = Fennedor.Helpers.Screen.FromWindow(windowHostView);
                        if (screen == null)
                            return;

                        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(windowHostView);
                        // A DPI scale of 0 would turn the divisions below into infinities, so it
                        // falls back to 1.
                        var dpiX = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1.0;
                        var dpiY = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1.0;

                        var wa = screen.WorkingArea;
                        // WorkingArea is in device pixels, while Left and Top are in DIPs. A 2880
                        // px wide area at scale 1.5 becomes 1920 DIP.
                        var workLeftDip = wa.Left / dpiX;
                        var workTopDip = wa.Top / dpiY;
                        var workRightDip = workLeftDip + wa.Width / dpiX;
                        var workBottomDip = workTopDip + wa.Height / dpiY;

                        // Before the first layout pass ActualWidth is 0, so the declared size is
                        // used instead. If neither is positive, no clamp is attempted.
                        var w = windowHostView.ActualWidth > 0 ? windowHostView.ActualWidth : windowHostView.Width;
                        var h = windowHostView.ActualHeight > 0 ? windowHostView.ActualHeight : windowHostView.Height;
                        if (w <= 0 || h <= 0)
                            return;

                        double left = windowHostView.Left;
                        double top = windowHostView.Top;

                        // The right and bottom clamps run before the left and top ones, so a
                        // window larger than the work area ends up pinned to the left or top edge.
                        // Example: work area 0..1920, w 2000, left 100 gives -80, then 0.
                        if (left + w > workRightDip) left = workRightDip - w;
                        if (left < workLeftDip) left = workLeftDip;
                        if (top + h > workBottomDip) top = workBottomDip - h;
                        if (top < workTopDip) top = workTopDip;

                        // The host is only moved when the clamped value differs.
                        if (!left.Equals(windowHostView.Left)) windowHostView.Left = left;
                        if (!top.Equals(windowHostView.Top)) windowHostView.Top = top;
                    }
                    catch
                    {
                    }
                }, DispatcherPriority.ContextIdle);
            }
        }

        private void SettingsView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var viewmodel = DataContext as SettingsViewModel;
            var windowhost = Util.FindParent<WindowHostView>(this);
            // This stores the host window's size, not this control's, because that is what gets
            // persisted on unload.
            viewmodel.WindowWidth = windowhost.ActualWidth;
            viewmodel.WindowHeight = windowhost.ActualHeight;
        }

        private void OnKeyPressUp(object sender, KeyEventArgs e)
        {
            // Escape closes through the SettingsViewModel registered in the locator, not the
            // DataContext instance.
            var viewmodel = Locator.Current.GetService<SettingsViewModel>();
            if (e.Key==Key.Escape)
            {
                
                viewmodel.CloseSession();
            }
        }

        private void RestrictKeyboardBounds()
        {
                // Get the current window's screen, and position it so it doesnt fall off screen.
                // Must work in device-independent units
                var screen = Fennedor.Helpers.Screen.FromVisual(this);
                var playerSettings = Locator.Current.GetService<PlayerSettings>();
                var keyboardWidth = 1030 * playerSettings.OnScreenKeyboardSizeMultiplier;
                var keyboardHeight = .3 * keyboardWidth;
                //Only based on width ratio - may get odd results if height multipliers are different
                var heightMultiplier = playerSettings.OnScreenKeyboardSizeMultiplier; 

                double top = screen.Bounds.Top / (screen.Dpi.Y / 96);
                double bottom = screen.Bounds.Bottom / (screen.Dpi.Y / 96);
                double right = (screen.Bounds.Right - (keyboardWidth + 10)) / (screen.Dpi.X / 96);
                double left = screen.Bounds.Left / (screen.Dpi.X / 96);
        }


        private void ListBoxItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var viewmodel = DataContext as SettingsSelectionBase;
            viewmodel.SetPreviousSettingsView();
        }

        private void ListBoxItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var viewmodel = DataContext as SettingsViewModel;
            viewmodel.UpdateMenuLayout();
            // The exit button is collapsed only when a current sub-view exists and reports itself
            // Collapsed.
            viewmodel.CollapseExitButton = viewmodel.CurrentSettingsView != null && viewmodel.CurrentSettingsView.Collapsed;
        }
        private void TestingExitButton(object sender, TouchEventArgs e)
        {

        }

        private void TextBlock_Loaded(object sender, RoutedEventArgs e)
        {
            var textblock = sender as TextBlock;
            var playerSettings = Locator.Current.GetService<PlayerSettings>();

            textblock.FontSize = 18 * playerSettings.UIScaleFactor;
            textblock.MaxWidth = 150 * playerSettings.UIScaleFactor;
        }

        private void PackIcon_Loaded(object sender, RoutedEventArgs e)
        {
            var packicon = sender as PackIcon;
            var playerSettings = Locator.Current.GetService<PlayerSettings>();

            packicon.Width = 30 * playerSettings.UIScaleFactor;
            packicon.Height = 30 * playerSettings.UIScaleFactor;
        }

        private void PackText_Loaded(object sender, RoutedEventArgs e)
        {
            var textblock = sender as TextBlock;
            var playerSettings = Locator.Current.GetService<PlayerSettings>();

            textblock.FontSize = 20 * playerSettings.UIScaleFactor;
        }

        private void CustomText_Loaded(object sender, RoutedEventArgs e)
        {
            var textblock = sender as TextBlock;
            var playerSettings = Locator.Current.GetService<PlayerSettings>();

            textblock.FontSize = 20 * playerSettings.UIScaleFactor;
        }

        private void CustomIcon_Loaded(object sender, RoutedEventArgs e)
        {
            var rectangle = sender as Rectangle;
            var playerSettings = Locator.Current.GetService<PlayerSettings>();

            rectangle.Width = 30 * playerSettings.UIScaleFactor;
            rectangle.Height = 30 * playerSettings.UIScaleFactor;
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            var grid = sender as Grid;
            var playerSettings = Locator.Current.GetService<PlayerSettings>();

            grid.RowDefinitions[0].Height = new GridLength(40 * playerSettings.UIScaleFactor);
        }

        /// <summary>
        /// WPF WheelScroll targets the first list in the host chain; when a page fits, that list has
        /// ScrollableHeight=0 and wheels are swallowed while the page's real ScrollViewer is ignored.
        /// Walk scroll viewers in the visual tree instead.
        /// </summary>
        private void Root_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var src = e.OriginalSource as DependencyObject;
            if (src == null)
                return;

            var scroll = FindScrollableScrollViewer(src);
            if (scroll != null && scroll.ScrollableHeight > 0)
            {
                // Each 120-unit wheel notch moves 40 units. The target is clamped to [0,
                // ScrollableHeight]. Example: offset 10 with delta +120 gives -30, which clamps to
                // 0.
                var target = scroll.VerticalOffset - e.Delta / 3.0;
                if (target < 0)
                    target = 0;
                else if (target > scroll.ScrollableHeight)
                    target = scroll.ScrollableHeight;
                scroll.ScrollToVerticalOffset(target);
                // The event is handled only when a viewer consumed it; otherwise normal wheel
                // routing goes on.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Swallow overscroll rubber-banding so the stacked ScrollViewers do not bounce the whole
        /// page before the outer panel reaches its limit.
        /// </summary>
        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Touch drag to scroll. Uses a preview-tunnel so we run before any child handler,
        /// and only grabs the scroll viewer under the contact point.
        /// Skips sliders, thumbs and scrollbars so drags on them still work.
        /// </summary>
        private void Root_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            // Honor only the first contact; ignore parallel fingers until that one lifts.
            if (dragScrollPointerId != -1)
                return;

            if (!(e.OriginalSource is DependencyObject src))
                return;

            // Let the slider thumb/track deal with this; we don't want to fight it.
            if (Util.FindParent<FennedorSlider>(src) != null
                || Util.FindParent<Thumb>(src) != null
                || Util.FindParent<ScrollBar>(src) != null)
            {
                return;
            }

            var viewer = FindScrollableScrollViewer(src);
            if (viewer == null)
                return;

            // The touch id is recorded so moves and lifts from other fingers are ignored. -1 means
            // no contact is tracked.
            dragScrollPointerId = e.TouchDevice.Id;
            dragScrollViewer = viewer;
            // Tracking starts inactive so a tap that never passes the drag threshold still reaches
            // child controls.
            dragScrollActive = false;

            var pos = e.GetTouchPoint(viewer).Position;
            dragScrollStartPos = pos;
            dragScrollLastPos = pos;
        }

        private void Root_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            if (dragScrollPointerId != e.TouchDevice.Id || dragScrollViewer == null)
                return;

            if (dragScrollViewer.ScrollableHeight <= 0)
            {
                // Viewer is no longer scrollable (host window grew, etc.); stop tracking.
                StopDragScroll();
                return;
            }

            var pos = e.GetTouchPoint(dragScrollViewer).Position;

            if (!dragScrollActive)
            {
                // A drag starts only when vertical travel reaches the system minimum and is larger
                // than horizontal travel. dx 3, dy 12 starts one; dx 15, dy 12 does not.
                var drag = pos - dragScrollStartPos;
                if (Math.Abs(drag.Y) < SystemParameters.MinimumVerticalDragDistance)
                {
                    // The last position follows the finger before activation, so the first scroll
                    // step is measured from the previous move rather than replaying the whole
                    // threshold distance.
                    dragScrollLastPos = pos;
                    return;
                }
                if (Math.Abs(drag.Y) <= Math.Abs(drag.X))
                {
                    // Mostly horizontal - leave it alone (sliders, indicator strips, etc.).
                    dragScrollLastPos = pos;
                    return;
                }
                dragScrollActive = true;
                // Capture keeps the move and up events going to this viewer after the finger
                // leaves it.
                e.TouchDevice.Capture(dragScrollViewer);
            }

            var delta = pos - dragScrollLastPos;
            if (Math.Abs(delta.Y) > 0)
            {
                // Moving the finger down (positive delta) lowers the offset, so the content
                // follows the finger.
                dragScrollViewer.ScrollToVerticalOffset(dragScrollViewer.VerticalOffset - delta.Y);
            }
            dragScrollLastPos = pos;
            // This is reached only once dragging is active, so child controls stop seeing moves
            // from then on.
            e.Handled = true;
        }

        private void Root_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            if (dragScrollPointerId != e.TouchDevice.Id)
                return;

            if (dragScrollActive)
            {
                // Swallow the release so no inner control (e.g. a slider thumb) interprets the
                // gesture as a tap-on-release after we already dragged the page.
                e.Handled = true;
                try
                {
                    dragScrollViewer?.ReleaseTouchCapture(e.TouchDevice);
                }
                catch
                {
                }
            }

            // State is cleared whether or not a drag became active, which frees the handlers for
            // the next first contact.
            StopDragScroll();
        }

        /// <summary>
        /// Drops the tracked contact and its viewer, so the next first contact can start a drag.
        /// </summary>
        private void StopDragScroll()
        {
            dragScrollPointerId = -1;
            dragScrollViewer = null;
            dragScrollActive = false;
        }

        private void Root_TouchLeave(object sender, TouchEventArgs e)
        {
            // Without capture, a contact that leaves the root sends no further events here,
            // so tracking is dropped to free the handlers for the next first contact.
            if (dragScrollPointerId != e.TouchDevice.Id || dragScrollActive)
                return;

            StopDragScroll();
        }

        /// <summary>
        /// Walks up the visual tree collecting scroll viewers until it finds one with overflow we
        /// can pan. Useful for nested panels.
        /// </summary>
        private static ScrollViewer FindScrollableScrollViewer(DependencyObject src)
        {
            DependencyObject cursor = src;
            while (cursor != null)
            {
                var sv = Util.FindParent<ScrollViewer>(cursor);
                if (sv == null)
                    return null;
                if (sv.ScrollableHeight > 0)
                    return sv;

                // The search resumes from the viewer's visual parent, so the same viewer is not
                // found again. It returns null once no further ScrollViewer ancestor exists.
                cursor = VisualTreeHelper.GetParent(sv);
            }
            return null;
        }
    }
}

/*
 * Code-behind for a device manager panel. It binds its view model as DataContext, fades the main
 * grid in on each activation, and scales its title, icons and item labels by
 * PlayerSettings.UIScaleFactor. List item presses go to the view model: SetPreviousSettingsView on
 * preview mouse-down, then UpdateMenuLayout on mouse-up. It implements IDisposable to release its
 * binding subscriptions. It also takes over mouse-wheel scrolling and touch-boundary feedback for
 * inner scroll viewers.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Splat;

using ReactiveUI;

using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Logik für DeviceManagerView.xaml
    /// </summary>
    public partial class DeviceManagerView : UserControl, IViewFor<DeviceManagerViewModel>, IActivatableView, IDisposable
    {
        /// <summary>
        /// Guards Dispose(bool) so repeated calls, or a finalizer after an explicit Dispose,
        /// release nothing twice.
        /// </summary>
        private bool disposed = false;

        // IDisposable
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Only the explicit Dispose path touches the CompositeDisposable; from the
                // finalizer (disposing false) other managed objects may already be finalized, so
                // only the flag is set.
                if (disposing)
                {
                    if (disposables != null && !disposables.IsDisposed)
                        disposables.Dispose();
                }
                disposed = true;
            }
        }

        // Use C# destructor syntax for finalization code.
        ~DeviceManagerView()
        {
            // Simply call Dispose(false).
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            // After explicit disposal the finalizer has nothing left to do, so it is skipped.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Owns the view-model binding and the WhenActivated registration; disposing it ends both,
        /// so the view stops tracking ViewModel changes and activation.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        public DeviceManagerView()
        {
            InitializeComponent();
            // Data binding
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            // Binding
            this.WhenActivated(d =>
            {
                // On every activation the grid is reset to invisible so the fade replays; the fade
                // starts at ContextIdle, after the grid has been laid out and drawn.
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                mainGrid.Opacity = 0;
                this.Dispatcher.BeginInvoke((Action)(() => { UIAnimationHelper.OpacityToAnimator(mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME); }),
                                             DispatcherPriority.ContextIdle);

                // The scale factor is read on each activation, so a changed UIScaleFactor applies
                // the next time the view is shown; at factor 1.25 the title becomes 50.
                PlayerSettings settings = Locator.Current.GetService<PlayerSettings>();
                SelectText.FontSize = 40 * settings.UIScaleFactor;

                Disposable.Create(() => {}).DisposeWith(d);                
                
            })
            .DisposeWith(disposables);
        }

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(DeviceManagerViewModel), typeof(DeviceManagerView));
        public DeviceManagerViewModel ViewModel { get { return (DeviceManagerViewModel)GetValue(ViewModelProperty); } set { SetValue(ViewModelProperty, value); } }

        /// <summary>
        /// Uses as rather than a cast, so assigning an object of another type through the interface
        /// sets ViewModel to null instead of throwing.
        /// </summary>
        object IViewFor.ViewModel { get { return ViewModel; } set { ViewModel = value as DeviceManagerViewModel; } }

        #region EventHandlers
        /// <summary>
        /// PreviewMouseDown tunnels before the item handles the press, so SetPreviousSettingsView
        /// runs before the item's own mouse-down handling; UpdateMenuLayout then runs on mouse-up.
        /// </summary>
        private void ListBoxItem_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ViewModel.SetPreviousSettingsView();
        }

        private void ListBoxItem_MouseUp(object sender, RoutedEventArgs e)
        {
            ViewModel.UpdateMenuLayout();
        }

        private void PackIcon_Loaded(object sender, RoutedEventArgs e)
        {
            // Sizes each pack icon, like each custom rectangle below, to a 30-unit square times
            // the scale factor, e.g. 45 by 45 at factor 1.5.
            FrameworkElement icon = (sender as Fennedor.Controls.ReactivIcon);
            PlayerSettings settings = Locator.Current.GetService<PlayerSettings>();

            icon.Width = 30 * settings.UIScaleFactor;
            icon.Height = 30 * settings.UIScaleFactor;
        }

        /// <summary>
        /// Labels for pack and custom entries get identical sizing: a 20-unit font and a 20-unit
        /// left margin, both times the scale factor.
        /// </summary>
        private void PackText_Loaded(object sender, RoutedEventArgs e)
        {
            TextBlock text = (sender as TextBlock);
            PlayerSettings settings = Locator.Current.GetService<PlayerSettings>();

            text.FontSize = 20 * settings.UIScaleFactor;
            text.Margin = new Thickness(20 * settings.UIScaleFactor, 0, 0, 0);
        }

        private void CustomText_Loaded(object sender, RoutedEventArgs e)
        {
            TextBlock text = (sender as TextBlock);
            PlayerSettings settings = Locator.Current.GetService<PlayerSettings>();

            text.FontSize = 20 * settings.UIScaleFactor;
            text.Margin = new Thickness(20 * settings.UIScaleFactor, 0, 0, 0);
        }

        private void CustomIcon_Loaded(object sender, RoutedEventArgs e)
        {
            System.Windows.Shapes.Rectangle icon = (sender as System.Windows.Shapes.Rectangle);
            PlayerSettings settings = Locator.Current.GetService<PlayerSettings>();

            icon.Width = 30 * settings.UIScaleFactor;
            icon.Height = 30 * settings.UIScaleFactor;
        }
        #endregion

        #region Touch improvements

        /// <summary>
        /// Scrolls the ScrollViewer that FindParent returns for the element under the pointer, but
        /// only when it has content to scroll. The event is then marked handled so outer elements
        /// do not also react.
        /// </summary>
        private void Root_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            DependencyObject orig = e.OriginalSource as DependencyObject;
            if (orig == null)
                return;

            var scrollviewer = orig.FindParent<System.Windows.Controls.ScrollViewer>();
            if (scrollviewer != null)
            {
                if (scrollviewer.ComputedVerticalScrollBarVisibility == Visibility.Visible || scrollviewer.ExtentHeight > scrollviewer.ViewportHeight)
                {
                    // The wheel delta is divided by 3, so a standard notch of 120 moves 40 units;
                    // a positive delta (wheel away from the user) lowers the offset and scrolls
                    // up.
                    var newOffset = scrollviewer.VerticalOffset - (e.Delta / 3.0);
                    scrollviewer.ScrollToVerticalOffset(newOffset);
                    e.Handled = true;
                }
            }
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, System.Windows.Input.ManipulationBoundaryFeedbackEventArgs e)
        {
            // Handling the boundary feedback stops WPF from shifting the whole window when a touch
            // pan reaches the end of the scroll range.
            e.Handled = true;
        }

        #endregion

    }
}

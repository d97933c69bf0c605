/*
 * Sizes the icons and text of list items by the player's UI scale factor as each element loads,
 * and passes item mouse presses and releases to the view model. The constructor binds ViewModel to
 * DataContext; every activation fades the main grid in and rescales the heading text. A press asks
 * the view model to record the previous settings view and a release asks it to update the menu
 * layout. Wheel input over an overflowing ScrollViewer is applied by hand, and touch boundary
 * feedback is swallowed. Dispose releases the subscriptions collected in disposables.
 */
#pragma warning disable

using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HtmlAgilityPack;
using ReactiveUI;
using Splat;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    public partial class SystemRemoteConnectView : UserControl, IViewFor<SystemRemoteConnectViewModel>, IActivatableView, IDisposable
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(SystemRemoteConnectViewModel), typeof(SystemRemoteConnectView));

        /// <summary>
        /// Makes repeated Dispose calls no-ops.
        /// </summary>
        private bool disposed;

        public SystemRemoteConnectViewModel? ViewModel
        {
            // The as cast yields null instead of throwing when the stored value is of another
            // type.
            get => GetValue(ViewModelProperty) as SystemRemoteConnectViewModel;
            set => SetValue(ViewModelProperty, value);
        }

        object? IViewFor.ViewModel
        {
            get => ViewModel;
            // Assigning an object of another type through the interface sets ViewModel to null.
            set => ViewModel = value as SystemRemoteConnectViewModel;
        }

        public SystemRemoteConnectView()
        {
            InitializeComponent();

            // disposables is declared further down, but field initializers run before the
            // constructor body, so it is not null here.
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
            
            this.WhenActivated(d =>
            {
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                mainGrid.Opacity = 0;
                Dispatcher.BeginInvoke((Action)(() => { UIAnimationHelper.OpacityToAnimator(mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME); }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                
                // Looked up on every activation, so a scale factor changed between activations is
                // applied; a factor of 1.25 gives a font size of 50.
                var playerSettings = Locator.Current.GetService<PlayerSettings>();
                SelectText.FontSize = 40 * playerSettings.UIScaleFactor;

                Disposable.Create(() => { }).DisposeWith(d);
            }).DisposeWith(disposables);
        }
        
        
        private void ListBoxItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Requires ViewModel to be set when the item is pressed.
            ViewModel!.SetPreviousSettingsView();
        }

        private void ListBoxItem_MouseUp(object sender, RoutedEventArgs e)
        {
            ViewModel!.UpdateMenuLayout();
        }

        private void PackIcon_Loaded(object sender, RoutedEventArgs e)
        {
            // Expects a ReactivIcon sender; any other sender type gives null here.
            FrameworkElement itemContainer = sender as ReactivIcon;
            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            itemContainer.Width = 30 * playerSettings.UIScaleFactor;
            itemContainer.Height = 30 * playerSettings.UIScaleFactor;
        }

        private void PackText_Loaded(object sender, RoutedEventArgs e)
        {
            TextBlock text = sender as TextBlock;
            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            // A factor of 2 gives font size 40 and a 40-unit left margin; top, right and bottom
            // margins stay 0.
            text.FontSize = 20 * playerSettings.UIScaleFactor;
            text.Margin = new Thickness(20 * playerSettings.UIScaleFactor, 0, 0, 0);
        }

        private void CustomText_Loaded(object sender, RoutedEventArgs e)
        {
            TextBlock text = sender as TextBlock;
            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            // Same sizing as PackText_Loaded, so both kinds of text line up.
            text.FontSize = 20 * playerSettings.UIScaleFactor;
            text.Margin = new Thickness(20 * playerSettings.UIScaleFactor, 0, 0, 0);
        }

        private void CustomIcon_Loaded(object sender, RoutedEventArgs e)
        {
            var rectangle = sender as System.Windows.Shapes.Rectangle;
            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            // Matches the 30-unit scaled size used for ReactivIcon items.
            rectangle.Width = 30 * playerSettings.UIScaleFactor;
            rectangle.Height = 30 * playerSettings.UIScaleFactor;
        }
        
        private void Root_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Wheel events from sources that are not DependencyObjects are ignored.
            if (e.OriginalSource is not DependencyObject childIUI)
            {
                return;
            }

            // Takes the nearest ScrollViewer above the element under the pointer.
            var manualScrollViewer = Util.FindParent<ScrollViewer>(childIUI);

            if (manualScrollViewer is not null)
            {
                // Scrolls only when the content is taller than the viewport or the bar is shown;
                // otherwise the event is left unhandled.
                if (manualScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible ||
                    manualScrollViewer.ExtentHeight > manualScrollViewer.ViewportHeight)
                {
                    // Sets "Delta" to the mouse scroll sensitivity
                    double newOffset = (manualScrollViewer.VerticalOffset - e.Delta / 3d);
                    // Delta is divided by 3: at offset 200, one notch down (Delta -120) moves to
                    // 240, and one notch up moves to 160.
                    manualScrollViewer.ScrollToVerticalOffset(newOffset);
                    // Marking the event handled keeps ancestors from acting on the same wheel
                    // turn.
                    e.Handled = true;
                }
            }
        }


        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Handling this stops WPF from shifting the window when a touch pan reaches the end of
            // the scroll range.
            e.Handled = true;
        }


        private readonly CompositeDisposable disposables = new();

        /// <summary>
        /// When called from the finalizer (disposing false), the managed subscriptions are left
        /// alone and only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (disposables is not null && !disposables.IsDisposed)
                        disposables.Dispose();
                }

                disposed = true;
            }
        }

        ~SystemRemoteConnectView()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Once disposed explicitly, the finalizer no longer needs to run.
            GC.SuppressFinalize(this);
        }
    }
}

/*
 * Shows a HuddleSettingsViewModel as a list of settings items whose icons, labels and heading are
 * sized from the PlayerSettings UIScaleFactor. The constructor binds ViewModel to DataContext. On
 * every ReactiveUI activation it fades the main grid in and resizes the heading. Both
 * subscriptions live in one CompositeDisposable that Dispose releases. XAML event handlers scale
 * each icon and text block as it loads, pass list item presses and releases to the view model, and
 * scroll the nearest ScrollViewer on mouse wheel input.
 */
using Splat;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Reactive.Disposables;
using Fennedor.Reactiv.ViewModels;
using System.Windows.Controls.Primitives;
using Fennedor.Reactiv.Controls;
using ReactiveUI;
using Fennedor.Helpers;
using Fennedor.Controls;

namespace Fennedor.Reactiv.Views
{
    public partial class HuddleSettingsView : UserControl, IViewFor<HuddleSettingsViewModel>, IDisposable
    {
        #region View Model

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(HuddleSettingsViewModel), typeof(HuddleSettingsView));

        public HuddleSettingsViewModel ViewModel
        {
            get => (HuddleSettingsViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
        object IViewFor.ViewModel {
            get => ViewModel;
            // A value that is not a HuddleSettingsViewModel is stored as null rather than
            // throwing.
            set => ViewModel = value as HuddleSettingsViewModel;
        }

        private bool disposed = false;
        /// <summary>
        /// Holds the DataContext binding and the activation subscription; disposing it ends both.
        /// </summary>
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        #endregion

        public HuddleSettingsView()
        {
            InitializeComponent();

            // view model provider

            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            // animation

            this.WhenActivated(d =>
            {
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                // Opacity is reset to 0 so each activation fades in from fully transparent.
                mainGrid.Opacity = 0.0;
                // ContextIdle ranks below Render, so the fade is queued behind pending layout and
                // rendering.
                Dispatcher.BeginInvoke(new Action(() => {
                    UIAnimationHelper.OpacityToAnimator(mainGrid, 1.0, UIAnimationHelper.SETTINGS_FADE_TIME);
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);

                
                // PlayerSettings is read on each activation, so a changed scale factor applies the
                // next time the view is shown; a factor of 1.25 gives a heading FontSize of 50.
                var playerSettings = Locator.Current.GetService<PlayerSettings>();
                SelectText.FontSize = 40 * playerSettings.UIScaleFactor;

                System.Reactive.Disposables.Disposable.Create(() => { }).DisposeWith(d);
            }).DisposeWith(disposables);
        }

        private void ListBoxItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ((SettingsSelectionBase)ViewModel).SetPreviousSettingsView();
        }

        private void ListBoxItem_MouseUp(object sender, RoutedEventArgs e)
        {
            ((SettingsSelectionBase)ViewModel).UpdateMenuLayout();
        }

        private void PackIcon_Loaded(object sender, RoutedEventArgs e)
        {
            var icon = sender as MaterialDesignThemes.Wpf.PackIcon;
            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            // Icons are 30 units times the scale factor, e.g. 60 by 60 at a factor of 2.
            icon.Width = 30 * playerSettings.UIScaleFactor;
            icon.Height = 30 * playerSettings.UIScaleFactor;
        }

        private void PackText_Loaded(object sender, RoutedEventArgs e)
        {
            var tb = sender as TextBlock;

            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            tb.FontSize = 20 * playerSettings.UIScaleFactor;
            // The left indent scales with the font: at a factor of 1.5 the label gets FontSize 30
            // and a 30-unit left margin.
            tb.Margin = new Thickness(20 * playerSettings.UIScaleFactor, 0, 0, 0);
        }

        private void CustomText_Loaded(object sender, RoutedEventArgs e)
        {
            var tb = sender as TextBlock;

            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            tb.FontSize = 20 * playerSettings.UIScaleFactor;
            tb.Margin = new Thickness(20 * playerSettings.UIScaleFactor, 0, 0, 0);
        }

        private void CustomIcon_Loaded(object sender, RoutedEventArgs e)
        {
            var icon = sender as System.Windows.Shapes.Rectangle;

            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            icon.Width = 30 * playerSettings.UIScaleFactor;
            icon.Height = 30 * playerSettings.UIScaleFactor;
        }

        private void Root_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only a DependencyObject can be walked up the element tree to find a ScrollViewer.
            if (e.OriginalSource is DependencyObject)
            {
                var scrollViewer = ((DependencyObject)e.OriginalSource).FindParent<ScrollViewer>();

                // Scrolls only when there is something to scroll, meaning a visible vertical bar
                // or content taller than the viewport; otherwise the event is left unhandled.
                if (scrollViewer != null && (scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible || scrollViewer.ExtentHeight > scrollViewer.ViewportHeight))
                {
                    // Uses one third of the wheel delta: a +120 notch (wheel pushed away) moves
                    // the offset up by 40 units.
                    double newVOffset = scrollViewer.VerticalOffset - e.Delta / 3.0;
                    scrollViewer.ScrollToVerticalOffset(newVOffset);
                    // Marking the event handled stops further routing of this wheel input.
                    e.Handled = true;
                }
            }
        }
        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Handling the boundary feedback keeps a touch pan that reaches the end of the content
            // from shifting the window.
            e.Handled = true;
        }

        #region IDispose

        /// <summary>
        /// Guarded by the disposed flag so a second call does nothing; the finalizer path passes
        /// false and leaves the CompositeDisposable alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                }
                disposed = true;
            }
        }

        ~HuddleSettingsView()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing)
            Dispose(false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing)
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}

/*
 * Code-behind for the pen options view. ViewModel is mirrored into DataContext, and each
 * activation fades the main grid in and sizes the heading by the PlayerSettings UIScaleFactor.
 * Loaded handlers on the icon and text elements apply the same factor as each element appears, and
 * each handler reads PlayerSettings from the Splat locator when it runs. A press on a list item
 * asks the view model to record the previous settings view, and the release asks it to update the
 * menu layout. Wheel scrolling is redirected to the enclosing ScrollViewer, and Dispose ends both
 * constructor subscriptions.
 */
using Fennedor.Helpers;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Fennedor.Reactiv.ViewModels;
using System.Windows.Threading;
using Fennedor.Reactiv.Controls;
using Splat;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for PenOptionsView.xaml
    /// </summary>
    public partial class PenOptionsView : IViewFor<PenOptionsViewModel>, IDisposable
    {

        private bool disposed;
        private CompositeDisposable disposables = new CompositeDisposable();
        
        public PenOptionsView()
        {
            InitializeComponent();
            
            // Keeps DataContext equal to ViewModel until Dispose, so XAML bindings follow
            // whichever view model is assigned.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                mainGrid.Opacity = 0;
                
                // Queued at ContextIdle so the fade begins after layout and render have shown the
                // grid at opacity 0.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UIAnimationHelper.OpacityToAnimator(mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
                }), DispatcherPriority.ContextIdle);

                // Settings are read on each activation, so a changed scale factor takes effect the
                // next time the view activates; at factor 1.5 the heading font becomes 60.
                PlayerSettings settings = Splat.Locator.Current.GetService<PlayerSettings>();
                SelectText.FontSize = 40d * settings.UIScaleFactor;

                Disposable.Create(() => { }).DisposeWith(d);
            }).DisposeWith(disposables);
        }

        public PenOptionsViewModel ViewModel
        {
            get { return (PenOptionsViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        #region IViewFor properties

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(PenOptionsViewModel), typeof(PenOptionsView));

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // A value of another type becomes null through the as cast instead of throwing.
            set { ViewModel = value as PenOptionsViewModel; }
        }
        #endregion

        /// <summary>
        /// Runs on the tunnelling preview event, so SetPreviousSettingsView happens before the
        /// item's own mouse-down handling and before UpdateMenuLayout runs on release.
        /// </summary>
        private void ListBoxItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ViewModel.SetPreviousSettingsView();
        }

        private void ListBoxItem_MouseUp(object sender, RoutedEventArgs e)
        {
            ViewModel.UpdateMenuLayout();
        }

        /// <summary>
        /// Each icon is sized as it loads to 30 units times the scale factor, for example 45 by 45
        /// at factor 1.5.
        /// </summary>
        private void PackIcon_Loaded(object sender, RoutedEventArgs e)
        {
            var packIcon = (sender as Fennedor.Controls.ReactivIcon);
            PlayerSettings settings = Splat.Locator.Current.GetService<PlayerSettings>();

            packIcon.Width = 30 * settings.UIScaleFactor;
            packIcon.Height = 30 * settings.UIScaleFactor;
        }

        /// <summary>
        /// Font size and left margin are both 20 times the factor, so at 1.5 each is 30.
        /// </summary>
        private void PackText_Loaded(object sender, RoutedEventArgs e)
        {
            var packText = (sender as System.Windows.Controls.TextBlock);
            PlayerSettings settings = Splat.Locator.Current.GetService<PlayerSettings>();

            packText.FontSize = 20 * settings.UIScaleFactor;
            packText.Margin = new System.Windows.Thickness(20 * settings.UIScaleFactor, 0, 0, 0);
        }

        /// <summary>
        /// Applies the same sizing as PackText_Loaded to the custom entry's text.
        /// </summary>
        private void CustomText_Loaded(object sender, RoutedEventArgs e)
        {
            var text = (sender as System.Windows.Controls.TextBlock);
            PlayerSettings settings = Splat.Locator.Current.GetService<PlayerSettings>();

            text.FontSize = 20 * settings.UIScaleFactor;
            text.Margin = new System.Windows.Thickness(20 * settings.UIScaleFactor, 0, 0, 0);
        }

        /// <summary>
        /// Rectangle counterpart of PackIcon_Loaded: a square 30 units per side times the scale
        /// factor.
        /// </summary>
        private void CustomIcon_Loaded(object sender, RoutedEventArgs e)
        {
            var packIcon = (sender as System.Windows.Shapes.Rectangle);
            PlayerSettings settings = Splat.Locator.Current.GetService<PlayerSettings>();

            packIcon.Width = 30 * settings.UIScaleFactor;
            packIcon.Height = 30 * settings.UIScaleFactor;
        }

        private void Root_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            //Find the scroll viewer
            var originalSource = e.OriginalSource as DependencyObject;
            if (originalSource == null)
            {
                return;
            }

            var parent = originalSource.FindParent<System.Windows.Controls.ScrollViewer>();
            if (parent != null)
            {
                // Only a viewer with overflowing content is scrolled. The offset moves opposite to
                // Delta by a third of it, so a typical 120 notch scrolls 40 units, and handling
                // the event keeps other handlers from scrolling again.
                if (parent.ComputedVerticalScrollBarVisibility == Visibility.Visible || parent.ExtentHeight > parent.ViewportHeight)
                {
                    var newOffset = parent.VerticalOffset - (e.Delta / 3.0);
                    parent.ScrollToVerticalOffset(newOffset);
                    e.Handled = true;
                }
            }
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Swallowing boundary feedback keeps the window from moving when a touch pan hits the
            // scroll limit.
            e.Handled = true;
        }

        #region IDispose

        /// <summary>
        /// Runs its body only once. Only the explicit Dispose path releases the
        /// CompositeDisposable, which ends the DataContext binding and the activation subscription.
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

        /// <summary>
        /// Destructor 
        /// </summary>
        ~PenOptionsView()
        {
            // Finalizer path: it only marks the instance disposed.
            Dispose(false);
        }

        /// <summary>
        /// Dispose() calls Dispose(true) 
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Dispose has already done the finalizer's work, so finalization is skipped.
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}

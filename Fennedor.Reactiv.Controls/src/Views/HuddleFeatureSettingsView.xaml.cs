/*
 * Code-behind for a settings view. It keeps DataContext in step with its ViewModel dependency
 * property and fades the main grid in from transparent each time the view is activated. The
 * constructor wires both through ReactiveUI and adds their subscriptions to one
 * CompositeDisposable, which Dispose tears down. Mouse-wheel input is sent to the enclosing
 * ScrollViewer, and touch boundary feedback is swallowed.
 */
using Fennedor.Helpers;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls.Primitives;
using Fennedor.Reactiv.ViewModels;
using System.Windows.Threading;
using Fennedor.Reactiv.Controls;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for HuddleFeatureSettingsView.xaml
    /// </summary>
    public partial class HuddleFeatureSettingsView : IViewFor<HuddleFeatureSettingsViewModel>, IDisposable
    {
        private bool disposed;
        private CompositeDisposable disposables = new CompositeDisposable();

        public HuddleFeatureSettingsView()
        {
            InitializeComponent();

            // Sets DataContext to ViewModel on every change, so the XAML bindings resolve against
            // the view model; the subscription lasts until Dispose.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                // The earlier animator is released and opacity is reset to 0 on every activation.
                // Re-activating the same instance therefore replays the fade instead of starting
                // from the last opacity.
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                mainGrid.Opacity = 0;
                
                // At ContextIdle the fade starts only after higher-priority layout and render
                // work, so the grid is first drawn at opacity 0.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UIAnimationHelper.OpacityToAnimator(mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
                }), DispatcherPriority.ContextIdle);

                Disposable.Create(() => { }).DisposeWith(d);
            }).DisposeWith(disposables);
        }

        public HuddleFeatureSettingsViewModel ViewModel
        {
            get { return (HuddleFeatureSettingsViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        #region IViewFor properties

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(HuddleFeatureSettingsViewModel), typeof(HuddleFeatureSettingsView));

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = value as HuddleFeatureSettingsViewModel; }
        }
        #endregion

        #region IDispose

        /// <summary>
        /// The disposed flag turns repeat calls into no-ops. The finalizer path (disposing false)
        /// only sets the flag and leaves the managed subscriptions alone.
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
        ~HuddleFeatureSettingsView()
        {
            Dispose(false);
        }

        /// <summary>
        /// Dispose() calls Dispose(true) 
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        private void Root_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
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
                // Scrolls only when the viewer has content beyond its viewport. A wheel notch
                // usually reports Delta 120, which moves the offset by 40: from 100 to 60 when
                // scrolling up, or to 140 when scrolling down.
                if (parent.ComputedVerticalScrollBarVisibility == Visibility.Visible || parent.ExtentHeight > parent.ViewportHeight)
                {
                    var newOffset = parent.VerticalOffset - (e.Delta / 3.0);
                    parent.ScrollToVerticalOffset(newOffset);
                    // Marking the event handled stops later handlers from scrolling again for the
                    // same wheel event.
                    e.Handled = true;
                }
            }
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, System.Windows.Input.ManipulationBoundaryFeedbackEventArgs e)
        {
            // Handling the feedback stops WPF from shifting the window when a touch pan reaches
            // the end of the scroll range.
            e.Handled = true;
        }
    }
}

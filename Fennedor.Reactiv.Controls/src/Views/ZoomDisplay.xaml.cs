/*
 * Shows the current zoom as a percentage badge that fades in when the tools view model's
 * CurrentZoomValue changes and fades out after a delay. Subscriptions are made on Loaded and
 * disposed on Unloaded, so reloading the control does not stack handlers. Fading out is skipped
 * while more than one system touch point is down.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Reactive.Disposables;
using ReactiveUI;
using Splat;
using Fennedor.Input;
using Fennedor.Input.NativeMethods;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Helpers;
using Fennedor.Reactiv.Controls;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for ZoomDisplay.xaml
    /// </summary>
    public partial class ZoomDisplay : UserControl
    {
        private ToolsViewModel toolsViewModel;
        /// <summary>
        /// Clear disposes the subscriptions but leaves the collection usable for the next Loaded.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        public ZoomDisplay()
        {
            this.InitializeComponent();

            this.Loaded += this.ZoomDisplay_Loaded;
            this.Unloaded += this.ZoomDisplay_Unloaded;

            // Resolved once at construction, so ToolsViewModel must be registered before this
            // control is created.
            this.toolsViewModel = Locator.Current.GetService<ToolsViewModel>();
        }
        private void ZoomDisplay_Unloaded(object sender, RoutedEventArgs e)
        {
            this.disposables.Clear();
        }
        private void ZoomDisplay_Loaded(object sender, RoutedEventArgs e)
        {
            this.toolsViewModel.WhenAnyValue(x => x.CurrentZoomValue).Subscribe(x =>
            {
                Show(x);
            }).DisposeWith(this.disposables);

            this.toolsViewModel.CloseZoom.Subscribe(delay =>
            {
                Hide(delay);
            }).DisposeWith(this.disposables);

        }

        private void Show(double zoom)
        {
            if (this.Visibility != Visibility.Visible)
            {
                this.Visibility = Visibility.Visible;

                // The opacity is read before the running animator is released and then written
                // back, so a fade interrupted midway resumes from its current value instead of
                // jumping.
                var beginOpacity = this.Opacity;

                UIAnimationHelper.ReleaseOpacityAnimator(this);
                this.Opacity = beginOpacity;

                UIAnimationHelper.OpacityToAnimator(this, 1f, 250, () =>
                {
                    // Once faded in, a fade-out is scheduled for 3000 ms later unless a
                    // multi-touch gesture is in progress.
                    if (NativeTouchDevice.SysTouchCount <= 1)
                        this.Hide(3000);
                });
            }
            var v = 100 * zoom;
            var vNum = ((int)v).ToString();
            // Below 10 percent two decimals are kept: zoom 1.5 shows "150", zoom 0.05 shows
            // "5.00".
            if (v < 10)
                vNum = v.ToString("0.00");

            this.ZoomIndicatior.Text = vNum + "%";
        }

        private void Hide(int delay)
        {
            // The fade runs without being awaited, so the caller returns immediately.
            this.FadeOut(delay).Forget();
        }

        private async Task FadeOut(int delay)
        {
            await Task.Delay(delay);

            // Both conditions are checked after the wait, since the control may already be hidden
            // or a multi-touch gesture may have started meanwhile.
            if (this.Visibility == Visibility.Visible && NativeTouchDevice.SysTouchCount <= 1)
            {
                var beginOpacity = this.Opacity;

                UIAnimationHelper.ReleaseOpacityAnimator(this);
                this.Opacity = beginOpacity;

                UIAnimationHelper.OpacityToAnimator(this, 0f, 250, () =>
                {
                    // Collapsing at the end of the fade lets the next Show see a non-visible
                    // control and fade it in again.
                    this.Visibility = Visibility.Collapsed;
                });
            }
        }
    }
}

/*
 * Shows a MicrophoneDevice as a settings view that fades its main panel in on each activation and
 * scrolls a TextBlock sideways whenever its Loaded event reaches TextBlock_Loaded and its text is
 * wider than the surrounding Grid. The WhenActivated subscription is held in the disposables field
 * until Dispose(true) runs. The scrolling loop lives entirely inside TextBlock_Loaded: the
 * animation's Completed handler replays it, and the TextBlock's Unloaded event stops it.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ReactiveUI;
using Fennedor.Helpers;
using Fennedor.Reactiv.Services;
using System.Windows.Media.Animation;
using System.Reactive.Disposables;

namespace Fennedor.Reactiv.Controls.Views.Settings
{
    /// <summary>
    /// Interaction logic for AVCaptureWaveformView.xaml
    /// </summary>
    public partial class AVCaptureWaveformView : UserControl, IViewFor<MicrophoneDevice>, IActivatableView, IDisposable
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(MicrophoneDevice), typeof(AVCaptureWaveformView));

        public MicrophoneDevice ViewModel
        {
            get { return (MicrophoneDevice)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // The as cast turns a value of any other type into null rather than throwing.
            set { ViewModel = value as MicrophoneDevice; }
        }

        private CompositeDisposable disposables = new CompositeDisposable();
        private bool disposed = false;

        public AVCaptureWaveformView()
        {
            InitializeComponent();

            // Each activation resets the panel to transparent and queues the fade to full opacity
            // at ContextIdle priority, so the fade starts only after pending layout and render
            // work.
            this.WhenActivated(d =>
            {
                // Fade in
                UIAnimationHelper.ReleaseOpacityAnimator(mainStackPanel);
                mainStackPanel.Opacity = 0d;
                this.Dispatcher.BeginInvoke(new Action(() => { UIAnimationHelper.OpacityToAnimator(mainStackPanel, 1d, UIAnimationHelper.SETTINGS_FADE_TIME); }), System.Windows.Threading.DispatcherPriority.ContextIdle);

                Disposable.Create(() =>
                {
                }).DisposeWith(d);
            }).DisposeWith(disposables);
        }

        #region Dispose
        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls do nothing; disposables is touched only when
            // disposing is true, because a finalizer run must not reach other managed objects.
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                    disposables = null;
                }
                disposed = true;
            }
        }

        ~AVCaptureWaveformView()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        private async void TextBlock_Loaded(object sender, RoutedEventArgs e)
        {
            TimeSpan startDelay = TimeSpan.FromSeconds(2);
            var textBlock = sender as TextBlock;

            if (textBlock == null) return;
            var parent = Util.GetVisualAncestor<Grid>(textBlock);
            if (parent == null) return;
            // Text that fits inside the Grid stays still; only wider text scrolls.
            if (textBlock.ActualWidth < parent.ActualWidth) return;

            // Example: text 300 px wide in a 200 px Grid gives toValue -100, so the text's right
            // edge ends at the Grid's right edge, and at 50 px per second the slide lasts 2
            // seconds.
            double toValue = -textBlock.ActualWidth + parent.ActualWidth;
            int fromValue = 0;

            var translateTransform = new TranslateTransform();
            textBlock.RenderTransform = translateTransform;

            var da = new DoubleAnimation();
            da.From = fromValue;
            da.To = toValue;
            // With FillBehavior.Stop the transform falls back to its base X when the animation
            // ends, which is why the Completed handler sets X itself.
            da.FillBehavior = FillBehavior.Stop;

            var speed = 50; // 50px per second
            var duration = TimeSpan.FromSeconds(Math.Abs(textBlock.ActualWidth - parent.ActualWidth) / speed);
            da.Duration = new Duration(duration);

            EventHandler handlerAni = null;
            // Each round holds the text at the end position for two seconds, snaps it back to the
            // start, waits two more seconds and replays the same animation, so it loops until this
            // handler is removed.
            handlerAni = async (o, ev) =>
            {
                if (translateTransform == null)
                {
                    da.Completed -= handlerAni;
                    return;
                }

                translateTransform.X = toValue; // set the current translation pos. of this textBlock to the left border
                await Task.Delay(startDelay);
                if (translateTransform == null)
                {
                    da.Completed -= handlerAni;
                    return;
                }
                translateTransform.X = fromValue; // set the current translation pos to the right border
                await Task.Delay(startDelay);
                if (translateTransform == null)
                {
                    da.Completed -= handlerAni;
                    return;
                }
                translateTransform.BeginAnimation(TranslateTransform.XProperty, da); // start the animation all over again
            };
            da.Completed += handlerAni;

            await Task.Delay(startDelay);
            if (translateTransform == null)
            {
                da.Completed -= handlerAni;
                return;
            }
            translateTransform.BeginAnimation(TranslateTransform.XProperty, da); // start the animation

            // Unloading the TextBlock removes the Completed handler, so the loop ends after the
            // current slide.
            textBlock.Unloaded += (o, ev) =>
            {
                if (da != null)
                {
                    da.Completed -= handlerAni;
                    da = null;
                }
            };
        }
    }
}

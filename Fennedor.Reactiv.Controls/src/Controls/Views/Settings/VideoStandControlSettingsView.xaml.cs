/*
 * A view for VideoStandControlSettingsViewModel that turns press-and-hold touches on up and down
 * controls into repeated MoveUp or MoveDown calls. A touch-down makes one immediate step, captures
 * the touch, and starts a 50 ms interval that repeats the step on the main thread until the
 * matching touch-up disposes it. The movingUp and movingDown flags stop one direction from
 * starting while the other is held. StopMoving cancels both directions and runs on deactivation
 * and on Dispose, so no timer keeps driving the stand once the view is gone. Like the other
 * settings views, it mirrors ViewModel into DataContext and fades its grid in on activation.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels.Settings;
using System.Windows.Input;

namespace Fennedor.Reactiv.Controls.Views.Settings
{
    /// <summary>
    /// Interaction logic for VideoStandControlSettingsView.xaml
    /// </summary>
    public partial class VideoStandControlSettingsView : UserControl, IViewFor<VideoStandControlSettingsViewModel>, ReactiveUI.IActivatableView, IDisposable
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(VideoStandControlSettingsViewModel), typeof(VideoStandControlSettingsView));

        public VideoStandControlSettingsViewModel ViewModel
        {
            get => (VideoStandControlSettingsViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// A direct cast: assigning a value of any other type throws.
        /// </summary>
        object ReactiveUI.IViewFor.ViewModel { get => ViewModel; set => ViewModel = (VideoStandControlSettingsViewModel)value; }

        public VideoStandControlSettingsView()
        {
            InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                mainGrid.Opacity = 0;
                base.Dispatcher.BeginInvoke(new Action(() => { UIAnimationHelper.OpacityToAnimator(mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME, null); }), System.Windows.Threading.DispatcherPriority.ContextIdle);

                // Deactivation halts any hold that is still running, for example when the view is
                // left while a finger is still down.
                Disposable.Create(() =>
                {
                    StopMoving();
                }).DisposeWith(d);
            })
            .DisposeWith(disposables);
        }

        #region IDisposable Support
        private bool disposed = false;
        CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// StopMoving runs before the composite is released; unlike the device views, the field is
        /// kept rather than nulled.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    StopMoving();
                    disposables.Dispose();
                }
                disposed = true;
            }
        }

        ~VideoStandControlSettingsView()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Set while a direction is held; each touch-down handler checks the opposite flag and
        /// ignores the press if that direction is active.
        /// </summary>
        bool movingDown;
        bool movingUp;
        private IDisposable moveUpDisposable;
        private IDisposable moveDownDisposable;

        /// <summary>
        /// Can be called any number of times, because disposing an already disposed interval
        /// subscription does nothing.
        /// </summary>
        private void StopMoving()
        {
            movingUp = false;
            movingDown = false;
            moveUpDisposable?.Dispose();
            moveDownDisposable?.Dispose();
        }

        private void MoveUp_TouchDown(object sender, TouchEventArgs e)
        {
            if (ViewModel != null && !movingDown)
            {
                // The first step happens immediately. Capturing the touch routes the later TouchUp
                // to this element even if the finger slides off it.
                ViewModel.MoveUp();
                movingUp = true;
                (sender as UIElement)?.CaptureTouch(e.TouchDevice);
                moveUpDisposable?.Dispose();
                // Any earlier timer is disposed first so a repeated touch-down never leaves two
                // intervals running. Interval ticks on a background scheduler, so ObserveOn brings
                // each call back to the UI thread; holding for 200 ms gives the immediate step
                // plus ticks at 50, 100, 150 and 200 ms, five steps in all.
                moveUpDisposable = Observable.Interval(TimeSpan.FromMilliseconds(50)).ObserveOn(RxApp.MainThreadScheduler).Subscribe(x => ViewModel.MoveUp());
            }
        }

        /// <summary>
        /// Clears only the upward state; a downward hold is unaffected.
        /// </summary>
        private void MoveUp_TouchUp(object sender, TouchEventArgs e)
        {
            movingUp = false;
            moveUpDisposable?.Dispose();
        }

        private void MoveDown_TouchDown(object sender, TouchEventArgs e)
        {
            // Mirror of the upward handler: a press is ignored while the up control is held or no
            // view model is set.
            if (ViewModel != null && !movingUp)
            {
                ViewModel.MoveDown();
                movingDown = true;
                (sender as UIElement)?.CaptureTouch(e.TouchDevice);
                moveDownDisposable?.Dispose();
                moveDownDisposable = Observable.Interval(TimeSpan.FromMilliseconds(50)).ObserveOn(RxApp.MainThreadScheduler).Subscribe(x => ViewModel.MoveDown());
            }
        }

        private void MoveDown_TouchUp(object sender, TouchEventArgs e)
        {
            movingDown = false;
            // Ends the repeating downward steps; the up state is left as is.
            moveDownDisposable?.Dispose();
        }
    }
}

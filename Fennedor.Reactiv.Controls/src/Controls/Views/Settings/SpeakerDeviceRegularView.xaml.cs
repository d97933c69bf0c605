/*
 * Presents a SpeakerDevice in the full settings layout. The device becomes DataContext, and while
 * the view is active its audio level tracking runs and mainGrid is faded to full opacity. Tracking
 * starts on activation and the matching stop runs on deactivation, through the per-activation
 * disposable d.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ReactiveUI;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.Controls.Views.Settings
{
    /// <summary>
    /// Interaction logic for SpeakerDeviceRegularView.xaml
    /// </summary>
    public partial class SpeakerDeviceRegularView : UserControl, IViewFor<SpeakerDevice>
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(SpeakerDevice), typeof(SpeakerDeviceRegularView));

        public SpeakerDevice ViewModel
        {
            get => (SpeakerDevice)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as SpeakerDevice; }

        private bool disposed = false;

        private CompositeDisposable disposables = new CompositeDisposable();

        public SpeakerDeviceRegularView()
        {
            InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                // Holding the instance locally means deactivation stops the same device that was
                // started here, even if ViewModel changes in between. A null ViewModel skips both
                // calls.
                var vm = ViewModel;

                vm?.StartAudioLevelTracking();

                // Once ContextIdle work is reached, after queued layout and rendering, the fade
                // runs from mainGrid's current opacity to 1.0.
                Dispatcher.BeginInvoke(
                    (Action)(() =>
                    {
                        UIAnimationHelper.OpacityToAnimator(mainGrid, 1.0, UIAnimationHelper.SETTINGS_FADE_TIME);
                    }),
                   DispatcherPriority.ContextIdle);

                System.Reactive.Disposables.Disposable.Create(() =>
                {
                    vm?.StopAudioLevelTracking();
                }).DisposeWith(d);
            })
            .DisposeWith(disposables);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Ends the DataContext binding and the activation subscription, then drops the
                    // set. The disposed flag stops a second call from reaching the nulled field.
                    this.disposables.Dispose();
                    this.disposables = null;
                }

                this.disposed = true;
            }
        }

        ~SpeakerDeviceRegularView()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

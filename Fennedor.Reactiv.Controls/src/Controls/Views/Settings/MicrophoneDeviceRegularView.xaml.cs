/*
 * Presents a MicrophoneDevice in the full settings layout. It binds the device as DataContext and
 * keeps the device's audio level tracking running while the view is active. Each activation starts
 * tracking and fades mainGrid in. Deactivation disposes the per-activation disposable, which stops
 * tracking on the same device.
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
    /// Interaction logic for MicrophoneDeviceRegularView.xaml
    /// </summary>
    public partial class MicrophoneDeviceRegularView : UserControl, IViewFor<MicrophoneDevice>
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(MicrophoneDevice), typeof(MicrophoneDeviceRegularView));

        public MicrophoneDevice ViewModel
        {
            get => (MicrophoneDevice)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as MicrophoneDevice; }

        private bool disposed = false;

        private CompositeDisposable disposables = new CompositeDisposable();

        public MicrophoneDeviceRegularView()
        {
            InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                // The device is captured once, so the stop call reaches the device that was
                // started even if ViewModel is replaced while the view is active. When there is no
                // ViewModel, both calls are skipped.
                var vm = ViewModel;

                vm?.StartAudioLevelTracking();

                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                mainGrid.Opacity = 0.0;

                // Deferred to ContextIdle so the fade begins after queued layout and rendering
                // work.
                Dispatcher.BeginInvoke(
                    (Action)(() =>
                    {
                        UIAnimationHelper.OpacityToAnimator(mainGrid, 1.0, UIAnimationHelper.SETTINGS_FADE_TIME);
                    }),
                   DispatcherPriority.ContextIdle);

                // Registered with d, so it runs when this activation ends and pairs the start
                // above with one stop.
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
                    // Disposing the set ends the DataContext binding and the activation
                    // subscription before the field is nulled. The disposed flag keeps a second
                    // call from reaching the null field.
                    this.disposables.Dispose();
                    this.disposables = null;
                }

                this.disposed = true;
            }
        }

        ~MicrophoneDeviceRegularView()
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

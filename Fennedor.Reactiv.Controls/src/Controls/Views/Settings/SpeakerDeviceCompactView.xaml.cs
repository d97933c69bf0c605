/*
 * Presents a SpeakerDevice in a compact settings layout. The device in the ViewModel dependency
 * property becomes the DataContext, and mainGrid fades in from transparent on each activation.
 * Both subscriptions are collected in disposables and live until Dispose(true).
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.Controls.Views.Settings
{
    /// <summary>
    /// Interaction logic for SpeakerDeviceCompactView.xaml
    /// </summary>
    public partial class SpeakerDeviceCompactView : UserControl, IViewFor<SpeakerDevice>
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(SpeakerDevice), typeof(SpeakerDeviceCompactView));

        public SpeakerDevice ViewModel
        {
            get => (SpeakerDevice)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// The untyped IViewFor setter stores null for any value that is not a SpeakerDevice.
        /// </summary>
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as SpeakerDevice; }

        private bool disposed = false;

        private CompositeDisposable disposables = new CompositeDisposable();

        public SpeakerDeviceCompactView()
        {
            InitializeComponent();

            // The binding replays the current value and each later change, so reassigning
            // ViewModel rebinds the whole element tree beneath this control.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                // The animator is released and opacity reset first, so the deferred fade below
                // always starts at 0.0.
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                mainGrid.Opacity = 0.0;

                // At ContextIdle the animation is queued behind pending layout and rendering work.
                Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        UIAnimationHelper.OpacityToAnimator(mainGrid, 1.0, UIAnimationHelper.SETTINGS_FADE_TIME);
                    }),
                   System.Windows.Threading.DispatcherPriority.ContextIdle);

                System.Reactive.Disposables.Disposable.Create(() =>
                {
                }).DisposeWith(d);
            }).DisposeWith(disposables);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.disposables.Dispose();
                    this.disposables = null;
                }

                this.disposed = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called. It passes false, so disposables are left to the
        /// garbage collector.
        /// </summary>
        ~SpeakerDeviceCompactView()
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

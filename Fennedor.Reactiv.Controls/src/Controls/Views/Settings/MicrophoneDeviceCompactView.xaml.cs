/*
 * Presents a MicrophoneDevice in a compact settings layout. The device in the ViewModel dependency
 * property is mirrored into DataContext for the XAML bindings, and each activation fades mainGrid
 * in from transparent. Subscriptions made in the constructor sit in one CompositeDisposable that
 * Dispose(true) releases.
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
    /// Interaction logic for MicrophoneDeviceCompactView.xaml
    /// </summary>
    public partial class MicrophoneDeviceCompactView : UserControl, IViewFor<MicrophoneDevice>
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(MicrophoneDevice), typeof(MicrophoneDeviceCompactView));

        public MicrophoneDevice ViewModel
        {
            get => (MicrophoneDevice)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Any value that is not a MicrophoneDevice is stored as null through this untyped setter
        /// instead of throwing.
        /// </summary>
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as MicrophoneDevice; }

        private bool disposed = false;

        private CompositeDisposable disposables = new CompositeDisposable();

        public MicrophoneDeviceCompactView()
        {
            InitializeComponent();

            // WhenAnyValue emits the current value and then each change, so DataContext keeps
            // following ViewModel, null included.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                // Opacity is set to 0.0 after the animator is released, so every activation
                // replays the fade from fully transparent.
                mainGrid.Opacity = 0.0;

                // ContextIdle priority holds the fade until layout and rendering work queued ahead
                // of it has run.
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
            // The flag makes repeated calls do nothing; the finalizer path only sets it.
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

        ~MicrophoneDeviceCompactView()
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

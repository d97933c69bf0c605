/*
 * Shows a level waveform for one microphone, with the MicrophoneDevice itself serving as the view
 * model and being mirrored into DataContext. Audio level tracking on that device starts when the
 * view is activated and stops when it is deactivated. Both the binding and the activation hook are
 * released through Dispose.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.Services;
using ReactiveUI;

namespace Fennedor.Reactiv.Controls.Views.Settings
{
    /// <summary>
    /// Interaction logic for MicrophoneDeviceWaveformView.xaml
    /// </summary>
    public partial class MicrophoneDeviceWaveformView : UserControl, IViewFor<MicrophoneDevice>, IDisposable
    {
        public MicrophoneDeviceWaveformView()
        {
            InitializeComponent();
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                // Captures the device at activation, so the stop call reaches the same instance
                // that was started even if ViewModel changes meanwhile.
                MicrophoneDevice vm = ViewModel;
                // With no device set, tracking is neither started nor stopped.
                vm?.StartAudioLevelTracking();
                Disposable.Create(() =>
                {
                    // Runs on deactivation, so each start is paired with one stop per activation.
                    vm?.StopAudioLevelTracking();
                }).DisposeWith(d);
            }).DisposeWith(disposables);
        }

        #region IDisposable Support
        private bool disposed;
        /// <summary>
        /// The guard keeps a second Dispose from touching disposables after it has been set to
        /// null.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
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

        ~MicrophoneDeviceWaveformView()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion


        private CompositeDisposable disposables = new CompositeDisposable();
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(MicrophoneDevice), typeof(MicrophoneDeviceWaveformView));
        public MicrophoneDevice ViewModel { get => (MicrophoneDevice)GetValue(ViewModelProperty); set => SetValue(ViewModelProperty, value); }
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as MicrophoneDevice; }
    }
}

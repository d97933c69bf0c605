/*
 * A large WPF view for a SpeakerDevice that mirrors ViewModel into DataContext, fades its main
 * grid in whenever it activates, and runs audio-level tracking on the device only between
 * activation and deactivation. The start and stop calls act on the device captured at activation.
 * Disposal uses the usual Dispose(bool) pattern around one CompositeDisposable.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.Controls.Views.Settings
{
    /// <summary>
    /// Interaction logic for SpeakerDeviceLargeView.xaml
    /// </summary>
    public partial class SpeakerDeviceLargeView : UserControl, IViewFor<SpeakerDevice>, ReactiveUI.IActivatableView, IDisposable
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(SpeakerDevice), typeof(SpeakerDeviceLargeView));

        public SpeakerDevice ViewModel
        {
            get => (SpeakerDevice)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// With as, a value of the wrong type clears ViewModel rather than throwing.
        /// </summary>
        object ReactiveUI.IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as SpeakerDevice; }

        public SpeakerDeviceLargeView()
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

                // Stop must reach the same device that Start reached, so the current view model is
                // held in a local; if it is null, tracking is never started or stopped.
                var vm = this.ViewModel;
                vm?.StartAudioLevelTracking();
                Disposable.Create(() =>
                {
                    vm?.StopAudioLevelTracking();
                }).DisposeWith(d);
            })
            .DisposeWith(disposables);
        }

        #region IDisposable Support
        private bool disposed = false;
        CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// When disposing, the composite is released and nulled; the flag keeps a second call from
        /// reaching the null field.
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

        ~SpeakerDeviceLargeView()
        {
            // The finalizer passes false, so no managed state is touched.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}

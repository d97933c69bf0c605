/*
 * A large WPF view for a MicrophoneDevice that keeps DataContext in step with ViewModel, fades its
 * main grid in on each activation, and tracks audio level only while the view is active. On
 * activation it calls StartAudioLevelTracking on the current device, and a disposable tied to that
 * activation calls StopAudioLevelTracking on the same instance at deactivation. Dispose follows
 * the standard pattern and releases the subscriptions once.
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
    /// Interaction logic for MicrophoneDeviceLargeView.xaml
    /// </summary>
    public partial class MicrophoneDeviceLargeView : UserControl, IViewFor<MicrophoneDevice>, ReactiveUI.IActivatableView, IDisposable
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(MicrophoneDevice), typeof(MicrophoneDeviceLargeView));

        public MicrophoneDevice ViewModel
        {
            get => (MicrophoneDevice)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Uses as, so a value of any other type sets ViewModel to null instead of throwing.
        /// </summary>
        object ReactiveUI.IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as MicrophoneDevice; }

        public MicrophoneDeviceLargeView()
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

                // Captured once so that the stop call reaches the device that was started, even if
                // ViewModel changes while the view is active; with a null view model both calls
                // are skipped.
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
        /// Only the disposing path touches the subscriptions and then nulls the field; the disposed
        /// flag turns later calls into no-ops, which keeps them from dereferencing that null.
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

        ~MicrophoneDeviceLargeView()
        {
            // The finalizer passes false, so it only sets the flag and leaves managed objects
            // alone.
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

/*
 * Presents a VideoDevice in a compact settings layout, using the ViewModel dependency property as
 * DataContext and fading mainGrid in from transparent whenever the view is activated. The two
 * constructor subscriptions are owned by disposables and end together when Dispose(true) runs.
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
    /// Interaction logic for VideoDeviceCompactView.xaml
    /// </summary>
    public partial class VideoDeviceCompactView : UserControl, IViewFor<VideoDevice>
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(VideoDevice), typeof(VideoDeviceCompactView));

        public VideoDevice ViewModel
        {
            get => (VideoDevice)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Assigning an object that is not a VideoDevice through the untyped interface leaves
        /// ViewModel null.
        /// </summary>
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as VideoDevice; }

        private bool disposed = false;

        private CompositeDisposable disposables = new CompositeDisposable();

        public VideoDeviceCompactView()
        {
            InitializeComponent();

            // DataContext follows ViewModel from its current value onward, so swapping the device
            // rebinds everything the XAML binds to.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                // Opacity starts from 0.0 on every activation, so the deferred animation replays
                // the full fade.
                mainGrid.Opacity = 0.0;

                // ContextIdle runs the fade only once higher-priority dispatcher work, including
                // layout and rendering, is done.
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

        ~VideoDeviceCompactView()
        {
            Dispose(false);
        }

        /// <summary>
        /// After Dispose(true) sets the flag, a finalizer run would do nothing, so finalization is
        /// suppressed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

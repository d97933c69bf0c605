/*
 * Presents a VideoDevice in the full settings layout by mirroring the ViewModel dependency
 * property into DataContext for the XAML bindings. Activation is subscribed without starting any
 * tracking or animation. Both constructor subscriptions belong to disposables until Dispose(true)
 * runs.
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
    /// Interaction logic for VideoDeviceRegularView.xaml
    /// </summary>
    public partial class VideoDeviceRegularView : UserControl, IViewFor<VideoDevice>
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(VideoDevice), typeof(VideoDeviceRegularView));

        public VideoDevice ViewModel
        {
            get => (VideoDevice)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// The untyped setter turns any object that is not a VideoDevice into null.
        /// </summary>
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as VideoDevice; }

        private bool disposed = false;

        private CompositeDisposable disposables = new CompositeDisposable();

        public VideoDeviceRegularView()
        {
            InitializeComponent();

            // Every value of ViewModel, starting with the current one, is copied into DataContext,
            // so child bindings resolve against the device.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                System.Reactive.Disposables.Disposable.Create(() =>
                {
                }).DisposeWith(d);
            })
            .DisposeWith(disposables);
        }

        /// <summary>
        /// With disposing true, the binding and activation subscriptions are released and the set
        /// is nulled. With false, from the finalizer, the view is only marked disposed. The flag
        /// keeps later calls from doing anything.
        /// </summary>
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

        ~VideoDeviceRegularView()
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

/*
 * Code-behind for a conference camera settings view that follows the same pattern as the capture
 * view. ViewModel is mirrored into DataContext. The on-screen keyboard service is given ownership
 * on Loaded and released on Unloaded. Text box presses trigger the freemium popup when the suite
 * is unlicensed, and the thumbnail video loops by rewinding on open, end and source change. In
 * addition, a camera render container takes keyboard focus on mouse down or when OverlaysSelected
 * turns true during activation, and zoom buttons forward to ZoomPanContentBehavior.
 */
using DevExpress.Mvvm.Native;


using System;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

using ReactiveUI;
using Splat;

using System.Reactive.Disposables;
using System.Reactive.Linq;

using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Controls.Services;
using Fennedor.Reactiv.Controls.Behaviors;

namespace Fennedor.Reactiv.Controls.Views.AVDeviceSettingsViews
{
    /// <summary>
    /// Interaction logic for ConferenceCamSettingsView.xaml
    /// </summary>
    public partial class ConferenceCamSettingsView : UserControl,
        IViewFor<ConferenceCamSettingsViewModel>
    {
        #region Public Dependency Properties

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(
                nameof(ConferenceCamSettingsView.ViewModel),
                typeof(ConferenceCamSettingsViewModel),
                typeof(ConferenceCamSettingsView),
                new PropertyMetadata(null));

        #endregion Public Dependency Properties

        #region Private Event Handler(s)

        /// <summary>
        /// Tunneling preview handler: with a licensing service present and CanRunSuite false, the
        /// TextBox loses Focusable before the popup is awaited, so the press cannot give it
        /// keyboard focus, and it stays non-focusable afterwards.
        /// </summary>
        private async void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var sens = sender as TextBox;

            var licSrv = Locator.Current.GetService<Fennedor.Reactiv.Services.Licensing.LicensingService>();
            if (licSrv != null && !licSrv.CanRunSuite)
            {
                sens.Focusable = false;
                await licSrv!.ShowFreemiumPopup();
            }
        }

        /// <summary>
        /// Restarting at zero once the media opens makes the preview begin on its first frame.
        /// </summary>
        private void ThumbnailVideoElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            if (sender is MediaElement mediaElem)
            {
                mediaElem.Position = TimeSpan.Zero;
                mediaElem.Play();
            }
        }

        /// <summary>
        /// Rewinding and playing on every end repeats the clip indefinitely.
        /// </summary>
        private void ThumbnailVideoElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            if (sender is MediaElement mediaElem)
            {
                mediaElem.Position = TimeSpan.Zero;
                mediaElem.Play();
            }
        }

        private void ThumbnailVideoElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // Logs through Splat's default log host; the null-conditional accesses still build the
            // message if no exception is attached.
            Splat.LogHost.Default.Error(
                e?.ErrorException,
                $"Failed to load camera thumbnail video: {e?.ErrorException?.Message}",
                nameof(ThumbnailVideoElement_MediaFailed));
        }

        /// <summary>
        /// Follows binding updates on the element: a null Source stops playback, and a new Source
        /// restarts it from the beginning.
        /// </summary>
        private void ThumbnailVideoElement_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            if (sender is MediaElement mediaElem)
            {
                if (mediaElem.Source == null)
                {
                    mediaElem.Stop();
                }
                else
                {
                    mediaElem.Position = TimeSpan.Zero;
                    mediaElem.Play();
                }
            }
        }

        /// <summary>
        /// Moving keyboard focus to the container on any mouse button lets it receive key input
        /// afterwards.
        /// </summary>
        private void CameraRenderContainer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CameraRenderContainer.Focus();
        }

        /// <summary>
        /// The zoom buttons do nothing here beyond calling ZoomIn or ZoomOut on
        /// ZoomPanContentBehavior.
        /// </summary>
        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            ZoomPanContentBehavior.ZoomIn();
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            ZoomPanContentBehavior.ZoomOut();
        }
        #endregion Private Event Handler(s)

        #region Private Members

        System.Reactive.Disposables.CompositeDisposable disposables =
            new System.Reactive.Disposables.CompositeDisposable();

        System.Windows.Controls.Control previousTextBoxBaseWithFocus;

        #endregion Private Members

        #region Constructor(s) And Destructor

        public ConferenceCamSettingsView()
        {
            InitializeComponent();

            Loaded += ConferenceCamSettingsView_Loaded;
            Unloaded += ConferenceCamSettingsView_Unloaded;

            // Mirrors every ViewModel assignment, null included, into DataContext so the XAML
            // bindings track it.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            // Everything added to d is disposed when the view deactivates, and the activation
            // registration itself is tied to disposables.
            this.WhenActivated(d =>
            {
                // ViewModel is read once per activation; if it is null at that moment, the
                // null-conditional chain skips the subscription entirely. Only true values pass
                // the filter, so turning overlays off leaves focus where it is.
                ViewModel?.WhenAnyValue(x => x.OverlaysSelected)
                .Where(x => x == true)
                .Subscribe(x =>
                {
                    CameraRenderContainer.Focus();
                })
                .DisposeWith(d);

                Disposable
                .Create(() => { })
                .DisposeWith(d);
            })
            .DisposeWith(disposables);
        }

        private void ConferenceCamSettingsView_Loaded(object sender, RoutedEventArgs e)
        {
            //OnScreenKeyboardService
            var onScrKbService = Locator.Current.GetService<OnScreenKeyboardService>();
            // Hands this view and the stored control field to the keyboard service; nothing
            // happens if the locator has no such service.
            onScrKbService?.SetOwnerAndKeyboardView(
                this, false, null, previousTextBoxBaseWithFocus);

        }

        private void ConferenceCamSettingsView_Unloaded(object sender, RoutedEventArgs e)
        {

            //OnScreenKeyboardService
            var onScrKbService = Locator.Current.GetService<OnScreenKeyboardService>();
            // Counterpart to the registration made in Loaded.
            onScrKbService?.ResetOwner(false);
        }

        #endregion Constructor(s) And Destructor

        #region Public Properties

        public ConferenceCamSettingsViewModel ViewModel
        {
            get => (ConferenceCamSettingsViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Untyped ReactiveUI accessor; a value of another type makes the cast throw, and null is
        /// stored as null.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (ConferenceCamSettingsViewModel)value;
        }

        #endregion
    }
}

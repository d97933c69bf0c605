/*
 * Code-behind for a capture camera settings view. It mirrors its ViewModel dependency property
 * into DataContext, so the XAML bindings follow whichever view model is assigned. On Loaded and
 * Unloaded it registers this view with the on-screen keyboard service and then releases it; the
 * service comes from the Splat locator and is skipped when not registered. Presses on text boxes
 * show a freemium popup and block focus when the licensing service says the suite cannot run. The
 * thumbnail video handlers restart playback from zero on open, on end and on source change, which
 * loops the preview, and they log load failures.
 */
using Microsoft.Extensions.Logging;

using ReactiveUI;
using Splat;
using System;

using System.Reactive.Disposables;
using System.Reactive.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;

using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Controls.Services;

namespace Fennedor.Reactiv.Controls.Views.AVDeviceSettingsViews
{
    /// <summary>
    /// Interaction logic for CaptureCamSettingsView.xaml
    /// </summary>
    public partial class CaptureCamSettingsView : UserControl,
        IViewFor<CaptureCamSettingsViewModel>
    {
        #region Public Dependency Properties

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(
                nameof(CaptureCamSettingsView.ViewModel),
                typeof(CaptureCamSettingsViewModel),
                typeof(CaptureCamSettingsView),
                new PropertyMetadata(null));

        #endregion Public Dependency Properties

        #region Private Members

        /// <summary>
        /// Holds the ViewModel-to-DataContext subscription made in the constructor.
        /// </summary>
        System.Reactive.Disposables.CompositeDisposable disposables =
            new System.Reactive.Disposables.CompositeDisposable();

        System.Windows.Controls.Control previousTextBoxBaseWithFocus;

        #endregion Private Members

        #region Constructor(s) And Destructor

        public CaptureCamSettingsView()
        {
            InitializeComponent();

            Loaded += CaptureCamSettingsView_Loaded;
            Unloaded += CaptureCamSettingsView_Unloaded;

            // Every assignment of ViewModel, null included, is pushed into DataContext, so
            // bindings in the XAML resolve against the view model without setting DataContext
            // separately.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);
        }

        private void CaptureCamSettingsView_Loaded(object sender, RoutedEventArgs e)
        {
            //OnScreenKeyboardService
            var onScrKbService = Locator.Current.GetService<OnScreenKeyboardService>();
            // Passes this view as owner together with the stored previousTextBoxBaseWithFocus
            // field; the null-conditional call does nothing when no service is registered.
            onScrKbService?.SetOwnerAndKeyboardView(
                this, false, null, previousTextBoxBaseWithFocus);

        }

        private void CaptureCamSettingsView_Unloaded(object sender, RoutedEventArgs e)
        {

            //OnScreenKeyboardService
            var onScrKbService = Locator.Current.GetService<OnScreenKeyboardService>();
            // Pairs with the registration made in Loaded, so the view gives up ownership when it
            // leaves the visual tree.
            onScrKbService?.ResetOwner(false);
        }

        #endregion Constructor(s) And Destructor

        #region Private Event Handler(s)

        /// <summary>
        /// Runs on the tunneling preview event, before the TextBox handles the press. When a
        /// licensing service exists and CanRunSuite is false, the box is made non-focusable so the
        /// click cannot focus it, and it stays that way; then the popup is awaited. A licensed
        /// suite or a missing service leaves the press untouched.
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
        /// Rewinding before Play makes each newly opened file start from its first frame.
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
        /// Seeking back to zero and playing again on every end is what makes the thumbnail loop.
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
            // The null-conditional accesses let the log entry be built even when the args or their
            // exception are null.
            Splat.LogHost.Default.Error(
                e?.ErrorException,
                $"Failed to load camera thumbnail video: {e?.ErrorException?.Message}",
                nameof(ThumbnailVideoElement_MediaFailed));
        }

        /// <summary>
        /// Raised when a binding updates this element's target; a cleared Source stops playback,
        /// and any other source restarts from the beginning.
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

        #endregion Private Event Handler(s)

        #region Public Properties

        public CaptureCamSettingsViewModel ViewModel
        {
            get => (CaptureCamSettingsViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Untyped accessor used by ReactiveUI; a value of another type makes the cast throw
        /// InvalidCastException, while null is stored as null.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (CaptureCamSettingsViewModel)value;
        }

        #endregion
    }
}

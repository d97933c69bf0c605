/*
 * Code-behind for the launcher screen, backed by LauncherViewModel. The constructor first chooses
 * a logo image and mirrors ViewModel into DataContext. It then opens a meeting-details dialog when
 * EventControl reports a selected event that is not an Outlook meeting. While the view is
 * activated, the background video loops by rewinding on MediaEnded; deactivation stops the video
 * and detaches that handler. Subscriptions live in disposables and are released through the
 * Dispose(bool) pattern.
 */
using MaterialDesignThemes.Wpf;
using Splat;
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using ReactiveUI;
using Fennedor.Controls;
using System.Media;
using WPFLocalizeExtension.Engine;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Controls.Events;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Services.Licensing;
using System.Reactive.Subjects;
using System.Windows.Media.Imaging;
using Fennedor.Reactiv.Enums;
using Fennedor.Services;

namespace Fennedor.Reactiv.Controls.Views.IWB
{
    /// <summary>
    /// Interaction logic for LauncherViewIwb.xaml
    /// </summary>
    public partial class LauncherViewIwb : UserControl, IViewFor<LauncherViewModel>, IDisposable
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(LauncherViewModel), typeof(LauncherViewIwb));

        private CompositeDisposable disposables = new CompositeDisposable();

        private bool disposed = false;
        /// <summary>
        /// One dialog view model is resolved from Splat when the view is created. Each selected
        /// event overwrites its Meeting before the dialog is shown again.
        /// </summary>
        readonly MeetingDetailsDialogViewModel mDetailsDialog = Locator.Current.GetService<MeetingDetailsDialogViewModel>();
        private readonly LicensingService licensingService = Locator.Current.GetService<LicensingService>();
        public LauncherViewIwb()
        {
            InitializeComponent();
            // Runs after InitializeComponent because LogoImage has to exist before its Source can
            // be set.
            SetLogoImage();

            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(this.disposables);

            EventControl.EventSelected += async (CalendaeEventArgs args) =>
            {
                var e = args.Meeting;
                // Outlook meetings open nothing. Any other type reuses mDetailsDialog and awaits
                // the dialog host, ignoring its bool result.
                if (e.MeetingType != MeetingTypeEnum.OutlookMeeting)
                {
                    mDetailsDialog.Meeting = e;
                    await Locator.Current.GetService<IDialogHostService>().ShowDialogAsync<bool>(mDetailsDialog);
                }

            };

            this.WhenActivated(d =>
            {
                // The handler is attached on each activation and removed by the cleanup below, so
                // repeated activations do not stack handlers.
                BgVideo.MediaEnded += BgVideo_MediaEnded;
                var playerSettings = Locator.Current.GetService<PlayerSettings>();
                AppInfo.Instance.WhenAnyValue(x => x.IsGuestUser).Subscribe(x =>
                  {
                  });
                Disposable.Create(() =>
                {
                    BgVideo.Stop();
                    BgVideo.MediaEnded -= BgVideo_MediaEnded;
                }).DisposeWith(d);
            })
            .DisposeWith(this.disposables);
        }

        private void BgVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Jumping back to 1 ms when the end is reached keeps the background video looping for
            // as long as the view is active.
            BgVideo.Position = TimeSpan.FromMilliseconds(1);
        }

        public LauncherViewModel ViewModel
        {
            get => (LauncherViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (LauncherViewModel)value;
        }
        private void SetLogoImage()
        {
            // When AppInfo.Instance.IsWallSku is true, the wall logo is loaded and the method
            // returns early. Otherwise the IWB logo is used.
            if (AppInfo.Instance.IsWallSku)
            {
                LogoImage.Source = new BitmapImage(new Uri("pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/Reactiv_SUITE_WALL_White.png"));
                return;
            }
            LogoImage.Source = new BitmapImage(new Uri("pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/Reactiv_SUITE_IWB_White.png"));
        }

        private void WebLinkButton_Loaded(object sender, RoutedEventArgs e)
        {
            var b = (FrameworkElement)(sender as AnimationButton);
            var settings = Locator.Current.GetService<PlayerSettings>();
            // Each web link button becomes a 140 by 140 square scaled by UIScaleFactor. For
            // example, a factor of 1.5 gives 210 by 210.
            b.Width = 140 * settings.UIScaleFactor;
            b.Height = 140 * settings.UIScaleFactor;
        }

        #region Dispose

        /// <summary>
        /// Does its work only once. With disposing true it releases the subscriptions and clears
        /// the field. The finalizer path, false, only marks the instance as disposed.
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

        ~LauncherViewIwb()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            // After an explicit Dispose the finalizer has nothing left to do, so finalization is
            // suppressed.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}

/*
 * Hosts the activation dialog for ActivationDialogViewModel. The constructor resolves a message
 * box service, the licensing service and the on-screen keyboard service from Splat's Locator, and
 * keeps DataContext in step with ViewModel. On each activation it hides the coupon button for
 * non-IWB SKUs, attaches the keyboard, runs the licensing activation check, switches the host to
 * show only the main dialog, and awaits the update handling before taking focus. The update
 * handling waits for a downloaded update and then launches the updater if the tray app runs.
 * Otherwise it closes the session when online, or just clears the busy flag. Deactivation releases
 * the keyboard and calls Dispose.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using Fennedor.Core;
using Fennedor.Helpers;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Services;
using Fennedor.Services.WindowsServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fennedor.Reactiv.Controls.Services;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for ActivationDialogView.xaml
    /// </summary>
    public partial class ActivationDialogView : UserControl, IViewFor<ActivationDialogViewModel>, IDisposable
    {
        /// <summary>
        /// Backing dependency property for ViewModel; the getter yields null whenever the stored
        /// value is not an ActivationDialogViewModel.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(ActivationDialogViewModel), typeof(ActivationDialogView));

        private readonly IStandardMessageBoxService messageBox;
        /// <summary>
        /// Holds subscriptions made once in the constructor, unlike waDisposables, which is rebuilt
        /// and released on each activation.
        /// </summary>
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private readonly LicensingService licensingService;

        public ActivationDialogViewModel ViewModel
        {
            get { return GetValue(ViewModelProperty) as ActivationDialogViewModel; }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // A value of any other type sets ViewModel to null instead of throwing.
            set { ViewModel = value as ActivationDialogViewModel; }
        }

        public ActivationDialogView()
        {
            messageBox = Locator.Current.GetService<IStandardMessageBoxService>();

            InitializeComponent();

            licensingService = Locator.Current.GetService<LicensingService>();

            // Keeps DataContext equal to ViewModel, so XAML bindings follow every assignment,
            // including null.
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);

            OnScreenKeyboardService keyBoardService = Locator.Current.GetService<OnScreenKeyboardService>();

            // Runs on every activation; because the update handling is awaited, the focus calls
            // and the cleanup registration happen only after it completes.
            this.WhenActivated(async (waDisposables) =>
            {
                if (!AppInfo.Instance.IsIwbSku)
                {
                    ActivateCouponButton.Visibility = Visibility.Collapsed;
                }

                // The keyboard is tied to this view while it is active; the ResetOwner call in the
                // cleanup below undoes this.
                keyBoardService.SetOwnerAndKeyboardView(this);

                licensingService.IsActivatedCheck();

                // ViewModel may still be null at activation time, so the visibility flags are set
                // only when one exists.
                if (ViewModel != null)
                {
                    ViewModel.IsViewHostVisible = false;
                    ViewModel.IsNavigationButtonsVisible = false;
                    ViewModel.IsMainDialogVisible = true;
                }

                await HandleNewUpdateAvailable(waDisposables);

                Application.Current.MainWindow.Focus();
                Focus();

                // Added to waDisposables, so it runs when the view deactivates: the keyboard owner
                // is reset first, then Dispose is called.
                Disposable.Create(() =>
                {
                    keyBoardService.ResetOwner(false, true);
                    Dispose();
                })
                .DisposeWith(waDisposables);
            }).DisposeWith(disposables);
        }

        /// <summary>
        /// Runs on the UI thread through UIThreadHelper.RunAsync; the parameter is the activation's
        /// disposables, so the download watch ends on deactivation.
        /// </summary>
        private Task HandleNewUpdateAvailable(CompositeDisposable disposables)
        {
            return UIThreadHelper.RunAsync(async () =>
            {
                if (AppInfo.Instance.TrayAppRunning)
                {
                    if (ViewModel == null)
                    {
                        return;
                    }

                    // WhenAnyValue emits the current value first, so a download already in
                    // progress is handled at once.
                    ViewModel.WhenAnyValue(x => x.UpdateIsDownloading)
                        .Subscribe(updateIsDownloading =>
                            {
                                if (updateIsDownloading)
                                {
                                    if (!ViewModel.UpdateDownloadAndReady)
                                    {
                                        // While a download is under way, the busy indicator is
                                        // switched off so the updater UI stays visible.
                                        ViewModel.ShowBusy = false;
                                        IDisposable tempDisp = null;
                                        // Skip(1) drops the current value, so only a later change
                                        // of UpdateDownloadAndReady counts. For example, false
                                        // then true waits 1000 ms, runs the updater and disposes
                                        // this subscription.
                                        tempDisp = ViewModel.WhenAnyValue(x => x.UpdateDownloadAndReady).Skip(1)
                                            .Subscribe(async ready =>
                                            {
                                                if (ready)
                                                {
                                                    await Task.Delay(1000);
                                                    IAppUpdater updater = Locator.Current.GetService<IAppUpdater>();
                                                    updater.RunUpdateEXE();
                                                    tempDisp.Dispose();
                                                }
                                            });
                                    }
                                }
                            }).DisposeWith(disposables);
                    // let the Updater UI have control until its ready
                }
                else if (await ServiceManager.Network.HasInternet())
                {
                    // Reached only when the tray app is not running and a connection exists; the
                    // user is told to reinstall and the session closes.
                    _ = MessageBox.Show("Reactiv TrayApp is not running - Please reinstall Reactiv SUITE");
                    ViewModel?.Session.Close();
                }
                else if (ViewModel != null)
                {
                    // Offline, the busy indicator is simply cleared.
                    ViewModel.ShowBusy = false;
                }
            });
        }

        #region IDisposable Support

        /// <summary>
        /// Set by the first Dispose(bool) call; later calls change nothing.
        /// </summary>
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            // Minimizes the application's main window, not just this control.
            MetroWindowHelper.Minimize(Application.Current.MainWindow);
        }

        private void ActivationDialog_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any mouse press on the dialog brings the main window to the front, if there is one.
            Application.Current?.MainWindow?.Activate();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Code for navigating to the link.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            // Marks the navigation handled, so the hyperlink does not try to navigate inside WPF
            // after the shell has opened the URI.
            e.Handled = true;
        }
    }
}

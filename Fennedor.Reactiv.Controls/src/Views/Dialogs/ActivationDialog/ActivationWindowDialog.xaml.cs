/*
 * Hosts the activation wizard as a modal window. It scales its size against a 1920x1080 reference,
 * attaches the on-screen keyboard when loaded and releases it when closed. It listens for the view
 * model's ActivationCompleted from Loaded until completion or Closed, and completion closes the
 * window. While the wizard is unfinished, Closing is cancelled and the user is asked to confirm; a
 * No or Cancel answer shuts the application down. ShowDialog(owner) sends an open/closed state
 * message on the MessageBus around the modal call, and minimizing this window also minimizes the
 * main window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using Splat;
using Fennedor.Events;
using Fennedor.Reactiv.Controls.Services;
using Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog;
using Fennedor.Reactiv.Views.Dialogs;
using Fennedor.Helpers;
using System.Security.Cryptography.X509Certificates;
using Fennedor.Services;
using Fennedor.Reactiv.Controls.Views.Dialogs;
using Fennedor.Interfaces;
using ReactiveUI;
using Fennedor.Extensions;

namespace Fennedor.Reactiv.Views.Dialogs.ActivationDialog
{
    public partial class ActivationWindowDialog : Window, IActivationWindowService
    {
        public ActivationWindowDialog()
        {
            InitializeComponent();

            // Get scale based on 1920x1080
            var widthScale = Screen.RootAppWindowResolution.Width / 1920d;
            var heightScale = Screen.RootAppWindowResolution.Height / 1080d;
            // Taking the smaller ratio keeps the aspect ratio, e.g. 2560x1080 gives 1.333 and 1.0,
            // so the scale is 1.0.
            var scale = Math.Min(widthScale, heightScale);

            // The XAML size is first divided by the root window scale, then multiplied by the
            // resolution ratio.
            Width = (Width / Screen.RootAppWindowScale) * scale;
            Height = (Height / Screen.RootAppWindowScale) * scale;
            
            Closing += ActivationWindowDialog_Closing;
            Closed += ActivationWindowDialog_Closed;
            Loaded += ActivationWindowDialog_Loaded;
            StateChanged += ActivationWindowDialog_StateChanged;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
        }


        private void ActivationWindowDialog_Closed(object sender, EventArgs e)
        {
            if (DataContext is ActivationWindowDialogViewModel vm)
            {
                // Removing the handler here covers windows closed without completion; removing one
                // that is already gone does nothing.
                vm.ActivationCompleted -= Vm_ActivationCompleted;
            }

            StateChanged -= ActivationWindowDialog_StateChanged;

            try
            {
                var osk = Locator.Current.GetService<OnScreenKeyboardService>();
                // Hands keyboard ownership back once this window is gone; any failure here is
                // ignored so closing still finishes.
                osk?.ResetOwner(false, false);
            }
            catch (Exception)
            {
            }
        }

        private void ActivationWindowDialog_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                var app = Application.Current;
                if (app == null)
                    return;

                var mainWindow = app.MainWindow;
                if (mainWindow == null)
                    return;

                // Minimizing the dialog alone would leave the main window showing, so the main
                // window is minimized with it.
                MetroWindowHelper.SetWindowState(mainWindow, MetroWindowState.Minimized);
            }
        }

        private void ActivationWindowDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Add the on-screen keyboard support
            var osk = Locator.Current.GetService<OnScreenKeyboardService>();
            osk.SetOwnerAndKeyboardView(this);

            var uiScaler = Locator.Current.GetService<IUIScaler>();
            // The reference size passed here works out to about 2953.8 by 1661.5.
            Screen.RescaleAfterWinowsDPIChange(Root, uiScaler.UIScale, 2560d * 1.153846153846154d, 1440d * 1.153846153846154d);

            if (DataContext is ActivationWindowDialogViewModel vm)
            {
                // The subscription is made on load, so the DataContext must already be an
                // ActivationWindowDialogViewModel by then.
                vm.ActivationCompleted += Vm_ActivationCompleted;
            }
        }

        private void Vm_ActivationCompleted(object sender, EventArgs e)
        {
            if (DataContext is ActivationWindowDialogViewModel vm)
            {
                // Unsubscribing first means a repeated completion event cannot call Close again.
                vm.ActivationCompleted -= Vm_ActivationCompleted;
            }

            // Close raises Closing, which prompts the user unless ActivationWizardCompleted is
            // true.
            Close();
        }

        private async void ActivationWindowDialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (DataContext is ActivationWindowDialogViewModel vm)
            {
                if (vm.ActivationWizardCompleted == false)
                {
                    //cancel closing
                    e.Cancel = true;

                    // Confirm this with the user
                    var service = Locator.Current.GetService<IStandardMessageBoxService>();
                    var result = await service.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure"), true);

                    // Any other answer leaves the window open, because the close has already been
                    // cancelled.
                    if (result == StandardMessageBoxResult.No || result == StandardMessageBoxResult.Cancel)
                    {
                        // Close app
                        Application.Current.Shutdown();
                    }
                }
                else
                {
                    //activation completed

                    vm.Dispose();
                }
            }
        }

        public bool? ShowDialog(Window owner)
        {
            Owner = owner;
            MessageBus.Current.SendMessage(new WindowDialogOpenStateEvent(true));
            var result = base.ShowDialog();
            // Runs only after the modal loop ends, that is, once the window has closed.
            MessageBus.Current.SendMessage(new WindowDialogOpenStateEvent(false));
            return result;
        }
    }
}

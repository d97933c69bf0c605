using System;
using System.Windows;
using FWInstaller.ViewModels;
using FWInstaller.Views;
using ReactiveUI;
using Splat;

namespace FWInstaller
{
    /// <summary>
    /// Registers the installer's services and views, then shows the wizard in the main window.
    /// The wizard's exit code becomes the process exit code.
    /// </summary>
    public partial class App : Application
    {
        private IDisposable registrations;
        private WizardViewModel wizard;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            registrations = FWInstallerCore.Register(true);

            var window = new Window { Title = "Firmware Installer", Width = 900, Height = 640 };
            wizard = new WizardViewModel(ApplySettingsRescanMode.External, () => string.Empty, exitCode =>
            {
                Shutdown(exitCode);
            });
            var view = (WizardView)Locator.Current.GetService<IViewFor<WizardViewModel>>();
            view.ViewModel = wizard;
            window.Content = view;
            MainWindow = window;
            window.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            wizard?.Dispose();
            registrations?.Dispose();
            base.OnExit(e);
        }
    }
}

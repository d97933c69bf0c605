/*
 * Registers the service with Windows installation tools: one installer describes the service and
 * sets it to start automatically, and a second runs it under the LocalSystem account. Once
 * installation completes, the desktop-interaction helper is applied to the same service name.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using Fennedor.Services.Tools.Common;

namespace Fennedor.Services.NetworkServices
{
    /// <summary>
    /// RunInstaller(true) lets installer tools such as InstallUtil discover and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class KeyboardInstaller : Installer
    {
        private IContainer components;

        public KeyboardInstaller()
        {
            InitializeComponent();

            // Setup and add options to the Service Installer.
            var serviceInstaller = new ServiceInstaller
            {
                ServiceName = "Reactiv_NetworkService",
                DisplayName = "Reactiv - Network Management Service",
                StartType = ServiceStartMode.Automatic,
                Description = "Allow users to upload text and files from their devices."
            };
            // This service name must match the ServiceName set in TheKeyboardService, or the
            // installed entry will not correspond to the running service.
            Installers.Add(serviceInstaller);

            // Setup and add options to the Process Installer.
            var processInstaller = new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem };
            Installers.Add(processInstaller);

            AfterInstall += (sender, e) => { ServiceHelpers.InteractWithDesktop(serviceInstaller.ServiceName); };
        }

        protected override void Dispose(bool disposing)
        {
            if(disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
        }
    }
}

using System.ComponentModel;
using System.ServiceProcess;

using Fennedor.Services.Tools.Internal.Settings;

namespace Fennedor.Services.ConfigServices
{
    /// <summary>
    /// The Windows service "Reactiv_ConfigurationService": serves configuration commands on its IPC
    /// port and hosts the automation server.
    /// </summary>
    public class ConfigService : ServiceBase
    {
        private IContainer components;

        public ConfigService()
        {
            InitializeComponent();
            ServiceName = ConfigSettings.ServiceName;
            EventLog.Source = ConfigSettings.EventLogSource;
        }

        protected override void OnStart(string[] args)
        {
            ConfigServiceManager.Instance.Start();
        }

        protected override void OnStop()
        {
            ConfigServiceManager.Instance.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ServiceName = ConfigSettings.ServiceName;
        }
    }

    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new ConfigService() });
        }
    }
}

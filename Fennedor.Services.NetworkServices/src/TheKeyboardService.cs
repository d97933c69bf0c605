/*
 * Windows service entry point. Main hands the service to the service control manager, and OnStart
 * starts the network manager on a background task that stays alive until OnStop clears its flag.
 * OnStop also stops the keyboard server and the manager.
 */
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Fennedor.Services.NetworkServices.Service;
using Fennedor.Services.NetworkServices.Services;

namespace Fennedor.Services.NetworkServices
{
    public class TheKeyboardService : ServiceBase
    {
        private bool runService;
        private IContainer components;

        public TheKeyboardService()
        {
            InitializeComponent();
            // Repeats the name set in InitializeComponent; it matches the name the installer
            // registers.
            ServiceName = "Reactiv_NetworkService";
            EventLog.Source = "Reactiv - Network Management Service";
        }

        protected override void OnStart(string[] args)
        {
            if(runService == false)
            {
                // OnStart returns at once, as the service control manager expects. Because
                // runService is set inside the task, it stays false until the task actually
                // starts.
                Task.Run(() =>
                {
                    runService = true;
                    NetworkServiceManager.Instance.StartAsync();
                    while(runService)
                    {
                        Thread.Sleep(1000);
                    }
                });
            }
        }

        protected override void OnStop()
        {
            runService = false;
            // The keyboard server is stopped directly here because NetworkServiceManager.Stop only
            // clears its own flag.
            HtmlKeyboardServer.Instance.Stop();
            NetworkServiceManager.Instance.Stop();
        }

        public static string ExePath => Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// Indexing [0] throws if the assembly carries no GuidAttribute.
        /// </summary>
        public static string AssemblyGuid => ((GuidAttribute) Assembly.GetExecutingAssembly()
                                                                       .GetCustomAttributes(typeof(GuidAttribute), true)[0]).Value;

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
            ServiceName = "Reactiv_NetworkService";
        }
    }

    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new TheKeyboardService() });
        }
    }
}

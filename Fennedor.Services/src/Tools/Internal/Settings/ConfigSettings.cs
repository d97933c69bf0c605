/*
 * Holds the fixed names, description, startup type and event log source for the configuration
 * Windows service, and reads its IPC port from machine settings, with 1543 as the fallback.
 * IsRunning checks the service's status by name. On Mono it goes through
 * ServiceControl.ServiceControlManager; elsewhere it uses a ServiceController under a lock.
 */
using System;
using System.ServiceProcess;
using Fennedor.Services.Tools.Helpers;
using Fennedor.Services.Tools.Settings;

namespace Fennedor.Services.Tools.Internal.Settings
{
    internal static class ConfigSettings
    {
        /// <summary>
        /// Because this is a computed property, the stored port is read again on each access rather
        /// than cached.
        /// </summary>
        public static int IpcPort => MachineSettings.GetInt(AppPortInfo.AppPortsPath, AppPortInfo.ConfigServicesPortName, 1543);
        public const int TimeoutTime = 20000;
        public const string ServiceDisplayName = "Reactiv - Configuration Service";
        public const string ServiceName = "Reactiv_ConfigurationService";
        public const string ServiceDescription = "Allow users to configure Reactiv services.";
        public const string ServiceStartupType = "Automatic";
        public const string EventLogSource = "Reactiv - Configuration Service";

        static readonly object lockObject = new object();

        public static bool IsRunning
        {
            get
            {
                // Mono's ServiceController throws NotImplementedException.
                if (Type.GetType("Mono.Runtime") != null)
                {
                    return ServiceControl.ServiceControlManager.IsRunning(ServiceName);
                }

                // The lock allows only one thread at a time to create and query a
                // ServiceController here.
                lock (lockObject)
                {
                    using (ServiceController serviceController = new ServiceController(ServiceName))
                    {
                        try
                        {
                            return serviceController.Status == ServiceControllerStatus.Running;
                        }
                        catch (InvalidOperationException)
                        {
                            // ServiceController.Status throws InvalidOperationException, for
                            // example when no service with this name exists, and that case is
                            // reported as not running.
                            return false;
                        }
                    }
                }
            }

        }
    }
}

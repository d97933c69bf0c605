using System;
using System.IO;

using Fennedor.Services.Tools.Common;
using Fennedor.Services.Tools.Settings;
using ServiceControl;

namespace Fennedor.Services.ConfigServices.Tools.ServiceTools
{
    /// <summary>
    /// Installs, starts, stops and removes the network service (Reactiv_NetworkService), whose
    /// program sits next to this service's.
    /// </summary>
    internal static class KeyboardService
    {
        public const string ExeName = "Fennedor.Services.NetworkServices.exe";

        public static string ExePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ExeName);

        public static void Install()
        {
            ServiceControlManager.Install(NetworkSettings.ServiceName, NetworkSettings.ServiceDisplayName, ExePath);
            // As the network service's own installer does after installing.
            ServiceHelpers.InteractWithDesktop(NetworkSettings.ServiceName);
        }

        public static void Start()
        {
            ServiceControlManager.Start(NetworkSettings.ServiceName);
        }

        public static void Stop()
        {
            ServiceControlManager.Stop(NetworkSettings.ServiceName);
        }

        public static void Uninstall()
        {
            ServiceControlManager.Uninstall(NetworkSettings.ServiceName);
        }
    }
}

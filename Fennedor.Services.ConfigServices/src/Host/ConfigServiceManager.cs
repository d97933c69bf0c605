using System;

using Fennedor.Services.ConfigServices.ServiceProviders;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using ZetaIpc.Runtime.Server;

namespace Fennedor.Services.ConfigServices
{
    /// <summary>
    /// Listens for "Service::Command:json" messages and hands each to the manager of its service
    /// type; the manager's serialized answer is the reply.
    /// </summary>
    internal class ConfigServiceManager
    {
        private IpcServer ipcServer;

        private ConfigServiceManager() { }

        public static ConfigServiceManager Instance { get; } = new ConfigServiceManager();

        public void Start()
        {
            ipcServer = new IpcServer();
            ipcServer.ReceivedRequest += RequestHandler;
            ipcServer.Start(ConfigServiceSettings.IpcPort);

            // Serve the automation config the app named before this service last stopped.
            string automationConfig = ConfigServiceSettings.AutomationConfigFile;
            if (!string.IsNullOrWhiteSpace(automationConfig))
            {
                AutomationHost.Instance.SetConfigFile(automationConfig);
            }
        }

        public void Stop()
        {
            ipcServer?.Stop();
            ipcServer = null;
            AutomationHost.Instance.Stop();
        }

        internal static string ExecuteCommand(string request)
        {
            (ConfigServiceType serviceType, string data) = IpcManager.ConfigService.Decode(request);
            switch (serviceType)
            {
                case ConfigServiceType.Config:
                    return ConfigManager.ExecuteCommand(data);
                case ConfigServiceType.Hotspot:
                    return MobileHotspotManager.ExecuteCommand(data);
                case ConfigServiceType.Keyboard:
                    return KeyboardManager.ExecuteCommand(data);
                case ConfigServiceType.Network:
                    return NetworkManager.Instance.ExecuteCommand(data);
                case ConfigServiceType.Windows:
                    return WindowsManager.ExecuteCommand(data);
                case ConfigServiceType.Reactiv:
                    return ReactivManager.ExecuteCommand(data);
                case ConfigServiceType.TrayApp:
                    return TrayAppManager.ExecuteCommand(data);
                default:
                    throw new NotSupportedException($"Service for {serviceType} not implemented");
            }
        }

        private static void RequestHandler(object sender, ReceivedRequestEventArgs args)
        {
            try
            {
                args.Response = ExecuteCommand(args.Request);
            }
            catch (Exception ex)
            {
                // A message that does not decode, or a manager that throws, answers false.
                Logger.Config.LogError(ex, true);
                args.Response = Serialization.Serialize(false);
            }
            finally
            {
                args.Handled = true;
            }
        }
    }
}

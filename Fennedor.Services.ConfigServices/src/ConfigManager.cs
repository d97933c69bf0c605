using System;
using System.Reflection;

using Fennedor.Services.Tools.Enums.Config;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.ConfigIpc;

namespace Fennedor.Services.ConfigServices.ServiceProviders
{
    /// <summary>
    /// Commands about the service itself: ping, version, and the automation config file.
    /// </summary>
    internal class ConfigManager
    {
        private ConfigManager() { }

        public static string ExecuteCommand(string commandString)
        {
            try
            {
                (ConfigEnum command, string value) = IpcManager.ConfigService.Config.GetCommand(commandString);
                switch (command)
                {
                    case ConfigEnum.Ping:
                        return Serialization.Serialize(true);
                    case ConfigEnum.GetVersion:
                        return Serialization.Serialize(Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    case ConfigEnum.AutomationConfigFile:
                        return Serialization.Serialize(AutomationHost.Instance.SetConfigFile(Serialization.Deserialize<string>(value)));
                    default:
                        Logger.Config.LogError($"Service for {command} not implimented");
                        return Serialization.Serialize(false);
                }
            }
            catch (Exception ex)
            {
                Logger.Config.LogError(ex, true);
                return Serialization.Serialize(false);
            }
        }
    }
}

using System;

using Fennedor.Services.Tools.Enums.Config;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.ConfigIpc;

namespace Fennedor.Services.ConfigServices.ServiceProviders
{
    /// <summary>
    /// Reactiv app settings kept by the service (RegestryServicePaths.Reactiv). A Get answers the
    /// value, a Set answers true once stored.
    /// </summary>
    internal class ReactivManager
    {
        private ReactivManager() { }

        public static string ExecuteCommand(string commandString)
        {
            try
            {
                (ReactivConfigEnum command, string value) = IpcManager.ConfigService.Reactiv.GetCommand(commandString);
                switch (command)
                {
                    case ReactivConfigEnum.GetCurrentVersionPath:
                        return Serialization.Serialize(RegestryServicePaths.Reactiv.AppPath);
                    case ReactivConfigEnum.AppPath_Set:
                        RegestryServicePaths.Reactiv.AppPath = Serialization.Deserialize<string>(value);
                        return Serialization.Serialize(true);
                    case ReactivConfigEnum.AdminPassword_Get:
                        return Serialization.Serialize(RegestryServicePaths.Reactiv.AdminPassword);
                    case ReactivConfigEnum.AdminPassword_Set:
                        RegestryServicePaths.Reactiv.AdminPassword = Serialization.Deserialize<string>(value);
                        return Serialization.Serialize(true);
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

using System;

using Fennedor.Services.Models;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using Fennedor.Services.Tools.Internal.Enums.Config;

namespace Fennedor.Services.ConfigServices.ServiceProviders
{
    /// <summary>
    /// Tray app settings kept by the service: kiosk mode and the app it keeps running.
    /// </summary>
    internal class TrayAppManager
    {
        private TrayAppManager() { }

        public static string ExecuteCommand(string commandString)
        {
            try
            {
                (TrayAppConfigEnum command, string value) = IpcManager.ConfigService.TrayApp.GetCommand(commandString);
                switch (command)
                {
                    case TrayAppConfigEnum.KioskMode_Get:
                        return Serialization.Serialize(RegestryServicePaths.Reactiv.IsInKioskMode);
                    case TrayAppConfigEnum.SaveConfig:
                        KioskModeModel settings = Serialization.Deserialize<KioskModeModel>(value, null);
                        if (settings == null)
                        {
                            return Serialization.Serialize(false);
                        }

                        RegestryServicePaths.Reactiv.IsInKioskMode = settings.KioskMode;
                        // The app the tray keeps running in kiosk mode (GetCurrentVersionPath).
                        RegestryServicePaths.Reactiv.AppPath = settings.ReactivFilePath;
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

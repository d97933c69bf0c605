/*
 * Turns a keyboard config command string into a call on KeyboardService and answers with a
 * serialized boolean. GetCommand splits the string into a command enum and a value, and the value
 * is discarded because none of the four actions takes an argument. Install, Start, Stop and
 * Uninstall report true once their call returns. An unknown command, or any exception from parsing
 * or the service call, is logged and reported as false.
 */
using System;

using Fennedor.Services.ConfigServices.Tools.ServiceTools;
using Fennedor.Services.Tools.Enums.Config;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.ConfigIpc;

namespace Fennedor.Services.ConfigServices.ServiceProviders
{
    public class KeyboardManager
    {
        /// <summary>
        /// The constructor is private, so nothing creates an instance and ExecuteCommand is only
        /// reached statically.
        /// </summary>
        private KeyboardManager() { }

        internal static string ExecuteCommand(string commandString)
        {
            try
            {
                (KeyboardConfigEnum command, _) = IpcManager.ConfigService.Keyboard.GetCommand(commandString);
                switch (command)
                {
                    case KeyboardConfigEnum.Install:
                        KeyboardService.Install();
                        return Serialization.Serialize(true);
                    case KeyboardConfigEnum.Start:
                        KeyboardService.Start();
                        return Serialization.Serialize(true);
                    case KeyboardConfigEnum.Stop:
                        KeyboardService.Stop();
                        return Serialization.Serialize(true);
                    case KeyboardConfigEnum.Uninstall:
                        KeyboardService.Uninstall();
                        return Serialization.Serialize(true);
                    // Unknown and any enum value without a case share this path, so new enum
                    // members answer false until a case is added.
                    case KeyboardConfigEnum.Unknown:
                    default:
                        Logger.Config.LogError($"Service for {command} not implimented");
                        return Serialization.Serialize(false);
                }
            }
            catch (Exception ex)
            {

                // Catching everything here means the caller always gets a serialized answer
                // instead of an exception.
                Logger.Config.LogError(ex, true);
                return Serialization.Serialize(false);
            }
        }
    }
}

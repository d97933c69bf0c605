/*
 * Applies hosted-network (mobile hotspot) settings by running netsh commands through
 * PowerShellTools.RunPsCommand. ExecuteCommand parses the command string into an enum and a value
 * that is itself serialized. It deserializes that value as a string or a bool, depending on the
 * command, and passes it to one of three private setters. The setters return whatever boolean
 * RunPsCommand reports, and that is serialized back to the caller. Text arguments are wrapped as
 * single-quoted PowerShell literals, so a name or password reaches netsh as one token. Unknown
 * commands and exceptions are logged and answered with false.
 */
using System;
using System.Management.Automation.Language;

using Fennedor.Services.Tools.Enums.Config;
using Fennedor.Services.Tools.Helpers;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.ConfigIpc;

namespace Fennedor.Services.ConfigServices.ServiceProviders
{
    class MobileHotspotManager
    {
        private MobileHotspotManager() { }

        public static string ExecuteCommand(string commandString)
        {
            try
            {
                (HotspotConfigEnum command, string value) = IpcManager.ConfigService.Hotspot.GetCommand(commandString);

                switch (command)
                {
                    case HotspotConfigEnum.SetName:
                        // A value that does not deserialize as the expected type throws here and
                        // ends in the catch block as false.
                        return Serialization.Serialize(SetHotspotName(Serialization.Deserialize<string>(value)));
                    case HotspotConfigEnum.SetPassword:
                        return Serialization.Serialize(SetPassword(Serialization.Deserialize<string>(value)));
                    case HotspotConfigEnum.SetShareConnection:
                        return Serialization.Serialize(SetShareConnection(Serialization.Deserialize<bool>(value)));
                    case HotspotConfigEnum.Unknown:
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

        /// <summary>
        /// Builds a single-quoted literal in which embedded quotes are doubled, e.g. it's becomes
        /// 'it''s', and null becomes ''.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "'" + CodeGeneration.EscapeSingleQuotedStringContent(value ?? string.Empty) + "'";
        }

        private static bool SetHotspotName(string name)
        {
            return PowerShellTools.RunPsCommand(
                "netsh wlan set hostednetwork ssid=" + QuoteArgument(name));
        }

        private static bool SetPassword(string password)
        {
            return PowerShellTools.RunPsCommand(
                "netsh wlan set hostednetwork key=" + QuoteArgument(password));
        }

        /// <summary>
        /// true allows the hosted network and then starts it, and false disallows it and then stops
        /// it. The two netsh calls are joined with ';' so they run as one script in a single
        /// RunPsCommand call, in that order.
        /// </summary>
        private static bool SetShareConnection(bool value)
        {
            if (value)
            {
                return PowerShellTools.RunPsCommand(
                    "netsh wlan set hostednetwork mode=allow;" +
                    "netsh wlan start hostednetwork");
            }
            else
            {
                return PowerShellTools.RunPsCommand(
                    "netsh wlan set hostednetwork mode=disallow;" +
                    "netsh wlan stop hostednetwork");
            }
        }
    }
}

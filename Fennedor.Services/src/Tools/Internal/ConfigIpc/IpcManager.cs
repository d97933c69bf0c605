/*
 * Builds, sends and parses the text messages that travel over ZetaIpc clients to three local
 * targets: the configuration service, the tray application and the network service. Each send
 * takes that target's lock, creates a new IpcClient on the target's port, serializes the payload
 * and turns the reply into RES through Common.Serialization, returning defaultRes when anything
 * throws. Configuration messages carry a two-level header, "Service::Command:payload", which a
 * receiver unpacks with ConfigService.Decode and then the matching nested GetCommand. Tray
 * messages are plain "Command:payload", and network messages have that same shape passed through
 * DataConverter.Base64Encode. In the code shown, the tray port is chosen only in the IsIWB setter.
 */
using System;
using ZetaIpc.Runtime.Client;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.Tools.Helpers;

using TrayAppInfo = Fennedor.Services.Tools.Helpers.TrayAppInfo;
using Fennedor.Services.Tools.Internal.Enums.Config;
using Fennedor.Services.Tools.Enums.Config;
using Fennedor.Services.Tools.Internal.Settings;
using Fennedor.Services.Tools.Settings;
using System.Net;

namespace Fennedor.Services.Tools.Internal.ConfigIpc
{
    /// <summary>
    /// Static entry point for all local IPC traffic, grouped by target: the configuration service,
    /// the tray application and the network service.
    /// </summary>
    internal class IpcManager
    {
        /// <summary>
        /// Starts as false without the setter having run, so reading IsIWB as false does not mean
        /// the PRO port has been chosen.
        /// </summary>
        private static bool _IsIWB;
        /// <summary>
        /// Setting this also picks the tray application's IPC port, so it must be assigned before
        /// any TrayApp message is sent.
        /// </summary>
        public static bool IsIWB
        {
            get
            {
                return _IsIWB;
            }

            set
            {
                _IsIWB = value;
                // The getter here reads the value just stored. Assigning the same value again
                // simply writes the same port again.
                TrayApp.SysTrayIpcPort = IsIWB ? TrayAppInfo.IWB.PortNumIWB : TrayAppInfo.PRO.PortNumPRO;
            }
        }

        public class ConfigService
        {
            /// <summary>
            /// This lock is shared by every nested configuration class through SendIpcMessage. A
            /// slow reply therefore holds up all configuration-service sends from all threads, but
            /// not tray or network sends, which have their own locks.
            /// </summary>
            private static readonly object sendIpcLock = new object();

            /// <summary>
            /// Splits "Type::rest" at the first "::". Input without "::" makes IndexOf return -1
            /// and Substring throw, and an unknown type name throws NotSupportedException.
            /// </summary>
            public static (ConfigServiceType ServiceType, string Data) Decode(string encodedString)
            {
                // Example: "Keyboard::Cmd:42" gives index 8, so serviceType is "Keyboard" and data
                // is "Cmd:42". That data is what the matching nested GetCommand expects.
                var separatorIndex = encodedString.IndexOf("::");
                var serviceType = encodedString.Substring(0, separatorIndex);
                var data = encodedString.Substring(separatorIndex + 2);
                // Enum.TryParse is case-sensitive here and also accepts a numeric string. A header
                // such as "3::..." parses to the value 3 even if no member has that value.
                if (Enum.TryParse(serviceType, out ConfigServiceType configServiceType))
                {
                    return (configServiceType, data);
                }
                else
                {
                    throw new NotSupportedException("Error parsing: " + encodedString);
                }
            }

            /// <summary>
            /// Every configuration-service message goes through here, one at a time under the lock,
            /// with a fresh client each call. Any failure, including a bad reply, yields
            /// defaultRes, so callers cannot tell "unreachable" from a real default answer.
            /// </summary>
            private static RES SendIpcMessage<RES>(string message, RES defaultRes)
            {
                lock (sendIpcLock)
                {
                    try
                    {
                        // No connection is reused: each message builds and initializes its own
                        // client.
                        var client = new IpcClient();
                        // IpcPort is a computed property that reads the machine setting on every
                        // call, so a changed port takes effect on the next message.
                        client.Initialize(ConfigSettings.IpcPort);
                        var res = client.Send(message);

                        return Common.Serialization.Deserialize(res, defaultRes);
                    }
                    catch (System.Net.WebException)
                    {
                        return defaultRes;
                    }
                    catch (ZetaIpc.Runtime.Client.IpcClientException)
                    {
                        return defaultRes;
                    }
                    catch (Exception)
                    {
                        // No exception leaves this method and nothing is logged here, unlike
                        // NetworkService. A caller that needs to tell failure apart must pick a
                        // defaultRes that a real reply cannot produce.
                        return defaultRes;
                    }
                }
            }

            /// <summary>
            /// Config and each sibling below (Reactiv, Hotspot, Keyboard, Network, TrayApp,
            /// Windows) follow one pattern. The service prefix comes from its ConfigServiceType
            /// name and the command type is its own enum. GetCommand is the receiver-side inverse,
            /// applied to the Data that Decode returns.
            /// </summary>
            public static class Config
            {
                /// <summary>
                /// The enum is written by name through ToString, so the receiver's Enum.TryParse
                /// matches only if both sides use the same enum members.
                /// </summary>
                public static RES SendMessage<RES>(ConfigEnum command, RES defaultRes = default)
                {
                    // The wire format is "Service::Command:" with an empty payload. The receiver
                    // first splits on "::" and then on the first ":", so the trailing colon must
                    // stay.
                    return SendIpcMessage($"{ConfigServiceType.Config}::{command}:", defaultRes);
                }

                /// <summary>
                /// The payload is serialized and appended after the first single colon, so it may
                /// itself contain colons.
                /// </summary>
                public static RES SendMessage<RES, T>(ConfigEnum command, T message, RES defaultRes = default)
                {
                    // Serialize runs while the string is built, before SendIpcMessage and outside
                    // its try. An exception from serializing the message therefore reaches the
                    // caller instead of becoming defaultRes.
                    return SendIpcMessage($"{ConfigServiceType.Config}::{command}:{Common.Serialization.Serialize(message)}", defaultRes);
                }

                /// <summary>
                /// Splits at the first ":" only. A string without ":" throws from Substring, and an
                /// unknown name throws NotSupportedException with that name.
                /// </summary>
                public static (ConfigEnum Action, string Data) GetCommand(string encodedString)
                {
                    // Example: "Cmd:a:b" gives index 3, action "Cmd" and data "a:b". "Cmd:" gives
                    // data "", which is what the one-argument SendMessage produces.
                    var separatorIndex = encodedString.IndexOf(":");
                    var action = encodedString.Substring(0, separatorIndex);
                    var data = encodedString.Substring(separatorIndex + 1);
                    // Name matching is case-sensitive, and a numeric action string parses even
                    // when no member has that value.
                    if (Enum.TryParse(action, out ConfigEnum command))
                    {
                        return (command, data);
                    }
                    else
                    {
                        throw new NotSupportedException(action);
                    }
                }
            }

            /// <summary>
            /// Uses the Reactiv prefix and ReactivConfigEnum commands; otherwise it behaves exactly
            /// as Config.
            /// </summary>
            public static class Reactiv
            {
                public static RES SendMessage<RES>(ReactivConfigEnum command, RES defaultRes = default)
                {
                    // No payload follows the colon, so the receiver's Data is the empty string.
                    return SendIpcMessage($"{ConfigServiceType.Reactiv}::{command}:", defaultRes);
                }

                public static RES SendMessage<RES, T>(ReactivConfigEnum command, T message, RES defaultRes = default)
                {
                    return SendIpcMessage($"{ConfigServiceType.Reactiv}::{command}:{Common.Serialization.Serialize(message)}", defaultRes);
                }

                public static (ReactivConfigEnum Action, string Data) GetCommand(string encodedString)
                {
                    var separatorIndex = encodedString.IndexOf(":");
                    var action = encodedString.Substring(0, separatorIndex);
                    var data = encodedString.Substring(separatorIndex + 1);
                    if (Enum.TryParse(action, out ReactivConfigEnum command))
                    {
                        return (command, data);
                    }
                    else
                    {
                        throw new NotSupportedException(action);
                    }
                }
            }

            /// <summary>
            /// Hotspot variant: the prefix is Hotspot and the commands are HotspotConfigEnum
            /// values, with the same empty-payload and serialization rules as Config.
            /// </summary>
            public static class Hotspot
            {
                public static RES SendMessage<RES>(HotspotConfigEnum command, RES defaultRes = default)
                {
                    return SendIpcMessage($"{ConfigServiceType.Hotspot}::{command}:", defaultRes);
                }

                public static RES SendMessage<RES, T>(HotspotConfigEnum command, T message, RES defaultRes = default)
                {
                    return SendIpcMessage($"{ConfigServiceType.Hotspot}::{command}:{Common.Serialization.Serialize(message)}", defaultRes);
                }

                public static (HotspotConfigEnum Action, string Data) GetCommand(string encodedString)
                {
                    var separatorIndex = encodedString.IndexOf(":");
                    var action = encodedString.Substring(0, separatorIndex);
                    var data = encodedString.Substring(separatorIndex + 1);
                    if (Enum.TryParse(action, out HotspotConfigEnum command))
                    {
                        return (command, data);
                    }
                    else
                    {
                        throw new NotSupportedException(action);
                    }
                }
            }

            /// <summary>
            /// Keyboard variant for the configuration service. It is separate from NetworkService,
            /// whose command type is Internal.Enums.KeyboardEnum.
            /// </summary>
            public static class Keyboard
            {
                public static RES SendMessage<RES>(KeyboardConfigEnum command, RES defaultRes = default)
                {
                    return SendIpcMessage($"{ConfigServiceType.Keyboard}::{command}:", defaultRes);
                }

                public static RES SendMessage<RES, T>(KeyboardConfigEnum command, T message, RES defaultRes = default)
                {
                    return SendIpcMessage($"{ConfigServiceType.Keyboard}::{command}:{Common.Serialization.Serialize(message)}", defaultRes);
                }

                public static (KeyboardConfigEnum Action, string Data) GetCommand(string encodedString)
                {
                    var separatorIndex = encodedString.IndexOf(":");
                    var action = encodedString.Substring(0, separatorIndex);
                    var data = encodedString.Substring(separatorIndex + 1);
                    if (Enum.TryParse(action, out KeyboardConfigEnum command))
                    {
                        return (command, data);
                    }
                    else
                    {
                        throw new NotSupportedException(action);
                    }
                }
            }

            /// <summary>
            /// Network variant on the configuration service port, not on NetworkSettings.IpcPort.
            /// These messages reach the configuration service, not the network service.
            /// </summary>
            public static class Network
            {
                public static RES SendMessage<RES>(NetworkConfigEnum command, RES defaultRes = default)
                {
                    return SendIpcMessage($"{ConfigServiceType.Network}::{command}:", defaultRes);
                }

                public static RES SendMessage<RES, T>(NetworkConfigEnum command, T message, RES defaultRes = default)
                {
                    return SendIpcMessage($"{ConfigServiceType.Network}::{command}:{Common.Serialization.Serialize(message)}", defaultRes);
                }

                public static (NetworkConfigEnum Action, string Data) GetCommand(string encodedString)
                {
                    var separatorIndex = encodedString.IndexOf(":");
                    var action = encodedString.Substring(0, separatorIndex);
                    var data = encodedString.Substring(separatorIndex + 1);
                    if (Enum.TryParse(action, out NetworkConfigEnum command))
                    {
                        return (command, data);
                    }
                    else
                    {
                        throw new NotSupportedException(action);
                    }
                }
            }

            /// <summary>
            /// Unlike the outer IpcManager.TrayApp, this class sends through the configuration
            /// service on ConfigSettings.IpcPort, using TrayAppConfigEnum and a "TrayApp::" prefix.
            /// It does not go directly to the tray's port.
            /// </summary>
            public static class TrayApp
            {
                public static RES SendMessage<RES>(Internal.Enums.Config.TrayAppConfigEnum command, RES defaultRes = default)
                {
                    // The empty payload leaves Data as "" once the receiver has run Decode and
                    // GetCommand.
                    return SendIpcMessage($"{ConfigServiceType.TrayApp}::{command}:", defaultRes);
                }

                public static RES SendMessage<RES, T>(Internal.Enums.Config.TrayAppConfigEnum command, T message, RES defaultRes = default)
                {
                    return SendIpcMessage($"{ConfigServiceType.TrayApp}::{command}:{Common.Serialization.Serialize(message)}", defaultRes);
                }

                public static (Internal.Enums.Config.TrayAppConfigEnum Action, string Data) GetCommand(string encodedString)
                {
                    var separatorIndex = encodedString.IndexOf(":");
                    var action = encodedString.Substring(0, separatorIndex);
                    var data = encodedString.Substring(separatorIndex + 1);
                    if (Enum.TryParse(action, out Internal.Enums.Config.TrayAppConfigEnum command))
                    {
                        return (command, data);
                    }
                    else
                    {
                        throw new NotSupportedException(action);
                    }
                }
            }

            /// <summary>
            /// Windows variant: the prefix is Windows and the commands are WindowsConfigEnum
            /// values, sent and parsed the same way as the others.
            /// </summary>
            public static class Windows
            {
                public static RES SendMessage<RES>(WindowsConfigEnum command, RES defaultRes = default)
                {
                    return SendIpcMessage($"{ConfigServiceType.Windows}::{command}:", defaultRes);
                }

                public static RES SendMessage<RES, T>(WindowsConfigEnum command, T message, RES defaultRes = default)
                {
                    return SendIpcMessage($"{ConfigServiceType.Windows}::{command}:{Common.Serialization.Serialize(message)}", defaultRes);
                }

                public static (WindowsConfigEnum Action, string Data) GetCommand(string encodedString)
                {
                    var separatorIndex = encodedString.IndexOf(":");
                    var action = encodedString.Substring(0, separatorIndex);
                    var data = encodedString.Substring(separatorIndex + 1);
                    if (Enum.TryParse(action, out WindowsConfigEnum command))
                    {
                        return (command, data);
                    }
                    else
                    {
                        throw new NotSupportedException(action);
                    }
                }
            }
        }

        /// <summary>
        /// Talks directly to the tray application on SysTrayIpcPort, with its own lock, so tray
        /// sends do not wait behind configuration-service sends.
        /// </summary>
        public class TrayApp
        {
            /// <summary>
            /// Guards only tray sends. Concurrent tray messages run one after another, each with a
            /// fresh client.
            /// </summary>
            private static readonly object sendIpcLock = new object();
            /// <summary>
            /// Set only through IpcManager.IsIWB. It stays 0 until then, and sends to port 0 fail
            /// and return the default.
            /// </summary>
            internal static int SysTrayIpcPort;

            /// <summary>
            /// Sends an empty string as the payload, which serializes to whatever Serialize gives
            /// for "".
            /// </summary>
            public static RES SendMessage<RES>(TrayAppEnum command, RES defaultRes = default)
            {
                // Tray messages therefore always carry a serialized payload after the colon. The
                // one-argument configuration-service overloads instead end at the colon.
                return SendMessage(command, string.Empty, defaultRes);
            }

            /// <summary>
            /// Unlike the configuration service, there is no "Type::" prefix here; the tray
            /// application receives "Command:payload" directly.
            /// </summary>
            public static RES SendMessage<RES, T>(TrayAppEnum command, T message, RES defaultRes = default)
            {
                lock (sendIpcLock)
                {
                    try
                    {
                        // Serialization sits inside the try, so a payload that fails to serialize
                        // also yields defaultRes here, unlike the configuration-service overloads.
                        string data = $"{command}:{Common.Serialization.Serialize(message)}";
                        var client = new IpcClient();
                        // The port is read at send time, so changing IsIWB retargets the next tray
                        // message.
                        client.Initialize(SysTrayIpcPort);
                        var res = client.Send(data);

                        return Common.Serialization.Deserialize(res, defaultRes);
                    }
                    catch (System.Net.WebException)
                    {
                        return defaultRes;
                    }
                    catch (ZetaIpc.Runtime.Client.IpcClientException)
                    {
                        return defaultRes;
                    }
                    catch (Exception)
                    {
                        // Every failure returns defaultRes without logging. The tray being
                        // unavailable looks the same to the caller as a reply that deserializes to
                        // the default.
                        return defaultRes;
                    }
                }
            }

            #region get command
            /// <summary>
            /// Splits at the first ":". A missing colon throws from Substring, and an unknown
            /// command throws NotSupportedException.
            /// </summary>
            public static (TrayAppEnum Action, string Data) GetCommand(string encodedString)
            {
                var separatorIndex = encodedString.IndexOf(":");
                var action = encodedString.Substring(0, separatorIndex);
                var data = encodedString.Substring(separatorIndex + 1);
                // As elsewhere, the split happens at the first colon, so a payload may itself
                // contain colons. An empty payload gives Data "".
                if (Enum.TryParse(action, out TrayAppEnum command))
                {
                    return (command, data);
                }
                else
                {
                    throw new NotSupportedException(action);
                }

            }
            #endregion
        }

        /// <summary>
        /// Sends to the network service on NetworkSettings.IpcPort, using
        /// Internal.Enums.KeyboardEnum as its command type. It is the only target whose failures
        /// are logged.
        /// </summary>
        public class NetworkService
        {
            /// <summary>
            /// This lock is separate from the other two targets' locks, so network sends wait only
            /// for other network sends.
            /// </summary>
            private static readonly object sendIpcLock = new object();
            public static RES SendMessage<RES>(Internal.Enums.KeyboardEnum command, RES defaultRes = default)
            {
                // As with the tray, the one-argument form still sends Serialize("") as the
                // payload.
                return SendMessage(command, string.Empty, defaultRes);
            }

            /// <summary>
            /// This message is Base64-encoded before sending, unlike the other targets, so the
            /// receiver must decode it before GetCommand. Failures are logged and then return
            /// defaultRes.
            /// </summary>
            public static RES SendMessage<RES, T>(Internal.Enums.KeyboardEnum command, T message, RES defaultRes = default)
            {
                lock (sendIpcLock)
                {
                    try
                    {
                        // The whole "Command:payload" text, command name included, is encoded as
                        // one string, so the raw wire text cannot be split on ":" before decoding.
                        // Serializing and encoding are both inside the try.
                        string data = DataConverter.Base64Encode($"{command}:{Common.Serialization.Serialize(message)}");
                        var client = new IpcClient();
                        client.Initialize(NetworkSettings.IpcPort);
                        var res = client.Send(data);

                        return Common.Serialization.Deserialize(res, defaultRes);
                    }
                    catch (System.Net.WebException e)
                    {
                        Logger.Network.LogError(e, true);
                        return defaultRes;
                    }
                    catch (ZetaIpc.Runtime.Client.IpcClientException e)
                    {
                        Logger.Network.LogError(e, true);
                        return defaultRes;
                    }
                    catch (Exception e)
                    {
                        Logger.Network.LogError(e, true);
                        return defaultRes;
                    }
                }
            }

            /// <summary>
            /// Expects the already decoded "Command:payload" text. A missing colon or an unknown
            /// name throws.
            /// </summary>
            public static (Internal.Enums.KeyboardEnum Action, string Data) GetCommand(string encodedString)
            {
                // Example: the decoded text "Cmd:x:y" gives action "Cmd" and data "x:y".
                var separatorIndex = encodedString.IndexOf(":");
                var action = encodedString.Substring(0, separatorIndex);
                var data = encodedString.Substring(separatorIndex + 1);
                if (Enum.TryParse(action, out Internal.Enums.KeyboardEnum command))
                {
                    return (command, data);
                }
                else
                {
                    throw new NotSupportedException(action);
                }

            }
        }
    }
}

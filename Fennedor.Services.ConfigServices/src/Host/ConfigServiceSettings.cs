using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.Settings;

namespace Fennedor.Services.ConfigServices
{
    /// <summary>
    /// Settings of this service, stored like the other service settings under
    /// RegestryServiceTools.DefaultRootPath. A missing value reads as its default and is written back.
    /// </summary>
    internal static class ConfigServiceSettings
    {
        /// <summary>Port this service listens on for "Service::Command:json": the installer's AppPorts value the app sends to.</summary>
        public static int IpcPort => ConfigSettings.IpcPort;

        /// <summary>Port of the Reactiv app, where handled automation requests are forwarded.</summary>
        public static int ReactivAppIpcPort => ReactivSettings.IpcPort;

        public static int AutomationPort => RegestryServiceTools.GetValue("AutomationPort", MilaFen.Core.AutomationDefaults.Port);

        public static bool AutomationListenOnAllInterfaces => RegestryServiceTools.GetValue("AutomationListenOnAllInterfaces", true);

        /// <summary>The last config file the app named, so a restarted service serves it again.</summary>
        public static string AutomationConfigFile
        {
            get => RegestryServiceTools.GetValue("AutomationConfigFile", string.Empty);
            set => RegestryServiceTools.SetValue("AutomationConfigFile", value);
        }
    }
}

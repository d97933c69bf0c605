using Fennedor.Services.Tools.Internal.Enums.Config;
using Fennedor.Services.Tools.Helpers;
using Fennedor.Services.Tools.Settings;

namespace Fennedor.Services.Tools.Internal.Settings
{
    internal static class ReactivSettings
    {
        /// <summary>
        /// IPC port of the app: the installer's AppPorts value, 1545 when none is set.
        /// </summary>
        public static int IpcPort => MachineSettings.GetInt(AppPortInfo.AppPortsPath, AppPortInfo.ReactivPortName, 1545);
    }
}

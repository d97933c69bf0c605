using Fennedor.Services.Tools.Internal.Enums.Config;

namespace Fennedor.Services.Tools.Internal.Settings
{
    internal static class ReactivSettings
    {
        /// <summary>
        /// Fixed IPC port for this service.
        /// </summary>
        public static int IpcPort => 1545;
    }
}

/*
 * Holds a path and four port name strings as constants.
 */
namespace Fennedor.Services.Tools.Helpers
{
    public static class AppPortInfo
    {
        /// <summary>
        /// Const values are compiled into callers, so a change needs them rebuilt.
        /// </summary>
        public const string AppPortsPath = @"Software\Fennedor\Reactiv\AppPorts";
        public const string ReactivPortName = "ReactivPort";
        public const string TrayAppPortName = "TrayAppPort";
        public const string NetworkServicesPortName = "NetworkServicesPort";
        public const string ConfigServicesPortName = "ConfigServicesPort";

    }
}

/*
 * Three config commands with implicit values: Ping 0, AutomationConfigFile 2.
 */
namespace Fennedor.Services.Tools.Enums.Config
{
    internal enum ConfigEnum
    {
        Ping,
        GetVersion,
        AutomationConfigFile,
    }
}

/*
 * Seven service kinds valued 0 to 6; Config is the default.
 */
namespace Fennedor.Services.Tools.Internal.ConfigIpc
{
    internal enum ConfigServiceType
    {
        Config,
        Hotspot,
        Keyboard,
        Network,
        Windows,
        Reactiv,
        TrayApp
    }
}

/*
 * Hotspot settings commands valued 0 to 3; Unknown is last.
 */
namespace Fennedor.Services.Tools.Enums.Config
{
    internal enum HotspotConfigEnum
    {
        SetPassword,
        SetName,
        SetShareConnection,
        Unknown,
    }
}

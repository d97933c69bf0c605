/*
 * NotFound is 0, the default; later modes are numbered in declaration order.
 */
namespace ShadowSense.Services
{
    public enum DeviceMode : byte
    {
        NotFound,
        Normal,
        Dfu,
        Unnamed_Dfu,
        Unnamed_Old_Dfu,
        None,
        Recovery,
        Bootloader,
    }
}

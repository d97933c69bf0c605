/*
 * Connection states with explicit values; an unset field defaults to VlueNotSet.
 */
namespace Fennedor.Services.Tools.Enums
{
    public enum ShadowSenseConnectionEnum
    {
        VlueNotSet = 0,
        Connected = 1,
        NotPluggedIn = 2,
        FirmwareOutOfData = 3,
    }
}

/*
 * Four commands with implicit values 0 to 3, in declaration order.
 */
namespace Fennedor.Services.Tools.Enums.Config
{
    internal enum ReactivConfigEnum
    {
        GetCurrentVersionPath,
        AppPath_Set,
        AdminPassword_Get,
        AdminPassword_Set,
    }
}

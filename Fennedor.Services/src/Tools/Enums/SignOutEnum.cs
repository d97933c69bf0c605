/*
 * Four sign-out actions valued 0 to 3; SignOut is the default.
 */
namespace Fennedor.Services.Tools.Enums
{
    public enum SignOutEnum
    {
        SignOut,
        ShutDown,
        Restart,
        Hibernate
    }
}

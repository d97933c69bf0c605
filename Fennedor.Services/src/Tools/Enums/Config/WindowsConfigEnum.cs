/*
 * Names sixteen Windows operations with implicit values zero to fifteen, in declaration order.
 */
namespace Fennedor.Services.Tools.Enums.Config
{
    internal enum WindowsConfigEnum
    {
        OpenTabletPCSettings,
        LaunchWirelessDisplay,
        SetLockScreenImage,
        ResetLockScreenImage,
        LockWorkstation,
        DeleteItem,
        MoveItem,
        CheckEnvironmentVariable,
        SetEnvironmentVariable,
        SetFullPermissions,
        KillProcess,
        KillProcessWithDesc,
        WinShutDown,
        LaunchNotePad,
        SetOnScreenKeyboardPos,
        /// <summary>
        /// Adding new members after this one leaves existing values unchanged.
        /// </summary>
        AddAppToStartUp,
    }
}

/*
 * Names tray app messages and replies in one value space, zero through twenty-six.
 */
namespace Fennedor.Services.Tools.Enums
{
    public enum TrayAppEnum
    {
        GetKioskMode,
        ShutDown,
        ShowTray,
        SetReactivName,
        SignalReactivShutDown,
        TrayAppIsRunning,
        SendSettings,
        O365BoardSignIn,
        O365BoardEvents_Get,
        CalendarList_Get,
        ForgetAccounts,
        InitAppUpdater,
        CheckForUpdate,
        StartUpdateDownload,
        GetDownloadProgress,
        UpdateDownloadInProgress,
        AppUpdaterReady,
        TrayAppNotResponding,
        SetVersion,
        ShowNotification,
        SetUpdateSettings,
        KioskOff,
        Logoff,
        /// <summary>
        /// ShowSettings is 23; inserting above it shifts every later value, including the replies.
        /// </summary>
        ShowSettings,
        // Replies to StartUpdateDownload, and the caller's default.
        Started,
        NotStarted,
        Yes,
    }
}

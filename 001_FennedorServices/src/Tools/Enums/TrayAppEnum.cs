namespace Fennedor.Services.Tools.Enums
{
    /// <summary>
    /// Command codes shared between processes take implicit values from zero; add new members at
    /// the end so both sides keep the same numbers.
    /// </summary>
    public enum TrayAppEnum
    {
        GetKioskMode,
        ShutDown,
        ShowTrayApp,
        SetAppName,
        SignalReactivShutDown,
        Ping,
        SetKioskMode,
        O365BoardSignIn,
        O365BoardEvents_Get,
        CalendarList_Get,
        O365ForgetAccounts,
        InitAppUpdater,
        CheckForUpdate,
        StartUpdateDownload,
        GetDownloadProgress,
        UpdateDownloadInProgress,
        AppUpdaterReady,
        TrayAppNotResponding,
        SetReactivVersion,
        ShowNotification,
    }
}

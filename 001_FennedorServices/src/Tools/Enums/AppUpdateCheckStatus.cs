namespace Fennedor.Services.Tools.Enums
{
    /// <summary>
    /// Outcome of an update check. The app compares these by name (ToString), so every member
    /// keeps a name of its own, except UpdateNeeded, which is the tray's name for UpdateFound.
    /// </summary>
    public enum AppUpdateCheckStatus
    {
        Now,
        UpdateFound,
        NoUpdateFound,
        NoUpdateSet,
        UpdateCheckFailed,
        ErrorRetreivingUpdate,
        NoUpdateNeeded,
        UnableToCheckForUpdate,
        CouldNotGetAppVersions,
        NoUserLicences,
        AppVersionsListIsEmpty,
        CouldNotDetermineAppVersion,
        UploadAlreadyInProgress,
        VersionEncodeFormatError,
        VersionIsUpToDate,
        VersionIsHigherThanCurrent,
        VersionFileNotFound,
        RemoteFailedToRespond,
        DownloadFileNotFound,
        UpdateNeeded = UpdateFound,
    }
}

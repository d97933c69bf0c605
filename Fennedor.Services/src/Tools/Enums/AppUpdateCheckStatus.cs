namespace Fennedor.Services.Tools.Enums
{
    /// <summary>
    /// Outcome of an update check, one name each. The tray answers CheckForUpdate with the
    /// installer's file name when an update is found, else with NoUpdateFound, UpdateCheckFailed or
    /// ErrorRetreivingUpdate; the app compares these by name (ToString). UnableToCheckForUpdate is the
    /// app's name for no answer, UploadAlreadyInProgress for a found update whose download did not
    /// start.
    /// </summary>
    public enum AppUpdateCheckStatus
    {
        UpdateFound,
        NoUpdateFound,
        NoUpdateSet,
        UpdateCheckFailed,
        ErrorRetreivingUpdate,
        UnableToCheckForUpdate,
        UploadAlreadyInProgress,
    }
}

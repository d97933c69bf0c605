namespace Fennedor.Services.Tools.Enums
{
    /// <summary>
    /// State of a calendar refresh. OK, Error, EncounteredError and NeedsSignIn are the names the
    /// app's views use for Success, Failed and SignedOut.
    /// </summary>
    public enum RefreshStatusEnum
    {
        Refreshing,
        Success,
        NoEvents,
        NoChanges,
        Failed,
        ServerDown,
        SignedOut,
        OK = Success,
        Error = Failed,
        EncounteredError = Failed,
        NeedsSignIn = SignedOut,
    }
}

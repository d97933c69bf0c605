namespace Fennedor.Services.Tools.Enums
{
    /// <summary>
    /// Stage of the tray application's update download, reported to the app with the progress.
    /// </summary>
    public enum DownloadStatusEnum
    {
        NoCheck,
        NotStarted,
        Downloading,
        Locked,
        Reset,
    }
}

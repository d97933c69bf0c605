using System;
using System.Threading.Tasks;
using Fennedor.Services.Tools.Models;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// The app's software update (AppUpdater): checks for a new version, downloads it through the
    /// tray app and runs the installer.
    /// </summary>
    public interface IAppUpdater
    {
        Task<string> CheckAndStartSoftwareUpdate(bool showDownloadDialog = false);

        Task AskUserToStartUpdate();

        void RunUpdateEXE();

        bool StartDownload();

        IObservable<bool> UpdateDownloadComplete { get; }

        IObservable<UploadStatusModel> DownloadProgress { get; }

        IObservable<bool> RequestWait { get; }

        string VersionStr { get; }

        string NewUpdateFileName { get; }

        string NewUpdateFilePath { get; }
    }
}

using Fennedor.Services.Tools.Enums.Config;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using Fennedor.Services.Tools.Models;

namespace Fennedor.Services.WindowsServices.ServiceHelpers
{
    /// <summary>
    /// 
    /// </summary>
    public class FileIOService
    {
        /// <summary>
        /// Only this assembly creates it; ServiceManager exposes the single shared instance.
        /// </summary>
        internal FileIOService() { }

        /// <summary>
        /// Moves a file from source to destination or remote
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dest"></param>
        /// <returns></returns>
        public bool Move(string source, string dest, bool contentsOnly)
        {
            // Every operation here is forwarded to the config service over IPC; this class touches
            // no files itself, and the returned bool is the service's reply. contentsOnly is
            // passed on unchanged.
            var fileData = new FileCopyData() { ContentsOnly = contentsOnly, DestinationFolder = dest, Source = source };
            return IpcManager.ConfigService.Windows.SendMessage<bool, FileCopyData>(WindowsConfigEnum.MoveItem, fileData, false);
        }

        /// <summary>
        /// Deletes the content of the given folder
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        public bool DeleteFolder(string folderPath)
        {
            return IpcManager.ConfigService.Windows.SendMessage<bool, string>(WindowsConfigEnum.DeleteItem, folderPath, false);
        }

        /// <summary>
        /// Deletes the given file
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool DeleteFile(string filePath)
        {
            return IpcManager.ConfigService.Windows.SendMessage<bool, string>(WindowsConfigEnum.DeleteItem, filePath, false);
        }

        /// <summary>
        /// Sets full permissions to the file with the given path
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool SetFullPermissions(string filePath)
        {
            return IpcManager.ConfigService.Windows.SendMessage<bool, string>(WindowsConfigEnum.SetFullPermissions, filePath, false);
        }
    }
}

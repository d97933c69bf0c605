using System;
using System.Collections.Generic;
using Fennedor.Services.Tools.Models;

namespace Fennedor.Services.Events
{
    /// <summary>
    /// Raised by KeyboardService.FileDownloadRequest with the file tree a device asks to download;
    /// the answer goes back through KeyboardService.PostApprovedFileList.
    /// </summary>
    public class FileDownloadRequestEventArgs : EventArgs
    {
        public List<FileDownloadModel> Files { get; set; }
        public string IPAddress { get; set; }
        public string UserName { get; set; }
    }
}

using System;

namespace Fennedor.Services.Events
{
    /// <summary>
    /// Raised by KeyboardService.FileUploaded; RootFolder holds the files one device uploaded.
    /// </summary>
    public class FileUploadEventArgs : EventArgs
    {
        public string RootFolder { get; set; }
        public string UserName { get; set; }
        public string IPAddress { get; set; }
    }
}

/*
 * A plain container for app-update data: a version string, blob storage connection details, a
 * version file name, a download location and a process name.
 */
using System;

namespace Fennedor.Services.Tools.Models
{
    public class AppUpdateModel
    {
        public string Version { get; set; }

        public string BlobConnectionURL { get; set; }
        public string BlobAccountName { get; set; }
        public string BlobAccountKey { get; set; }
        public string BlobContainerName { get; set; }
        public string VersionFileName { get; set; }
        public string DownloadLocation { get; set; }
        public string ProcessName { get; set; }
    }
}

/*
 * Serializable request that pairs a list of FileDownloadDataModel nodes with a user name and an IP
 * address string.
 */
using Fennedor.Services.Tools.Models;
using System;
using System.Collections.Generic;

namespace Fennedor.Services.Tools.Internal.Models
{
    [Serializable]
    internal class FileDownloadRequestModel
    {
        public List<FileDownloadDataModel> Files { get; set; }
        public string UserName { get; set; }
        public string IPAddress { get; set; }
    }
}

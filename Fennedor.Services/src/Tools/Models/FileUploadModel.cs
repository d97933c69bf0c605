using System;

namespace Fennedor.Services.Tools.Models
{
    //model must be serialized and sent through ipc
    [Serializable]
    public class FileUploadModel
    {
        public string RootFolder { get; set; }
        public string UserName { get; set; }
        public string IPAddress { get; set; }
    }
}

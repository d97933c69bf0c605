using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ZetaIpc.Runtime.Client;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.Models;
using Fennedor.Services.Tools.Internal.Models.ServerData;
using Fennedor.Services.Tools.Internal.Settings;
using Fennedor.Services.Tools.Models;
using Fennedor.Services.Tools.Settings;

namespace Fennedor.Services.NetworkServices.Services
{
    /// <summary>
    /// Files between phones and the app. Uploads are written to the temp upload folder and moved,
    /// once complete, into a folder of their own under the upload root, which is then reported to
    /// the app (FileUploaded). A download request is passed to the app (DownloadFileList); the
    /// phone is answered with the name of the file the app approves (DownloadApprovedList_Set),
    /// or with nothing when it refuses or does not answer in time, and only approved files are
    /// served.
    /// </summary>
    internal class FileManager
    {
        public static FileManager Instance { get; } = new FileManager();

        public static readonly TimeSpan ApprovalTimeout = TimeSpan.FromMinutes(2);

        private readonly object approvalLock = new object();
        private TaskCompletionSource<List<FileDownloadDataModel>> pendingApproval;
        private List<FileDownloadDataModel> _ApprovedDownloadList = new List<FileDownloadDataModel>();

        private FileManager()
        {
        }

        /// <summary>
        /// The files the app allows to be downloaded; setting it also answers a waiting request.
        /// </summary>
        public List<FileDownloadDataModel> ApprovedDownloadList
        {
            get => _ApprovedDownloadList;
            set
            {
                lock (approvalLock)
                {
                    _ApprovedDownloadList = value ?? new List<FileDownloadDataModel>();
                    pendingApproval?.TrySetResult(_ApprovedDownloadList);
                    pendingApproval = null;
                }
            }
        }

        /// <summary>
        /// The body is the file's content; its name comes from the "fileName" query value.
        /// </summary>
        public void SaveFile(HttpListenerRequest request, string userName)
        {
            var fileName = Path.GetFileName(request.QueryString["fileName"] ?? string.Empty);
            if (!HtmlKeyboardServer.Instance.EnableFileTransfer || string.IsNullOrWhiteSpace(fileName))
            {
                return;
            }

            var uploadId = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var tempFolder = Path.Combine(NetworkSettings.FileUploadTempRoot, uploadId);
            var uploadFolder = Path.Combine(NetworkSettings.FileUploadRootFolder, uploadId);
            Directory.CreateDirectory(tempFolder);

            var tempFile = Path.Combine(tempFolder, fileName);
            using (var fileStream = File.Create(tempFile))
            {
                request.InputStream.CopyTo(fileStream);
            }

            Directory.CreateDirectory(NetworkSettings.FileUploadRootFolder);
            Directory.Move(tempFolder, uploadFolder);

            PostToApp(ReactivAppEnum.FileUploaded, new FileUploadModel
            {
                RootFolder = uploadFolder,
                UserName = userName,
                IPAddress = request.RemoteEndPoint?.Address.ToString()
            });
        }

        /// <summary>
        /// The body is the JSON list of the nodes the phone picked from filelist.json.
        /// </summary>
        public async Task RequestFileDownload(HttpListenerRequest request, HttpListenerResponse response, string userName)
        {
            string answer = string.Empty;
            if (HtmlKeyboardServer.Instance.EnableDownload)
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                {
                    body = reader.ReadToEnd();
                }
                var files = Serialization.Deserialize<List<FileDownloadDataModel>>(body, null);
                if (files != null && files.Count > 0)
                {
                    var approval = new TaskCompletionSource<List<FileDownloadDataModel>>();
                    lock (approvalLock)
                    {
                        pendingApproval?.TrySetResult(new List<FileDownloadDataModel>());
                        pendingApproval = approval;
                    }

                    PostToApp(ReactivAppEnum.DownloadFileList, new FileDownloadRequestModel
                    {
                        Files = files,
                        UserName = userName,
                        IPAddress = request.RemoteEndPoint?.Address.ToString()
                    });

                    if (await Task.WhenAny(approval.Task, Task.Delay(ApprovalTimeout)) == approval.Task)
                    {
                        answer = string.Join(",", approval.Task.Result.Select(GetApprovedFile).Where(File.Exists).Select(Path.GetFileName));
                    }
                }
            }

            var buffer = System.Text.Encoding.UTF8.GetBytes(answer);
            response.ContentLength64 = buffer.Length;
            response.OutputStream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Serves the approved file named by fileList; any other name is not found.
        /// </summary>
        public void ServeFiles(HttpListenerRequest request, HttpListenerResponse response, string fileList)
        {
            var wanted = Path.GetFileName(fileList ?? string.Empty);
            var path = HtmlKeyboardServer.Instance.EnableDownload
                ? ApprovedDownloadList.Select(GetApprovedFile).FirstOrDefault(p => string.Equals(Path.GetFileName(p), wanted, StringComparison.OrdinalIgnoreCase))
                : null;

            if (string.IsNullOrEmpty(wanted) || path == null || !File.Exists(path))
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                return;
            }

            response.ContentType = "application/octet-stream";
            response.AddHeader("Content-Disposition", "attachment; filename=\"" + Path.GetFileName(path) + "\"");
            using (var fileStream = File.OpenRead(path))
            {
                response.ContentLength64 = fileStream.Length;
                fileStream.CopyTo(response.OutputStream);
            }
        }

        /// <summary>
        /// An approved entry is either a prepared file (the app's temp zip, in Name) or a file
        /// node with its source path.
        /// </summary>
        private static string GetApprovedFile(FileDownloadDataModel item)
        {
            return item?.Data?.Path ?? item?.Name ?? string.Empty;
        }

        private static void PostToApp<T>(ReactivAppEnum dataType, T model)
        {
            _ = Task.Run(() =>
            {
                try
                {
                    var data = new ReactivAppReturnData
                    {
                        Data = Serialization.Serialize(model),
                        DataType = dataType
                    };
                    var ipcClient = new IpcClient();
                    ipcClient.Initialize(ReactivSettings.IpcPort);
                    ipcClient.Send(Serialization.Serialize(data));
                }
                catch (WebException)
                {
                    // don't bother if the Reactiv Suite is not reachable
                }
            });
        }
    }
}

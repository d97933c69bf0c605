/*
 * Front end for the web keyboard feature. Most properties are thin IPC calls to the network
 * service: getters send a request with a default value as the last argument, and setters send the
 * new value. Lifecycle requests (install, start, stop, uninstall) go to the configuration
 * service's keyboard channel and depend on ConfigSettings.IsRunning and on Status, which queries
 * the Windows service directly. The internal Invoke methods turn incoming models into event
 * arguments and raise KeyboardUrlChanged, UserListChanged, TextSent and FileDownloadRequest; the
 * public InvokeFileUploaded raises FileUploaded. HtmlKeyboardUrl is written here and by
 * NetworkService, and it feeds the QR code.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Windows.Media.Imaging;
using Fennedor.Services.Tools.Models;
using Fennedor.Services.Tools.Settings;
using Fennedor.Services.Events;
using Fennedor.Services.Models;
using Fennedor.Services.Tools.Internal.Enums;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using Fennedor.Services.Tools.Internal.Settings;
using Fennedor.Services.Tools.Enums.Config;
using Helpers = Fennedor.Services.Tools.Helpers;
using Fennedor.Services.Tools.Internal.Models;
using System.Threading;
using Fennedor.Services.WindowsServices.Enums;

namespace Fennedor.Services.WindowsServices.ServiceHelpers
{
    public class KeyboardService
    {

        /// <summary>
        /// Used only to delete the upload root folder when no one handles an upload.
        /// </summary>
        private readonly FileIOService fileIOService;
        /// <summary>
        /// Serializes Status so concurrent callers do not each run their own polling loop against
        /// the service controller.
        /// </summary>
        private readonly object lockObject = new object();
        internal KeyboardService(FileIOService fileIOService)
        {
            this.fileIOService = fileIOService;
        }
        #region Keyboard
        public bool SetPageTitle(string title)
        {
            return IpcManager.NetworkService.SendMessage<bool, string>(KeyboardEnum.Title_Set, title, false);
        }
        public void UpdateDownloadList(List<FileDownloadModel> downloadList = null)
        {
            List<FileDownloadDataModel> data = null;
            // A null list is sent as null data rather than as an empty list.
            if (downloadList != null)
            {
                data = FileDownloadDataModel.CopyData(downloadList, true);
            }
            IpcManager.NetworkService.SendMessage<bool, List<FileDownloadDataModel>>(KeyboardEnum.DownloadList_Set, data, false);
        }
        public string HtmlKeyboardUrl { get; internal set; }

        public string CustomDisplayHostname
        {
            get { return IpcManager.NetworkService.SendMessage<string>(KeyboardEnum.CustomDisplayHostname_Get, string.Empty); }
            set
            {
                var newUrl = IpcManager.NetworkService.SendMessage<string, string>(KeyboardEnum.CustomDisplayHostname_Set, value, string.Empty);
                // HtmlKeyboardUrl changes and KeyboardUrlChanged fires only for a non-empty reply;
                // an empty reply leaves both untouched.
                if (!string.IsNullOrEmpty(newUrl))
                {
                    HtmlKeyboardUrl = newUrl;
                    InvokeKeyboardUrlChanged(newUrl);
                }
            }
        }
        public BitmapImage QRCodeImage
        {
            // Built fresh from HtmlKeyboardUrl on each read, so it follows the latest URL; null
            // when the helper returns no image.
            get { return ToBitmapImage(NetworkSettings.GetQrImage(HtmlKeyboardUrl, 20)); }
        }
        public bool SetKeyboardIP(string ipToUse)
        {
            // Returns false both when the requested IP already matches the current one and when
            // setting it yields an empty URL; unlike NetworkService.SetPreferredIP, it never
            // stores the returned URL in HtmlKeyboardUrl.
            if (ipToUse == IpcManager.NetworkService.SendMessage<string, string>(KeyboardEnum.CurrentIP_Get, ipToUse, string.Empty))
                return false;
            var url = IpcManager.NetworkService.SendMessage<string, string>(KeyboardEnum.CurrentIP_Set, ipToUse, string.Empty);
            if (string.IsNullOrEmpty(url))
                return false;
            return true;

        }
        public bool IsRunning { get; internal set; }
        public KeyboardServiceStatusEnum Status
        {
            get
            {
                lock (lockObject)
                {
                    using (var controller = new ServiceController("Reactiv_NetworkService"))
                    {
                        try
                        {
                            // Up to 60 reads one second apart: any pending state sleeps and
                            // retries, so a call can block for about a minute while holding the
                            // lock before it reports Unknown.
                            for (int i = 0; i < 60; i++)
                            {
                                switch (controller.Status)
                                {
                                    case ServiceControllerStatus.Running:
                                        return KeyboardServiceStatusEnum.Running;
                                    case ServiceControllerStatus.Stopped:
                                        return KeyboardServiceStatusEnum.Stopped;
                                    case ServiceControllerStatus.Paused:
                                        return KeyboardServiceStatusEnum.Paused;
                                    default:
                                        Thread.Sleep(1000);
                                        break;
                                }
                            }

                            return KeyboardServiceStatusEnum.Unknown;
                        }
                        catch (InvalidOperationException)
                        {
                            // ServiceController throws InvalidOperationException when no service
                            // of that name exists, which is reported as Uninstalled.
                            return KeyboardServiceStatusEnum.Uninstalled;
                        }
                    }
                }
            }
        }
        public event EventHandler<string> KeyboardUrlChanged;
        internal void InvokeKeyboardUrlChanged(string url)
        {
            // Raised with a null sender; subscribers get the URL as the event argument.
            KeyboardUrlChanged?.Invoke(null, url);
        }
        public List<KeyboardUserModel> KeyboardUsers
        {
            // An empty list is the default passed with the request.
            get { return IpcManager.NetworkService.SendMessage<List<KeyboardUserModel>>(KeyboardEnum.UserList_Get, new List<KeyboardUserModel>()); }
        }
        public event EventHandler<UsersChangedEventArgs> UserListChanged;
        internal void InvokeUserListUpdated(List<KeyboardUserModel> userList)
        {
            UserListChanged?.Invoke(null, new UsersChangedEventArgs()
            {
                UserList = userList
            });
        }
        public int SignedInUserTrackTime { get; set; } = 5;

        public event EventHandler<TextUploadedEventArgs> TextSent;
        public bool EnableRemoteText
        {
            get { return IpcManager.NetworkService.SendMessage<bool>(KeyboardEnum.EnableRemoteText_Get, false); }
            set { IpcManager.NetworkService.SendMessage<bool, bool>(KeyboardEnum.EnableRemoteText_Set, value, false); }
        }
        public bool EnableWebBrowsing
        {
            get { return IpcManager.NetworkService.SendMessage<bool>(KeyboardEnum.EnableWebBrowsing_Get, false); }
            set { IpcManager.NetworkService.SendMessage<bool, bool>(KeyboardEnum.EnableWebBrowsing_Set, value, false); }
        }

        /// <summary>
        /// Copies the four fields of the uploaded-text model into event arguments; nothing happens
        /// if no handler is attached.
        /// </summary>
        internal void InvokeTextUploaded(UploadedTextModel data)
        {
            var args = new TextUploadedEventArgs()
            {
                IsWebLink = data.IsWebLink,
                ShadowSenseEnabled = data.ShadowSenseEnabled,
                TextSent = data.TextSent,
                UserName = data.UserName
            };
            TextSent?.Invoke(null, args);
        }
        public bool EnableFileTransfer
        {
            get { return IpcManager.NetworkService.SendMessage<bool>(KeyboardEnum.EnableFileTransfer_Get, false); }
            set
            {
                IpcManager.NetworkService.SendMessage<bool, bool>(KeyboardEnum.EnableFileTransfer_Set, value, false);

            }
        }

        public event EventHandler<FileUploadEventArgs> FileUploaded;
        public string FileUploadRootFolder
        {
            get { return NetworkSettings.FileUploadRootFolder; }
        }
        public void InvokeFileUploaded(FileUploadModel fileData)
        {
            // With no FileUploaded subscriber, the whole upload root folder is deleted through
            // FileIOService instead, if it exists.
            if (FileUploaded != null)
            {
                var args = new FileUploadEventArgs()
                {
                    RootFolder = fileData.RootFolder,
                    UserName = fileData.UserName,
                    IPAddress = fileData.IPAddress
                };
                // The event-arguments object is also passed as the sender.
                FileUploaded(args, args);
            }
            else
            {
                if (Directory.Exists(FileUploadRootFolder))
                {
                    fileIOService.DeleteFolder(FileUploadRootFolder);
                }
            }
        }
        public bool EnableDownload
        {
            get { return IpcManager.NetworkService.SendMessage<bool>(KeyboardEnum.EnableDownload_Get, false); }
            set { IpcManager.NetworkService.SendMessage<bool, bool>(KeyboardEnum.EnableDownload_Set, value, false); }
        }
        internal void InvokeDownloadFileList(FileDownloadRequestModel fileRequest)
        {
            // Returns silently when no handler is attached or the request has no file list.
            if (FileDownloadRequest == null || fileRequest == null || fileRequest.Files == null)
                return;
            // A temporary root collects the top-level items; only its Children reach handlers, and
            // those items keep that root as their Parent.
            FileDownloadModel root = new FileDownloadModel();
            CopyTree(fileRequest.Files, root);

            var newRequest = new FileDownloadRequestEventArgs()
            {
                Files = root.Children,
                IPAddress = fileRequest.IPAddress,
                UserName = fileRequest.UserName
            };
            FileDownloadRequest(newRequest, newRequest);
        }
        /// <summary>
        /// Recursively converts the data tree into FileDownloadModel nodes with Parent links, each
        /// marked Expanded and Selected. Entries that are null or lack Data are skipped with their
        /// subtrees, and recursion follows only non-file entries that have children. Children is
        /// always replaced with a new list, so a null input leaves an empty, non-null list.
        /// </summary>
        private void CopyTree(List<FileDownloadDataModel> files, FileDownloadModel parentItem)
        {
            if (parentItem == null)
                return;
            parentItem.Children = new List<FileDownloadModel>();
            if (files == null)
                return;
            foreach (var file in files)
            {
                if (file == null || file.Data == null)
                    continue;
                FileDownloadModel newModel = new FileDownloadModel()
                {
                    IsFile = file.Data.IsFile,
                    Name = file.Name,
                    Path = file.Data.Path,
                    Size = file.Data.Size,
                    Expanded = true,
                    Parent = parentItem,
                    Selected = true
                };
                if (!file.Data.IsFile && file.Children != null)
                {
                    CopyTree(file.Children, newModel);
                }
                parentItem.Children.Add(newModel);
            }
        }
        public event EventHandler<FileDownloadRequestEventArgs> FileDownloadRequest;
        public void PostApprovedFileList(List<FileDownloadModel> approvedList, bool copyAll, string tempFileName = "")
        {
            List<FileDownloadDataModel> data = FileDownloadDataModel.CopyData(approvedList, copyAll);
            // CopyData can return null; substituting an empty list keeps TrimData and the later
            // Clear/Add off a null reference.
            if (data == null)
                data = new List<FileDownloadDataModel>();
            data = FileDownloadDataModel.TrimData(data);

            // A non-empty tempFileName discards the approved list and sends a single entry that
            // carries only that name.
            if (!string.IsNullOrEmpty(tempFileName))
            {
                data.Clear();
                var newFile = new FileDownloadDataModel()
                {
                    Name = tempFileName
                };
                data.Add(newFile);
            }
            IpcManager.NetworkService.SendMessage<bool, List<FileDownloadDataModel>>(KeyboardEnum.DownloadApprovedList_Set, data, false);
        }

        #endregion Keyboard
        /// <summary>
        /// Encodes the GDI+ image as BMP into memory and decodes it into a WPF BitmapImage; null
        /// input gives null.
        /// </summary>
        private BitmapImage ToBitmapImage(System.Drawing.Image img)
        {
            if (img == null)
                return null;
            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            MemoryStream memoryStream = new MemoryStream();
            // Save to the stream
            img.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Bmp);

            // rewind the stream
            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
            bitmapImage.StreamSource = memoryStream;
            // OnLoad makes EndInit read all pixels at once, so the image no longer depends on the
            // stream; Freeze then makes it read-only and usable from threads other than the one
            // that created it.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.EndInit();
            bitmapImage.Freeze();
            return bitmapImage;
        }
        /// <summary>
        /// Returns false when the configuration service is not running; sends Stop only for Paused
        /// or Running and returns true otherwise. Status is read up to twice, and each read may
        /// poll for up to a minute.
        /// </summary>
        public bool TryStop()
        {
            if (!ConfigSettings.IsRunning)
                return false;
            if (Status == KeyboardServiceStatusEnum.Paused || Status == KeyboardServiceStatusEnum.Running)
                return IpcManager.ConfigService.Keyboard.SendMessage<bool>(KeyboardConfigEnum.Stop, false); return true;
        }

        public bool TryStart()
        {
            if (!ConfigSettings.IsRunning)
                return false;
            // Status is read once into a local, so the blocking query is not repeated for each
            // comparison.
            var currentStatus = Status;
            if (currentStatus == KeyboardServiceStatusEnum.Uninstalled)
            {
                // The install result is not checked; the re-read status alone decides the next
                // step.
                TryInstall();
                currentStatus = Status;
            }
            if (currentStatus == KeyboardServiceStatusEnum.Paused || currentStatus == KeyboardServiceStatusEnum.Stopped)
                return IpcManager.ConfigService.Keyboard.SendMessage<bool>(KeyboardConfigEnum.Start, false);
            // Running, pending-derived Unknown and a still-Uninstalled status all end here with
            // true and send no Start message.
            return true;
        }
        public bool TryInstall()
        {
            if (!ConfigSettings.IsRunning)
                return false;
            // Any status other than Uninstalled, including Unknown, counts as already installed.
            if (Status != KeyboardServiceStatusEnum.Uninstalled)
                return true;
            return IpcManager.ConfigService.Keyboard.SendMessage<bool>(KeyboardConfigEnum.Install, false);
        }
        public bool TryUninstall()
        {
            if (!ConfigSettings.IsRunning)
                return false;
            // Uninstall is sent whatever the current status.
            return IpcManager.ConfigService.Keyboard.SendMessage<bool>(KeyboardConfigEnum.Uninstall, false);
        }
    }
}

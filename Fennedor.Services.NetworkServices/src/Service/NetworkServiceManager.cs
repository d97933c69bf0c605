/*
 * Runs the control side of the network service. A single shared instance starts the HTML keyboard
 * server, then hosts an IPC server on a background task that answers get and set commands from
 * other processes. Requests arrive Base64-encoded and are decoded into a command and a serialized
 * value, which are applied to or read from HtmlKeyboardServer, UserManager and FileManager. The
 * IsRunning flag is shared by the start path, the background loop and Stop; clearing it ends the
 * loop and disposes the IPC server. Each network address change restarts the keyboard server.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ZetaIpc.Runtime.Server;
using Fennedor.Services.NetworkServices.Services;
using Fennedor.Services.Tools.Helpers;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using Fennedor.Services.Tools.Internal.Enums;
using Fennedor.Services.Tools.Internal.Models;
using Fennedor.Services.Tools.Settings;

namespace Fennedor.Services.NetworkServices.Service
{
    public class NetworkServiceManager
    {
        /// <summary>
        /// Created once when the type is initialized, so the address-change subscription in the
        /// private constructor is made exactly once.
        /// </summary>
        public static NetworkServiceManager Instance { get; } = new NetworkServiceManager();

        private NetworkServiceManager()
        {
            // The subscription is never removed, so it lasts for the life of the process and fires
            // on any adapter address change.
            NetworkChange.NetworkAddressChanged += (sender, e) =>
            {
                HtmlKeyboardServer.Instance.StartAsync();
            };
        }

        public bool IsRunning { get; private set; }

        public void StartAsync()
        {
            if(IsRunning == false)
            {
                try
                {
                    HtmlKeyboardServer.Instance.StartAsync();

                    // RunServiceAsync still sees IsRunning as false at this point and sets it
                    // itself, so the assignment below only repeats it. If the keyboard server
                    // throws first, the IPC loop is never started and IsRunning is reset to false,
                    // so a later call can retry.
                    RunServiceAsync();

                    IsRunning = true;
                }
                catch(Exception e)
                {
                    IsRunning = false;
                    Logger.Config.LogError("StartAsync() - \n" + e.Message);
                }
            }
        }

        public void Stop()
        {
            // This only clears the flag. The background loop notices within about one second and
            // disposes the IPC server, and the keyboard server must be stopped separately by the
            // caller.
            IsRunning = false;
        }

        public List<string> IpList { get; set; }

        private bool IsResponsive()
        {
            using(var client = new HttpClient())
            {
                try
                {
                    // Wait(1000) returns false if the page has not loaded within one second. A
                    // download that faults within that time makes Wait throw, which is caught and
                    // reported as false, as are connection errors.
                    return client.GetStringAsync(HtmlKeyboardServer.Instance.HtmlKeyboardUrl).Wait(1000);
                }
                catch
                {
                    return false;
                }
            }
        }

        private void RunServiceAsync()
        {
            if(IsRunning == false)
            {
                IsRunning = true;

                // The task holds a thread-pool thread in a sleep loop for as long as the service
                // runs, which keeps the using block open so the IPC server stays alive.
                Task.Run(() =>
                {
                    try
                    {
                        using(var server = new IpcServer())
                        {
                            server.Start(NetworkSettings.IpcPort);
                            server.ReceivedRequest += RequestHandler;

                            while(IsRunning)
                            {
                                Thread.Sleep(1000);
                            }
                        }
                    }
                    catch(SocketException)
                    {
                        // Any socket failure while starting is reported as the port being in use.
                        Logger.Config.LogError($"Service port {NetworkSettings.IpcPort} is in use");
                    }
                    catch(Exception e)
                    {
                        Logger.Config.LogError("RunServiceAsync() - \n" + e.Message);
                    }

                    // After a startup failure IsRunning stays true, so the task waits here until
                    // Stop is called, and StartAsync will not try again before then.
                    while(IsRunning)
                    {
                        Thread.Sleep(100);
                    }
                });
            }
        }

        /// <summary>
        /// The IPC server calls this for each incoming request; the value assigned to args.Response
        /// is what the caller receives.
        /// </summary>
        private void RequestHandler(object sender, ReceivedRequestEventArgs args)
        {
            try
            {
                // The request is Base64 text. GetCommand splits the decoded string into a command
                // and its still-serialized value, which the Set cases deserialize to the expected
                // type.
                var (command, value) = IpcManager.NetworkService.GetCommand(DataConverter.Base64Decode(args.Request));

                switch(command)
                {
                    case KeyboardEnum.UserList_Get:
                        // The dictionary is locked while its values are serialized, so code that
                        // takes the same lock cannot change the enumeration midway.
                        lock (UserManager.Instance.ConnectedUsers)
                        {
                            args.Response = Serialization.Serialize(UserManager.Instance.ConnectedUsers.Values);
                        }
                        break;

                    case KeyboardEnum.EnableRemoteText_Get:
                        args.Response = Serialization.Serialize(HtmlKeyboardServer.Instance.EnableRemoteText);
                        break;
                    case KeyboardEnum.EnableRemoteText_Set:
                        var enableRemoteText = Serialization.Deserialize<bool>(value);
                        HtmlKeyboardServer.Instance.EnableRemoteText = enableRemoteText;
                        // Set commands reply true once the value is stored, as their
                        // acknowledgement.
                        args.Response = Serialization.Serialize(true);
                        break;

                    case KeyboardEnum.EnableFileTransfer_Get:
                        args.Response = Serialization.Serialize(HtmlKeyboardServer.Instance.EnableFileTransfer);
                        break;
                    case KeyboardEnum.EnableFileTransfer_Set:
                        var enableRemoteFile = Serialization.Deserialize<bool>(value);
                        HtmlKeyboardServer.Instance.EnableFileTransfer = enableRemoteFile;
                        args.Response = Serialization.Serialize(true);
                        break;

                    case KeyboardEnum.EnableWebBrowsing_Get:
                        args.Response = Serialization.Serialize(HtmlKeyboardServer.Instance.EnableWebBrowsing);
                        break;
                    case KeyboardEnum.EnableWebBrowsing_Set:
                        var enableWebBrowsing = Serialization.Deserialize<bool>(value);
                        HtmlKeyboardServer.Instance.EnableWebBrowsing = enableWebBrowsing;
                        args.Response = Serialization.Serialize(true);
                        break;

                    case KeyboardEnum.EnableDownload_Get:
                        args.Response = Serialization.Serialize(HtmlKeyboardServer.Instance.EnableDownload);
                        break;
                    case KeyboardEnum.EnableDownload_Set:
                        var enableFileDownload = Serialization.Deserialize<bool>(value);
                        HtmlKeyboardServer.Instance.EnableDownload = enableFileDownload;
                        args.Response = Serialization.Serialize(true);
                        break;

                    case KeyboardEnum.Title_Get:
                        args.Response = Serialization.Serialize(HtmlKeyboardServer.Instance.Title);
                        break;
                    case KeyboardEnum.Title_Set:
                        var pageTitle = Serialization.Deserialize<string>(value);
                        HtmlKeyboardServer.Instance.Title = pageTitle;
                        args.Response = Serialization.Serialize(true);
                        break;

                    case KeyboardEnum.CustomDisplayHostname_Get:
                        args.Response = Serialization.Serialize(HtmlKeyboardServer.Instance.CustomDisplayHostname);
                        break;
                    case KeyboardEnum.CustomDisplayHostname_Set:
                        var customDisplayHostname = Serialization.Deserialize<string>(value);
                        HtmlKeyboardServer.Instance.CustomDisplayHostname = customDisplayHostname;
                        // Replies with the keyboard URL as read after the change rather than true,
                        // so the caller receives the current address in one round trip.
                        // CurrentIP_Set below does the same.
                        args.Response = Serialization.Serialize(HtmlKeyboardServer.Instance.HtmlKeyboardUrl);
                        break;

                    case KeyboardEnum.CurrentIP_Get:
                        args.Response = Serialization.Serialize(HtmlKeyboardServer.Instance.PreferredIP);
                        break;
                    case KeyboardEnum.CurrentIP_Set:
                        HtmlKeyboardServer.Instance.PreferredIP = Serialization.Deserialize<string>(value);
                        args.Response = Serialization.Serialize(HtmlKeyboardServer.Instance.HtmlKeyboardUrl);
                        break;

                    case KeyboardEnum.KeyboardUrl_Get:
                        args.Response = Serialization.Serialize(HtmlKeyboardServer.Instance.HtmlKeyboardUrl);
                        break;

                    case KeyboardEnum.Ping:
                        // Ping reports whether the manager considers itself running, not just that
                        // it answered.
                        args.Response = Serialization.Serialize(IsRunning);
                        break;

                    case KeyboardEnum.ShowQRCode:
                        // This only acknowledges the command; no other action is taken here.
                        args.Response = Serialization.Serialize(true);
                        break;
                    case KeyboardEnum.DownloadList_Set:
                        // Blank input or the literal text "null" clears the stored JSON to
                        // string.Empty. Any other value is stored exactly as received, without
                        // deserializing.
                        HtmlKeyboardServer.Instance.FileDownloadJson = string.IsNullOrWhiteSpace(value) || value == "null" ? string.Empty : value;
                        args.Response = Serialization.Serialize(true);
                        break;

                    case KeyboardEnum.DownloadApprovedList_Set:
                        // The same blank-or-"null" rule applies here but produces an empty list. A
                        // value that deserializes to null also becomes an empty list, so this
                        // handler never sets ApprovedDownloadList to null. This command sets no
                        // Response.
                        if (string.IsNullOrWhiteSpace(value) || value == "null")
                        {
                            FileManager.Instance.ApprovedDownloadList = new List<FileDownloadDataModel>();
                        }
                        else
                        {
                            var list = Serialization.Deserialize<List<FileDownloadDataModel>>(value);
                            FileManager.Instance.ApprovedDownloadList = list ?? new List<FileDownloadDataModel>();
                        }
                        // Commands not listed here fall through with no Response set.
                        break;
                }
            }
            catch(Exception e)
            {
                // Exceptions from decoding, deserialization or the setters are logged, and the
                // request normally ends without a Response.
                Logger.Config.LogError(e, true);
            }
            finally
            {
                // Setting Handled in finally means the IPC server treats every request as
                // answered, even after an error.
                args.Handled = true;
            }
        }
    }
}

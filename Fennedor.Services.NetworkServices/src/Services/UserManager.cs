/*
 * Tracks which keyboard clients are connected, keyed by remote address, and reports the list over
 * IPC whenever it changes. LogUserRequestAsync adds or refreshes an entry on a background task,
 * and a purge loop started by StartAsync removes entries not seen for SignedInUserTrackTime
 * minutes. Both tasks lock ConnectedUsers, and the list is serialized for IPC while that lock is
 * held. Stop only clears IsRunning, so the purge loop ends after its current sleep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ZetaIpc.Runtime.Client;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Models;
using Fennedor.Services.Tools.Internal.Models;
using ServerData = Fennedor.Services.Tools.Internal.Models.ServerData;
using Fennedor.Services.Tools.Internal.Settings;
using Fennedor.Services.Tools.Settings;

namespace Fennedor.Services.NetworkServices.Services
{
    internal class UserManager : IDisposable
    {
        // Create and expose a static singleton instance.
        public static UserManager Instance { get; } = new UserManager();

        public Dictionary<string, KeyboardUserModel> ConnectedUsers { get; } = new Dictionary<string, KeyboardUserModel>();

        /// <summary>
        /// Set while an update task is pending; calls that arrive in the meantime are dropped, not
        /// queued.
        /// </summary>
        private bool logUserRequestLock;
        /// <summary>
        /// Cleared as soon as the purge task is queued, so it guards only the start-up; IsRunning
        /// decides how long the loop lasts.
        /// </summary>
        private bool purgeUserListLock;

        private UserManager()
        {
        }

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Starts the purge loop once per running period.
        /// </summary>
        public void StartAsync()
        {
            if (!IsRunning)
            {
                IsRunning = true;
                HandlePurgingUserListAsync();
            }
        }

        public void Stop()
        {
            IsRunning = false;
        }

        public void LogUserRequestAsync(string displayString, HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string hostName = System.Net.Dns.GetHostName();
            var ipAddresses = System.Net.Dns.GetHostAddresses(hostName);

            // Read on the request thread, so the task works from the captured endpoint rather than
            // the context, whose response HandleWebRequest closes in its finally block.
            var remoteEndPoint = request.RemoteEndPoint;

            if (!logUserRequestLock)
            {
                logUserRequestLock = true;

                Task.Run(() =>
                {
                    try
                    {
                    var remoteIpAddress = remoteEndPoint.Address.ToString().Replace("::1", "localhost").Replace(".", "");
                    var remotePort = remoteEndPoint.Port;

                    lock (ConnectedUsers)
                    {
                    // A new address is added and announced; a known one gets a fresh
                    // LastSignOnTime and is announced only if its name changed, so repeated
                    // requests do not resend the list.
                    if (!ConnectedUsers.ContainsKey(remoteIpAddress))
                    {
                        KeyboardUserModel newUser = new KeyboardUserModel
                        {
                            Name = displayString,
                            LastSignOnTime = DateTime.Now,
                            IPAddress = remoteIpAddress,
                            Port = remotePort
                        };
                        ConnectedUsers.Add(remoteIpAddress, newUser);
                        PostListOfConnectedUsers();
                    }
                    else
                    {
                        KeyboardUserModel user = ConnectedUsers[remoteIpAddress];
                        user.LastSignOnTime = DateTime.Now;
                        if (user.Name != displayString)
                        {
                            user.Name = displayString;
                            PostListOfConnectedUsers();
                        }
                    }
                    }
                    }
                    finally { logUserRequestLock = false; }
                });
            }
        }

        /// <summary>
        /// Every 10 seconds, drops entries whose LastSignOnTime is older than SignedInUserTrackTime
        /// minutes; with 5 minutes, a user last seen at 10:00 is removed by the first pass after
        /// 10:05. Keys are collected first because a Dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private void HandlePurgingUserListAsync()
        {
            if (!purgeUserListLock)
            {
                purgeUserListLock = true;
                Task.Run(() =>
                {
                    while (IsRunning)
                    {
                        var keysToDelete = new List<string>();
                        lock (ConnectedUsers)
                        {
                        foreach (KeyValuePair<string, KeyboardUserModel> entry in ConnectedUsers)
                        {
                            if (entry.Value.LastSignOnTime < DateTime.Now.AddMinutes(-NetworkSettings.SignedInUserTrackTime))
                            {
                                keysToDelete.Add(entry.Key);
                            }
                        }
                        if (keysToDelete.Count > 0)
                        {
                            foreach (var item in keysToDelete)
                            {
                                ConnectedUsers.Remove(item);
                            }
                            // Sends one IPC message per pass, however many entries were removed.
                            PostListOfConnectedUsers();
                        }
                        }

                        System.Threading.Thread.Sleep(10000);
                    }
                });
                purgeUserListLock = false;
            }
        }



        /// <summary>
        /// Callers hold the ConnectedUsers lock, so the list snapshot is consistent. A WebException
        /// from an unreachable receiver is ignored; other exceptions reach the caller.
        /// </summary>
        private void PostListOfConnectedUsers()
        {
            try
            {
                var returnData = new ReactivAppReturnData
                {
                    Data = Serialization.Serialize(ConnectedUsers.Values.ToList()),
                    DataType = ServerData.ReactivAppEnum.UserListChanged
                };
                var message = Serialization.Serialize(returnData);

                var ipcClient = new IpcClient();
                ipcClient.Initialize(ReactivSettings.IpcPort);
                ipcClient.Send(message);
            }
            catch (System.Net.WebException)
            {
                // don't bother if the Reactiv Suite is not reachable
            }
        }



        #region IDisposable Support

        private bool disposedValue; // To detect redundant calls
        /// <summary>
        /// Stops tracking on the first call; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Stop();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}

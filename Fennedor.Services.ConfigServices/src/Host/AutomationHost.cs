using System;
using System.IO;
using System.Threading.Tasks;

using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.Models;
using Fennedor.Services.Tools.Internal.Models.ServerData;
using MilaFen.Core.Hosting;
using MilaFen.Core.Models;
using ZetaIpc.Runtime.Client;

namespace Fennedor.Services.ConfigServices
{
    /// <summary>
    /// Runs the automation HTTP server on the config file the app names, and passes each request
    /// it handled on to the app as ReactivAppEnum.AutomationRequest.
    /// </summary>
    internal class AutomationHost
    {
        private readonly object syncRoot = new object();
        private AutomationHttpServer server;
        private string configFile;

        private AutomationHost() { }

        public static AutomationHost Instance { get; } = new AutomationHost();

        /// <summary>
        /// Starts the server on this file, or restarts it when it served another one. A running
        /// server on the same file keeps going: the file watcher reloads its changes.
        /// </summary>
        public bool SetConfigFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            try
            {
                path = Path.GetFullPath(path);
                lock (syncRoot)
                {
                    if (server != null && server.IsRunning && string.Equals(configFile, path, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    StopServer();

                    var newServer = new AutomationHttpServer();
                    newServer.OnRequestHandled += Server_OnRequestHandled;
                    newServer.OnLog += (sender, message) => Logger.Config.LogMessage(message);
                    newServer.Start(new AutomationServerOptions
                    {
                        Port = ConfigServiceSettings.AutomationPort,
                        ConfigFile = path,
                        ListenOnAllInterfaces = ConfigServiceSettings.AutomationListenOnAllInterfaces,
                    });

                    server = newServer;
                    configFile = path;
                    ConfigServiceSettings.AutomationConfigFile = path;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Config.LogError(ex, true);
                return false;
            }
        }

        public void Stop()
        {
            lock (syncRoot)
            {
                StopServer();
            }
        }

        private void StopServer()
        {
            if (server == null)
            {
                return;
            }

            server.OnRequestHandled -= Server_OnRequestHandled;
            server.StopAsync().Wait(5000);
            server.Dispose();
            server = null;
            configFile = null;
        }

        private static void Server_OnRequestHandled(object sender, AutomationRequestEvent e)
        {
            _ = Task.Run(() =>
            {
                try
                {
                    var data = new ReactivAppReturnData
                    {
                        Data = Serialization.Serialize(e),
                        DataType = ReactivAppEnum.AutomationRequest
                    };

                    var ipcClient = new IpcClient();
                    ipcClient.Initialize(ConfigServiceSettings.ReactivAppIpcPort);
                    ipcClient.Send(Serialization.Serialize(data));
                }
                catch (System.Net.WebException)
                {
                    // don't bother if the Reactiv Suite is not reachable
                }
                catch (Exception ex)
                {
                    Logger.Config.LogError(ex, true);
                }
            });
        }
    }
}

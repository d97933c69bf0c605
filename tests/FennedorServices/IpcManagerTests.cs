using System;
using System.Net;
using System.Net.Sockets;
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using Xunit;
using ZetaIpc.Runtime.Server;

namespace Fennedor.Tests.FennedorServices
{
    public class IpcManagerTests
    {
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A tray-side receiver: decodes the command the way the tray does and answers by name.</summary>
        private static IpcServer StartTrayReceiver(int port)
        {
            var server = new IpcServer();
            server.ReceivedRequest += (sender, args) =>
            {
                try
                {
                    var (cmd, value) = IpcManager.TrayApp.GetCommand(args.Request);
                    if (cmd == TrayAppEnum.SetReactivName)
                        args.Response = Serialization.Serialize("name:" + Serialization.Deserialize<string>(value, null));
                }
                catch (NotSupportedException)
                {
                    // unknown command: no answer
                }
                finally
                {
                    args.Handled = true;
                }
            };
            server.Start(port);
            return server;
        }

        [Fact]
        public void TrayCommandRoundTripsOverLoopback()
        {
            var port = FreePort();
            using (StartTrayReceiver(port))
            {
                IpcManager.TrayApp.SysTrayIpcPort = port;
                var reply = IpcManager.TrayApp.SendMessage<string, string>(TrayAppEnum.SetReactivName, "Suite: \"A\"", "unreachable");
                Assert.Equal("name:Suite: \"A\"", reply);
            }
        }

        [Fact]
        public void UnknownCommandIsRefusedAndTheSenderGetsItsDefault()
        {
            Assert.Throws<NotSupportedException>(() => IpcManager.TrayApp.GetCommand("NoSuchCommand:1"));
            Assert.Throws<NotSupportedException>(() => IpcManager.NetworkService.GetCommand("UsersGet:"));

            var port = FreePort();
            using (StartTrayReceiver(port))
            {
                var client = new ZetaIpc.Runtime.Client.IpcClient();
                client.Initialize(port);
                Assert.Equal(string.Empty, client.Send("NoSuchCommand:\"x\""));

                // nobody listening: the caller gets its default
                IpcManager.TrayApp.SysTrayIpcPort = FreePort();
                Assert.Equal("unreachable", IpcManager.TrayApp.SendMessage<string, string>(TrayAppEnum.SetReactivName, "x", "unreachable"));
            }
        }
    }
}

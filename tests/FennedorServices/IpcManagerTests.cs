/*
 * Tests the tray and network service command framing of IpcManager over a real loopback ZetaIpc
 * connection. The receiver decodes each request with the same GetCommand the tray uses.
 * SendMessage returns the caller's default whenever no answer can be had. The tray port is set on
 * the shared IpcManager.TrayApp before each send.
 */
using System;
using Fennedor.Services.Tools.Enums;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.ConfigIpc;
using Xunit;
using ZetaIpc.Runtime.Server;

namespace Fennedor.Tests.FennedorServices
{
    public class IpcManagerTests
    {
        /// <summary>A tray-side receiver: decodes the command the way the tray does and answers by name.</summary>
        private static IpcServer StartTrayReceiver(int port)
        {
            var server = new IpcServer();
            server.ReceivedRequest += (sender, args) =>
            {
                var (cmd, value) = IpcManager.TrayApp.GetCommand(args.Request);
                if (cmd == TrayAppEnum.SetReactivName)
                    args.Response = Serialization.Serialize("name:" + Serialization.Deserialize<string>(value, null));
                // Only SetReactivName gets a response body, and its "name:" prefix proves the
                // reply came from this receiver rather than from the sender's default.
                args.Handled = true;
            };
            server.Start(port);
            return server;
        }

        [Fact]
        public void TrayCommandRoundTripsOverLoopback()
        {
            var port = ProgramRunner.FreePort();
            using (StartTrayReceiver(port))
            {
                IpcManager.TrayApp.SysTrayIpcPort = port;
                // The payload holds a colon, a space and quotes. An echo equal to the input
                // therefore shows they survive the command framing and the JSON round trip in both
                // directions.
                var reply = IpcManager.TrayApp.SendMessage<string, string>(TrayAppEnum.SetReactivName, "Suite: \"A\"", "unreachable");
                Assert.Equal("name:Suite: \"A\"", reply);
            }
        }

        [Fact]
        public void UnknownCommandIsRefusedAndTheSenderGetsItsDefault()
        {
            Assert.Throws<NotSupportedException>(() => IpcManager.TrayApp.GetCommand("NoSuchCommand:1"));
            Assert.Throws<NotSupportedException>(() => IpcManager.NetworkService.GetCommand("UsersGet:"));

            // nobody listening: the caller gets its default
            IpcManager.TrayApp.SysTrayIpcPort = ProgramRunner.FreePort();
            Assert.Equal("unreachable", IpcManager.TrayApp.SendMessage<string, string>(TrayAppEnum.SetReactivName, "x", "unreachable"));
        }
    }
}

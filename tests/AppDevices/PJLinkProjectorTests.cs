/*
 * Exercises the app's Projector client over real TCP against FakeProjector, which listens on a
 * port the OS picks and serves one connection at a time. Each connection gets the greeting, then
 * one command line up to a carriage return is read and recorded in Received, and the reply the
 * test chose is written back before the socket closes. Every command the client sends therefore
 * shows up as its own entry, in order. Tests assert both what the client method returns and the
 * exact command lines the fake saw.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fennedor.Reactiv.Services.Projectors;
using Xunit;

namespace Fennedor.Tests.AppDevices
{
    /// <summary>
    /// The app's PJLink projector client against a projector emulated on a free loopback port.
    /// </summary>
    public class PJLinkProjectorTests
    {
        /// <summary>
        /// A PJLink projector on 127.0.0.1: greets each connection, records the command line it gets
        /// and answers with the reply the test gives for it.
        /// </summary>
        private sealed class FakeProjector : IDisposable
        {
            /// <summary>
            /// Port 0 lets the operating system choose a free port; Port reads back the one
            /// actually bound, so tests never collide on a fixed number.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly string greeting;
            /// <summary>
            /// Maps each recorded command line, without its carriage return, to the reply text; the
            /// carriage return is appended when the reply is sent.
            /// </summary>
            private readonly Func<string, string> reply;
            private readonly CancellationTokenSource cancel = new CancellationTokenSource();

            public FakeProjector(Func<string, string> reply, string greeting = "PJLINK 0")
            {
                this.reply = reply;
                this.greeting = greeting;
                listener.Start();
                // Started without awaiting: the loop runs on the thread pool for the fake's whole
                // life and ends only through Dispose or an accept failure.
                Task.Run(AcceptLoop);
            }

            public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

            /// <summary>
            /// Filled from the accept loop's thread under a lock on the list itself. A line is
            /// added before its reply is written, so once the awaited client call has its answer
            /// the entry is already there for the test to read.
            /// </summary>
            public List<string> Received { get; } = new List<string>();

            private async Task AcceptLoop()
            {
                while (!cancel.IsCancellationRequested)
                {
                    TcpClient client;
                    try
                    {
                        client = await listener.AcceptTcpClientAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    using (client)
                    {
                        var stream = client.GetStream();
                        // A client that connects but never sends a line would otherwise block the
                        // loop, and every later connection with it; after 5 s the read throws and
                        // the loop moves on to the next client.
                        stream.ReadTimeout = 5000;
                        var hello = Encoding.ASCII.GetBytes(greeting + "\r");
                        stream.Write(hello, 0, hello.Length);
                        var line = new StringBuilder();
                        int b;
                        try
                        {
                            // Reads a single command up to the first carriage return; a client
                            // that closes first ends the read with -1, and whatever arrived so far
                            // is kept.
                            while ((b = stream.ReadByte()) >= 0 && b != '\r')
                                line.Append((char)b);
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        // An empty line means the client sent nothing, so nothing is recorded or
                        // answered; SecuredProjector_WithoutPassword_GetsNoCommand relies on this
                        // to see an empty Received.
                        if (line.Length == 0)
                            continue;
                        lock (Received)
                            Received.Add(line.ToString());
                        var answer = Encoding.ASCII.GetBytes(reply(line.ToString()) + "\r");
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            }

            public void Dispose()
            {
                // Cancel stops the loop from taking another turn, and Stop makes the pending
                // AcceptTcpClientAsync throw, so the loop returns.
                cancel.Cancel();
                listener.Stop();
            }
        }

        /// <summary>
        /// The password stays null unless a secured test passes one.
        /// </summary>
        private static Projector Connect(FakeProjector fake, string password = null)
            => new Projector("127.0.0.1", null, "test", fake.Port, password);

        [Theory]
        [InlineData("%1POWR=OK", true)]
        [InlineData("%1POWR=ERR3", false)]
        public async Task SetPower_SendsPowrCommand_AndSucceedsOnlyOnOk(string answer, bool expected)
        {
            using (var fake = new FakeProjector(_ => answer))
            {
                // Whatever the command, the fake answers with the theory's reply: OK must give
                // true and ERR3 false, and in both cases exactly one power-on line is sent.
                var ok = await Connect(fake).SetPower(true);

                Assert.Equal(expected, ok);
                Assert.Equal(new[] { "%1POWR 1" }, fake.Received);
            }
        }

        [Fact]
        public async Task Inputs_AreListedNamedSelectedAndSwitchedByCode()
        {
            // The reply table answers the input list query, the current-input query and any switch
            // command; anything else gets an error reply.
            using (var fake = new FakeProjector(cmd =>
                cmd == "%1INST ?" ? "%1INST=11 31 32" :
                cmd == "%1INPT ?" ? "%1INPT=31" :
                cmd.StartsWith("%1INPT ") ? "%1INPT=OK" : "%1ERR1"))
            {
                Projector reported = null;
                // The second argument is a callback; the test keeps what it is given to check that
                // the fetch reports this very projector.
                var projector = new Projector("127.0.0.1", p => reported = p, "test", fake.Port);

                Assert.True(await projector.FetchProjectorInputs());
                Assert.Same(projector, reported);
                Assert.Equal(new[] { "RGB 1", "DIGITAL 1", "DIGITAL 2" }, projector.InputNames);
                Assert.Equal(new[] { "11", "31", "32" }, projector.InputCommands);

                Assert.True(await projector.FetchProjectorSelectedInput());
                // The current input 31 is the second of 11, 31 and 32, so the expected index is 1.
                Assert.Equal(1, projector.InitialSelectedInputIndex);

                Assert.True(await projector.SwitchInput(2));
                Assert.Equal(2, projector.SelectedInputIndex);
                // Each command runs on its own connection, so entry 2 is the third command: after
                // the list query and the current-input query comes the switch, which carries the
                // code at index 2, that is 32.
                Assert.Equal("%1INPT 32", fake.Received[2]);
            }
        }

        [Fact]
        public async Task SecuredProjector_GetsCommandPrefixedWithMd5OfRandomAndPassword()
        {
            // The example of the PJLink specification: random 498e4a67, password JBMIAProjectorLink.
            using (var fake = new FakeProjector(_ => "%1POWR=OK", "PJLINK 1 498e4a67"))
            {
                Assert.True(await Connect(fake, "JBMIAProjectorLink").SetPower(true));
                // The expected line is the 32-hex-digit digest followed directly by the unchanged
                // command, with no separator.
                Assert.Equal("5d8409bc1c3fa39749434aa3a5c38682%1POWR 1", fake.Received[0]);
            }
        }

        [Fact]
        public async Task SecuredProjector_WithoutPassword_GetsNoCommand()
        {
            using (var fake = new FakeProjector(_ => "%1POWR=OK", "PJLINK 1 498e4a67"))
            {
                // The greeting asks for authentication and no password is given, so the call must
                // fail and no command line may be sent at all.
                Assert.False(await Connect(fake).SetPower(true));
                Assert.Empty(fake.Received);
            }
        }

        [Fact]
        public async Task UnreachableProjector_GivesFailureNotException()
        {
            // Nothing listens on the port the test gets, so the connection fails; GetPowerState
            // must report -1 instead of throwing.
            var projector = new Projector("127.0.0.1", null, "test", ProgramRunner.FreePort());
            Assert.Equal(-1, await projector.GetPowerState());
        }
    }
}

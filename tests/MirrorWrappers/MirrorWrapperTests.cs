/*
 * Checks that each managed receiver wrapper reports a simulated sender through the callbacks
 * passed to SetCallback. The connect callback records the sender's id and name. The disconnect
 * callback releases the wait only when that same id leaves. One wrapper also passes a touch event
 * to the connected sender and checks what the receiver wrote.
 */
using System;
using System.IO;
using System.Threading;
using evmenia.airmirror.managed.sdk;
using evmenia.googlemirror.managed.sdk;
using evmenia.miramirror.managed.sdk;
using Xunit;

namespace Fennedor.Tests.MirrorWrappers
{
    // Each receiver SDK stand-in puts the sender <KIND>_SIMULATED_SENDER names in reach: it connects
    // once the wrapper's callback is set and leaves after the seconds given.
    public class MirrorWrapperTests
    {
        /// <summary>
        /// Records the connected sender and signals Left only when the disconnect names the id it
        /// recorded.
        /// </summary>
        private sealed class Sender
        {
            public string Id, Name;
            public readonly ManualResetEventSlim Left = new ManualResetEventSlim();

            public void Connected(string id, string name) { Id = id; Name = name; }

            public void Disconnected(string id) { if (id == Id) Left.Set(); }
        }

        /// <summary>
        /// The variable is set before listen runs because the sender appears once the callback is
        /// set. The name is checked as soon as listen returns, so the connect must have been
        /// reported by then. The api is disposed only after the sender has left.
        /// </summary>
        private static void ConnectsAndLeaves(string kind, IDisposable api, Action<Sender> listen)
        {
            // "Phone:0.5" gives the sender name checked below and the seconds before it leaves.
            Environment.SetEnvironmentVariable(kind + "_SIMULATED_SENDER", "Phone:0.5");
            var sender = new Sender();
            using (api)
            {
                listen(sender);
                Assert.Equal("Phone", sender.Name);
                Assert.True(sender.Left.Wait(TimeSpan.FromSeconds(10)));
            }
        }

        [Fact]
        public void AirPlayReportsASenderConnectingAndLeaving()
        {
            var api = new AirMirrorManagedApi();
            // Only the connect and disconnect callbacks are checked here; the other two are left
            // empty.
            ConnectsAndLeaves("AIRPLAY", api, s => api.SetCallback(s.Connected, (id, w, h) => { }, (id, f) => { }, s.Disconnected));
        }

        [Fact]
        public void GoogleCastReportsASenderConnectingAndLeaving()
        {
            var api = new GoogleMirrorManagedApi();
            ConnectsAndLeaves("GOOGLECAST", api, s => api.SetCallback(s.Connected, (id, w, h) => { }, (id, f) => { }, s.Disconnected));
        }

        [Fact]
        public void MiracastReportsASenderConnectingAndLeavingAndTakesItsTouch()
        {
            var input = Path.GetTempFileName();
            // Touch events passed to the simulated sender are written as text to this temporary
            // file.
            Environment.SetEnvironmentVariable("MIRACAST_SIMULATED_SENDER_INPUT", input);
            var api = new MiraMirrorManagedApi();
            ConnectsAndLeaves("MIRACAST", api, s =>
            {
                api.SetCallback(s.Connected, (id, w, h) => { }, (id, f) => { }, s.Disconnected);
                // A press at the centre of a 1920×1080 window with pressure 512, sent to the id
                // recorded on connect.
                var touch = new ManagedEvmeniaUIBCTouch { m_id = 1, m_win_width = 1920, m_win_height = 1080, m_x = 960, m_y = 540, m_touchDown = true, m_pressure = 512 };
                api.SendUibcTouchEvent(s.Id, new[] { touch });
            });
            // Read after ConnectsAndLeaves has disposed the api. The line holds id 1, position
            // 960,540, window 1920x1080, "down" and pressure 512, in that order.
            Assert.Equal("touch 1:960,540/1920x1080:down:512", File.ReadAllText(input).Trim());
            File.Delete(input);
        }
    }
}

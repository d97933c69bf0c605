// Part of the three screen-mirroring receiver SDK stand-ins (stubs/MiraMirrorSdk, stubs/AirMirrorSdk,
// stubs/GoogleMirrorSdk), compiled into each wrapper assembly with them: the callback set a receiver
// reports its senders through, and a simulated sender in reach of the receiver (a device).
// <KIND>_SIMULATED_SENDER="<name>[:<seconds>]" (KIND is MIRACAST, AIRPLAY or GOOGLECAST) puts a sender
// called <name> in reach: it connects as soon as the receiver's callback is set, starts a 1920x1080
// picture, sends a frame whenever the receiver is given a window to show it in (no Direct3D here: the
// frame has no surface), and leaves after <seconds>, or when the receiver closes. Input the receiver
// sends back to it (Miracast UIBC) is appended, one line a report, to the file <KIND>_SIMULATED_SENDER_INPUT names.
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace evmenia.sdk
{
    /// <summary>
    /// The receiver's callbacks, called on the SDK's threads: a sender connected (client id, name), its
    /// picture started or changed (client id, width, height), a frame (client id, Direct3D surface), it
    /// left (client id).
    /// </summary>
    internal sealed class ReceiverCallbacks
    {
        internal readonly Action<string, string> ClientConnected;
        internal readonly Action<string, int, int> VideoInitialized;
        internal readonly Action<string, IntPtr> VideoFrame;
        internal readonly Action<string> ClientDisconnected;

        internal ReceiverCallbacks(Action<string, string> clientConnected, Action<string, int, int> videoInitialized,
            Action<string, IntPtr> videoFrame, Action<string> clientDisconnected)
        {
            ClientConnected = clientConnected;
            VideoInitialized = videoInitialized;
            VideoFrame = videoFrame;
            ClientDisconnected = clientDisconnected;
        }
    }

    internal sealed class SimulatedSender
    {
        private const int S_OK = 0;
        /// <summary>The result of a call naming a client that is not connected.</summary>
        private const int E_NOCLIENT = -1;

        private readonly ReceiverCallbacks callbacks;
        private readonly string inputLog;
        private Timer leaveTimer;
        private int connected = 1;

        private SimulatedSender(string clientId, ReceiverCallbacks callbacks, string inputLog)
        {
            ClientId = clientId;
            this.callbacks = callbacks;
            this.inputLog = inputLog;
        }

        internal string ClientId { get; }

        /// <summary>Connects the sender the environment names for this kind of receiver; null when none is named.</summary>
        internal static SimulatedSender Connect(string kind, ReceiverCallbacks callbacks)
        {
            var setting = Environment.GetEnvironmentVariable(kind + "_SIMULATED_SENDER");
            if (string.IsNullOrWhiteSpace(setting))
                return null;

            var parts = setting.Split(':');
            var name = parts[0].Trim();
            var sender = new SimulatedSender(kind.ToLowerInvariant() + "-" + name, callbacks,
                Environment.GetEnvironmentVariable(kind + "_SIMULATED_SENDER_INPUT"));
            callbacks.ClientConnected?.Invoke(sender.ClientId, name);
            callbacks.VideoInitialized?.Invoke(sender.ClientId, 1920, 1080);
            if (parts.Length > 1 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                sender.leaveTimer = new Timer(_ => sender.Leave(), null, TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan);
            return sender;
        }

        /// <summary>The receiver shows the client in a window: the sender's frame follows.</summary>
        internal static int ShowIn(SimulatedSender sender, string clientId, IntPtr window)
        {
            if (!IsConnected(sender, clientId))
                return E_NOCLIENT;
            sender.callbacks.VideoFrame?.Invoke(clientId, IntPtr.Zero);
            return S_OK;
        }

        /// <summary>Input sent back to the client (UIBC): the sender records it.</summary>
        internal static int Receive(SimulatedSender sender, string clientId, string report)
        {
            if (!IsConnected(sender, clientId))
                return E_NOCLIENT;
            if (!string.IsNullOrEmpty(sender.inputLog))
                lock (sender)
                    File.AppendAllText(sender.inputLog, report + Environment.NewLine);
            return S_OK;
        }

        internal void Leave()
        {
            if (Interlocked.Exchange(ref connected, 0) == 0)
                return;
            leaveTimer?.Dispose();
            callbacks.ClientDisconnected?.Invoke(ClientId);
        }

        private static bool IsConnected(SimulatedSender sender, string clientId)
        {
            return sender != null && sender.connected == 1 && sender.ClientId == clientId;
        }
    }
}

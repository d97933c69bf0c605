/*
 * Exposes three screen-mirroring receivers (AirPlay, Miracast, Chromecast) through one base class
 * that owns a single receiver object each. StartServer creates that object and hands it callbacks
 * that re-raise sender events, namely connect, video size, frames and disconnect, as .NET events.
 * CloseServer closes and disposes it. A non-null Api means the receiver is running, and a lock
 * keeps start, close and window setup from interleaving. The subclasses only map the abstract
 * steps to their receiver's calls and add their own commands.
 */
using System;
using evmenia.airmirror.managed.sdk;
using evmenia.googlemirror.managed.sdk;
using evmenia.miramirror.managed.sdk;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Base of the three receivers: the vendor wrapper object is the open server; creating it
    /// opens the receiver, CloseServer and Dispose take it down.
    /// </summary>
    public abstract class ScreenMirrorServerApiBase<TApi> : IScreenMirrorServerApi, IDisposable where TApi : class, IDisposable
    {
        /// <summary>
        /// StartServer, CloseServer, SetD3dImage and Running all take this lock around Api.
        /// </summary>
        private readonly object sync = new object();

        /// <summary>
        /// Null whenever no receiver is open; the subclass commands then return 0 without calling
        /// anything.
        /// </summary>
        protected TApi Api { get; private set; }

        public string ServerName { get; private set; }

        public bool Running
        {
            get
            {
                lock (sync)
                    return Api != null;
            }
        }

        /// <summary>
        /// Called under the lock by StartServer; an exception here leaves the server stopped and
        /// StartServer returns false.
        /// </summary>
        protected abstract TApi Create();

        protected abstract void Close(TApi api);

        /// <summary>Sets the wrapper's callbacks to the Raise* methods.</summary>
        protected abstract int Listen(TApi api);

        /// <summary>
        /// Returns the receiver's status code, which SetD3dImage drops.
        /// </summary>
        protected abstract int SetD3dWindow(TApi api, string clientId, IntPtr window);

        /// <summary>
        /// These events are raised from inside the receiver callbacks, so handlers run on whatever
        /// thread the receiver calls on.
        /// </summary>
        public event Action<string, string> ClientConnected;

        public event Action<string, int, int> VideoInitialized;

        public event Action<string, IntPtr> VideoFrame;

        public event Action<string> ClientDisconnected;

        protected void RaiseClientConnected(string clientId, string name) => ClientConnected?.Invoke(clientId, name);

        protected void RaiseVideoInitialized(string clientId, int width, int height) => VideoInitialized?.Invoke(clientId, width, height);

        protected void RaiseVideoFrame(string clientId, IntPtr surface) => VideoFrame?.Invoke(clientId, surface);

        protected void RaiseClientDisconnected(string clientId) => ClientDisconnected?.Invoke(clientId);

        public bool StartServer(string serverName)
        {
            lock (sync)
            {
                // Starting an open server returns true and keeps the old name.
                if (Api != null)
                    return true;
                TApi api;
                try
                {
                    // Only an exception counts as failure, because Listen's status code is not
                    // checked; Api and ServerName change only after both steps succeed.
                    api = Create();
                    Listen(api);
                }
                catch (Exception ex)
                {
                    Splat.LogHost.Default.Error(ex, $"{GetType().Name}: the receiver failed to open");
                    return false;
                }
                Api = api;
                ServerName = serverName;
                return true;
            }
        }

        public void CloseServer()
        {
            lock (sync)
            {
                // Closing a stopped server does nothing.
                if (Api == null)
                    return;
                try
                {
                    // The finally disposes and clears Api even when Close throws, so the receiver
                    // counts as stopped afterwards while the exception still reaches the caller.
                    Close(Api);
                }
                finally
                {
                    Api.Dispose();
                    Api = null;
                }
            }
        }

        public bool ChangeSeverName(string serverName)
        {
            // The receivers announce their name when they open, so a new name needs a restart.
            if (string.Equals(serverName, ServerName, StringComparison.Ordinal) && Running)
                return true;
            // Running is read before CloseServer clears Api: a stopped server only records the new
            // name and returns true, a running one returns StartServer's result.
            var wasRunning = Running;
            CloseServer();
            ServerName = serverName;
            return !wasRunning || StartServer(serverName);
        }

        public void SetD3dImage(string ClientID, evmenia.managed.sdk.TTD3DImage image)
        {
            // The receiver draws the sender's video on a Direct3D device of the image's window and
            // reports its frames (VideoFrame), which the render view puts into the image.
            lock (sync)
            {
                // Does nothing while no receiver is open.
                if (Api != null)
                    SetD3dWindow(Api, ClientID, image.WindowOwner);
            }
        }

        /// <summary>
        /// Disposing only closes the receiver; StartServer can open it again afterwards.
        /// </summary>
        public void Dispose() => CloseServer();
    }

    public class AirPlayServerApi : ScreenMirrorServerApiBase<AirMirrorManagedApi>
    {
        protected override AirMirrorManagedApi Create() => new AirMirrorManagedApi();

        protected override void Close(AirMirrorManagedApi api) => api.CloseServer();

        /// <summary>
        /// Routes the receiver's four callbacks to the Raise methods, which fire the public events;
        /// the Miracast and Chromecast classes do the same.
        /// </summary>
        protected override int Listen(AirMirrorManagedApi api) => api.SetCallback(RaiseClientConnected, RaiseVideoInitialized, RaiseVideoFrame, RaiseClientDisconnected);

        protected override int SetD3dWindow(AirMirrorManagedApi api, string clientId, IntPtr window) => api.SetD3dWindow(clientId, window);

        /// <summary>
        /// Returns 0 when no receiver is open, otherwise the receiver's own status.
        /// </summary>
        public int StopBroadcast() => Api?.StopBroadcast() ?? 0;

        public int ResumeBroadcast() => Api?.ResumeBroadcast() ?? 0;
    }

    public class MiracastServerApi : ScreenMirrorServerApiBase<MiraMirrorManagedApi>
    {
        protected override MiraMirrorManagedApi Create() => new MiraMirrorManagedApi();

        protected override void Close(MiraMirrorManagedApi api) => api.CloseServer();

        protected override int Listen(MiraMirrorManagedApi api) => api.SetCallback(RaiseClientConnected, RaiseVideoInitialized, RaiseVideoFrame, RaiseClientDisconnected);

        protected override int SetD3dWindow(MiraMirrorManagedApi api, string clientId, IntPtr window) => api.SetD3dWindow(clientId, window);

        // Touch, pen and keys back to a Miracast sender (UIBC).
        public int SendUibcTouchEvent(string clientId, ManagedEvmeniaUIBCTouch[] touches) => Api?.SendUibcTouchEvent(clientId, touches) ?? 0;

        public int SendUibcPenEvent(string clientId, ManagedEvmeniaUIBCPen[] pens) => Api?.SendUibcPenEvent(clientId, pens) ?? 0;

        /// <summary>
        /// The HID code and modifiers go to the sender unchanged.
        /// </summary>
        public int SendUibcKeyboardEvent(string clientId, int hidCode, int modifiers) => Api?.SendUibcKeyboardEvent(clientId, hidCode, modifiers) ?? 0;
    }

    public class ChromecastServerApi : ScreenMirrorServerApiBase<GoogleMirrorManagedApi>
    {
        protected override GoogleMirrorManagedApi Create() => new GoogleMirrorManagedApi();

        protected override void Close(GoogleMirrorManagedApi api) => api.CloseServer();

        protected override int Listen(GoogleMirrorManagedApi api) => api.SetCallback(RaiseClientConnected, RaiseVideoInitialized, RaiseVideoFrame, RaiseClientDisconnected);

        protected override int SetD3dWindow(GoogleMirrorManagedApi api, string clientId, IntPtr window) => api.SetD3dWindow(clientId, window);

        public int StopBroadcast() => Api?.StopBroadcast() ?? 0;

        public int ResumeBroadcast() => Api?.ResumeBroadcast() ?? 0;
    }
}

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
        private readonly object sync = new object();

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

        protected abstract TApi Create();

        protected abstract void Close(TApi api);

        public bool StartServer(string serverName)
        {
            lock (sync)
            {
                if (Api != null)
                    return true;
                TApi api;
                try
                {
                    api = Create();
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
                if (Api == null)
                    return;
                try
                {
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
            var wasRunning = Running;
            CloseServer();
            ServerName = serverName;
            return !wasRunning || StartServer(serverName);
        }

        public void SetD3dImage(string ClientID, evmenia.managed.sdk.TTD3DImage image)
        {
            // The vendor wrappers here hand out no per-client video surfaces, so there is nothing
            // to attach the image to.
        }

        public void Dispose() => CloseServer();
    }

    public class AirPlayServerApi : ScreenMirrorServerApiBase<AirMirrorManagedApi>
    {
        protected override AirMirrorManagedApi Create() => new AirMirrorManagedApi();

        protected override void Close(AirMirrorManagedApi api) => api.CloseServer();

        public int StopBroadcast() => Api?.StopBroadcast() ?? 0;

        public int ResumeBroadcast() => Api?.ResumeBroadcast() ?? 0;
    }

    public class MiracastServerApi : ScreenMirrorServerApiBase<MiraMirrorManagedApi>
    {
        protected override MiraMirrorManagedApi Create() => new MiraMirrorManagedApi();

        protected override void Close(MiraMirrorManagedApi api) => api.CloseServer();
    }

    public class ChromecastServerApi : ScreenMirrorServerApiBase<GoogleMirrorManagedApi>
    {
        protected override GoogleMirrorManagedApi Create() => new GoogleMirrorManagedApi();

        protected override void Close(GoogleMirrorManagedApi api) => api.CloseServer();

        public int StopBroadcast() => Api?.StopBroadcast() ?? 0;

        public int ResumeBroadcast() => Api?.ResumeBroadcast() ?? 0;
    }
}

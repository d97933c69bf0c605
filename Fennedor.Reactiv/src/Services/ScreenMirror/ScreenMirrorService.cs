/*
 * Runs three screen-mirroring receivers that share one IScreenMirrorServerApi shape, and keeps
 * every connected sender as a thumbnail view model in one cache keyed by ConnectionId. The
 * constructor hooks each receiver's connect, video-size, frame and disconnect events through
 * Listen. It then splits the cache into three read-only collections by ConnectionType.
 * StartServers opens the receivers on a worker thread and StopServers closes them; senders enter
 * the cache only through ClientConnected and leave only through DisconnectDevice or Dispose.
 * Volume requests arrive directly or through the message bus, and back-channel input reaches only
 * the concrete Miracast receiver.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using DynamicData;
using DynamicData.Kernel;
using Fennedor.Controls;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Runs the AirPlay, Google Cast and Miracast receivers (the evmenia.airmirror.managed.sdk, evmenia.googlemirror.managed and BriroVia wrappers) and
    /// keeps the list of connected senders the device tab shows.
    /// </summary>
    public class ScreenMirrorService : ReactiveObject, IScreenMirrorService, IDisposable
    {
        /// <summary>
        /// Picks which wrapper assembly GetDLLVersion reports; it is a separate enum from the
        /// ScreenMirrorConnectionType that tags senders.
        /// </summary>
        public enum ScreenMirrorSelection
        {
            Airplay,
            Miracast,
            Chromecast
        }

        /// <summary>
        /// One cache serves all three receivers. A second ClientConnected with an id already
        /// present replaces the earlier entry, because AddOrUpdate keys on ConnectionId.
        /// </summary>
        private readonly SourceCache<BaseThumbnailViewModel, string> connections = new(c => c.ConnectionId);
        private readonly CompositeDisposable disposables = new();
        /// <summary>
        /// Assigned by the Bind calls in the constructor, and kept in step with the cache for as
        /// long as the subscriptions in disposables live.
        /// </summary>
        private readonly ReadOnlyObservableCollection<BaseThumbnailViewModel> airplayClients;
        private readonly ReadOnlyObservableCollection<BaseThumbnailViewModel> miracastClients;
        private readonly ReadOnlyObservableCollection<BaseThumbnailViewModel> chromecastClients;
        private bool airPlayServerRunning;
        private bool chromecastServerRunning;
        private bool miracastServerRunning;
        /// <summary>
        /// Makes Dispose run its work once; later calls return at once.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Builds the three concrete receivers. The other constructor accepts any
        /// IScreenMirrorServerApi, and then the UIBC methods reach a receiver only if the Miracast
        /// one is a MiracastServerApi.
        /// </summary>
        public ScreenMirrorService()
            : this(new AirPlayServerApi(), new MiracastServerApi(), new ChromecastServerApi())
        {
        }

        public ScreenMirrorService(IScreenMirrorServerApi airPlay, IScreenMirrorServerApi miracast, IScreenMirrorServerApi chromecast)
        {
            AirPlayServer = airPlay;
            MiracastServer = miracast;
            ChromecastServer = chromecast;

            // Each receiver's events are tagged with its own type and icon, so a sender's
            // ConnectionType always names the receiver that reported it.
            Listen(airPlay, ScreenMirrorConnectionType.AirPlay, ReactivIconKind.ApplePrimary);
            Listen(miracast, ScreenMirrorConnectionType.Miracast, ReactivIconKind.MiracastPrimary);
            Listen(chromecast, ScreenMirrorConnectionType.Chromecast, ReactivIconKind.GooglePrimary);

            // Each pipeline keeps one ConnectionType, so a sender added to or removed from the
            // cache appears in or leaves exactly one of the three collections.
            connections.Connect().Filter(c => c.ConnectionType == ScreenMirrorConnectionType.AirPlay)
                .Bind(out airplayClients).Subscribe().DisposeWith(disposables);
            connections.Connect().Filter(c => c.ConnectionType == ScreenMirrorConnectionType.Miracast)
                .Bind(out miracastClients).Subscribe().DisposeWith(disposables);
            connections.Connect().Filter(c => c.ConnectionType == ScreenMirrorConnectionType.Chromecast)
                .Bind(out chromecastClients).Subscribe().DisposeWith(disposables);

            // The canvas, the shell and presenter mode set a sender's volume through the bus.
            MessageBus.Current.Listen<Events.ScreenMirrorVolumeEvent>()
                .Subscribe(e => SetVolume(e.ConnectionId, e.ConnectionType, e.Volume)).DisposeWith(disposables);
        }

        public IScreenMirrorServerApi AirPlayServer { get; }

        public IScreenMirrorServerApi MiracastServer { get; }

        public IScreenMirrorServerApi ChromecastServer { get; }

        public bool AirPlayServerRunning { get => airPlayServerRunning; private set => this.RaiseAndSetIfChanged(ref airPlayServerRunning, value); }

        public bool ChromecastServerRunning { get => chromecastServerRunning; private set => this.RaiseAndSetIfChanged(ref chromecastServerRunning, value); }

        public bool MiracastServerRunning { get => miracastServerRunning; private set => this.RaiseAndSetIfChanged(ref miracastServerRunning, value); }

        public IObservable<IChangeSet<BaseThumbnailViewModel, string>> ConnectionChangeSet => connections.Connect();

        public ReadOnlyObservableCollection<BaseThumbnailViewModel> AirplayClients => airplayClients;

        public ReadOnlyObservableCollection<BaseThumbnailViewModel> MiracastClients => miracastClients;

        public ReadOnlyObservableCollection<BaseThumbnailViewModel> ChromecastClients => chromecastClients;

        /// <summary>
        /// The name the receivers announce to senders.
        /// </summary>
        public static string ReceiverName => Environment.MachineName;

        /// <summary>
        /// Opens AirPlay and Miracast, and Google Cast when the settings allow it, writing each
        /// step into the progress text.
        /// </summary>
        public Task StartServers(TextBlock progressText)
        {
            // The receivers start one after another on a pool thread, so the caller is not
            // blocked; Progress carries text changes back to the UI thread.
            return Task.Run(() =>
            {
                // Null when no PlayerSettings is registered; the Chromecast receiver then starts
                // as if AllowChromecast were true.
                var settings = Locator.Current.GetService<PlayerSettings>();

                Progress(progressText, "AirPlay");
                // Each Running flag takes whatever StartServer returns, so a failed start leaves
                // it false. ChromecastServerRunning is not touched at all when AllowChromecast is
                // false.
                AirPlayServerRunning = AirPlayServer.StartServer(ReceiverName);

                Progress(progressText, "Miracast");
                MiracastServerRunning = MiracastServer.StartServer(ReceiverName);

                if (settings == null || settings.AllowChromecast)
                {
                    Progress(progressText, "Google Cast");
                    ChromecastServerRunning = ChromecastServer.StartServer(ReceiverName);
                }
            });
        }

        /// <summary>
        /// Lists each sender the receiver reports (the device tab shows the list) until it leaves,
        /// and hands its picture size and frames to the render views showing it.
        /// </summary>
        private void Listen(IScreenMirrorServerApi server, ScreenMirrorConnectionType type, ReactivIconKind iconKind)
        {
            // The handlers capture server, type and iconKind, so every thumbnail and event is tied
            // to the receiver that raised it.
            server.ClientConnected += (id, name) =>
            {
                // The size pipeline below fires only once a view has set ScreenVisual and both
                // pixel sizes are above 0, and it passes the height before the width. For example,
                // after VideoInitialized(id, 1920, 1080) and a view attaching, FireInitalizeVideo
                // receives 1080, 1920, the physical height and width, the rotation and two zeros.
                var thumbnail = new ScreenMirrorThumbnailViewModel(server) { ConnectionId = id, ConnectionName = name, ConnectionType = type, IconKind = iconKind };
                // A render view showing the sender sets ScreenVisual; it is told the picture size
                // then, and again whenever the size changes.
                thumbnail.WhenAnyValue(x => x.ScreenVisual, x => x.PixelWidth, x => x.PixelHeight)
                    .Where(x => x.Item1 != null && x.Item2 > 0 && x.Item3 > 0)
                    .Subscribe(x => thumbnail.FireInitalizeVideo(x.Item3, x.Item2, thumbnail.PhysicalHeight, thumbnail.PhysicalWidth, thumbnail.ScreenRotation, 0, 0));
                // Adding to the cache is what puts the sender into ConnectionChangeSet and into
                // the matching client collection.
                connections.AddOrUpdate(thumbnail);
            };
            server.VideoInitialized += (id, width, height) =>
            {
                // Size reports for ids not in the cache, such as a sender already dropped, are
                // ignored.
                var thumbnail = connections.Lookup(id).ValueOrDefault();
                if (thumbnail == null)
                    return;
                // Setting the two sizes is what drives the size pipeline built in ClientConnected,
                // once a view is attached.
                thumbnail.PixelWidth = width;
                thumbnail.PixelHeight = height;
            };
            // Frames go only to ScreenMirrorThumbnailViewModel entries; frames for unknown ids are
            // dropped.
            server.VideoFrame += (id, surface) => (connections.Lookup(id).ValueOrDefault() as ScreenMirrorThumbnailViewModel)?.FireReceiveVideo(surface);
            // The receiver's own type goes along with the id, so a disconnect cannot remove a
            // sender of another type that shares the same id.
            server.ClientDisconnected += id => DisconnectDevice(id, type);
        }

        private static void Progress(TextBlock progressText, string name)
        {
            // A null TextBlock lets StartServers run without any progress display.
            if (progressText == null)
                return;
            // The TextBlock belongs to the UI thread, while StartServers calls this from a pool
            // thread.
            UIThreadHelper.Run(() => progressText.Text = "Starting " + name + " receiver...");
        }

        public void StopServers()
        {
            // All three receivers are closed and their flags cleared, including a Chromecast
            // receiver that was never started. Senders already in the cache are not removed here.
            AirPlayServer.CloseServer();
            AirPlayServerRunning = false;
            MiracastServer.CloseServer();
            MiracastServerRunning = false;
            ChromecastServer.CloseServer();
            ChromecastServerRunning = false;
        }

        /// <summary>
        /// The sender with this id, or failing that with this name; null when none is connected.
        /// </summary>
        public BaseThumbnailViewModel GetThumbnailViewModel(string idOrName)
        {
            // Null or empty matches nothing, and the cache is not touched.
            if (string.IsNullOrEmpty(idOrName))
                return null;
            var found = connections.Lookup(idOrName);
            if (found.HasValue)
                return found.Value;
            // The name match is ordinal and case-sensitive. When two senders share a name, the
            // first in the cache's enumeration order is returned.
            foreach (var c in connections.Items)
            {
                if (string.Equals(c.ConnectionName, idOrName, StringComparison.Ordinal))
                    return c;
            }
            return null;
        }

        /// <summary>
        /// Drops a sender from the list; its views close through the Disconnected notification.
        /// </summary>
        public void DisconnectDevice(string connectionId, ScreenMirrorConnectionType type)
        {
            // A null id is looked up as the empty string.
            var found = connections.Lookup(connectionId ?? string.Empty);
            // An id reported with one type never removes a sender of another type.
            if (!found.HasValue || found.Value.ConnectionType != type)
                return;
            // Removal comes first, so the sender leaves the client collections before its views
            // are told Disconnected and the view model is disposed.
            connections.RemoveKey(connectionId);
            (found.Value as ScreenMirrorThumbnailViewModel)?.FireNotify(ScreenMirrorNotifyType.Disconnected);
            found.Value.Dispose();
        }

        /// <summary>
        /// The receivers play a sender's sound themselves; 0 mutes the sender, anything else
        /// unmutes it.
        /// </summary>
        public void SetVolume(string connectionId, ScreenMirrorConnectionType type, int volume)
        {
            // Only the mute state changes: a volume of 0 sets IsMuted, while 35 or -1 clears it.
            // Unknown ids and mismatched types are ignored.
            var found = connections.Lookup(connectionId ?? string.Empty);
            if (found.HasValue && found.Value is ScreenMirrorThumbnailViewModel thumbnail && thumbnail.ConnectionType == type)
                thumbnail.IsMuted = volume == 0;
        }

        /// <summary>
        /// Touch, pen and key input sent back to a Miracast sender (UIBC); other senders take none.
        /// </summary>
        public void SendUibcTouchEvent(string connectionId, ScreenMirrorConnectionType type, evmenia.miramirror.managed.sdk.ManagedEvmeniaUIBCTouch[] touches)
        {
            // The input is dropped for other types, and also when MiracastServer is some other
            // IScreenMirrorServerApi than MiracastServerApi.
            if (type == ScreenMirrorConnectionType.Miracast)
                (MiracastServer as MiracastServerApi)?.SendUibcTouchEvent(connectionId, touches);
        }

        /// <summary>
        /// Routed the same way as SendUibcTouchEvent, but carries pen samples.
        /// </summary>
        public void SendUibcPenEvent(string connectionId, ScreenMirrorConnectionType type, evmenia.miramirror.managed.sdk.ManagedEvmeniaUIBCPen[] pens)
        {
            if (type == ScreenMirrorConnectionType.Miracast)
                (MiracastServer as MiracastServerApi)?.SendUibcPenEvent(connectionId, pens);
        }

        /// <summary>
        /// Routed the same way, but carries one key as a HID code with its modifier flags.
        /// </summary>
        public void SendUibcKeyboardEvent(string connectionId, ScreenMirrorConnectionType type, int hidCode, int modifiers)
        {
            if (type == ScreenMirrorConnectionType.Miracast)
                (MiracastServer as MiracastServerApi)?.SendUibcKeyboardEvent(connectionId, hidCode, modifiers);
        }

        /// <summary>
        /// The version of the receiver wrapper assembly.
        /// </summary>
        public Task<string> GetDLLVersion(ScreenMirrorSelection selection)
        {
            return Task.Run(() =>
            {
                // Any selection other than Airplay and Miracast, Chromecast included, reads the
                // third wrapper type.
                var type = selection switch
                {
                    ScreenMirrorSelection.Airplay => typeof(evmenia.airmirror.managed.sdk.AirMirrorManagedApi),
                    ScreenMirrorSelection.Miracast => typeof(evmenia.miramirror.managed.sdk.MiraMirrorManagedApi),
                    _ => typeof(evmenia.googlemirror.managed.sdk.GoogleMirrorManagedApi),
                };
                // An assembly without a version gives an empty string, never null.
                return type.Assembly.GetName().Version?.ToString() ?? string.Empty;
            });
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            // Teardown order is: receivers, then each sender's view model, then the cache contents
            // (emptying the bound collections), then the bindings and bus subscription, then the
            // cache itself.
            StopServers();
            foreach (var c in connections.Items)
                c.Dispose();
            connections.Clear();
            disposables.Dispose();
            connections.Dispose();
        }
    }
}

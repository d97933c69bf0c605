/*
 * Keeps live lists of the system's cameras, microphones and speakers in three DynamicData caches
 * keyed by device id, bound to read-only collections. RefreshAsync runs on demand and whenever the
 * camera watcher reports a change. It lists all three device classes, adds new devices, drops
 * vanished ones and records the current default microphone and speaker ids in behavior subjects.
 * The Create...Observable methods combine those caches and defaults, so a saved moniker, including
 * the default moniker, follows whichever device it resolves to now. VideoDeviceNotification is the
 * watcher the constructor finds through the Splat locator.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using ReactiveUI;
using Splat;
using Windows.Devices.Enumeration;
using Windows.Media.Devices;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// Lists the cameras, microphones and speakers on the system and resolves the device slots
    /// saved in the settings (id, moniker, name) to the devices present now.
    /// </summary>
    public interface IAudioVideoDeviceService : System.ComponentModel.INotifyPropertyChanged
    {
        ReadOnlyObservableCollection<VideoDevice> VideoCollection { get; }

        ReadOnlyObservableCollection<MicrophoneDevice> MicrophoneCollection { get; }

        ReadOnlyObservableCollection<SpeakerDevice> SpeakerCollection { get; }

        IObservable<IChangeSet<VideoDevice, string>> VideoChangeSet { get; }

        /// <summary>
        /// The system default microphone, as a settings slot following the default moniker.
        /// </summary>
        MicrophoneDevice DefaultMicrophone { get; }

        /// <summary>
        /// The system default speaker, as a settings slot following the default moniker.
        /// </summary>
        SpeakerDevice DefaultSpeaker { get; }

        /// <summary>
        /// Emits each camera that appears after the first listing.
        /// </summary>
        IObservable<VideoDevice> VideoDeviceConnected { get; }

        event EventHandler SettingsChanged;

        Task RefreshAsync();

        void ReconnectWebcams();

        VideoDevice GetVideoDevice(string moniker);

        IObservable<MicrophoneDevice> CreateMicrophoneDeviceObservable(IAudioDeviceId id);

        IObservable<SpeakerDevice> CreateSpeakerDeviceObservable(IAudioDeviceId id);

        IObservable<VideoDevice> CreateVideoDeviceObservable(string moniker);
    }

    /// <summary>
    /// Device listing through Windows.Devices.Enumeration. A device slot resolves by moniker; the
    /// default moniker resolves to the system default endpoint; a missing device gives null until
    /// it appears.
    /// </summary>
    public class AudioVideoDeviceService : ReactiveObject, IAudioVideoDeviceService, IDisposable
    {
        /// <summary>
        /// Each cache is keyed by Moniker, which RefreshAsync fills with the DeviceInformation id.
        /// Saved monikers are therefore looked up directly as cache keys.
        /// </summary>
        private readonly SourceCache<VideoDevice, string> videoCache = new(d => d.Moniker);
        private readonly SourceCache<MicrophoneDevice, string> microphoneCache = new(d => d.Moniker);
        private readonly SourceCache<SpeakerDevice, string> speakerCache = new(d => d.Moniker);
        /// <summary>
        /// The default ids start at null. The first refresh that finds a default therefore counts
        /// as a change, and default-following observables give null until then.
        /// </summary>
        private readonly BehaviorSubject<string> defaultMicrophoneMoniker = new(null);
        private readonly BehaviorSubject<string> defaultSpeakerMoniker = new(null);
        private readonly Subject<VideoDevice> videoDeviceConnected = new();
        /// <summary>
        /// Allows one refresh at a time. A watcher-triggered refresh and one from ReconnectWebcams
        /// wait in turn instead of editing the caches concurrently.
        /// </summary>
        private readonly SemaphoreSlim refreshLock = new(1, 1);
        private readonly CompositeDisposable disposables = new();
        private readonly ReadOnlyObservableCollection<VideoDevice> videoCollection;
        private readonly ReadOnlyObservableCollection<MicrophoneDevice> microphoneCollection;
        private readonly ReadOnlyObservableCollection<SpeakerDevice> speakerCollection;
        private MicrophoneDevice defaultMicrophone;
        private SpeakerDevice defaultSpeaker;
        /// <summary>
        /// Stays false until the first listing finishes, so the cameras found by that listing are
        /// not reported through VideoDeviceConnected.
        /// </summary>
        private bool listed;
        private bool disposed;

        public AudioVideoDeviceService()
        {
            // Each Bind keeps its read-only collection in step with its cache. The subscriptions
            // are held in disposables and end in Dispose.
            videoCache.Connect().Bind(out videoCollection).Subscribe().DisposeWith(disposables);
            microphoneCache.Connect().Bind(out microphoneCollection).Subscribe().DisposeWith(disposables);
            speakerCache.Connect().Bind(out speakerCollection).Subscribe().DisposeWith(disposables);

            // Cameras plugged in or out while the app runs are picked up by listing again.
            Locator.Current.GetService<VideoDeviceNotification>()?.Changed
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Subscribe(x => { RefreshAsync(); })
                .DisposeWith(disposables);
        }

        public event EventHandler SettingsChanged;

        public ReadOnlyObservableCollection<VideoDevice> VideoCollection => videoCollection;

        public ReadOnlyObservableCollection<MicrophoneDevice> MicrophoneCollection => microphoneCollection;

        public ReadOnlyObservableCollection<SpeakerDevice> SpeakerCollection => speakerCollection;

        public IObservable<IChangeSet<VideoDevice, string>> VideoChangeSet => videoCache.Connect();

        public IObservable<VideoDevice> VideoDeviceConnected => videoDeviceConnected.AsObservable();

        public MicrophoneDevice DefaultMicrophone
        {
            // Created on first access and then reused. It is a slot with empty id and name that
            // holds the default moniker, not an entry of the microphone cache.
            get => defaultMicrophone ??= new MicrophoneDevice(this, string.Empty, SpecialMoniker.Default, string.Empty);
        }

        public SpeakerDevice DefaultSpeaker
        {
            get => defaultSpeaker ??= new SpeakerDevice(this, string.Empty, SpecialMoniker.Default, string.Empty);
        }

        /// <summary>
        /// A file-name safe id for a moniker: the SHA-1 of the lower-case moniker in hex.
        /// </summary>
        public static string BuildDeviceId(string moniker)
        {
            // A null or empty moniker gives an empty id rather than a hash.
            if (string.IsNullOrEmpty(moniker))
                return string.Empty;
            using var sha = SHA1.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(moniker.ToLowerInvariant()));
            // The 20 hash bytes become 40 lower-case hex characters. Lower-casing first means
            // monikers differing only in case get the same id.
            return string.Concat(hash.Select(b => b.ToString("x2")));
        }

        public VideoDevice GetVideoDevice(string moniker)
        {
            if (string.IsNullOrEmpty(moniker))
                return null;
            // A moniker not in the cache gives null rather than throwing.
            var found = videoCache.Lookup(moniker);
            return found.HasValue ? found.Value : null;
        }

        public void ReconnectWebcams()
        {
            // The combos resolve their devices through the observables below, so listing the
            // devices again is what reconnects them.
            _ = RefreshAsync();
        }

        public async Task RefreshAsync()
        {
            if (disposed)
                return;
            // The disposed check comes before the wait. The lock is released in finally even when
            // listing throws.
            await refreshLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var videos = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
                var microphones = await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture);
                var speakers = await DeviceInformation.FindAllAsync(DeviceClass.AudioRender);

                // Only enabled devices are kept, so a camera that becomes disabled is treated as
                // removed.
                var newVideos = videos.Where(d => d.IsEnabled).Select(d => new VideoDevice(this, BuildDeviceId(d.Id), d.Id, d.Name)).ToList();
                // Only cameras new to the cache are built into entries. Cameras already listed
                // keep their existing instances, so views holding them see no change. Each new
                // camera loads its stored snapshot before it enters the cache.
                var added = newVideos.Where(v => !videoCache.Lookup(v.Moniker).HasValue).ToList();
                foreach (var v in added)
                    v.LoadStoredSnapshot();

                // Example: cache {A, B}, listing {B, C}. This gives removed [A] and added [C], and
                // B is left untouched.
                var removed = videoCache.Keys.Where(k => newVideos.All(v => v.Moniker != k)).ToList();
                // Removals and additions go through one Edit, so observers get a single change set
                // and re-resolve their monikers once.
                videoCache.Edit(u =>
                {
                    u.RemoveKeys(removed);
                    u.AddOrUpdate(added);
                });
                // The views showing an unplugged camera stop it and retry later.
                foreach (var moniker in removed)
                    MessageBus.Current.SendMessage(new global::Fennedor.Reactiv.Events.VideoDeviceDisposedEvent(moniker));
                microphoneCache.Edit(u =>
                {
                    var list = microphones.Where(d => d.IsEnabled).ToList();
                    // The same add/remove diff is made for microphones, using the updater's own
                    // keys. The keys are copied with ToList before removal so the collection is
                    // not changed while it is enumerated.
                    u.RemoveKeys(u.Keys.Where(k => list.All(d => d.Id != k)).ToList());
                    u.AddOrUpdate(list.Where(d => !u.Lookup(d.Id).HasValue).Select(d => new MicrophoneDevice(this, BuildDeviceId(d.Id), d.Id, d.Name)));
                });
                speakerCache.Edit(u =>
                {
                    var list = speakers.Where(d => d.IsEnabled).ToList();
                    u.RemoveKeys(u.Keys.Where(k => list.All(d => d.Id != k)).ToList());
                    u.AddOrUpdate(list.Where(d => !u.Lookup(d.Id).HasValue).Select(d => new SpeakerDevice(this, BuildDeviceId(d.Id), d.Id, d.Name)));
                });

                // The default ids are read on every refresh. changed compares them against the
                // previous subject values before the new ones are pushed.
                var defaultMic = MediaDevice.GetDefaultAudioCaptureId(AudioDeviceRole.Default);
                var defaultSpk = MediaDevice.GetDefaultAudioRenderId(AudioDeviceRole.Default);
                var changed = defaultMicrophoneMoniker.Value != defaultMic || defaultSpeakerMoniker.Value != defaultSpk;
                // The ids are pushed even when unchanged. Downstream DistinctUntilChanged keeps
                // subscribers from seeing a repeated device.
                defaultMicrophoneMoniker.OnNext(defaultMic);
                defaultSpeakerMoniker.OnNext(defaultSpk);

                // Only refreshes after the first one announce new cameras. At start-up every
                // camera would otherwise count as newly connected.
                if (listed)
                {
                    foreach (var v in added)
                        videoDeviceConnected.OnNext(v);
                }
                listed = true;

                // Raised only when a system default endpoint moved, and only after the caches and
                // subjects are updated.
                if (changed)
                    SettingsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // A failure is logged and swallowed. Any cache edits that finished before it stay
                // in place.
                this.Log().Error(ex, "Listing audio/video devices failed");
            }
            finally
            {
                refreshLock.Release();
            }
        }

        public IObservable<MicrophoneDevice> CreateMicrophoneDeviceObservable(IAudioDeviceId id)
            => CreateDeviceObservable(microphoneCache, defaultMicrophoneMoniker, id?.Moniker);

        public IObservable<SpeakerDevice> CreateSpeakerDeviceObservable(IAudioDeviceId id)
            => CreateDeviceObservable(speakerCache, defaultSpeakerMoniker, id?.Moniker);

        public IObservable<VideoDevice> CreateVideoDeviceObservable(string moniker)
        {
            if (SpecialMoniker.IsNone(moniker))
                return Observable.Return<VideoDevice>(null);
            // Each cache change re-resolves the moniker. StartWith gives an immediate value even
            // when the cache is empty and Connect emits nothing yet. DistinctUntilChanged drops
            // repeats of the same device.
            return videoCache.Connect()
                .Select(_ => GetVideoDevice(moniker))
                .StartWith(GetVideoDevice(moniker))
                .DistinctUntilChanged();
        }

        /// <summary>
        /// Emits the device the moniker resolves to, again each time the list or the system
        /// default changes; null while it is absent. "None" always gives null.
        /// </summary>
        private static IObservable<T> CreateDeviceObservable<T>(SourceCache<T, string> cache, BehaviorSubject<string> defaultMoniker, string moniker) where T : class
        {
            if (SpecialMoniker.IsNone(moniker))
                return Observable.Return<T>(null);

            // The default moniker follows the behavior subject, so a change of system default
            // re-resolves. Any other moniker is a fixed single value.
            IObservable<string> target = SpecialMoniker.IsDefault(moniker) ? defaultMoniker : Observable.Return(moniker);
            // CombineLatest emits once both sides have a value. The behavior subject or Return
            // supplies the moniker at once, and StartWith supplies the cache side before any
            // change set.
            return target
                .CombineLatest(cache.Connect().Select(_ => Unit.Default).StartWith(Unit.Default), (m, _) => m)
                .Select(m =>
                {
                    // Before the first refresh the default id is null or empty, which resolves to
                    // null.
                    if (string.IsNullOrEmpty(m))
                        return null;
                    var found = cache.Lookup(m);
                    return found.HasValue ? found.Value : null;
                })
                .DistinctUntilChanged();
        }

        public void Dispose()
        {
            // Dispose runs once. Afterwards RefreshAsync returns early through the disposed flag.
            if (disposed)
                return;
            disposed = true;
            // The watcher subscription and bindings end first, so no refresh or collection update
            // runs while the caches are disposed.
            disposables.Dispose();
            defaultMicrophone?.Dispose();
            defaultSpeaker?.Dispose();
            videoCache.Dispose();
            microphoneCache.Dispose();
            speakerCache.Dispose();
            // Completing the subject ends the subscriptions of VideoDeviceConnected listeners.
            videoDeviceConnected.OnCompleted();
        }
    }

    /// <summary>
    /// Registered by the bootstrapper before the device service, which follows it: watches the
    /// system for cameras being added or removed.
    /// </summary>
    public class VideoDeviceNotification : IDisposable
    {
        private readonly Subject<Unit> changed = new Subject<Unit>();
        private DeviceWatcher watcher;

        /// <summary>
        /// The watcher raises Changed for every camera added or removed. DeviceWatcher also reports
        /// each camera already present while its first enumeration runs. The service throttles
        /// these by 500 ms, so a burst leads to one refresh.
        /// </summary>
        public VideoDeviceNotification()
        {
            try
            {
                watcher = DeviceInformation.CreateWatcher(DeviceClass.VideoCapture);
                watcher.Added += (s, e) => changed.OnNext(Unit.Default);
                watcher.Removed += (s, e) => changed.OnNext(Unit.Default);
                watcher.Start();
            }
            catch (Exception ex)
            {
                // If the watcher cannot be created or started, the failure is logged and Changed
                // never emits.
                LogHost.Default.Error(ex, "Camera watcher failed to start");
                watcher = null;
            }
        }

        /// <summary>
        /// Emits when a camera was added or removed.
        /// </summary>
        public IObservable<Unit> Changed => changed.AsObservable();

        public void Dispose()
        {
            try
            {
                // Errors from stopping the watcher are ignored. Completing changed afterwards ends
                // the service's throttled subscription.
                watcher?.Stop();
            }
            catch (Exception)
            {
            }
            watcher = null;
            changed.OnCompleted();
        }
    }
}

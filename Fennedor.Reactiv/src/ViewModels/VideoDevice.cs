/*
 * Holds one saved camera slot whose Id, Moniker, Name and ModeIndex are serialized, while
 * HasSetting, HasDevice and Device are derived at run time. Every constructor goes through the
 * internal one, which needs the device service and subscribes to Moniker twice: once to compute
 * HasSetting, and once to resolve the matching device. Both subscriptions emit the current moniker
 * at once and again on each change, and they update state on the main-thread scheduler. The
 * subscriptions live in disposables until Dispose releases them.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Newtonsoft.Json;
using ReactiveUI;
using Splat;

namespace Fennedor.Reactiv.Services;

/// <summary>
/// The camera slot of a capture or conference combo, saved in the settings. Id, Moniker, Name and
/// ModeIndex are serialized; the device found on the system is resolved through the device service.
/// </summary>
[JsonObject]
public partial class VideoDevice : ReactiveObject, IDisposable, IVideoDeviceId
{
    private bool _disposed;
    private string _id;
    private string _moniker;
    private string _name;
    private int _modeIndex = -1;
    private bool _hasSetting;
    private bool _hasDevice;
    private VideoDevice _device;
    private CompositeDisposable disposables = new();

    /// <summary>
    /// The JSON deserializer can use this constructor; when it then sets Moniker, the device is
    /// resolved again.
    /// </summary>
    public VideoDevice()
        : this(Locator.Current.GetService<IAudioVideoDeviceService>(), string.Empty, string.Empty, string.Empty)
    {
    }

    public VideoDevice(string id, string moniker, string name)
        : this(Locator.Current.GetService<IAudioVideoDeviceService>(), id, moniker, name)
    {
    }

    internal VideoDevice(IAudioVideoDeviceService avds, string id, string moniker, string name)
    {
        // Splat's GetService yields null when nothing is registered, so the public constructors
        // fail here in that case.
        if (avds == null)
        {
            throw new ArgumentNullException(nameof(avds));
        }

        Id = id;
        Moniker = moniker;
        Name = name;

        this.WhenAnyValue(x => x.Moniker, (string m) => SpecialMoniker.HasSetting(m))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(s => HasSetting = s)
            .DisposeWith(disposables);

        // The slot follows its moniker: a new moniker resolves to another device.
        this.WhenAnyValue(x => x.Moniker)
            .Select(m => avds.CreateVideoDeviceObservable(m))
            .Switch()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(d =>
            {
                // A null device from the service clears HasDevice along with Device.
                Device = d;
                HasDevice = d != null;
            })
            .DisposeWith(disposables);
    }

    public string Id { get => _id; set => this.RaiseAndSetIfChanged(ref _id, value); }

    public string Moniker { get => _moniker; set => this.RaiseAndSetIfChanged(ref _moniker, value); }

    public string Name { get => _name; set => this.RaiseAndSetIfChanged(ref _name, value); }

    /// <summary>
    /// Index into the camera's mode list; -1 lets the render service pick the default mode.
    /// </summary>
    public int ModeIndex { get => _modeIndex; set => this.RaiseAndSetIfChanged(ref _modeIndex, value); }

    [JsonIgnore]
    public bool HasSetting { get => _hasSetting; private set => this.RaiseAndSetIfChanged(ref _hasSetting, value); }

    [JsonIgnore]
    public bool HasDevice { get => _hasDevice; private set => this.RaiseAndSetIfChanged(ref _hasDevice, value); }

    [JsonIgnore]
    public VideoDevice Device { get => _device; private set => this.RaiseAndSetIfChanged(ref _device, value); }

    /// <summary>
    /// An empty Name is returned as is, since only a null Name falls through to Moniker.
    /// </summary>
    public override string ToString() => Name ?? Moniker ?? string.Empty;

    public VideoDevice Clone()
    {
        // The copy resolves its own service and device through the locator; derived state is
        // recomputed, not copied.
        return new VideoDevice(Id, Moniker, Name) { ModeIndex = ModeIndex };
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                // Ending the subscriptions stops later device updates, and the _disposed flag
                // makes a second Dispose do nothing.
                disposables.Dispose();
                disposables = null;
                _device = null;
            }

            _disposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

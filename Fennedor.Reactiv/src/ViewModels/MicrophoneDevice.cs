/*
 * Represents a microphone slot identified by Id, Moniker and Name, the only members of this class
 * that are serialized to JSON. Every other constructor chains into the internal one, which
 * subscribes to the audio/video device service for the matching live device, and to SpecialMoniker
 * for the display name and for whether the moniker has a setting. Results are applied on the main
 * thread. The slot is also a drag source that offers its device for copying, and a drop target
 * that takes on the identity of a dropped device. Dispose ends the subscriptions and drops the
 * device reference.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using GongSolutions.Wpf.DragDrop;
using Newtonsoft.Json;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.Services;

[JsonObject]
public partial class MicrophoneDevice : AudioLevelDevice, IDisposable, IAudioDeviceId, IDragSource, IDropTarget
{
    private bool _disposed = false;

    private string _id;
    private string _moniker;
    private string _name;
    private string _displayName;
    private bool _hasSetting;
    private bool _hasDevice;
    private Services.MicrophoneDevice _device;
    private CompositeDisposable disposables = new();

    /// <summary>
    /// Default slot: empty Id and Name with the SpecialMoniker.Default moniker.
    /// </summary>
    public MicrophoneDevice()
        : this(Locator.Current.GetService<IAudioVideoDeviceService>(), string.Empty, SpecialMoniker.Default, string.Empty)
    {
    }

    /// <summary>
    /// A null device gives null Id, Moniker and Name instead of throwing.
    /// </summary>
    public MicrophoneDevice(IAudioDeviceId device)
        : this(Locator.Current.GetService<IAudioVideoDeviceService>(), device?.Id, device?.Moniker, device?.Name)
    {
    }

    public MicrophoneDevice(string id, string moniker, string name)
        : this(Locator.Current.GetService<IAudioVideoDeviceService>(),
            id,
            moniker,
            name)
    {
    }

    internal MicrophoneDevice(IAudioVideoDeviceService avds, string id, string moniker, string name)
    {
        // Also reached when the locator has no service registered, because the public constructors
        // pass its result straight in.
        if (avds == null)
        {
            throw new ArgumentNullException("avds");
        }

        Id = id;
        Moniker = moniker;
        Name = name;

        // Recomputed on every Moniker change, including the initial value, so HasSetting follows
        // drops and clears.
        this
            .WhenAnyValue(x => x.Moniker, (string m) => SpecialMoniker.HasSetting(m))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(s => HasSetting = s)
            .DisposeWith(disposables);

        // A null emission means no live device matches. In that case HasDevice is cleared before
        // Device is nulled; when a device is found, it is stored before HasDevice is set.
        avds
            .CreateMicrophoneDeviceObservable(this)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(delegate (Services.MicrophoneDevice d)
            {
                if (d != null)
                {
                    Device = d;
                    HasDevice = true;
                }
                else
                {
                    HasDevice = false;
                    Device = null;
                }
            })
            .DisposeWith(disposables);

        SpecialMoniker.CreateDisplayNameObservable(this).ObserveOn(RxApp.MainThreadScheduler).Subscribe(delegate (string displayName)
        {
            DisplayName = displayName;
        }).DisposeWith(disposables);
    }

    public string Id
    {
        get
        {
            return _id;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _id, value);
        }
    }

    public string Moniker
    {
        get
        {
            return _moniker;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _moniker, value);
        }
    }

    public string Name
    {
        get
        {
            return _name;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _name, value);
        }
    }

    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            return _displayName;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _displayName, value);
        }
    }

    [JsonIgnore]
    public bool HasSetting
    {
        get
        {
            return _hasSetting;
        }
        private set
        {
            this.RaiseAndSetIfChanged(ref _hasSetting, value);
        }
    }

    [JsonIgnore]
    public bool HasDevice
    {
        get
        {
            return _hasDevice;
        }
        private set
        {
            this.RaiseAndSetIfChanged(ref _hasDevice, value);
        }
    }

    [JsonIgnore]
    public Services.MicrophoneDevice Device
    {
        get
        {
            return _device;
        }
        private set
        {
            this.RaiseAndSetIfChanged(ref _device, value);
        }
    }

    /// <summary>
    /// With no device, the drag carries null data and offers no effect.
    /// </summary>
    void IDragSource.StartDrag(IDragInfo dragInfo)
    {
        dragInfo.Data = Device;
        dragInfo.Effects = ((dragInfo.Data != null) ? DragDropEffects.Copy : DragDropEffects.None);
    }

    bool IDragSource.CanStartDrag(IDragInfo dragInfo)
    {
        return Device != null;
    }

    void IDragSource.Dropped(IDropInfo dropInfo)
    {
    }

    void IDragSource.DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo)
    {
        // The drag offers Copy only, so the source slot keeps its microphone; only a Move clears it.
        if (!operationResult.HasFlag(DragDropEffects.Move))
        {
            return;
        }

        Id = null;
        Moniker = null;
        Name = null;
    }

    void IDragSource.DragCancelled()
    {
    }

    /// <summary>
    /// Returns true for every exception raised during a drag.
    /// </summary>
    bool IDragSource.TryCatchOccurredException(Exception exception)
    {
        return true;
    }

    void IDropTarget.DragOver(IDropInfo dropInfo)
    {
        // Only this device type gets the highlight and the Copy effect; any other data leaves the
        // drop info untouched.
        if (dropInfo.Data is Services.MicrophoneDevice)
        {
            dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
            dropInfo.Effects = DragDropEffects.Copy;
        }
    }

    void IDropTarget.Drop(IDropInfo dropInfo)
    {
        // Copies only the identity. Device, HasDevice and DisplayName are set only by the
        // subscriptions, and HasSetting is recomputed from the new Moniker.
        if (dropInfo.Data is Services.MicrophoneDevice microphoneDevice)
        {
            Id = microphoneDevice.Id;
            Moniker = microphoneDevice.Moniker;
            Name = microphoneDevice.Name;
        }
    }

    /// <summary>
    /// Runs once. On explicit disposal it ends all subscriptions and forgets the device; the
    /// finalizer path only sets the flag.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                disposables.Dispose();
                disposables = null;
                _device = null;
            }

            _disposed = true;
        }
    }

    ~MicrophoneDevice() => Dispose(false);

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

/*
 * Represents a speaker slot whose identity is Id, Moniker and Name, the only members of this class
 * written to JSON. All constructors end in the internal one, which subscribes to the audio/video
 * device service for the matching live speaker, and to SpecialMoniker for the display name and for
 * whether the moniker carries a setting. Each result is applied on the main thread. The slot acts
 * as a drag source that offers its device as a copy, and as a drop target that adopts the identity
 * of a dropped speaker. Dispose ends the subscriptions and drops the device reference.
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
public partial class SpeakerDevice : AudioLevelDevice, IDisposable, IAudioDeviceId, IDragSource, IDropTarget
{
    private bool _disposed = false;

    private string _id;
    private string _moniker;
    private string _name;
    private string _displayName;
    private bool _hasSetting;
    private bool _hasDevice;
    private Services.SpeakerDevice _device;
    private CompositeDisposable disposables = new();

    /// <summary>
    /// Default slot: empty Id and Name with the SpecialMoniker.Default moniker.
    /// </summary>
    public SpeakerDevice()
        : this(Locator.Current.GetService<IAudioVideoDeviceService>(), string.Empty, SpecialMoniker.Default, string.Empty)
    {
    }

    /// <summary>
    /// A null device yields null Id, Moniker and Name rather than an exception.
    /// </summary>
    public SpeakerDevice(IAudioDeviceId device)
        : this(Locator.Current.GetService<IAudioVideoDeviceService>(), device?.Id, device?.Moniker, device?.Name)
    {
    }

    public SpeakerDevice(string id, string moniker, string name)
        : this(Locator.Current.GetService<IAudioVideoDeviceService>(),
            id,
            moniker,
            name)
    {
    }

    internal SpeakerDevice(IAudioVideoDeviceService avds, string id, string moniker, string name)
    {
        // Also hit when the locator returns no service, since the public constructors pass its
        // result straight through.
        if (avds == null)
        {
            throw new ArgumentNullException("avds");
        }

        Id = id;
        Moniker = moniker;
        Name = name;

        // Re-evaluated on each Moniker change, starting with the initial value, so HasSetting
        // keeps up with drops and clears.
        this
            .WhenAnyValue(x => x.Moniker, (string m) => SpecialMoniker.HasSetting(m))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(s => HasSetting = s)
            .DisposeWith(disposables);

        // A null emission means no live speaker matches. HasDevice is cleared before Device is
        // nulled; when a device is found, it is stored before HasDevice turns true.
        avds
            .CreateSpeakerDeviceObservable(this)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(delegate (Services.SpeakerDevice d)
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
    public Services.SpeakerDevice Device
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
    /// Without a device, the drag carries null data and offers no effect.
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
        // The drag offers Copy only, so the source slot keeps its speaker; only a Move clears it.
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
        // Only this device type gets the highlight and the Copy effect; other data leaves the drop
        // info as it was.
        if (dropInfo.Data is Services.SpeakerDevice)
        {
            dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
            dropInfo.Effects = DragDropEffects.Copy;
        }
    }

    void IDropTarget.Drop(IDropInfo dropInfo)
    {
        // Takes over only the identity. Device, HasDevice and DisplayName change only through the
        // subscriptions, and HasSetting is re-evaluated from the new Moniker.
        if (dropInfo.Data is Services.SpeakerDevice speakerDevice)
        {
            Id = speakerDevice.Id;
            Moniker = speakerDevice.Moniker;
            Name = speakerDevice.Name;
        }
    }

    /// <summary>
    /// Runs once. Explicit disposal ends every subscription and forgets the device, while the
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

    ~SpeakerDevice() => Dispose(false);

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

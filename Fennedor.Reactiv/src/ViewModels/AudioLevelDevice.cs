using System;
using System.Reactive.Linq;
using NAudio.CoreAudioApi;
using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv.Services;

/// <summary>
/// The level meter the device settings views show while they are open, for the microphones
/// (capture) and the speakers (render).
/// </summary>
public abstract class AudioLevelDevice : ReactiveObject
{
    private double _audioLevel;
    private IDisposable _levelTracking;

    protected abstract DataFlow LevelFlow { get; }

    /// <summary>
    /// Peak level 0..1 of the device; 0 while not tracked.
    /// </summary>
    [JsonIgnore]
    public double AudioLevel
    {
        get => _audioLevel;
        private set => this.RaiseAndSetIfChanged(ref _audioLevel, value);
    }

    public void StartAudioLevelTracking()
    {
        var device = (IAudioDeviceId)this;
        _levelTracking?.Dispose();
        _levelTracking = Changed.Where(e => e.PropertyName == nameof(IAudioDeviceId.Moniker))
            .Select(_ => device.Moniker)
            .StartWith(device.Moniker)
            .Select(m => AudioLevelMeter.Observe(m, LevelFlow))
            .Switch()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(level => AudioLevel = level);
    }

    public void StopAudioLevelTracking()
    {
        _levelTracking?.Dispose();
        _levelTracking = null;
        AudioLevel = 0;
    }
}

public partial class MicrophoneDevice
{
    protected override DataFlow LevelFlow => DataFlow.Capture;
}

public partial class SpeakerDevice
{
    protected override DataFlow LevelFlow => DataFlow.Render;
}

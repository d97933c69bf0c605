using System;
using System.Reactive.Linq;
using Newtonsoft.Json;
using ReactiveUI;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.Services;

/// <summary>
/// The level meter the device settings views show while they are open.
/// </summary>
public partial class SpeakerDevice
{
    private double _audioLevel;
    private IDisposable _levelTracking;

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
        _levelTracking?.Dispose();
        _levelTracking = this.WhenAnyValue(x => x.Moniker)
            .Select(m => AudioLevelMeter.Observe(m, NAudio.CoreAudioApi.DataFlow.Render))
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

/*
 * Reads and writes the mute flag of the capture endpoint that Moniker names, opening and disposing
 * an endpoint on every get or set. A missing endpoint or a failed call reads as not muted and
 * makes a set do nothing.
 */
using System;
using NAudio.CoreAudioApi;
using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv.Services;

/// <summary>
/// Mute state of the capture endpoint (the webcam view toggles it with Ctrl+M).
/// </summary>
public partial class MicrophoneDevice
{
    [JsonIgnore]
    public bool Muted
    {
        get
        {
            try
            {
                using (var device = OpenEndpoint())
                    return device != null && device.AudioEndpointVolume.Mute;
            }
            catch (Exception)
            {
                return false;
            }
        }
        set
        {
            try
            {
                using (var device = OpenEndpoint())
                {
                    if (device == null || device.AudioEndpointVolume.Mute == value)
                        return;
                    device.AudioEndpointVolume.Mute = value;
                }
            }
            catch (Exception)
            {
                return;
            }
            // Reached only after a write that really changed the flag.
            this.RaisePropertyChanged(nameof(Muted));
        }
    }

    private MMDevice OpenEndpoint()
    {
        if (SpecialMoniker.IsNone(Moniker))
            return null;
        // The default moniker takes the console-role default capture endpoint; any other is looked
        // up by endpoint id.
        using (var enumerator = new MMDeviceEnumerator())
            return SpecialMoniker.IsDefault(Moniker)
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
                : enumerator.GetDevice(AudioRenderService.ToEndpointId(Moniker));
    }
}

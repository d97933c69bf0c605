/*
 * Polls an audio endpoint's peak meter and streams the value. Each subscription opens its own
 * device enumerator and resolves the moniker to an endpoint. It then reads the master peak every
 * 100 ms until the subscriber leaves. The none moniker, or an endpoint that cannot be opened,
 * gives a single 0.0 and completes. A read that throws gives 0.0 for that tick only.
 */
using System;
using System.Reactive.Linq;
using NAudio.CoreAudioApi;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// The peak level (0..1) of an audio endpoint, read from the endpoint's meter ten times a
    /// second while someone listens.
    /// </summary>
    public static class AudioLevelMeter
    {
        public static IObservable<double> Observe(string moniker, DataFlow flow)
        {
            if (SpecialMoniker.IsNone(moniker))
                return Observable.Return(0.0);

            // Observable.Using ties the enumerator to the subscription, so it is disposed when the
            // interval stream ends or the subscriber unsubscribes.
            return Observable.Using(
                () => new MMDeviceEnumerator(),
                enumerator =>
                {
                    MMDevice device;
                    try
                    {
                        device = SpecialMoniker.IsDefault(moniker)
                            ? enumerator.GetDefaultAudioEndpoint(flow, Role.Console)
                            : enumerator.GetDevice(AudioRenderService.ToEndpointId(moniker));
                    }
                    catch (Exception)
                    {
                        return Observable.Return(0.0);
                    }
                    return Observable.Interval(TimeSpan.FromMilliseconds(100))
                        .Select(_ =>
                        {
                            try
                            {
                                return (double)device.AudioMeterInformation.MasterPeakValue;
                            }
                            catch (Exception)
                            {
                                return 0.0;
                            }
                        })
                        .Finally(() => device.Dispose());
                });
        }
    }
}

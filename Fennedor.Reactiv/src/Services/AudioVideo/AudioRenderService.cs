/*
 * Plays captured audio live through the default speaker. StartInputAsync resolves a moniker to a
 * capture endpoint and feeds a WasapiCapture into a BufferedWaveProvider, which a shared-mode
 * WasapiOut plays. The pair is stored under the moniker with a count of 1. Later starts of the
 * same moniker only raise the count. StopInputAsync closes the pair once the count reaches zero,
 * and Dispose closes every pair whatever its count. One lock guards the dictionary and counts, and
 * all device work runs through Task.Run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Splat;

namespace Fennedor.Reactiv.Services
{
    public enum AudioRenderStartError
    {
        None,
        AlreadyStarted,
        DeviceNotFound,
        FailedToStart
    }

    /// <summary>
    /// Plays audio inputs (a capture device's microphone) through the default speaker.
    /// </summary>
    public interface IAudioRenderService
    {
        Task<AudioRenderStartError> StartInputAsync(string moniker, bool isFromCaptureDevice);

        Task StopInputAsync(string moniker);
    }

    /// <summary>
    /// Each input is a WASAPI capture of the endpoint fed to a WASAPI output on the default render
    /// endpoint. An input started twice is counted and stops with the last stop.
    /// </summary>
    public class AudioRenderService : IAudioRenderService, IDisposable, IEnableLogger
    {
        private sealed class Input
        {
            public WasapiCapture Capture;
            public WasapiOut Output;
            public int Count;
        }

        /// <summary>
        /// Keys compare case-insensitively, so two monikers differing only in case share one input
        /// and one count.
        /// </summary>
        private readonly Dictionary<string, Input> inputs = new(StringComparer.OrdinalIgnoreCase);
        private readonly object sync = new();

        /// <summary>
        /// The endpoint id inside a device interface path ("...#MMDEVAPI#{0.0.1.00000000}.{guid}#...");
        /// a plain endpoint id is returned as it is.
        /// </summary>
        internal static string ToEndpointId(string moniker)
        {
            if (string.IsNullOrEmpty(moniker))
                return moniker;
            const string marker = "MMDEVAPI#";
            var i = moniker.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (i < 0)
                return moniker;
            // Example: for "a#MMDEVAPI#id1#b" the marker is found at 2, so start is 11 and end is
            // 14, giving "id1". With no '#' after the marker, the rest of the string is returned.
            var start = i + marker.Length;
            var end = moniker.IndexOf('#', start);
            return end < 0 ? moniker.Substring(start) : moniker.Substring(start, end - start);
        }

        public Task<AudioRenderStartError> StartInputAsync(string moniker, bool isFromCaptureDevice)
        {
            return Task.Run(() =>
            {
                if (SpecialMoniker.IsNone(moniker))
                    return AudioRenderStartError.DeviceNotFound;

                // The lookup, device open and playback start all happen inside the lock, so two
                // concurrent starts of one moniker cannot both create a capture.
                lock (sync)
                {
                    if (inputs.TryGetValue(moniker, out var running))
                    {
                        running.Count++;
                        // The count is raised even though the result is AlreadyStarted, so every
                        // start, including this one, needs a matching stop.
                        return AudioRenderStartError.AlreadyStarted;
                    }

                    MMDevice device;
                    try
                    {
                        using var enumerator = new MMDeviceEnumerator();
                        device = SpecialMoniker.IsDefault(moniker)
                            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
                            : enumerator.GetDevice(ToEndpointId(moniker));
                    }
                    catch (Exception)
                    {
                        return AudioRenderStartError.DeviceNotFound;
                    }

                    try
                    {
                        var capture = new WasapiCapture(device);
                        // DiscardOnBufferOverflow makes the buffer drop incoming samples instead
                        // of throwing when playback falls behind capture.
                        var buffer = new BufferedWaveProvider(capture.WaveFormat) { DiscardOnBufferOverflow = true };
                        capture.DataAvailable += (s, e) => buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
                        // The output opens the default render endpoint in shared mode with 100 ms
                        // latency. Init must run before Play, and capture starts before playback
                        // so the buffer begins filling.
                        var output = new WasapiOut(AudioClientShareMode.Shared, 100);
                        output.Init(buffer);
                        capture.StartRecording();
                        output.Play();
                        // The entry is stored only after both capture and output started, so a
                        // failure here leaves nothing for StopInputAsync to close.
                        inputs[moniker] = new Input { Capture = capture, Output = output, Count = 1 };
                        return AudioRenderStartError.None;
                    }
                    catch (Exception ex)
                    {
                        this.Log().Error(ex, "Audio input failed to start");
                        return AudioRenderStartError.FailedToStart;
                    }
                }
            });
        }

        public Task StopInputAsync(string moniker)
        {
            return Task.Run(() =>
            {
                Input input;
                lock (sync)
                {
                    if (moniker == null || !inputs.TryGetValue(moniker, out input))
                        return;
                    // Example: two starts give Count 2. The first stop drops it to 1 and returns.
                    // The second drops it to 0, removes the entry and closes it.
                    if (--input.Count > 0)
                        return;
                    inputs.Remove(moniker);
                }
                // Closing runs outside the lock, so a slow device shutdown does not hold up other
                // starts and stops.
                Close(input);
            });
        }

        private static void Close(Input input)
        {
            try
            {
                // Errors while stopping are ignored so that both Dispose calls below still run.
                input.Capture.StopRecording();
                input.Output.Stop();
            }
            catch (Exception)
            {
            }
            input.Capture.Dispose();
            input.Output.Dispose();
        }

        public void Dispose()
        {
            List<Input> all;
            lock (sync)
            {
                all = new List<Input>(inputs.Values);
                inputs.Clear();
            }
            all.ForEach(Close);
        }
    }
}

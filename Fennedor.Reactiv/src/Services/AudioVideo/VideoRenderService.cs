/*
 * Opens cameras and shares their pictures among views. VideoRenderService lists a camera's preview
 * formats and picks the one closest to a wanted size and rate. It starts and stops renderers made
 * by an IVideoRenderFactory, keeping one per moniker with a reference count under an async gate; a
 * SourceList bound to RenderCollection holds them. MediaCaptureVideoRender, the renderer every
 * factory here returns, opens the camera exclusively and reads BGRA frames. It copies each frame
 * into a WriteableBitmap on the WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DynamicData;
using ReactiveUI;
using Splat;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.Services
{
    public enum VideoRenderCameraError
    {
        None,
        NotFound,
        InUse,
        FailedToStart
    }

    /// <summary>
    /// One capture format of a camera. Index is its position in the camera's list; UseDefault
    /// (index -1) lets the renderer keep the camera's current format.
    /// </summary>
    public class VideoRenderCameraMode
    {
        /// <summary>
        /// A negative Index marks this mode. StartAsync then skips format selection, and the
        /// service treats it as matching any running mode.
        /// </summary>
        public static readonly VideoRenderCameraMode UseDefault = new VideoRenderCameraMode(-1, 0, 0, 0, null);

        public VideoRenderCameraMode(int index, int width, int height, double frameRate, string subtype)
        {
            Index = index;
            Width = width;
            Height = height;
            FrameRate = frameRate;
            Subtype = subtype;
        }

        public int Index { get; }

        public int Width { get; }

        public int Height { get; }

        public double FrameRate { get; }

        public string Subtype { get; }

        /// <summary>
        /// Example: a mode (2, 1280, 720, 29.97, "YUY2") prints "1280x720 29.97 fps YUY2". A rate
        /// of 30.0 prints as "30" because of the "0.##" format.
        /// </summary>
        public override string ToString() => Index < 0 ? "default" : $"{Width}x{Height} {FrameRate:0.##} fps {Subtype}";
    }

    /// <summary>
    /// Saved camera format preferences (PlayerSettings.AVCaptureCameraModes / ConferenceCameraModes).
    /// </summary>
    public class VideoDeviceFormatSettings : ReactiveObject
    {
        private bool showAllCamModes;
        /// <summary>
        /// DefaultFPS starts at 30 until the saved settings set it.
        /// </summary>
        private double defaultFPS = 30;

        public bool ShowAllCamModes { get => showAllCamModes; set => this.RaiseAndSetIfChanged(ref showAllCamModes, value); }

        public double DefaultFPS { get => defaultFPS; set => this.RaiseAndSetIfChanged(ref defaultFPS, value); }
    }

    public abstract class VideoRenderResult
    {
        protected VideoRenderResult(VideoRenderCameraError error)
        {
            Error = error;
        }

        public VideoRenderCameraError Error { get; }

        /// <summary>
        /// Only None counts as success. Every other error code makes Failed true.
        /// </summary>
        public bool Successful => Error == VideoRenderCameraError.None;

        public bool Failed => !Successful;
    }

    public class VideoRenderCameraModesResult : VideoRenderResult
    {
        public VideoRenderCameraModesResult(VideoRenderCameraError error, List<VideoRenderCameraMode> modes = null) : base(error)
        {
            // A null list becomes empty, so callers can count modes without a null check.
            Modes = modes ?? new List<VideoRenderCameraMode>();
        }

        public List<VideoRenderCameraMode> Modes { get; }
    }

    public class VideoRenderCameraDefaultModeResult : VideoRenderResult
    {
        public VideoRenderCameraDefaultModeResult(VideoRenderCameraError error, VideoRenderCameraMode mode = null) : base(error)
        {
            // A null mode falls back to UseDefault, so even a failed result carries a usable
            // DefaultMode.
            DefaultMode = mode ?? VideoRenderCameraMode.UseDefault;
        }

        public VideoRenderCameraMode DefaultMode { get; }
    }

    public class VideoRenderCameraStartResult : VideoRenderResult
    {
        public VideoRenderCameraStartResult(VideoRenderCameraError error, Visual visual = null) : base(error)
        {
            Visual = visual;
        }

        public Visual Visual { get; }
    }

    public class VideoRenderCameraStopResult : VideoRenderResult
    {
        public VideoRenderCameraStopResult(VideoRenderCameraError error) : base(error)
        {
        }
    }

    public class VideoRenderStreamStartResult : VideoRenderResult
    {
        public VideoRenderStreamStartResult(VideoRenderCameraError error, Visual visual = null) : base(error)
        {
            Visual = visual;
        }

        public Visual Visual { get; }
    }

    /// <summary>
    /// An incoming video stream (e.g. a remote participant) that can be shown like a camera.
    /// </summary>
    public interface IVideoRenderStreamBase : INotifyPropertyChanged
    {
        string Moniker { get; }

        string Name { get; }

        Visual Image { get; }
    }

    /// <summary>
    /// One running camera picture.
    /// </summary>
    public abstract class VideoRenderBase : ReactiveObject, IDisposable
    {
        protected VideoRenderBase(string moniker, VideoRenderCameraMode mode)
        {
            Moniker = moniker;
            Mode = mode;
        }

        public string Moniker { get; }

        public VideoRenderCameraMode Mode { get; }

        public abstract Visual Visual { get; }

        public abstract Task<VideoRenderCameraError> StartAsync();

        public abstract Task StopAsync();

        public virtual void Dispose()
        {
        }
    }

    /// <summary>
    /// Makes the renderer for a camera; the bootstrapper picks one by VideoRenderCameraType.
    /// </summary>
    public interface IVideoRenderFactory
    {
        VideoRenderBase Create(string moniker, VideoRenderCameraMode mode);
    }

    /// <summary>
    /// Each factory gives the MediaCapture renderer, which draws the frames into a WriteableBitmap.
    /// </summary>
    public class VideoRenderFactoryWinRT : IVideoRenderFactory
    {
        /// <summary>
        /// All the factory types return this same MediaCapture renderer. The derived factories add
        /// nothing to it.
        /// </summary>
        public VideoRenderBase Create(string moniker, VideoRenderCameraMode mode) => new MediaCaptureVideoRender(moniker, mode);
    }

    public class VideoRenderFactoryDirectX : VideoRenderFactoryWinRT
    {
    }

    public class VideoRenderFactoryWpfCapWB : VideoRenderFactoryWinRT
    {
    }

    public class VideoRenderFactoryWpfCapIB : VideoRenderFactoryWinRT
    {
    }

    public interface IVideoRenderService
    {
        ReadOnlyObservableCollection<VideoRenderBase> RenderCollection { get; }

        IObservable<IChangeSet<IVideoRenderStreamBase, string>> StreamChangeSet { get; }

        Task<VideoRenderCameraModesResult> GetCameraRenderingModesAsync(string moniker);

        Task<VideoRenderCameraDefaultModeResult> GetCameraRenderingDefaultModeAsync(string moniker, VideoDeviceFormatSettings settings, int width, int height, double fps);

        Task<VideoRenderCameraStartResult> StartCameraRenderingAsync(string moniker, VideoRenderCameraMode mode);

        Task<VideoRenderCameraStopResult> StopCameraRenderingAsync(string moniker);

        VideoRenderStreamStartResult StartStreamRendering(string moniker);

        void StopStreamRendering(string moniker);
    }

    /// <summary>
    /// Runs the camera pictures. A camera is opened once however many views show it: each start
    /// adds a reference and the camera stops with the last stop.
    /// </summary>
    public class VideoRenderService : IVideoRenderService, IDisposable
    {
        private readonly IAudioVideoDeviceService deviceService;
        private readonly IVideoRenderFactory factory;
        private readonly SourceList<VideoRenderBase> renders = new();
        private readonly SourceCache<IVideoRenderStreamBase, string> streams = new(s => s.Moniker);
        /// <summary>
        /// The counts are case-insensitive, matching the renderer lookup, so "Cam" and "cam" share
        /// one count.
        /// </summary>
        private readonly Dictionary<string, int> refCounts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The gate serializes starts and stops, including their awaits on the camera. A check for
        /// a running renderer and the add that follows it therefore cannot interleave with another
        /// caller.
        /// </summary>
        private readonly SemaphoreSlim gate = new(1, 1);
        private readonly ReadOnlyObservableCollection<VideoRenderBase> renderCollection;
        private readonly IDisposable bindDisp;

        public VideoRenderService(IAudioVideoDeviceService deviceService, IVideoRenderFactory factory)
        {
            this.deviceService = deviceService;
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
            // bindDisp keeps RenderCollection in step with renders until Dispose.
            bindDisp = renders.Connect().Bind(out renderCollection).Subscribe();
        }

        public ReadOnlyObservableCollection<VideoRenderBase> RenderCollection => renderCollection;

        public IObservable<IChangeSet<IVideoRenderStreamBase, string>> StreamChangeSet => streams.Connect();

        public async Task<VideoRenderCameraModesResult> GetCameraRenderingModesAsync(string moniker)
        {
            if (string.IsNullOrWhiteSpace(moniker))
                return new VideoRenderCameraModesResult(VideoRenderCameraError.NotFound);

            // A separate MediaCapture is opened shared read-only only to read formats, and it is
            // always disposed in finally.
            var capture = new MediaCapture();
            try
            {
                await capture.InitializeAsync(new MediaCaptureInitializationSettings
                {
                    VideoDeviceId = moniker,
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    SharingMode = MediaCaptureSharingMode.SharedReadOnly,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu
                });
                // Each mode's Index is its position in the preview property list. Its rate is the
                // numerator over the denominator, for example 30000/1001 giving about 29.97. A
                // zero denominator gives 0.
                var modes = capture.VideoDeviceController
                    .GetAvailableMediaStreamProperties(MediaStreamType.VideoPreview)
                    .OfType<VideoEncodingProperties>()
                    .Select((p, i) => new VideoRenderCameraMode(i, (int)p.Width, (int)p.Height,
                        p.FrameRate.Denominator == 0 ? 0 : (double)p.FrameRate.Numerator / p.FrameRate.Denominator, p.Subtype))
                    .ToList();
                return new VideoRenderCameraModesResult(VideoRenderCameraError.None, modes);
            }
            catch (Exception ex)
            {
                // Any failure while opening or listing is mapped to an error code by ToError.
                return new VideoRenderCameraModesResult(MediaCaptureVideoRender.ToError(ex));
            }
            finally
            {
                capture.Dispose();
            }
        }

        /// <summary>
        /// Picks the mode nearest the wanted size, then the wanted frame rate. Without modes the
        /// camera's own default is used.
        /// </summary>
        public async Task<VideoRenderCameraDefaultModeResult> GetCameraRenderingDefaultModeAsync(string moniker, VideoDeviceFormatSettings settings, int width, int height, double fps)
        {
            var modes = await GetCameraRenderingModesAsync(moniker).ConfigureAwait(false);
            // Listing errors pass straight through. An empty list means the camera keeps its own
            // format.
            if (modes.Failed)
                return new VideoRenderCameraDefaultModeResult(modes.Error);
            if (modes.Modes.Count == 0)
                return new VideoRenderCameraDefaultModeResult(VideoRenderCameraError.None, VideoRenderCameraMode.UseDefault);

            // Example: the wanted size is 1280x720 (921600 pixels) at 30 fps. Modes 1280x720@15
            // and 1280x720@30 both differ by 0 pixels, so the rate picks @30. A 1920x1080 mode
            // differs by 1152000 and loses. The long casts keep large products from overflowing
            // int.
            var best = modes.Modes
                .OrderBy(m => Math.Abs((long)m.Width * m.Height - (long)width * height))
                .ThenBy(m => Math.Abs(m.FrameRate - fps))
                .First();
            return new VideoRenderCameraDefaultModeResult(VideoRenderCameraError.None, best);
        }

        public async Task<VideoRenderCameraStartResult> StartCameraRenderingAsync(string moniker, VideoRenderCameraMode mode)
        {
            if (string.IsNullOrWhiteSpace(moniker))
                return new VideoRenderCameraStartResult(VideoRenderCameraError.NotFound);

            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var running = renders.Items.FirstOrDefault(r => string.Equals(r.Moniker, moniker, StringComparison.OrdinalIgnoreCase));
                // A running renderer is reused when the caller names no mode (null or negative
                // index) or the same index. The caller then shares its visual.
                if (running != null && (mode == null || mode.Index < 0 || running.Mode?.Index == mode.Index))
                {
                    refCounts[moniker]++;
                    return new VideoRenderCameraStartResult(VideoRenderCameraError.None, running.Visual);
                }

                // A running renderer with a different mode is stopped, removed and disposed before
                // the new one starts. For that moment no renderer exists under this moniker.
                if (running != null)
                {
                    // Another mode was asked for: the camera is reopened with it for every view.
                    await running.StopAsync().ConfigureAwait(false);
                    renders.Remove(running);
                    running.Dispose();
                }

                var render = factory.Create(moniker, mode ?? VideoRenderCameraMode.UseDefault);
                var error = await render.StartAsync().ConfigureAwait(false);
                // On failure the new renderer is disposed and the moniker's count removed, so
                // nothing is added to renders.
                if (error != VideoRenderCameraError.None)
                {
                    render.Dispose();
                    refCounts.Remove(moniker);
                    return new VideoRenderCameraStartResult(error);
                }

                renders.Add(render);
                // A replaced renderer carries its count over plus one, for example 2 becoming 3. A
                // fresh start begins at 1.
                refCounts[moniker] = running != null && refCounts.TryGetValue(moniker, out var n) ? n + 1 : 1;
                return new VideoRenderCameraStartResult(VideoRenderCameraError.None, render.Visual);
            }
            finally
            {
                gate.Release();
            }
        }

        public async Task<VideoRenderCameraStopResult> StopCameraRenderingAsync(string moniker)
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // A moniker with no renderer, including null, returns NotFound here, before the
                // count dictionary is touched.
                var running = renders.Items.FirstOrDefault(r => string.Equals(r.Moniker, moniker, StringComparison.OrdinalIgnoreCase));
                if (running == null)
                    return new VideoRenderCameraStopResult(VideoRenderCameraError.NotFound);

                // Example: a count of 3 drops to 2 and the camera keeps running. A count of 1 or a
                // missing count stops it.
                if (refCounts.TryGetValue(moniker, out var n) && n > 1)
                {
                    refCounts[moniker] = n - 1;
                    return new VideoRenderCameraStopResult(VideoRenderCameraError.None);
                }

                refCounts.Remove(moniker);
                // The renderer leaves the list before its stop is awaited, so RenderCollection
                // drops it at once.
                renders.Remove(running);
                await running.StopAsync().ConfigureAwait(false);
                running.Dispose();
                return new VideoRenderCameraStopResult(VideoRenderCameraError.None);
            }
            finally
            {
                gate.Release();
            }
        }

        public VideoRenderStreamStartResult StartStreamRendering(string moniker)
        {
            // A null moniker is looked up as an empty key. Only streams already present in the
            // cache are found.
            var stream = streams.Lookup(moniker ?? string.Empty);
            return stream.HasValue
                ? new VideoRenderStreamStartResult(VideoRenderCameraError.None, stream.Value.Image)
                : new VideoRenderStreamStartResult(VideoRenderCameraError.NotFound);
        }

        public void StopStreamRendering(string moniker)
        {
            // A stream keeps running for the call it belongs to; its views only stop showing it.
        }

        public void Dispose()
        {
            // A snapshot is iterated. Each stop is given up to 2 seconds, failures and timeouts
            // are ignored, and every renderer is disposed anyway.
            foreach (var render in renders.Items.ToList())
            {
                try
                {
                    render.StopAsync().Wait(TimeSpan.FromSeconds(2));
                }
                catch (Exception)
                {
                }
                render.Dispose();
            }
            renders.Clear();
            bindDisp.Dispose();
            streams.Dispose();
        }
    }

    /// <summary>
    /// Opens a camera with Windows.Media.Capture and copies each frame into a WriteableBitmap shown
    /// by an Image.
    /// </summary>
    public class MediaCaptureVideoRender : VideoRenderBase
    {
        private MediaCapture capture;
        private MediaFrameReader reader;
        private System.Windows.Controls.Image image;
        private WriteableBitmap bitmap;
        /// <summary>
        /// busy is 0 or 1. It is swapped atomically so only one frame handler copies pixels at a
        /// time.
        /// </summary>
        private int busy;

        public MediaCaptureVideoRender(string moniker, VideoRenderCameraMode mode) : base(moniker, mode)
        {
            // The Image is made through UIThreadHelper.Run because a WPF element can only be used
            // from the thread that owns it. Stretch.Uniform keeps the picture's aspect ratio.
            image = UIThreadHelper.Run(() => new System.Windows.Controls.Image { Stretch = Stretch.Uniform });
        }

        public override Visual Visual => image;

        internal static VideoRenderCameraError ToError(Exception ex)
        {
            const int VideoDeviceLocked = unchecked((int)0xC00D3704);
            const int HardwareMftFailed = unchecked((int)0xC00DABE4);
            // Two named HRESULTs count as InUse and access denial as FailedToStart. Argument
            // errors and two more HRESULTs count as NotFound. Anything else is FailedToStart.
            if (ex.HResult == VideoDeviceLocked || ex.HResult == HardwareMftFailed)
                return VideoRenderCameraError.InUse;
            if (ex is UnauthorizedAccessException)
                return VideoRenderCameraError.FailedToStart;
            if (ex is ArgumentException || ex.HResult == unchecked((int)0x80070490) || ex.HResult == unchecked((int)0xC00D36D5))
                return VideoRenderCameraError.NotFound;
            return VideoRenderCameraError.FailedToStart;
        }

        public override async Task<VideoRenderCameraError> StartAsync()
        {
            try
            {
                capture = new MediaCapture();
                // Unlike the mode listing, the camera is opened with exclusive control. A camera
                // held elsewhere then fails here or at reader start, either way as InUse.
                await capture.InitializeAsync(new MediaCaptureInitializationSettings
                {
                    VideoDeviceId = Moniker,
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu
                });

                // The preview stream is preferred, with the record stream as a fallback. A camera
                // with neither gives NotFound.
                var source = capture.FrameSources.Values.FirstOrDefault(s => s.Info.MediaStreamType == MediaStreamType.VideoPreview)
                             ?? capture.FrameSources.Values.FirstOrDefault(s => s.Info.MediaStreamType == MediaStreamType.VideoRecord);
                if (source == null)
                    return VideoRenderCameraError.NotFound;

                if (Mode != null && Mode.Index >= 0)
                {
                    // The format is matched by width, height and a rate within 0.5 fps, not by
                    // Index. A wanted 29.97 matches both 30000/1001 and 30/1. With no match the
                    // camera keeps its current format.
                    var format = source.SupportedFormats.FirstOrDefault(f => f.VideoFormat.Width == Mode.Width && f.VideoFormat.Height == Mode.Height
                        && f.FrameRate.Denominator != 0 && Math.Abs((double)f.FrameRate.Numerator / f.FrameRate.Denominator - Mode.FrameRate) < 0.5);
                    if (format != null)
                        await source.SetFormatAsync(format);
                }

                // The reader is asked for Bgra8 frames. The handler still converts any other
                // format it receives.
                reader = await capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
                reader.FrameArrived += Reader_FrameArrived;
                var status = await reader.StartAsync();
                // The reader's start status maps onto the service's error codes. Any status not
                // listed becomes FailedToStart.
                return status switch
                {
                    MediaFrameReaderStartStatus.Success => VideoRenderCameraError.None,
                    MediaFrameReaderStartStatus.ExclusiveControlNotAvailable => VideoRenderCameraError.InUse,
                    MediaFrameReaderStartStatus.DeviceNotAvailable => VideoRenderCameraError.NotFound,
                    _ => VideoRenderCameraError.FailedToStart,
                };
            }
            catch (Exception ex)
            {
                return ToError(ex);
            }
        }

        private void Reader_FrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
        {
            // Frames arriving while the last one is still being drawn are dropped.
            if (Interlocked.Exchange(ref busy, 1) == 1)
                return;
            try
            {
                // Only the latest frame is taken, so a backlog is skipped. The frame may be null,
                // which ends this call.
                using var frame = sender.TryAcquireLatestFrame();
                var soft = frame?.VideoMediaFrame?.SoftwareBitmap;
                if (soft == null)
                    return;
                // The frame is copied or converted into a BGRA bitmap of its own, disposed at the
                // end of the handler. Its pixels go into a managed array the UI thread can still
                // use after the frame is released.
                using var bgra = soft.BitmapPixelFormat == BitmapPixelFormat.Bgra8
                    ? SoftwareBitmap.Copy(soft)
                    : SoftwareBitmap.Convert(soft, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);
                var w = bgra.PixelWidth;
                var h = bgra.PixelHeight;
                // Four bytes per pixel. Example: 1280x720 needs 3686400 bytes with a stride of
                // 5120.
                var pixels = new byte[w * h * 4];
                bgra.CopyToBuffer(pixels.AsBuffer());
                // BeginInvoke queues the draw without waiting, so busy clears once the pixels are
                // copied, not once they are drawn. With no Application the frame is dropped.
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // After Dispose sets image to null, draws still queued do nothing.
                    if (image == null)
                        return;
                    // The bitmap is rebuilt and reassigned to the Image only when the frame size
                    // changes. Bgr32 ignores the fourth byte of each BGRA pixel.
                    if (bitmap == null || bitmap.PixelWidth != w || bitmap.PixelHeight != h)
                    {
                        bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
                        image.Source = bitmap;
                    }
                    bitmap.WritePixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);
                }));
            }
            catch (Exception)
            {
            }
            finally
            {
                // busy clears on every path, including early returns and swallowed errors, so
                // later frames are not blocked.
                Interlocked.Exchange(ref busy, 0);
            }
        }

        public override async Task StopAsync()
        {
            try
            {
                if (reader != null)
                {
                    // The handler is unhooked before the reader stops, so no new frame copy begins
                    // during shutdown. Stop errors are ignored.
                    reader.FrameArrived -= Reader_FrameArrived;
                    await reader.StopAsync();
                }
            }
            catch (Exception)
            {
            }
        }

        public override void Dispose()
        {
            // The reader, made from the capture, is disposed before the capture. Clearing image
            // makes pending UI draws return early.
            reader?.Dispose();
            reader = null;
            capture?.Dispose();
            capture = null;
            image = null;
        }
    }
}

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// The camera rendering technique chosen in the graphics settings.
    /// </summary>
    public enum VideoRenderCameraType
    {
        WinRT,
        DirectX,
        WpfCapWB,
        WpfCapIB,
        WriteableBitmap,
        InteropBitmap
    }
}

// Stand-in for ScreenRecorderLib: recorder options, sources, encoders and enums (only what the app sets or reads).
using System;
using System.Collections.Generic;

namespace ScreenRecorderLib
{
    public enum RecorderApi
    {
        DesktopDuplication,
        WindowsGraphicsCapture,
    }

    public enum RecorderMode
    {
        Video,
        Slideshow,
        Screenshot,
    }

    public enum RecorderStatus
    {
        Idle,
        Recording,
        Paused,
        Finishing,
    }

    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
    }

    public enum H264BitrateControlMode
    {
        CBR,
        Quality,
        UnconstrainedVBR,
    }

    public enum H265BitrateControlMode
    {
        CBR,
        Quality,
    }

    public enum H264Profile
    {
        Baseline,
        Main,
        High,
    }

    public enum H265Profile
    {
        Main,
    }

    /// <summary>An output size in pixels; Empty leaves the size to the source.</summary>
    public struct ScreenSize
    {
        public static readonly ScreenSize Empty = new ScreenSize(0, 0);

        public ScreenSize(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class LogOptions
    {
        public bool IsLogEnabled { get; set; }
        public string LogFilePath { get; set; }
        public LogLevel LogSeverityLevel { get; set; }
    }

    public class OutputOptions
    {
        public RecorderMode RecorderMode { get; set; } = RecorderMode.Video;
        public ScreenSize OutputFrameSize { get; set; } = ScreenSize.Empty;
    }

    public class AudioOptions
    {
        public bool IsAudioEnabled { get; set; }
        public bool IsInputDeviceEnabled { get; set; }
        public bool IsOutputDeviceEnabled { get; set; }
        public string AudioInputDevice { get; set; }
        public string AudioOutputDevice { get; set; }
    }

    public class MouseOptions
    {
        public bool IsMousePointerEnabled { get; set; } = true;
    }

    public interface IVideoEncoder
    {
    }

    public class H264VideoEncoder : IVideoEncoder
    {
        public H264BitrateControlMode BitrateMode { get; set; } = H264BitrateControlMode.Quality;
        public H264Profile EncoderProfile { get; set; } = H264Profile.High;
    }

    public class H265VideoEncoder : IVideoEncoder
    {
        public H265BitrateControlMode BitrateMode { get; set; } = H265BitrateControlMode.Quality;
        public H265Profile EncoderProfile { get; set; } = H265Profile.Main;
    }

    public class VideoEncoderOptions
    {
        public IVideoEncoder Encoder { get; set; } = new H264VideoEncoder();
        public bool IsHardwareEncodingEnabled { get; set; } = true;
        public int Framerate { get; set; } = 30;
        public int Bitrate { get; set; }
        public int Quality { get; set; } = 70;
    }

    public abstract class RecordingSourceBase
    {
        public bool IsCursorCaptureEnabled { get; set; } = true;
    }

    public class RecordableDisplay : RecordingSourceBase
    {
        public RecordableDisplay()
        {
        }

        public RecordableDisplay(string deviceName)
        {
            DeviceName = deviceName;
        }

        /// <summary>The display's device name; null stands for the main monitor.</summary>
        public string DeviceName { get; set; }

        public RecorderApi RecorderApi { get; set; } = RecorderApi.DesktopDuplication;
    }

    public class RecordableWindow : RecordingSourceBase
    {
        public RecordableWindow(string title, IntPtr handle)
        {
            Title = title;
            Handle = handle;
        }

        public string Title { get; }
        public IntPtr Handle { get; }
    }

    public class SourceOptions
    {
        public List<RecordingSourceBase> RecordingSources { get; set; } = new List<RecordingSourceBase>();
    }

    public class RecorderOptions
    {
        /// <summary>Options that record the main monitor.</summary>
        public static RecorderOptions DefaultMainMonitor
        {
            get
            {
                var options = new RecorderOptions();
                options.SourceOptions.RecordingSources.Add(new RecordableDisplay());
                return options;
            }
        }

        public SourceOptions SourceOptions { get; set; } = new SourceOptions();
        public OutputOptions OutputOptions { get; set; } = new OutputOptions();
        public AudioOptions AudioOptions { get; set; } = new AudioOptions();
        public MouseOptions MouseOptions { get; set; } = new MouseOptions();
        public VideoEncoderOptions VideoEncoderOptions { get; set; } = new VideoEncoderOptions();
        public LogOptions LogOptions { get; set; } = new LogOptions();
    }
}

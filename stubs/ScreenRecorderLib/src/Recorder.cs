// Stand-in for ScreenRecorderLib: the Recorder. There is no screen-capture or encoder device here. Record reports
// the status Recording, from a worker thread as the real recorder reports its events; Stop reports Finishing, writes
// at the recording's path a plain-text file (not a playable video) naming the source (display with its bounds, or
// window), the output, video encoder, audio and mouse options it was set up with, start, stop and duration, then
// reports Idle and raises OnRecordingComplete with that path (OnRecordingFailed if the file can't be written).
// GetDisplays lists the displays the machine reports (WinForms Screen.AllScreens).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ScreenRecorderLib
{
    public class RecordingCompleteEventArgs : EventArgs
    {
        public RecordingCompleteEventArgs(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }
    }

    public class RecordingFailedEventArgs : EventArgs
    {
        public RecordingFailedEventArgs(string error, string filePath)
        {
            Error = error;
            FilePath = filePath;
        }

        public string Error { get; }
        public string FilePath { get; }
    }

    public class RecordingStatusEventArgs : EventArgs
    {
        public RecordingStatusEventArgs(RecorderStatus status)
        {
            Status = status;
        }

        public RecorderStatus Status { get; }
    }

    public class Recorder : IDisposable
    {
        private RecorderOptions options;
        private bool disposed;
        private string recordingPath;
        private DateTime startedAt;

        private Recorder()
        {
        }

        public event EventHandler<RecordingCompleteEventArgs> OnRecordingComplete;
        public event EventHandler<RecordingFailedEventArgs> OnRecordingFailed;
        public event EventHandler<RecordingStatusEventArgs> OnStatusChanged;

        public RecorderStatus Status { get; private set; } = RecorderStatus.Idle;

        public static Recorder CreateRecorder()
        {
            return new Recorder();
        }

        public static List<RecordableDisplay> GetDisplays()
        {
            return System.Windows.Forms.Screen.AllScreens.Select(s => new RecordableDisplay(s.DeviceName)).ToList();
        }

        public void SetOptions(RecorderOptions options)
        {
            this.options = options;
        }

        public void Record(string path)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(Recorder));
            }

            recordingPath = path;
            startedAt = DateTime.Now;
            Task.Run(() => SetStatus(RecorderStatus.Recording));
        }

        public void Stop()
        {
            if (Status != RecorderStatus.Recording)
            {
                return;
            }

            var stoppedAt = DateTime.Now;
            Task.Run(() =>
            {
                SetStatus(RecorderStatus.Finishing);
                try
                {
                    File.WriteAllText(recordingPath, Describe(stoppedAt));
                }
                catch (Exception ex)
                {
                    SetStatus(RecorderStatus.Idle);
                    OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs(ex.Message, recordingPath));
                    return;
                }

                SetStatus(RecorderStatus.Idle);
                OnRecordingComplete?.Invoke(this, new RecordingCompleteEventArgs(recordingPath));
            });
        }

        private void SetStatus(RecorderStatus status)
        {
            Status = status;
            OnStatusChanged?.Invoke(this, new RecordingStatusEventArgs(status));
        }

        private string Describe(DateTime stoppedAt)
        {
            var o = options ?? RecorderOptions.DefaultMainMonitor;
            var text = new StringBuilder();
            text.AppendLine("Screen recording (stand-in: no screen-capture device, no video)");
            foreach (var source in o.SourceOptions.RecordingSources)
            {
                if (source is RecordableDisplay display)
                {
                    var screen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == display.DeviceName)
                        ?? System.Windows.Forms.Screen.PrimaryScreen;
                    text.AppendLine($"Source: display {display.DeviceName ?? "(main monitor)"} bounds {screen?.Bounds}, api {display.RecorderApi}, cursor {display.IsCursorCaptureEnabled}");
                }
                else if (source is RecordableWindow window)
                {
                    text.AppendLine($"Source: window \"{window.Title}\" handle 0x{window.Handle.ToInt64():X}, cursor {window.IsCursorCaptureEnabled}");
                }
            }

            var video = o.VideoEncoderOptions;
            string encoder = video.Encoder is H265VideoEncoder h265 ? $"H265 {h265.EncoderProfile} {h265.BitrateMode}"
                : video.Encoder is H264VideoEncoder h264 ? $"H264 {h264.EncoderProfile} {h264.BitrateMode}" : "(none)";
            text.AppendLine($"Output: {o.OutputOptions.RecorderMode}, frame size {o.OutputOptions.OutputFrameSize.Width}x{o.OutputOptions.OutputFrameSize.Height} (0x0: source size)");
            text.AppendLine($"Video: {encoder}, {video.Framerate} fps, bitrate {video.Bitrate} bit/s, quality {video.Quality}, hardware encoding {video.IsHardwareEncodingEnabled}");
            var audio = o.AudioOptions;
            text.AppendLine($"Audio: {audio.IsAudioEnabled}, input {audio.IsInputDeviceEnabled} ({audio.AudioInputDevice}), output {audio.IsOutputDeviceEnabled} ({audio.AudioOutputDevice})");
            text.AppendLine($"Mouse pointer: {o.MouseOptions.IsMousePointerEnabled}");
            text.AppendLine($"Started: {startedAt:O}");
            text.AppendLine($"Stopped: {stoppedAt:O}");
            text.AppendLine($"Duration: {stoppedAt - startedAt}");
            return text.ToString();
        }

        /// <summary>
        /// Dispose here only marks the recorder so that a later Record throws; it stops no
        /// recording in progress and raises no status event, unlike ScreenRecorderLib, whose
        /// Dispose releases its native capture resources.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
        }
    }
}

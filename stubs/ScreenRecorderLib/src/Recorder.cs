// Stand-in for ScreenRecorderLib: the Recorder. There is no screen-capture or encoder device here, so Record
// reports, from a worker thread as the real recorder reports its events, that the recording failed; no file is
// written. GetDisplays finds no capturable display.
using System;
using System.Collections.Generic;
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
            return new List<RecordableDisplay>();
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

            Task.Run(() => OnRecordingFailed?.Invoke(this,
                new RecordingFailedEventArgs("No screen capture device is available on this machine.", path)));
        }

        public void Stop()
        {
            if (Status != RecorderStatus.Idle)
            {
                Status = RecorderStatus.Idle;
                OnStatusChanged?.Invoke(this, new RecordingStatusEventArgs(Status));
            }
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}

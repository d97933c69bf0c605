using ManagedCondition = FM.LiveSwitch.ManagedCondition;
using System;
using System.Diagnostics;
using System.Threading;


namespace Fennedor.Reactiv.DirectX
{
    public partial class Recorder
    {
        /// <summary>
        /// Capture thread body started by Start: opens the screen of adapter_id (DirectX capture
        /// when enable_directx, else the GDI copy), the audio input when audioInputDevice is set,
        /// and the writer for filePathAndName; then captures one frame every 1/fps seconds, and
        /// the audio that arrived meanwhile, until Stop sets mExit. At the end the file is
        /// finished and the condition Stop waits on is pulsed.
        /// </summary>
        private unsafe void DoProcess()
        {
            // Start creates a new condition each time; keep the one this run belongs to.
            ManagedCondition condition = captureCondition;
            ScreenCapture* screen = null;
            AudioCapture* audio = null;
            MediaWriter* writer = null;
            try
            {
                int width, height;
                int hr = Module1.CreateScreenCapture(mConfig.adapter_id, mConfig.enable_directx, &screen, &width, &height);
                bool withAudio = !string.IsNullOrEmpty(mConfig.audioInputDevice);
                if (hr >= 0 && withAudio)
                {
                    fixed (char* device = mConfig.audioInputDevice)
                        hr = Module1.CreateAudioCapture(device, mConfig.sample_rate, mConfig.channel, &audio);
                }
                if (hr >= 0)
                {
                    fixed (char* path = mConfig.filePathAndName)
                        hr = Module1.CreateMediaWriter(path, width, height, mConfig.fps, mConfig.bitrate,
                            mConfig.sample_rate, withAudio ? mConfig.channel : 0, mConfig.audio_bitrate, &writer);
                }
                if (hr < 0)
                {
                    Debug.WriteLine("Recorder: capture not started, hr=0x" + hr.ToString("X8"));
                    return;
                }

                int pitch = width * 4;
                byte[] frame = new byte[pitch * height];
                // Room for one second of audio per read.
                short[] samples = withAudio ? new short[mConfig.sample_rate * mConfig.channel] : null;
                long audioFrames = 0;
                Stopwatch clock = Stopwatch.StartNew();
                long frameIndex = 0;
                while (!Volatile.Read(ref mExit))
                {
                    // Timestamps are in 100 ns units from the start of the recording.
                    long due = frameIndex * 10000000L / mConfig.fps;
                    long now = clock.Elapsed.Ticks;
                    if (due > now)
                    {
                        Thread.Sleep((int)((due - now) / 10000));
                        continue;
                    }
                    fixed (byte* pFrame = frame)
                    {
                        if (Module1.CaptureFrame(screen, pFrame, pitch) >= 0)
                            Module1.WriteVideoFrame(writer, pFrame, pitch, due);
                    }
                    if (audio != null)
                    {
                        int read;
                        fixed (short* pSamples = samples)
                        {
                            if (Module1.ReadAudio(audio, pSamples, samples.Length / mConfig.channel, &read) >= 0 && read > 0)
                            {
                                Module1.WriteAudio(writer, pSamples, read, audioFrames * 10000000L / mConfig.sample_rate);
                                audioFrames += read;
                            }
                        }
                    }
                    // A capture that falls behind skips the frames it missed instead of bursting.
                    frameIndex = Math.Max(frameIndex + 1, clock.Elapsed.Ticks * mConfig.fps / 10000000L);
                }
                Module1.FinishMediaWriter(writer);
            }
            finally
            {
                if (writer != null)
                    Module1.Release(writer);
                if (audio != null)
                    Module1.Release(audio);
                if (screen != null)
                    Module1.Release(screen);
                // Wakes Stop, which waits on the condition for this thread to finish.
                Monitor.Enter(condition);
                try
                {
                    condition.Pulse();
                }
                finally
                {
                    Monitor.Exit(condition);
                }
            }
        }
    }
}

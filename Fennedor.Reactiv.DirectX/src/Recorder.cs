/*
 * Records using a private snapshot of a RecorderConfig, running DoProcess on a ManagedThread
 * between Start and Stop. The caller's thread and the capture thread share mExit and
 * captureCondition. Stop sets mExit and then calls Halt(1000) on the condition while holding its
 * lock.
 */
using ManagedThread = FM.LiveSwitch.ManagedThread;
using ManagedCondition = FM.LiveSwitch.ManagedCondition;
using System;
using System.Runtime.InteropServices;
using System.Threading;


namespace Fennedor.Reactiv.DirectX
{
    public partial class Recorder : IDisposable
    {
        public RecorderConfig mConfig; 
        public ManagedThread captureThread;
        public ManagedCondition captureCondition;
        public bool mExit=false;
        public Recorder(RecorderConfig config)
        {
            // Copies each setting into a new RecorderConfig, so later edits to the caller's object
            // do not change this recorder.
            mConfig = new RecorderConfig();
            mConfig.audioInputDevice = config.audioInputDevice;
            mConfig.bitrate = config.bitrate;
            mConfig.filePathAndName = config.filePathAndName;
            mConfig.fps = config.fps;
            mConfig.channel = config.channel;
            mConfig.sample_rate = config.sample_rate;
            mConfig.audio_bitrate = config.audio_bitrate;
            mConfig.adapter_id = config.adapter_id;
            mConfig.enable_directx = config.enable_directx;
            GC.KeepAlive(this);
        }
        public void Destroy()
        {
        }
        public void Start()
        {
            mExit = false;
            // Every Start makes a new condition and a new thread, so restarting after Stop
            // replaces the previous ones.
            captureCondition = new ManagedCondition();
            captureThread = new ManagedThread(DoProcess);
            captureThread.Start();
            GC.KeepAlive(this);
        }
        public void Stop()
        {
            // The mExit check makes repeated Stop calls no-ops. Start must run first, because
            // captureCondition is null until then and Monitor.Enter throws ArgumentNullException.
            if (!mExit)
            {
                mExit = true;
                // Halt is called while holding the monitor on the same condition object.
                Monitor.Enter(captureCondition);
                try
                {
                    captureCondition.Halt(1000);
                }
                finally
                {
                    Monitor.Exit(captureCondition);
                }
            }
            GC.KeepAlive(this);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}

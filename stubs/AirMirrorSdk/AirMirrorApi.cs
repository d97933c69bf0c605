// Plain stand-in for the native AirPlay receiver SDK that the evmenia.airmirror.managed.sdk wrapper (AirMirrorManagedApi) calls:
// the native AirMirrorApi object (constructed in place in memory the wrapper allocates to its size)
// and its two setting enums. It keeps the receiver's settings and open/broadcasting state and reports
// the simulated sender AIRPLAY_SIMULATED_SENDER names (stubs/MirrorSimulatedSender); it decodes and
// shows nothing (the real SDK is a device host and is not rebuilt). Compiled into the wrapper's
// assembly, as the native side of the mixed-mode original is.
using System;
using System.Runtime.InteropServices;
using evmenia.sdk;

namespace evmenia.airmirror.sdk
{
    // The values come from the caller as plain ints; no member names are used by the wrapper.
    internal enum AirMirrorInterfacePasswordType_
    {
    }

    internal enum AirMirrorInterfaceMirrorQuality_
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct AirMirrorApi
    {
        private const int S_OK = 0;

        internal AirMirrorInterfacePasswordType_ m_passwordType;
        internal AirMirrorInterfaceMirrorQuality_ m_quality;
        internal int m_youTubeMbps;
        internal int m_disconnectThresholdSec;
        // One-byte C++ bools, so the struct reads back from native memory as laid out.
        [MarshalAs(UnmanagedType.U1)] internal bool m_serverOpen;
        [MarshalAs(UnmanagedType.U1)] internal bool m_broadcasting;
        // The simulated sender (a GCHandle): the struct lives in native memory, so it holds no reference.
        internal IntPtr m_sender;

        public AirMirrorApi()
        {
            m_passwordType = default;
            m_quality = default;
            m_youTubeMbps = 0;
            m_disconnectThresholdSec = 0;
            m_serverOpen = true;
            m_broadcasting = true;
            m_sender = IntPtr.Zero;
        }

        public int SetPasswordType(AirMirrorInterfacePasswordType_ passwordType)
        {
            m_passwordType = passwordType;
            return S_OK;
        }

        public int SetYouTubeBandWidth(int mbps)
        {
            m_youTubeMbps = mbps;
            return S_OK;
        }

        public int SetMirroringQuality(AirMirrorInterfaceMirrorQuality_ quality)
        {
            m_quality = quality;
            return S_OK;
        }

        public int SetDisconnectThreshold(int timeSec)
        {
            m_disconnectThresholdSec = timeSec;
            return S_OK;
        }

        public void CloseServer()
        {
            m_broadcasting = false;
            m_serverOpen = false;
            Sender?.Leave();
        }

        public int SetCallback(ReceiverCallbacks callbacks)
        {
            var sender = SimulatedSender.Connect("AIRPLAY", callbacks);
            if (sender != null)
                m_sender = GCHandle.ToIntPtr(GCHandle.Alloc(sender));
            return S_OK;
        }

        public int SetD3dWindow(string clientId, IntPtr window)
        {
            return SimulatedSender.ShowIn(Sender, clientId, window);
        }

        private SimulatedSender Sender => m_sender == IntPtr.Zero ? null : (SimulatedSender)GCHandle.FromIntPtr(m_sender).Target;

        public int ResumeBroadcast()
        {
            m_broadcasting = true;
            return S_OK;
        }

        public int StopBroadcast()
        {
            m_broadcasting = false;
            return S_OK;
        }

        public void Dispose()
        {
            if (m_serverOpen)
                CloseServer();
            if (m_sender != IntPtr.Zero)
                GCHandle.FromIntPtr(m_sender).Free();
            m_sender = IntPtr.Zero;
        }
    }
}

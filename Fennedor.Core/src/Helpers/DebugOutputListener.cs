using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Fennedor.Helpers
{
    /// <summary>
    /// Captures OutputDebugString messages written by native code running in this process
    /// and routes them into the appropriate NLog category.
    ///
    /// Setup (call once at startup):
    ///   DebugOutputListener.Start();
    ///
    /// Routing heuristic (case-insensitive content match):
    ///   Miracast markers ("BriroVia", "MiraMirror", "Miracast", "Mira")  -> "EvmeniaMiracast"
    ///   AirPlay markers ("EvmeniaAirMirrorManaged", "AirMirror", "AirPlay", "Air")        -> "EvmeniaAirplay"
    ///   anything else                                                                    -> dropped
    /// </summary>
    public static class DebugOutputListener
    {
        /// <summary>
        /// Only ever assigned by Start; Stop joins it until it exits and does not clear it.
        /// </summary>
        private static Thread _thread;
        /// <summary>
        /// Volatile so the listener thread sees Stop's write without a lock; the loop rechecks it
        /// at least every 250 ms.
        /// </summary>
        private static volatile bool _running;

        // Shared memory + events (created by this process, written by native code
        // via OutputDebugString when a debugger OR ODS listener is attached).
        private const string BufferName = "DBWIN_BUFFER";
        /// <summary>
        /// Signalled by a producer once it has written a message into the shared buffer.
        /// </summary>
        private const string DataReadyName = "DBWIN_DATA_READY";
        /// <summary>
        /// Signalled by this listener to tell producers the buffer may be written; auto-reset, so
        /// one signal admits one message.
        /// </summary>
        private const string BufferReadyName = "DBWIN_BUFFER_READY";

        [DllImport("kernel32.dll", EntryPoint = "CreateEventW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateEventW(IntPtr lpEventAttributes, [MarshalAs(UnmanagedType.Bool)] bool bManualReset, [MarshalAs(UnmanagedType.Bool)] bool bInitialState, string lpName);

        [DllImport("kernel32.dll", EntryPoint = "SetEvent", SetLastError = true)]
        private static extern bool SetEvent(IntPtr hEvent);

        [DllImport("kernel32.dll", EntryPoint = "CreateFileMappingW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFileMappingW(IntPtr hFile, IntPtr lpFileMappingAttributes, int flProtect, int dwMaximumSizeHigh, int dwMaximumSizeLow, string lpName);

        [DllImport("kernel32.dll", EntryPoint = "MapViewOfFile", SetLastError = true)]
        private static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, int dwDesiredAccess, int dwFileOffsetHigh, int dwFileOffsetLow, UIntPtr dwNumberOfBytesToMap);

        [DllImport("kernel32.dll", EntryPoint = "UnmapViewOfFile", SetLastError = true)]
        private static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcessId")]
        private static extern int GetCurrentProcessId();

        [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
        private static extern int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);

        /// <summary>
        /// Mapped read-only; layout is a 4-byte writer process id followed by a null-terminated
        /// ANSI string, 4096 bytes in all.
        /// </summary>
        private static IntPtr _hMap = IntPtr.Zero;
        private static IntPtr _pBuffer = IntPtr.Zero;
        private static IntPtr _hDataReady = IntPtr.Zero;
        private static IntPtr _hBufferReady = IntPtr.Zero;

        /// <summary>
        /// Start the listener. Safe to call multiple times (no-op if already running).
        /// </summary>
        public static void Start()
        {
            // The check and the later set are not atomic, so two concurrent first calls can both
            // pass this guard.
            if (_running) return;

            try
            {
                // Both events are auto-reset and start unsignalled; opening an existing named
                // event returns its handle rather than failing.
                _hBufferReady = CreateEventW(IntPtr.Zero, false, false, BufferReadyName);
                _hDataReady = CreateEventW(IntPtr.Zero, false, false, DataReadyName);

                // An early return here leaves any handle already created open until Stop is
                // called.
                if (_hBufferReady == IntPtr.Zero || _hDataReady == IntPtr.Zero)
                {
                    // Cannot create event handles; bail out silently.
                    return;
                }

                // A handle of -1 backs the mapping with the paging file rather than a disk file;
                // 4096 bytes covers the 4-byte pid plus a 4092-byte text area.
                _hMap = CreateFileMappingW(new IntPtr(-1), IntPtr.Zero, 0x04 /* PAGE_READWRITE */, 0, 4096, BufferName);
                if (_hMap == IntPtr.Zero)
                {
                    return;
                }

                // The view length matches the mapping size, so reads below stay within the 4096
                // mapped bytes.
                _pBuffer = MapViewOfFile(_hMap, 0x0004 /* FILE_MAP_READ */, 0, 0, new UIntPtr(4096));
                if (_pBuffer == IntPtr.Zero)
                {
                    return;
                }

                // Set before the thread starts so ListenLoop's first loop test does not exit
                // immediately.
                _running = true;
                _thread = new Thread(ListenLoop) { IsBackground = true, Name = "DebugOutputListener" };
                _thread.Start();
            }
            catch
            {
                // Swallow any startup error: listener is a best-effort tap.
                Stop();
            }
        }

        /// <summary>
        /// Stop the listener.
        /// </summary>
        public static void Stop()
        {
            // Cleared first so the loop exits on its next wake-up instead of waiting on handles
            // that are about to be closed.
            _running = false;

            try
            {
                if (_hBufferReady != IntPtr.Zero)
                {
                    // Wakes producers blocked on the buffer so they do not stall while the
                    // listener shuts down.
                    SetEvent(_hBufferReady);
                }
            }
            catch { /* ignore */ }

            try
            {
                // The loop rechecks _running at least every 250 ms, so the thread exits soon;
                // waiting for it ensures it is no longer reading when the handles below are closed.
                _thread?.Join();
            }
            catch { /* ignore */ }

            // The view is unmapped before the mapping handle is closed, the reverse of creation
            // order.
            if (_pBuffer != IntPtr.Zero)
            {
                try { UnmapViewOfFile(_pBuffer); } catch { }
                _pBuffer = IntPtr.Zero;
            }

            if (_hMap != IntPtr.Zero)
            {
                try { CloseHandle(_hMap); } catch { }
                _hMap = IntPtr.Zero;
            }

            if (_hDataReady != IntPtr.Zero)
            {
                try { CloseHandle(_hDataReady); } catch { }
                _hDataReady = IntPtr.Zero;
            }

            if (_hBufferReady != IntPtr.Zero)
            {
                try { CloseHandle(_hBufferReady); } catch { }
                _hBufferReady = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Runs on the background thread; every native failure ends the thread quietly rather than
        /// crashing the process.
        /// </summary>
        private static void ListenLoop()
        {
            try
            {
                // Tell any native producer that we are ready to receive.
                SetEvent(_hBufferReady);

                // Producers in every process share this buffer, so messages are filtered down to
                // those this process wrote.
                int currentPid = GetCurrentProcessId();

                while (_running)
                {
                    // WaitForSingleObject returns WAIT_OBJECT_0 (0) when the event is signaled,
                    // WAIT_TIMEOUT (0x102) on timeout, WAIT_ABANDONED (0x80) if abandoned,
                    // WAIT_FAILED (0xFFFFFFFF) on error.
                    int waitResult = WaitForSingleObject(_hDataReady, 250);

                    // Timeouts and failures go round the loop again; this 250 ms timeout is what
                    // lets Stop take effect.
                    if (waitResult == 0 /* WAIT_OBJECT_0 */)
                    {
                        // The first 4 bytes of the buffer hold the writing process id.
                        if (Marshal.ReadInt32(_pBuffer) == currentPid)
                        {
                            // Skips the 4-byte pid header; 4 + 4092 = 4096, the mapped size.
                            IntPtr pszString = new IntPtr(_pBuffer.ToInt64() + 4);

                            byte[] raw = new byte[4092];
                            try
                            {
                                Marshal.Copy(pszString, raw, 0, raw.Length);
                            }
                            catch
                            {
                                // Buffer could not be read; skip this iteration.
                            }

                            // Scans for the null terminator; without one the whole 4092 bytes are
                            // used.
                            int len = 0;
                            while (len < raw.Length && raw[len] != 0) len++;

                            // Decoded as ASCII, so any byte above 127 becomes '?'.
                            string msg = len > 0 ? Encoding.ASCII.GetString(raw, 0, len) : string.Empty;
                            RouteMessage(msg);
                        }

                        // Tell the producer the buffer is free again so it can write subsequent messages.
                        SetEvent(_hBufferReady);
                    }
                }
            }
            catch
            {
                // Thread should exit cleanly on any unexpected error.
            }
        }

        /// <summary>
        /// Miracast markers are tested first, so a line carrying both kinds of marker is logged as
        /// Miracast; lines with neither are dropped.
        /// </summary>
        private static void RouteMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;

            string msg = message;
            // Uppercased once with the invariant culture so the matches do not depend on the
            // user's locale.
            string upper = msg.ToUpperInvariant();

            // "MIRA" is only matched next to a space or a colon, so words that merely contain it,
            // such as "MIRAGE", are not routed.
            if (upper.Contains("BRIROVIA") || upper.Contains("MIRAMIRROR") ||
                upper.Contains("MIRACAST") || upper.Contains("MIRA ") || upper.Contains(" MIRA") || upper.Contains("MIRA:"))
            {
                NLog.LogManager.GetLogger("EvmeniaMiracast").Info(msg);
                return;
            }

            // " AIR " needs a space on both sides, so an "AIR" at the very start or end of a line
            // matches only as "AIR:".
            if (upper.Contains("TATVIKAIRMIRRORMANAGED") || upper.Contains("AIRMIRROR") ||
                upper.Contains("AIRPLAY") || upper.Contains(" AIR ") || upper.Contains("AIR:"))
            {
                NLog.LogManager.GetLogger("EvmeniaAirplay").Info(msg);
                return;
            }
        }
    }
}

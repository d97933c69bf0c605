using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;

namespace Fennedor.Helpers
{
    /// <summary>
    /// One piece of work queued to a ComThread or ComTaskScheduler.
    /// </summary>
    public interface IExecuteItem
    {
        void Execute();
    }

    /// <summary>
    /// Replaces the blocking wait of a ComThread (see SynchronizationContext.Wait).
    /// </summary>
    public delegate int WaitFunc(IntPtr[] waitHandles, bool waitAll, int millisecondsTimeout);

    /// <summary>
    /// Takes the next item for a ComThread, blocking until one arrives or the token is cancelled.
    /// </summary>
    public delegate IExecuteItem TakeFunc(BlockingCollection<IExecuteItem> items, CancellationToken token);

    public static class WaitHelpers
    {
        private const uint QS_ALLINPUT = 0x04FF;
        private const uint MWMO_WAITALL = 0x0001;
        private const uint MWMO_INPUTAVAILABLE = 0x0004;
        private const uint WAIT_OBJECT_0 = 0;
        private const uint WAIT_TIMEOUT = 0x102;
        private const uint WAIT_FAILED = 0xFFFFFFFF;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint MsgWaitForMultipleObjectsEx(uint nCount, IntPtr[] pHandles, uint dwMilliseconds, uint dwWakeMask, uint dwFlags);

        /// <summary>
        /// Waits for the handles while dispatching window messages, so an STA thread keeps
        /// servicing COM calls during the wait. Returns like WaitForMultipleObjects: the index of
        /// the signalled handle, or WAIT_TIMEOUT.
        /// </summary>
        public static int WaitWithMessageLoop(IntPtr[] waitHandles, bool waitAll, int millisecondsTimeout)
        {
            var count = (uint)waitHandles.Length;
            var start = Environment.TickCount;
            while (true)
            {
                uint timeout;
                if (millisecondsTimeout == Timeout.Infinite)
                {
                    timeout = unchecked((uint)Timeout.Infinite);
                }
                else
                {
                    var left = millisecondsTimeout - unchecked(Environment.TickCount - start);
                    timeout = (uint)Math.Max(0, left);
                }

                var result = MsgWaitForMultipleObjectsEx(count, waitHandles, timeout, QS_ALLINPUT,
                    MWMO_INPUTAVAILABLE | (waitAll ? MWMO_WAITALL : 0));
                if (result == WAIT_FAILED)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                if (result == WAIT_OBJECT_0 + count)
                {
                    // A message arrived: dispatch what is queued, then wait again.
                    var frame = new DispatcherFrame();
                    Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                    Dispatcher.PushFrame(frame);
                    continue;
                }
                return unchecked((int)result);
            }
        }
    }

    [Flags]
    public enum ComInit : uint
    {
        AptMultiThreaded = 0x0,
        ApartmentThreaded = 0x2,
        DisableOle1DDE = 0x4,
        SpeedOverMemory = 0x8,
    }

    /// <summary>
    /// COM apartment set-up of the current thread.
    /// </summary>
    public static class Com
    {
        [DllImport("ole32.dll")]
        private static extern int CoInitializeEx(IntPtr pvReserved, ComInit dwCoInit);

        [DllImport("ole32.dll")]
        private static extern void CoUninitialize();

        /// <summary>
        /// Returns the HRESULT of CoInitializeEx (S_FALSE when already initialized alike).
        /// </summary>
        public static int Initialize(ComInit init) => CoInitializeEx(IntPtr.Zero, init);

        public static void Uninitialize() => CoUninitialize();
    }

    public enum ComTaskLoginError
    {
        None,
        MissingCredentials,
        InvalidDomain,
        SignInFailed,
    }

    public interface IExceptionInfo
    {
        string Source { get; set; }
        string Message { get; set; }
        string Type { get; set; }
        string HelpLink { get; set; }
        int HResult { get; set; }
        string[] StackTrace { get; set; }
    }
}

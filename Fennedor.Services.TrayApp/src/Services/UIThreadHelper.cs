using System;
using System.Threading;
using System.Threading.Tasks;

namespace Fennedor.Services.TrayApp.Services
{
    /// <summary>
    /// Runs work on the tray's UI thread: the thread that built TrayAppMenu (its context menu, a
    /// WinForms control, installs the WinForms synchronization context there) and runs the message
    /// loop. The first call comes from that thread, in TrayAppContext's constructor.
    /// </summary>
    internal static class UIThreadHelper
    {
        private static readonly Thread UIThread;
        private static readonly SynchronizationContext UIContext;

        static UIThreadHelper()
        {
            UIThread = Thread.CurrentThread;
            UIContext = SynchronizationContext.Current;
        }

        /// <summary>
        /// On the UI thread (or when there is no UI context) the action runs at once; from any
        /// other thread it is posted to the message loop. The task ends when the action has run.
        /// </summary>
        public static Task RunAsync(Action action)
        {
            var done = new TaskCompletionSource<bool>();

            void Run(object state)
            {
                try
                {
                    action();
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            }

            if (UIContext == null || Thread.CurrentThread == UIThread)
            {
                Run(null);
            }
            else
            {
                UIContext.Post(Run, null);
            }

            return done.Task;
        }
    }
}

using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Fennedor.Helpers
{
    /// <summary>
    /// Calls an async function and waits for its result. The function runs on the thread pool; on a
    /// dispatcher thread the wait keeps pumping messages, so work the function sends back to that
    /// thread still runs. Exceptions come out unwrapped.
    /// </summary>
    public static class ASyncHelper
    {
        public static TResult ToSyncFunc<T1, TResult>(Func<T1, Task<TResult>> function, T1 arg1)
            => Wait(Task.Run(() => function(arg1)));

        public static TResult ToSyncFunc<T1, T2, TResult>(Func<T1, T2, Task<TResult>> function, T1 arg1, T2 arg2)
            => Wait(Task.Run(() => function(arg1, arg2)));

        public static TResult ToSyncFunc<T1, T2, T3, TResult>(Func<T1, T2, T3, Task<TResult>> function, T1 arg1, T2 arg2, T3 arg3)
            => Wait(Task.Run(() => function(arg1, arg2, arg3)));

        public static TResult ToSyncFunc<T1, T2, T3, T4, TResult>(Func<T1, T2, T3, T4, Task<TResult>> function, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
            => Wait(Task.Run(() => function(arg1, arg2, arg3, arg4)));

        private static TResult Wait<TResult>(Task<TResult> task)
        {
            var dispatcher = Dispatcher.FromThread(System.Threading.Thread.CurrentThread);
            if (dispatcher != null && !task.IsCompleted)
            {
                var frame = new DispatcherFrame();
                task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
                Dispatcher.PushFrame(frame);
            }
            return task.GetAwaiter().GetResult();
        }
    }
}

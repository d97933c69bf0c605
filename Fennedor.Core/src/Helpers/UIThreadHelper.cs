/*
 * Every method first reads the current application's dispatcher. Run and RunAsync share RunsInline
 * to decide whether to execute directly, while RunAsyncEx queues whenever a dispatcher exists.
 * Whichever path runs, the async forms return tasks that mirror the outcome and are faulted when
 * the code throws.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Fennedor.Helpers
{
    /// <summary>
    /// Runs code on the UI (application) dispatcher thread. Run blocks until done; RunAsync returns
    /// a task and runs inline when already on the UI thread; RunAsyncEx always queues the work on
    /// the dispatcher. Without an application dispatcher the code runs on the calling thread.
    /// Delegates returning a task are unwrapped, so the returned task ends when theirs does.
    /// </summary>
    public static class UIThreadHelper
    {
        private static Dispatcher UIDispatcher => Application.Current?.Dispatcher;

        /// <summary>
        /// Runs inline when there is no dispatcher or the caller is already on its thread, which
        /// also keeps the UI thread from blocking on itself in Invoke.
        /// </summary>
        private static bool RunsInline(Dispatcher dispatcher) => dispatcher == null || dispatcher.CheckAccess();

        public static void Run(Action action) => Run(UIDispatcher, action);

        public static void Run(Dispatcher dispatcher, Action action)
        {
            // Invoke blocks the caller until the action has run on the UI thread, and exceptions
            // it throws reach the caller.
            if (RunsInline(dispatcher)) action();
            else dispatcher.Invoke(action);
        }

        public static T Run<T>(Func<T> function) => Run(UIDispatcher, function);

        public static T Run<T>(Dispatcher dispatcher, Func<T> function)
        {
            if (RunsInline(dispatcher)) return function();
            return dispatcher.Invoke(function);
        }

        public static Task RunAsync(Action action)
        {
            var dispatcher = UIDispatcher;
            if (RunsInline(dispatcher))
            {
                // Exceptions are caught and returned as a faulted task, so inline and queued calls
                // both fail through the task.
                try
                {
                    action();
                    return Task.CompletedTask;
                }
                catch (Exception ex)
                {
                    return Task.FromException(ex);
                }
            }
            return dispatcher.InvokeAsync(action).Task;
        }

        public static Task<T> RunAsync<T>(Func<T> function)
        {
            var dispatcher = UIDispatcher;
            if (RunsInline(dispatcher))
            {
                try
                {
                    return Task.FromResult(function());
                }
                catch (Exception ex)
                {
                    return Task.FromException<T>(ex);
                }
            }
            return dispatcher.InvokeAsync(function).Task;
        }

        public static Task RunAsync(Func<Task> function)
        {
            var dispatcher = UIDispatcher;
            if (RunsInline(dispatcher))
            {
                try
                {
                    // A delegate that returns null is treated as already done.
                    return function() ?? Task.CompletedTask;
                }
                catch (Exception ex)
                {
                    return Task.FromException(ex);
                }
            }
            // InvokeAsync yields a task of the inner task, and Unwrap gives a task that completes
            // when the inner one does.
            return dispatcher.InvokeAsync(function).Task.Unwrap();
        }

        public static Task<T> RunAsync<T>(Func<Task<T>> function)
        {
            var dispatcher = UIDispatcher;
            if (RunsInline(dispatcher))
            {
                try
                {
                    return function();
                }
                catch (Exception ex)
                {
                    return Task.FromException<T>(ex);
                }
            }
            return dispatcher.InvokeAsync(function).Task.Unwrap();
        }

        public static Task RunAsyncEx(Action action)
        {
            var dispatcher = UIDispatcher;
            // Without a dispatcher, the work goes to the thread pool through Task.Run, not to the
            // calling thread.
            if (dispatcher == null) return Task.Run(action);
            // The work is queued even when called from the UI thread, so the caller continues
            // before the action runs.
            return dispatcher.InvokeAsync(action).Task;
        }

        public static Task RunAsyncEx(Action action, DispatcherPriority priority)
        {
            var dispatcher = UIDispatcher;
            if (dispatcher == null) return Task.Run(action);
            // The priority sets where the work is placed among the dispatcher's pending work.
            return dispatcher.InvokeAsync(action, priority).Task;
        }

        public static Task<T> RunAsyncEx<T>(Func<T> function)
        {
            var dispatcher = UIDispatcher;
            if (dispatcher == null) return Task.Run(function);
            return dispatcher.InvokeAsync(function).Task;
        }

        public static Task RunAsyncEx(Func<Task> function)
        {
            var dispatcher = UIDispatcher;
            if (dispatcher == null) return Task.Run(function);
            return dispatcher.InvokeAsync(function).Task.Unwrap();
        }

        public static Task<T> RunAsyncEx<T>(Func<Task<T>> function)
        {
            var dispatcher = UIDispatcher;
            if (dispatcher == null) return Task.Run(function);
            return dispatcher.InvokeAsync(function).Task.Unwrap();
        }

        public static Task<T> RunAsyncEx<T>(Func<Task<T>> function, DispatcherPriority priority)
        {
            var dispatcher = UIDispatcher;
            if (dispatcher == null) return Task.Run(function);
            return dispatcher.InvokeAsync(function, priority).Task.Unwrap();
        }
    }
}

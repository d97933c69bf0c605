/*
 * Base class for activatable reactive view models that send their work through one ComThread
 * object created per instance. Each protected RunTask overload forwards a delegate, with up to
 * five typed arguments, to comThread.Run, and each RunTaskEx overload forwards the same plus a
 * CancellationToken to comThread.RunEx, returning that call's task unchanged. All calls from a
 * derived class therefore go through the same comThread, and ordering or scheduling is decided by
 * ComThread. Dispose releases comThread and drops the activator; the finalizer runs the same path
 * without touching those managed objects.
 */
using Fennedor.Helpers;
using ReactiveUI;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Fennedor.Reactiv.Services
{
    /// <summary>
    /// IActivatableViewModel lets ReactiveUI views activate this view model through Activator;
    /// after Dispose that property is null, so a disposed instance has no activator to offer.
    /// </summary>
    public class DeviceComBase : ReactiveObject, IActivatableViewModel, IDisposable
    {
        public DeviceComBase()
        {
            Activator = new ViewModelActivator();
            // Created in the base constructor, which C# runs before any derived constructor body,
            // so derived constructors can already queue work through the wrappers.
            comThread = new ComThread();
        }

        public ViewModelActivator Activator { get; private set; }

        /// <summary>
        /// Guards Dispose(bool) so cleanup runs at most once, whether reached from Dispose or from
        /// the finalizer.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Not readonly because DisposeHelper.SafeDispose receives it by ref during disposal.
        /// </summary>
        private ComThread comThread;

        #region TaskWrapper
        /// <summary>
        /// Ex variants differ from the plain ones only in passing the token through; what
        /// cancellation does to queued or running work is decided by ComThread.RunEx.
        /// </summary>
        protected Task RunTaskEx(Action action, CancellationToken token)
        { 
            return comThread.RunEx(action, token);
        }

        /// <summary>
        /// Nothing is awaited here: the caller receives ComThread's task directly and must await it
        /// to observe completion or an exception.
        /// </summary>
        protected Task RunTask(Action action)
        {
            return comThread.Run(action);
        }

        /// <summary>
        /// For a lambda returning Task&lt;X&gt;, both this and the Func&lt;Task&lt;TR&gt;&gt;
        /// overload fit; C# picks Func&lt;Task&lt;TR&gt;&gt; as the more specific parameter type,
        /// so TR becomes X rather than Task&lt;X&gt;.
        /// </summary>
        protected Task<TR> RunTaskEx<TR>(Func<TR> function, CancellationToken token)
        {
            return comThread.RunEx(function, token);
        }

        protected Task<TR> RunTask<TR>(Func<TR> function)
        {
            return comThread.Run(function);
        }

        /// <summary>
        /// An async lambda with no result binds here rather than to the Action overload, because C#
        /// prefers Func&lt;Task&gt; for async lambdas; through the Action overload it would become
        /// async void and the returned task could not represent its asynchronous work.
        /// </summary>
        protected Task RunTaskEx(Func<Task> action, CancellationToken token)
        {
            return comThread.RunEx(action, token);
        }

        protected Task RunTask(Func<Task> action)
        {
            return comThread.Run(action);
        }

        protected Task<TR> RunTaskEx<TR>(Func<Task<TR>> function, CancellationToken token)
        {
            return comThread.RunEx(function, token);
        }

        protected Task<TR> RunTask<TR>(Func<Task<TR>> function)
        {
            return comThread.Run(function);
        }

        /// <summary>
        /// From here on the arguments are handed to ComThread beside the delegate instead of being
        /// captured in a closure; the caller evaluates them at the call, so later reassignment of
        /// the caller's variables does not reach the delegate.
        /// </summary>
        protected Task RunTaskEx<T1>(Action<T1> action, T1 p1, CancellationToken token)
        {
            return comThread.RunEx(action, p1, token);
        }

        protected Task RunTask<T1>(Action<T1> action, T1 p1)
        {
            return comThread.Run(action, p1);
        }

        /// <summary>
        /// Same four delegate shapes as the parameterless forms: Action for no result, Func
        /// returning TR, Task or Task&lt;TR&gt;, each with and without a token.
        /// </summary>
        protected Task<TR> RunTaskEx<T1, TR>(Func<T1, TR> function, T1 p1, CancellationToken token)
        {
            return comThread.RunEx(function, p1, token);
        }

        protected Task<TR> RunTask<T1, TR>(Func<T1, TR> function, T1 p1)
        {
            return comThread.Run(function, p1);
        }

        protected Task RunTaskEx<T1>(Func<T1, Task> action, T1 p1, CancellationToken token)
        {
            return comThread.RunEx(action, p1, token);
        }

        protected Task RunTask<T1>(Func<T1, Task> action, T1 p1)
        {
            return comThread.Run(action, p1);
        }

        protected Task<TR> RunTaskEx<T1, TR>(Func<T1, Task<TR>> function, T1 p1, CancellationToken token)
        {
            return comThread.RunEx(function, p1, token);
        }

        protected Task<TR> RunTask<T1, TR>(Func<T1, Task<TR>> function, T1 p1)
        {
            return comThread.Run(function, p1);
        }

        /// <summary>
        /// Two-argument forms; the same eight wrappers repeat for three, four and five arguments,
        /// giving 48 wrappers in all.
        /// </summary>
        protected Task RunTaskEx<T1, T2>(Action<T1, T2> action, T1 p1, T2 p2, CancellationToken token)
        {
            return comThread.RunEx(action, p1, p2, token);
        }

        protected Task RunTask<T1, T2>(Action<T1, T2> action, T1 p1, T2 p2)
        {
            return comThread.Run(action, p1, p2);
        }

        protected Task<TR> RunTaskEx<T1, T2, TR>(Func<T1, T2, TR> function, T1 p1, T2 p2, CancellationToken token)
        {
            return comThread.RunEx(function, p1, p2, token);
        }

        protected Task<TR> RunTask<T1, T2, TR>(Func<T1, T2, TR> function, T1 p1, T2 p2)
        {
            return comThread.Run(function, p1, p2);
        }

        protected Task RunTaskEx<T1, T2>(Func<T1, T2, Task> action, T1 p1, T2 p2, CancellationToken token)
        {
            return comThread.RunEx(action, p1, p2, token);
        }

        protected Task RunTask<T1, T2>(Func<T1, T2, Task> action, T1 p1, T2 p2)
        {
            return comThread.Run(action, p1, p2);
        }

        protected Task<TR> RunTaskEx<T1, T2, TR>(Func<T1, T2, Task<TR>> function, T1 p1, T2 p2, CancellationToken token)
        {
            return comThread.RunEx(function, p1, p2, token);
        }

        protected Task<TR> RunTask<T1, T2, TR>(Func<T1, T2, Task<TR>> function, T1 p1, T2 p2)
        {
            return comThread.Run(function, p1, p2);
        }

        protected Task RunTaskEx<T1, T2, T3>(Action<T1, T2, T3> action, T1 p1, T2 p2, T3 p3, CancellationToken token)
        {
            return comThread.RunEx(action, p1, p2, p3, token);
        }

        protected Task RunTask<T1, T2, T3>(Action<T1, T2, T3> action, T1 p1, T2 p2, T3 p3)
        {
            return comThread.Run(action, p1, p2, p3);
        }

        protected Task<TR> RunTaskEx<T1, T2, T3, TR>(Func<T1, T2, T3, TR> function, T1 p1, T2 p2, T3 p3, CancellationToken token)
        {
            return comThread.RunEx(function, p1, p2, p3, token);
        }

        protected Task<TR> RunTask<T1, T2, T3, TR>(Func<T1, T2, T3, TR> function, T1 p1, T2 p2, T3 p3)
        {
            return comThread.Run(function, p1, p2, p3);
        }

        protected Task RunTaskEx<T1, T2, T3>(Func<T1, T2, T3, Task> action, T1 p1, T2 p2, T3 p3, CancellationToken token)
        {
            return comThread.RunEx(action, p1, p2, p3, token);
        }

        protected Task RunTask<T1, T2, T3>(Func<T1, T2, T3, Task> action, T1 p1, T2 p2, T3 p3)
        {
            return comThread.Run(action, p1, p2, p3);
        }

        protected Task<TR> RunTaskEx<T1, T2, T3, TR>(Func<T1, T2, T3, Task<TR>> function, T1 p1, T2 p2, T3 p3, CancellationToken token)
        {
            return comThread.RunEx(function, p1, p2, p3, token);
        }

        protected Task<TR> RunTask<T1, T2, T3, TR>(Func<T1, T2, T3, Task<TR>> function, T1 p1, T2 p2, T3 p3)
        {
            return comThread.Run(function, p1, p2, p3);
        }

        protected Task RunTaskEx<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        {
            return comThread.RunEx(action, p1, p2, p3, p4, token);
        }

        protected Task RunTask<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, T1 p1, T2 p2, T3 p3, T4 p4)
        {
            return comThread.Run(action, p1, p2, p3, p4);
        }

        protected Task<TR> RunTaskEx<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, TR> function, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        {
            return comThread.RunEx(function, p1, p2, p3, p4, token);
        }

        protected Task<TR> RunTask<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, TR> function, T1 p1, T2 p2, T3 p3, T4 p4)
        {
            return comThread.Run(function, p1, p2, p3, p4);
        }

        protected Task RunTaskEx<T1, T2, T3, T4>(Func<T1, T2, T3, T4, Task> action, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        {
            return comThread.RunEx(action, p1, p2, p3, p4, token);
        }

        protected Task RunTask<T1, T2, T3, T4>(Func<T1, T2, T3, T4, Task> action, T1 p1, T2 p2, T3 p3, T4 p4)
        {
            return comThread.Run(action, p1, p2, p3, p4);
        }

        protected Task<TR> RunTaskEx<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        {
            return comThread.RunEx(function, p1, p2, p3, p4, token);
        }

        protected Task<TR> RunTask<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4)
        {
            return comThread.Run(function, p1, p2, p3, p4);
        }

        /// <summary>
        /// Five arguments is the largest arity offered; work needing more values has to pack them
        /// into fewer parameters or a closure.
        /// </summary>
        protected Task RunTaskEx<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        {
            return comThread.RunEx(action, p1, p2, p3, p4, p5, token);
        }

        protected Task RunTask<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        {
            return comThread.Run(action, p1, p2, p3, p4, p5);
        }

        protected Task<TR> RunTaskEx<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, TR> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        {
            return comThread.RunEx(function, p1, p2, p3, p4, p5, token);
        }

        protected Task<TR> RunTask<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, TR> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        {
            return comThread.Run(function, p1, p2, p3, p4, p5);
        }

        protected Task RunTaskEx<T1, T2, T3, T4, T5>(Func<T1, T2, T3, T4, T5, Task> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        {
            return comThread.RunEx(action, p1, p2, p3, p4, p5, token);
        }

        protected Task RunTask<T1, T2, T3, T4, T5>(Func<T1, T2, T3, T4, T5, Task> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        {
            return comThread.Run(action, p1, p2, p3, p4, p5);
        }

        protected Task<TR> RunTaskEx<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        {
            return comThread.RunEx(function, p1, p2, p3, p4, p5, token);
        }

        protected Task<TR> RunTask<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        {
            return comThread.Run(function, p1, p2, p3, p4, p5);
        }

        #endregion

        /// <summary>
        /// disposing is true from Dispose and false from the finalizer; only the true path touches
        /// comThread and Activator, since during finalization those objects may already have been
        /// finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Passing the field by ref lets the helper act on the field itself rather than
                    // on a copy of the reference.
                    DisposeHelper.SafeDispose(this, ref comThread);
                    // Code that reads Activator after disposal gets null.
                    Activator = null;
                }
                // Set on both paths so a second call does nothing.
                disposed = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization; it then
        /// skips managed cleanup and just marks the instance disposed.
        /// </summary>
        ~DeviceComBase()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Called after cleanup so the finished object is taken off the finalization queue.
            GC.SuppressFinalize(this);
        }
    }
}

/*
 * Runs queued work on one dedicated STA thread that has COM initialized and, when credentials are
 * given, runs under impersonation. Initialize starts that thread and blocks until the thread
 * publishes a TaskScheduler built from this SynchronizationContext. Every Run/RunEx overload hands
 * its delegate to Task.Factory.StartNew with that scheduler, and the work reaches the thread
 * through Post and the shared BlockingCollection. The thread takes and executes items until the
 * linked cancellation source is cancelled, then cleans up COM objects, uninitializes COM and
 * clears its context. Dispose cancels, joins the thread and only then disposes the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SimpleImpersonation;

namespace Fennedor.Helpers
{
    /// <summary>
    /// This class is a message pump to execute functions on a dedicated thread.
    /// </summary>
    public class ComThread : SynchronizationContext, IDisposable
    {

        /// <summary>
        /// Queue entry that invokes a captured delegate when the pump takes it; Post wraps each
        /// callback and its state in one of these.
        /// </summary>
        private class ActionItem : IExecuteItem
        {
            private readonly Action action;

            public ActionItem(Action action)
            {
                this.action = action;
            }

            public void Execute()
            {
                action();
            }
        }

        /// <summary>
        /// New threads by default are MTA, this is not how Windows UI and WMI are desined to run though
        /// this object will start a new STA thread for this pump.
        /// </summary>
        public ComThread()
        {
            // Without credentials the pump runs on the thread's own identity and the logon type is
            // unused; passing a wait function turns on wait notification, so blocking waits on the
            // pump thread go through the Wait override.
            Initialize(null, LogonType.Interactive, CancellationToken.None, WaitHelpers.WaitWithMessageLoop, Take);
        }

        /// <summary>
        /// The token is linked into the pump's own source, so cancelling it ends the pump loop the
        /// same way Dispose does, but the queue is not disposed.
        /// </summary>
        public ComThread(CancellationToken token)
        {
            Initialize(null, LogonType.Interactive, token, WaitHelpers.WaitWithMessageLoop, Take);
        }

        /// <summary>
        /// Similar to above but also provides credentials to impersonate.
        /// </summary>
        public ComThread(UserCredentials credentials, LogonType logonType)
        {
            Initialize(credentials, logonType, CancellationToken.None, WaitHelpers.WaitWithMessageLoop, Take);
        }

        public ComThread(UserCredentials credentials, LogonType logonType, CancellationToken token)
        {
            Initialize(credentials, logonType, token, WaitHelpers.WaitWithMessageLoop, Take);
        }

        /// <summary>
        /// Lets the wait and take steps be replaced; a null for either is replaced with a fallback
        /// inside Initialize.
        /// </summary>
        internal ComThread(UserCredentials credentials, LogonType logonType, CancellationToken token, WaitFunc waitFcn, TakeFunc takeFcn)
        {
            Initialize(credentials, logonType, token, waitFcn, takeFcn);
        }

        /// <summary>
        /// Allows switching to new impersonation context in the message pump (probably within a using statement)
        /// </summary>
        private delegate void ImpersonateFcn(UserCredentials credentials, LogonType logonType, Action action);

        /// <summary>
        /// Used when no credentials are given: runs the pump loop directly, without switching
        /// identity.
        /// </summary>
        private static void NoImpersonationFcn(UserCredentials credentials, LogonType logonType, Action action)
        {
            action();
        }

        /// <summary>
        /// Every field the pump reads is set before the thread starts. The caller gets control back
        /// only after Scheduler is assigned.
        /// </summary>
        private void Initialize(UserCredentials credentials, LogonType logonType, CancellationToken token, WaitFunc waitFcn, TakeFunc takeFcn)
        {
            this.waitFunc = waitFcn;
            this.takeFunc = takeFcn;
            items = new BlockingCollection<IExecuteItem>();
            // Linked so that either the caller's token or Dispose can cancel the blocking take in
            // the pump loop.
            cts = CancellationTokenSource.CreateLinkedTokenSource(token);

            if (takeFunc == null) takeFunc = Take;
            // Only a supplied wait function turns on wait notification; the fallback leaves it
            // off, so the runtime does not route the thread's waits through Wait.
            if (waitFunc == null) waitFunc = WaitHelper;
            else SetWaitNotificationRequired();

            ImpersonateFcn impersonateFcn;
            // With credentials, the whole pump loop runs inside Impersonation.RunAsUser, so every
            // queued item executes under that identity for the thread's whole life.
            impersonateFcn = credentials != null ? new ImpersonateFcn(Impersonation.RunAsUser) : NoImpersonationFcn;

            // Carries the scheduler from the new thread back to Initialize, which blocks on it.
            TaskCompletionSource<TaskScheduler> tcs = new TaskCompletionSource<TaskScheduler>();

            thread = new Thread(delegate ()
            {
                // Must come before FromCurrentSynchronizationContext below, which reads the
                // thread's current context; the same context also makes awaits inside queued work
                // resume on this thread.
                SetSynchronizationContext(this);
                Com.Initialize(ComInit.ApartmentThreaded | ComInit.DisableOle1DDE);

                try
                {
                    // Published after COM is initialized but before impersonation starts and
                    // before any item runs.
                    tcs.SetResult(TaskScheduler.FromCurrentSynchronizationContext());

                    impersonateFcn.Invoke(credentials, logonType, () =>
                    {
                        // Runs until takeFunc throws; with the default Take, cancelling cts makes
                        // BlockingCollection.Take throw OperationCanceledException, which is the
                        // normal way out. A null item is skipped.
                        while (true)
                        {
                            var executeItem = takeFunc(items, cts.Token);
                            executeItem?.Execute();
                        }
                    });
                }
                catch (OperationCanceledException)
                {
                    // Only a cancellation of the pump's own source counts as a normal stop; any
                    // other OperationCanceledException is rethrown.
                    if (!cts.Token.IsCancellationRequested) throw;
                }
                finally
                {
                    // Cleanup any remaining RCWs
                    if (Marshal.AreComObjectsAvailableForCleanup())
                        Marshal.CleanupUnusedObjectsInCurrentContext();

                    // If any RCWs were left un-collected we can't guarantee that CoUninitialize will succeed
                    Com.Uninitialize();
                    SetSynchronizationContext(null);
                }
            });
            // Automatic RCW cleanup is turned off for this thread; the finally block performs it
            // explicitly before COM is uninitialized.
            thread.DisableComObjectEagerCleanup();
            // Apartment state has to be set before Start; as a background thread it does not keep
            // the process alive if the object is never disposed.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();

            // Blocks the constructing thread until the pump has set its context and initialized
            // COM, so Scheduler is usable as soon as the constructor returns.
            Scheduler = tcs.Task.Result;
        }

        // Expose scheduler for direct scheduling of tasks
        public TaskScheduler Scheduler { get; private set; }

        /// <summary>
        /// Blocks until an item is queued or the token is cancelled, in which case
        /// BlockingCollection.Take throws OperationCanceledException; a null collection yields
        /// null.
        /// </summary>
        internal static IExecuteItem Take(BlockingCollection<IExecuteItem> items, CancellationToken token)
        {
            return items?.Take(token);
        }

        /// <summary>
        /// Shared queue: any thread adds through Post, and only the pump thread takes.
        /// </summary>
        private BlockingCollection<IExecuteItem> items;
        private WaitFunc waitFunc;
        private TakeFunc takeFunc;
        private Thread thread;
        /// <summary>
        /// Linked to the constructor's token and cancelled by Dispose.
        /// </summary>
        private CancellationTokenSource cts;

        // Add to the queue for execution and returns immediately
        public override void Post(SendOrPostCallback d, object state)
        {
            // Tasks started on Scheduler arrive here too. After Dispose sets items to null,
            // posting does nothing.
            items?.Add(new ActionItem(delegate() { d(state); }));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the same instance, so every copy shares one queue and one thread.
        /// </summary>
        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        /// <summary>
        /// Called by the runtime for blocking waits on the pump thread once wait notification is
        /// on; returns whatever the configured wait function returns.
        /// </summary>
        public override int Wait(IntPtr[] waitHandles, bool waitAll, int millisecondsTimeout)
        {
            return waitFunc(waitHandles, waitAll, millisecondsTimeout);
        }

        /// <summary>
        /// The delegate runs on the pump thread through Scheduler. The token only keeps the task
        /// from starting if it is cancelled before the task runs; it does not stop a delegate
        /// already running.
        /// </summary>
        public Task RunEx(Action action, CancellationToken token)
        => Task.Factory.StartNew(action, token, TaskCreationOptions.None, Scheduler);

        /// <summary>
        /// Each Run overload is the matching RunEx with CancellationToken.None.
        /// </summary>
        public Task Run(Action action)
        => RunEx(action, CancellationToken.None);

        public Task<TR> RunEx<TR>(Func<TR> function, CancellationToken token)
        => Task.Factory.StartNew(function, token, TaskCreationOptions.None, Scheduler);

        public Task<TR> Run<TR>(Func<TR> function)
        => RunEx(function, CancellationToken.None);

        /// <summary>
        /// Unwrap makes the returned task finish when the inner task does, not when the delegate
        /// first returns; awaits inside it resume on the pump thread through this context.
        /// </summary>
        public Task RunEx(Func<Task> action, CancellationToken token)
        => Task.Factory.StartNew(action, token, TaskCreationOptions.None, Scheduler).Unwrap();

        public Task Run(Func<Task> action)
        => RunEx(action, CancellationToken.None);

        public Task<TR> RunEx<TR>(Func<Task<TR>> function, CancellationToken token)
        => Task.Factory.StartNew(function, token, TaskCreationOptions.None, Scheduler).Unwrap();

        public Task<TR> Run<TR>(Func<Task<TR>> function)
        => RunEx(function, CancellationToken.None);

        /// <summary>
        /// The argument values are captured in a closure at call time, so the caller reassigning
        /// its variables afterwards does not reach the delegate.
        /// </summary>
        public Task RunEx<T1>(Action<T1> action, T1 p1, CancellationToken token)
        => Task.Factory.StartNew(() => action(p1), token, TaskCreationOptions.None, Scheduler);

        public Task Run<T1>(Action<T1> action, T1 p1)
        => RunEx(action, p1, CancellationToken.None);

        public Task<TR> RunEx<T1, TR>(Func<T1, TR> function, T1 p1, CancellationToken token)
        => Task.Factory.StartNew(() => function(p1), token, TaskCreationOptions.None, Scheduler);

        public Task<TR> Run<T1, TR>(Func<T1, TR> function, T1 p1)
        => RunEx(function, p1, CancellationToken.None);

        public Task RunEx<T1>(Func<T1, Task> action, T1 p1, CancellationToken token)
        => Task.Factory.StartNew(() => action(p1), token, TaskCreationOptions.None, Scheduler).Unwrap();

        public Task Run<T1>(Func<T1, Task> action, T1 p1)
        => RunEx(action, p1, CancellationToken.None);

        public Task<TR> RunEx<T1, TR>(Func<T1, Task<TR>> function, T1 p1, CancellationToken token)
        => Task.Factory.StartNew(() => function(p1), token, TaskCreationOptions.None, Scheduler).Unwrap();

        public Task<TR> Run<T1, TR>(Func<T1, Task<TR>> function, T1 p1)
        => RunEx(function, p1, CancellationToken.None);

        public Task RunEx<T1, T2>(Action<T1, T2> action, T1 p1, T2 p2, CancellationToken token)
        => Task.Factory.StartNew(() => action(p1, p2), token, TaskCreationOptions.None, Scheduler);

        public Task Run<T1, T2>(Action<T1, T2> action, T1 p1, T2 p2)
        => RunEx(action, p1, p2, CancellationToken.None);

        public Task<TR> RunEx<T1, T2, TR>(Func<T1, T2, TR> function, T1 p1, T2 p2, CancellationToken token)
        => Task.Factory.StartNew(() => function(p1, p2), token, TaskCreationOptions.None, Scheduler);

        public Task<TR> Run<T1, T2, TR>(Func<T1, T2, TR> function, T1 p1, T2 p2)
        => RunEx(function, p1, p2, CancellationToken.None);

        public Task RunEx<T1, T2>(Func<T1, T2, Task> action, T1 p1, T2 p2, CancellationToken token)
        => Task.Factory.StartNew(() => action(p1, p2), token, TaskCreationOptions.None, Scheduler).Unwrap();

        public Task Run<T1, T2>(Func<T1, T2, Task> action, T1 p1, T2 p2)
        => RunEx(action, p1, p2, CancellationToken.None);

        public Task<TR> RunEx<T1, T2, TR>(Func<T1, T2, Task<TR>> function, T1 p1, T2 p2, CancellationToken token)
        => Task.Factory.StartNew(() => function(p1, p2), token, TaskCreationOptions.None, Scheduler).Unwrap();

        public Task<TR> Run<T1, T2, TR>(Func<T1, T2, Task<TR>> function, T1 p1, T2 p2)
        => RunEx(function, p1, p2, CancellationToken.None);

        public Task RunEx<T1, T2, T3>(Action<T1, T2, T3> action, T1 p1, T2 p2, T3 p3, CancellationToken token)
        => Task.Factory.StartNew(() => action(p1, p2, p3), token, TaskCreationOptions.None, Scheduler);

        public Task Run<T1, T2, T3>(Action<T1, T2, T3> action, T1 p1, T2 p2, T3 p3)
        => RunEx(action, p1, p2, p3, CancellationToken.None);

        public Task<TR> RunEx<T1, T2, T3, TR>(Func<T1, T2, T3, TR> function, T1 p1, T2 p2, T3 p3, CancellationToken token)
        => Task.Factory.StartNew(() => function(p1, p2, p3), token, TaskCreationOptions.None, Scheduler);

        public Task<TR> Run<T1, T2, T3, TR>(Func<T1, T2, T3, TR> function, T1 p1, T2 p2, T3 p3)
        => RunEx(function, p1, p2, p3, CancellationToken.None);

        public Task RunEx<T1, T2, T3>(Func<T1, T2, T3, Task> action, T1 p1, T2 p2, T3 p3, CancellationToken token)
        => Task.Factory.StartNew(() => action(p1, p2, p3), token, TaskCreationOptions.None, Scheduler).Unwrap();

        public Task Run<T1, T2, T3>(Func<T1, T2, T3, Task> action, T1 p1, T2 p2, T3 p3)
        => RunEx(action, p1, p2, p3, CancellationToken.None);

        public Task<TR> RunEx<T1, T2, T3, TR>(Func<T1, T2, T3, Task<TR>> function, T1 p1, T2 p2, T3 p3, CancellationToken token)
        => Task.Factory.StartNew(() => function(p1, p2, p3), token, TaskCreationOptions.None, Scheduler).Unwrap();

        public Task<TR> Run<T1, T2, T3, TR>(Func<T1, T2, T3, Task<TR>> function, T1 p1, T2 p2, T3 p3)
        => RunEx(function, p1, p2, p3, CancellationToken.None);

        public Task RunEx<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        => Task.Factory.StartNew(() => action(p1, p2, p3, p4), token, TaskCreationOptions.None, Scheduler);

        public Task Run<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, T1 p1, T2 p2, T3 p3, T4 p4)
        => RunEx(action, p1, p2, p3, p4, CancellationToken.None);

        public Task<TR> RunEx<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, TR> function, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        => Task.Factory.StartNew(() => function(p1, p2, p3, p4), token, TaskCreationOptions.None, Scheduler);

        public Task<TR> Run<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, TR> function, T1 p1, T2 p2, T3 p3, T4 p4)
        => RunEx(function, p1, p2, p3, p4, CancellationToken.None);

        public Task RunEx<T1, T2, T3, T4>(Func<T1, T2, T3, T4, Task> action, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        => Task.Factory.StartNew(() => action(p1, p2, p3, p4), token, TaskCreationOptions.None, Scheduler).Unwrap();

        public Task Run<T1, T2, T3, T4>(Func<T1, T2, T3, T4, Task> action, T1 p1, T2 p2, T3 p3, T4 p4)
        => RunEx(action, p1, p2, p3, p4, CancellationToken.None);

        public Task<TR> RunEx<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        => Task.Factory.StartNew(() => function(p1, p2, p3, p4), token, TaskCreationOptions.None, Scheduler).Unwrap();

        public Task<TR> Run<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4)
        => RunEx(function, p1, p2, p3, p4, CancellationToken.None);

        public Task RunEx<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        => Task.Factory.StartNew(() => action(p1, p2, p3, p4, p5), token, TaskCreationOptions.None, Scheduler);

        public Task Run<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        => RunEx(action, p1, p2, p3, p4, p5, CancellationToken.None);

        public Task<TR> RunEx<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, TR> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        => Task.Factory.StartNew(() => function(p1, p2, p3, p4, p5), token, TaskCreationOptions.None, Scheduler);

        public Task<TR> Run<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, TR> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        => RunEx(function, p1, p2, p3, p4, p5, CancellationToken.None);

        public Task RunEx<T1, T2, T3, T4, T5>(Func<T1, T2, T3, T4, T5, Task> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        => Task.Factory.StartNew(() => action(p1, p2, p3, p4, p5), token, TaskCreationOptions.None, Scheduler).Unwrap();

        public Task Run<T1, T2, T3, T4, T5>(Func<T1, T2, T3, T4, T5, Task> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        => RunEx(action, p1, p2, p3, p4, p5, CancellationToken.None);

        public Task<TR> RunEx<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        => Task.Factory.StartNew(() => function(p1, p2, p3, p4, p5), token, TaskCreationOptions.None, Scheduler).Unwrap();

        public Task<TR> Run<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        => RunEx(function, p1, p2, p3, p4, p5, CancellationToken.None);

        /// <summary>
        /// Order matters: Cancel makes the pump's take throw, the loop exits and runs its cleanup,
        /// Join waits for that, and only then is the queue disposed, so the pump never takes from a
        /// disposed collection. Called from a delegate running on the pump thread, Join would wait
        /// on its own thread.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (this.thread != null)
                    {
                        cts.Cancel();
                        this.thread.Join();
                        this.thread = null;
                    }
                    if (this.items != null)
                    {
                        this.items.Dispose();
                        this.items = null;
                    }
                }
                this.disposed = true;
            }
        }

        /// <summary>
        /// The finalizer passes false, so it only marks the object disposed and leaves the thread
        /// and queue alone.
        /// </summary>
        ~ComThread()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            // The thread and queue are already released, so the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;
    }
}

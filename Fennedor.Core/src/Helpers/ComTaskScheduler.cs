/*
 * Runs tasks on a fixed set of ComThread workers, optionally under supplied user credentials and
 * logon type, by acting as a custom TaskScheduler. Queued tasks are wrapped as TaskItem objects
 * and placed in one shared blocking queue. Each worker receives the Take delegate, which blocks
 * until it can pull an item from that shared queue or from a second collection supplied by the
 * caller. The Run and RunEx overloads start delegates on this scheduler, unwrapping task-returning
 * delegates so callers await the inner work. Dispose cancels the shared token, disposes every
 * worker and then disposes the queue, in that order.
 */
namespace Fennedor.Helpers
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using SimpleImpersonation;

    /// <summary>
    /// The disposed flag and a null items field together mark a scheduler that has already been
    /// torn down.
    /// </summary>
    public class ComTaskScheduler : TaskScheduler, IDisposable
    {
        /// <summary>
        /// Shared work queue that every worker drains through Take, so a task queued once is taken
        /// by exactly one worker.
        /// </summary>
        private BlockingCollection<IExecuteItem> items;
        /// <summary>
        /// Its token is handed to every worker and to TakeFromAny, so cancelling it releases any
        /// worker blocked waiting for work.
        /// </summary>
        private CancellationTokenSource cts;
        private List<ComThread> threads;
        private bool disposed;

        /// <summary>
        /// Defaults to one worker with no credentials and no wait helper; LogonType.Interactive is
        /// still forwarded even though no credentials accompany it.
        /// </summary>
        public ComTaskScheduler(int numberOfThreads = 1)
        {
            Initialize(null, LogonType.Interactive, numberOfThreads, null);
        }

        /// <summary>
        /// Rejects a null waitHelper here, although the parameterless constructor passes null for
        /// it through Initialize.
        /// </summary>
        public ComTaskScheduler(int numberOfThreads, WaitFunc waitHelper)
        {
            if (waitHelper == null)
            {
                throw new ArgumentNullException(nameof(waitHelper));
            }

            Initialize(null, LogonType.Interactive, numberOfThreads, waitHelper);
        }

        /// <summary>
        /// Credentials are mandatory in this overload; only the first two constructors run workers
        /// without them.
        /// </summary>
        public ComTaskScheduler(UserCredentials credentials, LogonType logonType, int numberOfThreads)
        {
            if (credentials == null)
            {
                throw new ArgumentNullException(nameof(credentials));
            }

            Initialize(credentials, logonType, numberOfThreads, null);
        }

        public ComTaskScheduler(UserCredentials credentials, LogonType logonType, int numberOfThreads, WaitFunc waitHelper)
        {
            if (credentials == null)
            {
                throw new ArgumentNullException(nameof(credentials));
            }

            if (waitHelper == null)
            {
                throw new ArgumentNullException(nameof(waitHelper));
            }

            Initialize(credentials, logonType, numberOfThreads, waitHelper);
        }

        /// <summary>
        /// Shared by all four constructors, so the thread-count check applies to each of them; zero
        /// or a negative count throws before any queue, token or worker exists.
        /// </summary>
        private void Initialize(UserCredentials credentials, LogonType logonType, int numberOfThreads, WaitFunc waitHelper)
        {
            if (numberOfThreads < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(numberOfThreads));
            }

            // The queue and token are created before the workers because each worker is given
            // cts.Token and the Take delegate, and Take reads this.items.
            this.items = new BlockingCollection<IExecuteItem>();
            this.cts = new CancellationTokenSource();

            // ToList forces every worker to be built now; a bare Select is lazy and would
            // construct new ComThread objects each time the list was enumerated. For example,
            // numberOfThreads = 3 yields three workers sharing one token and one Take delegate,
            // and MaximumConcurrencyLevel then reports 3.
            this.threads = Enumerable.Range(0, numberOfThreads)
                .Select(i => new ComThread(credentials, logonType, this.cts.Token, waitHelper, new TakeFunc(this.Take)))
                .ToList();
        }

        /// <summary>
        /// Reports the worker count fixed at construction, so TPL components that consult this
        /// value never assume more parallelism than there are workers.
        /// </summary>
        public override int MaximumConcurrencyLevel
        {
            get
            {
                return this.threads.Count;
            }
        }

        /// <summary>
        /// Blocks until either the shared queue or the caller's own collection yields an item.
        /// TakeFromAny checks the array in order, so when both hold items the shared queue is
        /// served first. If the token is cancelled while waiting, an OperationCanceledException is
        /// thrown instead of returning.
        /// </summary>
        internal IExecuteItem Take(BlockingCollection<IExecuteItem> pitems, CancellationToken token)
        {
            IExecuteItem result;
            BlockingCollection<IExecuteItem>.TakeFromAny(new[] { this.items, pitems }, out result, token);
            return result;
        }

        /// <summary>
        /// Called by the TPL when a task is started on this scheduler. The protected TryExecuteTask
        /// is captured as a delegate, so the worker that later takes the item can run the task
        /// through the scheduler.
        /// </summary>
        protected override void QueueTask(Task task)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            this.items.Add(new TaskItem(task, this.TryExecuteTask));
        }

        /// <summary>
        /// Enumerating the BlockingCollection yields a snapshot of the shared queue, and ToArray
        /// fixes it. The cast holds because QueueTask adds only TaskItem instances to this queue.
        /// Items waiting in a caller's own collection passed to Take are not included.
        /// </summary>
        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return this.items
                .Select(t => ((TaskItem)t).Task)
                .ToArray();
        }

        /// <summary>
        /// Always declines inline execution, so a task started or waited on from another thread is
        /// never run on that thread and always goes through the queue to a worker.
        /// </summary>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            return false;
        }

        /// <summary>
        /// The token only affects whether the task may start. If it is cancelled before a worker
        /// runs the task, the task ends cancelled, while a running action keeps going unless it
        /// checks the token itself.
        /// </summary>
        public Task RunEx(Action action, CancellationToken token)
        {
            // TaskCreationOptions.None is passed explicitly alongside this scheduler, because
            // StartNew with only a delegate would use the current scheduler instead of this one.
            return Task.Factory.StartNew(action, token, TaskCreationOptions.None, this);
        }

        public Task Run(Action action)
        {
            return Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, this);
        }

        public Task<TR> RunEx<TR>(Func<TR> function, CancellationToken token)
        {
            return Task.Factory.StartNew(function, token, TaskCreationOptions.None, this);
        }

        public Task<TR> Run<TR>(Func<TR> function)
        {
            return Task.Factory.StartNew(function, CancellationToken.None, TaskCreationOptions.None, this);
        }

        /// <summary>
        /// Unwrap makes the returned task finish when the Task produced by the delegate finishes,
        /// not merely when the delegate returns that Task; faults and cancellation of the inner
        /// task surface on the returned one.
        /// </summary>
        public Task RunEx(Func<Task> action, CancellationToken token)
        {
            return Task.Factory.StartNew(action, token, TaskCreationOptions.None, this).Unwrap();
        }

        public Task Run(Func<Task> action)
        {
            return Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, this).Unwrap();
        }

        public Task<TR> RunEx<TR>(Func<Task<TR>> function, CancellationToken token)
        {
            return Task.Factory.StartNew(function, token, TaskCreationOptions.None, this).Unwrap();
        }

        public Task<TR> Run<TR>(Func<Task<TR>> function)
        {
            return Task.Factory.StartNew(function, CancellationToken.None, TaskCreationOptions.None, this).Unwrap();
        }

        /// <summary>
        /// The argument values are captured by the closure at call time; a reference-type argument
        /// still refers to the same object the caller holds.
        /// </summary>
        public Task RunEx<T1>(Action<T1> action, T1 p1, CancellationToken token)
        {
            return Task.Factory.StartNew(() => action(p1), token, TaskCreationOptions.None, this);
        }

        public Task Run<T1>(Action<T1> action, T1 p1)
        {
            return Task.Factory.StartNew(() => action(p1), CancellationToken.None, TaskCreationOptions.None, this);
        }

        public Task<TR> RunEx<T1, TR>(Func<T1, TR> function, T1 p1, CancellationToken token)
        {
            return Task.Factory.StartNew(() => function(p1), token, TaskCreationOptions.None, this);
        }

        public Task<TR> Run<T1, TR>(Func<T1, TR> function, T1 p1)
        {
            return Task.Factory.StartNew(() => function(p1), CancellationToken.None, TaskCreationOptions.None, this);
        }

        /// <summary>
        /// Combines the captured argument with Unwrap, so the caller observes completion of the
        /// asynchronous work started on a worker.
        /// </summary>
        public Task RunEx<T1>(Func<T1, Task> action, T1 p1, CancellationToken token)
        {
            return Task.Factory.StartNew(() => action(p1), token, TaskCreationOptions.None, this).Unwrap();
        }

        public Task Run<T1>(Func<T1, Task> action, T1 p1)
        {
            return Task.Factory.StartNew(() => action(p1), CancellationToken.None, TaskCreationOptions.None, this).Unwrap();
        }

        public Task<TR> RunEx<T1, TR>(Func<T1, Task<TR>> function, T1 p1, CancellationToken token)
        {
            return Task.Factory.StartNew(() => function(p1), token, TaskCreationOptions.None, this).Unwrap();
        }

        public Task<TR> Run<T1, TR>(Func<T1, Task<TR>> function, T1 p1)
        {
            return Task.Factory.StartNew(() => function(p1), CancellationToken.None, TaskCreationOptions.None, this).Unwrap();
        }

        public Task RunEx<T1, T2>(Action<T1, T2> action, T1 p1, T2 p2, CancellationToken token)
        {
            return Task.Factory.StartNew(() => action(p1, p2), token, TaskCreationOptions.None, this);
        }

        public Task Run<T1, T2>(Action<T1, T2> action, T1 p1, T2 p2)
        {
            return Task.Factory.StartNew(() => action(p1, p2), CancellationToken.None, TaskCreationOptions.None, this);
        }

        public Task<TR> RunEx<T1, T2, TR>(Func<T1, T2, TR> function, T1 p1, T2 p2, CancellationToken token)
        {
            return Task.Factory.StartNew(() => function(p1, p2), token, TaskCreationOptions.None, this);
        }

        public Task<TR> Run<T1, T2, TR>(Func<T1, T2, TR> function, T1 p1, T2 p2)
        {
            return Task.Factory.StartNew(() => function(p1, p2), CancellationToken.None, TaskCreationOptions.None, this);
        }

        public Task RunEx<T1, T2>(Func<T1, T2, Task> action, T1 p1, T2 p2, CancellationToken token)
        {
            return Task.Factory.StartNew(() => action(p1, p2), token, TaskCreationOptions.None, this).Unwrap();
        }

        /// <summary>
        /// The only RunEx without a token parameter; it passes CancellationToken.None, and the
        /// matching Run below forwards to it.
        /// </summary>
        public Task RunEx<T1, T2>(Func<T1, T2, Task> action, T1 p1, T2 p2)
        {
            return Task.Factory.StartNew(() => action(p1, p2), CancellationToken.None, TaskCreationOptions.None, this).Unwrap();
        }

        /// <summary>
        /// Forwards to the tokenless RunEx above rather than calling StartNew directly, so both
        /// overloads behave the same.
        /// </summary>
        public Task Run<T1, T2>(Func<T1, T2, Task> action, T1 p1, T2 p2)
        {
            return RunEx(action, p1, p2);
        }

        public Task<TR> RunEx<T1, T2, TR>(Func<T1, T2, Task<TR>> function, T1 p1, T2 p2, CancellationToken token)
        {
            return Task.Factory.StartNew(() => function(p1, p2), token, TaskCreationOptions.None, this).Unwrap();
        }

        public Task<TR> Run<T1, T2, TR>(Func<T1, T2, Task<TR>> function, T1 p1, T2 p2)
        {
            return Task.Factory.StartNew(() => function(p1, p2), CancellationToken.None, TaskCreationOptions.None, this).Unwrap();
        }

        /// <summary>
        /// Arities up to five parameters follow the same pattern: an Action or Func over captured
        /// arguments, with or without a token, and with Unwrap when the delegate returns a Task.
        /// </summary>
        public Task RunEx<T1, T2, T3>(Action<T1, T2, T3> action, T1 p1, T2 p2, T3 p3, CancellationToken token)
        {
            return Task.Factory.StartNew(() => action(p1, p2, p3), token, TaskCreationOptions.None, this);
        }

        public Task Run<T1, T2, T3>(Action<T1, T2, T3> action, T1 p1, T2 p2, T3 p3)
        {
            return Task.Factory.StartNew(() => action(p1, p2, p3), CancellationToken.None, TaskCreationOptions.None, this);
        }

        public Task<TR> RunEx<T1, T2, T3, TR>(Func<T1, T2, T3, TR> function, T1 p1, T2 p2, T3 p3, CancellationToken token)
        {
            return Task.Factory.StartNew(() => function(p1, p2, p3), token, TaskCreationOptions.None, this);
        }

        public Task<TR> Run<T1, T2, T3, TR>(Func<T1, T2, T3, TR> function, T1 p1, T2 p2, T3 p3)
        {
            return Task.Factory.StartNew(() => function(p1, p2, p3), CancellationToken.None, TaskCreationOptions.None, this);
        }

        public Task RunEx<T1, T2, T3>(Func<T1, T2, T3, Task> action, T1 p1, T2 p2, T3 p3, CancellationToken token)
        {
            return Task.Factory.StartNew(() => action(p1, p2, p3), token, TaskCreationOptions.None, this).Unwrap();
        }

        public Task Run<T1, T2, T3>(Func<T1, T2, T3, Task> action, T1 p1, T2 p2, T3 p3)
        {
            return Task.Factory.StartNew(() => action(p1, p2, p3), CancellationToken.None, TaskCreationOptions.None, this).Unwrap();
        }

        public Task<TR> RunEx<T1, T2, T3, TR>(Func<T1, T2, T3, Task<TR>> function, T1 p1, T2 p2, T3 p3, CancellationToken token)
        {
            return Task.Factory.StartNew(() => function(p1, p2, p3), token, TaskCreationOptions.None, this).Unwrap();
        }

        public Task<TR> Run<T1, T2, T3, TR>(Func<T1, T2, T3, Task<TR>> function, T1 p1, T2 p2, T3 p3)
        {
            return Task.Factory.StartNew(() => function(p1, p2, p3), CancellationToken.None, TaskCreationOptions.None, this).Unwrap();
        }

        public Task RunEx<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        {
            return Task.Factory.StartNew(() => action(p1, p2, p3, p4), token, TaskCreationOptions.None, this);
        }

        public Task Run<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, T1 p1, T2 p2, T3 p3, T4 p4)
        {
            return Task.Factory.StartNew(() => action(p1, p2, p3, p4), CancellationToken.None, TaskCreationOptions.None, this);
        }

        public Task<TR> RunEx<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, TR> function, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        {
            return Task.Factory.StartNew(() => function(p1, p2, p3, p4), token, TaskCreationOptions.None, this);
        }

        public Task<TR> Run<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, TR> function, T1 p1, T2 p2, T3 p3, T4 p4)
        {
            return Task.Factory.StartNew(() => function(p1, p2, p3, p4), CancellationToken.None, TaskCreationOptions.None, this);
        }

        public Task RunEx<T1, T2, T3, T4>(Func<T1, T2, T3, T4, Task> action, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        {
            return Task.Factory.StartNew(() => action(p1, p2, p3, p4), token, TaskCreationOptions.None, this).Unwrap();
        }

        public Task Run<T1, T2, T3, T4>(Func<T1, T2, T3, T4, Task> action, T1 p1, T2 p2, T3 p3, T4 p4)
        {
            return Task.Factory.StartNew(() => action(p1, p2, p3, p4), CancellationToken.None, TaskCreationOptions.None, this).Unwrap();
        }

        public Task<TR> RunEx<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4, CancellationToken token)
        {
            return Task.Factory.StartNew(() => function(p1, p2, p3, p4), token, TaskCreationOptions.None, this).Unwrap();
        }

        public Task<TR> Run<T1, T2, T3, T4, TR>(Func<T1, T2, T3, T4, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4)
        {
            return Task.Factory.StartNew(() => function(p1, p2, p3, p4), CancellationToken.None, TaskCreationOptions.None, this).Unwrap();
        }

        public Task RunEx<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        {
            return Task.Factory.StartNew(() => action(p1, p2, p3, p4, p5), token, TaskCreationOptions.None, this);
        }

        public Task Run<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        {
            return Task.Factory.StartNew(() => action(p1, p2, p3, p4, p5), CancellationToken.None, TaskCreationOptions.None, this);
        }

        public Task<TR> RunEx<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, TR> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        {
            return Task.Factory.StartNew(() => function(p1, p2, p3, p4, p5), token, TaskCreationOptions.None, this);
        }

        public Task<TR> Run<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, TR> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        {
            return Task.Factory.StartNew(() => function(p1, p2, p3, p4, p5), CancellationToken.None, TaskCreationOptions.None, this);
        }

        public Task RunEx<T1, T2, T3, T4, T5>(Func<T1, T2, T3, T4, T5, Task> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        {
            return Task.Factory.StartNew(() => action(p1, p2, p3, p4, p5), token, TaskCreationOptions.None, this).Unwrap();
        }

        public Task Run<T1, T2, T3, T4, T5>(Func<T1, T2, T3, T4, T5, Task> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        {
            return Task.Factory.StartNew(() => action(p1, p2, p3, p4, p5), CancellationToken.None, TaskCreationOptions.None, this).Unwrap();
        }

        public Task<TR> RunEx<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, CancellationToken token)
        {
            return Task.Factory.StartNew(() => function(p1, p2, p3, p4, p5), token, TaskCreationOptions.None, this).Unwrap();
        }

        public Task<TR> Run<T1, T2, T3, T4, T5, TR>(Func<T1, T2, T3, T4, T5, Task<TR>> function, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        {
            return Task.Factory.StartNew(() => function(p1, p2, p3, p4, p5), CancellationToken.None, TaskCreationOptions.None, this).Unwrap();
        }

        /// <summary>
        /// The items null check guards the teardown, so a second call, or the finalizer after an
        /// explicit Dispose, skips cancellation and worker disposal. Cancelling first lets workers
        /// blocked in Take return before each one is disposed. The queue is disposed only after all
        /// workers, so none are still reading it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (this.items != null)
                {
                    this.cts.Cancel();
                    foreach (var thread in this.threads)
                    {
                        thread.Dispose();
                    }

                    this.items.Dispose();
                    this.items = null;
                }

                this.disposed = true;
            }
        }

        /// <summary>
        /// Runs the same teardown as Dispose when the object is collected without an explicit
        /// Dispose call.
        /// </summary>
        ~ComTaskScheduler()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Once teardown has run explicitly, the finalizer is suppressed so it does not repeat.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Links a queued task to the scheduler's TryExecuteTask, so a worker holding only the
        /// IExecuteItem interface can run the task on its own thread.
        /// </summary>
        internal class TaskItem : IExecuteItem
        {
            private Func<Task, bool> executeTask;

            public TaskItem(Task task, Func<Task, bool> execute)
            {
                this.Task = task;
                this.executeTask = execute;
            }

            /// <summary>
            /// Exposed so GetScheduledTasks can report which tasks are still waiting in the queue.
            /// </summary>
            public Task Task { get; private set; }

            /// <summary>
            /// The result of TryExecuteTask is discarded; it returns false, for example, when the
            /// task has already run or was cancelled before a worker reached it.
            /// </summary>
            public void Execute()
            {
                this.executeTask(this.Task);
            }
        }
    }
}

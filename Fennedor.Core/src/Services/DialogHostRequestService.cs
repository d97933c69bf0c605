/*
 * Queues dialog requests from any thread and passes them, one at a time, to the handler registered
 * for each request's exact runtime type. The constructor starts a background thread that drains a
 * BlockingCollection. It awaits each handler before taking the next request. Each request carries
 * its own outcome: a handler, the loop or Dispose stores a result, an exception or the abort
 * result. Once one of these is stored, later ones are ignored. Dispose cancels the loop, waits for
 * it to end, and then aborts anything still queued.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Fennedor.Services
{
    /// <summary>
    /// Handlers are fixed in the constructor. StartRequest and the processing loop only read them,
    /// until Dispose clears them.
    /// </summary>
    public class DialogHostRequestService : IDialogHostRequestService, IDisposable
    {
        public DialogHostRequestService()
        {
            handlers = new Dictionary<Type, IDialogHostRequestServiceHandler>();
            // Each handler's RequestType is its key, so registering two handlers for the same
            // request type throws from AddHandler.
            AddHandler(new CustomMessageBoxServiceHandler());
            AddHandler(new StandardMessageBoxServiceHandler());
            AddHandler(new DialogHostServiceHandler());

            queue = new ConcurrentQueue<IDialogHostRequestServiceRequest>();
            // The BlockingCollection wraps the ConcurrentQueue, so Dispose can enumerate queue
            // directly to find requests the loop never took.
            requests = new BlockingCollection<IDialogHostRequestServiceRequest>(queue);
            // This one token source ends the loop inside GetConsumingEnumerable and is also passed
            // to every handler's Process.
            qcts = new CancellationTokenSource();
            qcts.Token.ThrowIfCancellationRequested();
            // canExit is manual-reset, so once the loop sets it, every later WaitOne returns at
            // once.
            canExit = new EventWaitHandle(false, EventResetMode.ManualReset);
            canExit.Reset();

            thread = new Thread(this.ProcessingLoop);
            // As a background thread, it does not keep the process alive if Dispose is never
            // called.
            thread.IsBackground = true;
            thread.Start();
        }

        private void AddHandler(IDialogHostRequestServiceHandler handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }

            // Lookup is by exact Type, the same way StartRequest and the loop find handlers, so a
            // request subclass needs its own handler.
            if (handlers.ContainsKey(handler.RequestType))
            {
                throw new Exception(string.Format("Request handler for request type {0} already registered.", handler.RequestType));
            }

            handlers.Add(handler.RequestType, handler);
        }

        /// <summary>
        /// GetConsumingEnumerable blocks while the collection is empty. Once qcts is cancelled it
        /// throws OperationCanceledException, and the outer catch turns that into a normal exit.
        /// </summary>
        private async void ProcessingLoop()
        {
            try
            {
                foreach (var request in requests.GetConsumingEnumerable(qcts.Token))
                {
                    try
                    {
                        // Because the handler is awaited, the next request is not taken until this
                        // handler's task completes.
                        if (handlers.TryGetValue(request.GetType(), out var handler))
                        {
                            await handler.Process(request, qcts.Token);
                        }
                    }
                    // A failing handler must not end the loop; the request itself is given the
                    // failure or abort result.
                    catch (OperationCanceledException)
                    {
                        // If the request already holds an outcome, this does nothing, because
                        // SetAbortResult and SetException act only while the signal is unset.
                        request.SetAbortResult();
                    }
                    catch (Exception ex)
                    {
                        request.SetException(ex);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }

            // Reached after cancellation ends the loop, which releases Dispose from its WaitOne.
            canExit.Set();
        }

        private System.Threading.Tasks.Task ProcessingRequest(IDialogHostRequestServiceRequest request, CancellationToken token)
        {
            return System.Threading.Tasks.Task.Run(async () =>
            {
                if (handlers.TryGetValue(request.GetType(), out var handler))
                {
                    await handler.Process(request, token);
                }
            });
        }

        /// <summary>
        /// A request whose exact type has no handler is rejected with an exception instead of being
        /// queued. After cancellation, a request is completed with its abort result at once, so a
        /// caller waiting on it does not block.
        /// </summary>
        public void StartRequest(IDialogHostRequestServiceRequest request)
        {
            var type = request.GetType();
            if (!handlers.TryGetValue(type, out var handler))
            {
                throw new Exception("No handlers registered for request type " + type.Name);
            }

            if (qcts.IsCancellationRequested)
            {
                request.SetAbortResult();
                return;
            }

            requests.Add(request);
        }

        public void Dispose()
        {
            // The order matters. Cancelling first makes the loop leave GetConsumingEnumerable, and
            // waiting for canExit ensures the loop takes nothing more while the leftovers below
            // are aborted.
            qcts.Cancel();
            canExit.WaitOne();

            // Items still in the queue were never handed to a handler. Aborting them releases
            // callers blocked in GetResult or TryGetResult.
            foreach (var r in queue)
            {
                r.SetAbortResult();
            }

            qcts.Dispose();

            requests?.Dispose();
            requests = null;
            handlers?.Clear();
            handlers = null;
            thread = null;
        }

        private Dictionary<Type, IDialogHostRequestServiceHandler> handlers;

        private ConcurrentQueue<IDialogHostRequestServiceRequest> queue;
        private BlockingCollection<IDialogHostRequestServiceRequest> requests;
        private CancellationTokenSource qcts;
        private EventWaitHandle canExit;
        private Thread thread;
    }

    /// <summary>
    /// RequestType reports TRequest, which the service uses as the dictionary key. The untyped
    /// Process casts to TRequest and calls the typed override. The cast holds for requests the
    /// service dispatches, because a handler is chosen only when typeof(TRequest) equals the
    /// request's runtime type.
    /// </summary>
    public abstract class DialogHostRequestServiceHandler<TRequest> : IDialogHostRequestServiceHandler where TRequest : IDialogHostRequestServiceRequest
    {
        public abstract System.Threading.Tasks.Task Process(TRequest request, CancellationToken ct);

        public Type RequestType { get => typeof(TRequest); }

        System.Threading.Tasks.Task IDialogHostRequestServiceHandler.Process(IDialogHostRequestServiceRequest request, CancellationToken ct)
        {
            return Process((TRequest)request, ct);
        }
    }

    public interface IDialogHostRequestServiceHandler
    {
        Type RequestType { get; }

        System.Threading.Tasks.Task Process(IDialogHostRequestServiceRequest request, CancellationToken ct);
    }

    /// <summary>
    /// Holds a single outcome behind a ManualResetEventSlim. The first of SetResult, SetException
    /// or SetAbortResult stores its value and sets the signal; later calls see IsSet and do
    /// nothing. GetAbortResult supplies the value used when a request is aborted.
    /// </summary>
    public abstract class DialogHostRequestServiceRequest<TResult> : IDialogHostRequestServiceRequest, IDisposable
    {
        private ManualResetEventSlim signal = new ManualResetEventSlim(false);
        private Exception exception;
        private TResult result;

        public abstract TResult GetAbortResult();

        /// <summary>
        /// Blocks the calling thread until an outcome is set. A stored exception is rethrown as the
        /// inner exception of a new Exception.
        /// </summary>
        public TResult GetResult()
        {
            signal.Wait();

            if (exception != null)
            {
                throw new Exception("Exception during request processing. See inner exception for details", exception);
            }

            return result;
        }

        public bool TryGetResult(out TResult result)
        {
            result = default(TResult);

            // With a timeout of -1 the wait has no limit, so this returns true once the signal is
            // set.
            if (signal.Wait(-1))
            {
                if (exception != null)
                {
                    throw new Exception("Exception during request processing. See inner exception for details", exception);
                }

                result = this.result;
                return true;
            }

            return false;
        }

        public virtual void SetResult(TResult value)
        {
            if (!signal.IsSet)
            {
                result = value;
                signal.Set();
            }
        }

        public virtual void SetException(Exception ex)
        {
            if (!signal.IsSet)
            {
                exception = ex;
                signal.Set();
            }
        }

        public virtual void SetAbortResult()
        {
            if (!signal.IsSet)
            {
                result = GetAbortResult();
                signal.Set();
            }
        }

        /// <summary>
        /// Releases the event that GetResult and TryGetResult wait on, so results should be read
        /// before Dispose.
        /// </summary>
        public virtual void Dispose()
        {
            signal.Dispose();
        }
    }

    /// <summary>
    /// The non-generic view that the service and its loop use, limited to the two ways they end a
    /// request.
    /// </summary>
    public interface IDialogHostRequestServiceRequest
    {
        void SetAbortResult();

        void SetException(Exception ex);
    }
}

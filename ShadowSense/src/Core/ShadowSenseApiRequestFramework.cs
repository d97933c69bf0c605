/*
 * Serializes all traffic with one device through a single background worker. A caller builds a
 * request and passes it to ShadowSenseApiRequestQueue.StartProcessingRequest, which finds the
 * handler registered for the request's exact type, validates the request and queues it. The worker
 * task created by Start takes requests in arrival order and awaits each handler's Process before
 * it takes the next one. A handler completes its request through SetResult, SetException or
 * SetCanceled, and the caller blocks in TryGetResult until that happens, a timeout passes or the
 * caller's own token fires. ToAcknowledgeState turns the final Status into an AcknowledgeState.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ShadowSense.Events;

namespace ShadowSense
{
    /// <summary>
    /// One request to the device. The queue's handler completes it once with SetResult,
    /// SetException or SetCanceled; the caller waits for that with TryGetResult.
    /// </summary>
    internal abstract class ShadowSenseApiRequest<TResult> : IShadowSenseApiRequest
    {
        /// <summary>
        /// RunContinuationsAsynchronously stops code that waits on this task from running inline on
        /// the completing thread, so a handler calling SetResult on the worker is not held up by a
        /// waiter's continuation.
        /// </summary>
        private readonly TaskCompletionSource<TResult> completion =
            new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Starts as Ok and is rewritten by SetException, SetCanceled and every TryGetResult call,
        /// so it shows the latest of these. SetResult leaves it alone; the Ok after a result comes
        /// from TryGetResult.
        /// </summary>
        public ShadowSenseApiRequestStatus Status { get; private set; } = ShadowSenseApiRequestStatus.Ok;

        public Exception Exception { get; private set; }

        public bool IsCompleted => completion.Task.IsCompleted;

        public void SetResult(TResult result)
        {
            // Only the first completion counts. Once the task is completed, by any of the three
            // setters or by Dispose, later calls change nothing.
            completion.TrySetResult(result);
        }

        public void SetException(Exception ex)
        {
            // Status and Exception change only when this call is the one that completes the task,
            // so a late failure cannot overwrite an earlier result or cancellation.
            if (completion.TrySetException(ex))
            {
                Exception = ex;
                Status = ShadowSenseApiRequestStatus.Exception;
            }
        }

        public void SetCanceled()
        {
            if (completion.TrySetCanceled())
            {
                Status = ShadowSenseApiRequestStatus.Canceled;
            }
        }

        /// <summary>
        /// Waits up to milliSecondsTimeout for the result. False means no result: Status then
        /// tells why (Timeout, Canceled or Exception).
        /// </summary>
        public bool TryGetResult(int milliSecondsTimeout, CancellationToken token, out TResult result)
        {
            // Every false return leaves result at TResult's default.
            result = default(TResult);
            try
            {
                // Task.Wait returns false when the timeout passes first; -1 waits without limit
                // and 0 only checks. A timeout leaves the request open, so it can still complete
                // later and a second call may then return its result.
                if (!completion.Task.Wait(milliSecondsTimeout, token))
                {
                    Status = ShadowSenseApiRequestStatus.Timeout;
                    return false;
                }
                result = completion.Task.Result;
                Status = ShadowSenseApiRequestStatus.Ok;
                return true;
            }
            catch (OperationCanceledException)
            {
                // Reached when the caller's token fires during the wait. The request itself stays
                // open, and the handler may still complete it.
                Status = ShadowSenseApiRequestStatus.Canceled;
                return false;
            }
            catch (AggregateException ex)
            {
                // Wait also wraps a canceled task's outcome in an AggregateException. IsCanceled
                // separates a cancellation made through SetCanceled, Dispose or ClearQueue from a
                // fault, and for a fault the first inner exception is kept.
                if (completion.Task.IsCanceled)
                {
                    Status = ShadowSenseApiRequestStatus.Canceled;
                }
                else
                {
                    Exception = ex.InnerException;
                    Status = ShadowSenseApiRequestStatus.Exception;
                }
                return false;
            }
        }

        public void Dispose()
        {
            // Cancels a request that is still open so a waiter returns Canceled. Status is updated
            // only the next time TryGetResult runs. On an already completed request this does
            // nothing.
            completion.TrySetCanceled();
        }
    }

    internal static class ShadowSenseApiRequestStatusExtensions
    {
        /// <summary>
        /// Ok, Canceled and Timeout map one to one; Exception, and any other status, becomes Fail.
        /// </summary>
        public static AcknowledgeState ToAcknowledgeState(this ShadowSenseApiRequestStatus status)
        {
            switch (status)
            {
                case ShadowSenseApiRequestStatus.Ok:
                    return AcknowledgeState.Ok;
                case ShadowSenseApiRequestStatus.Canceled:
                    return AcknowledgeState.Canceled;
                case ShadowSenseApiRequestStatus.Timeout:
                    return AcknowledgeState.Timeout;
                default:
                    return AcknowledgeState.Fail;
            }
        }
    }

    /// <summary>
    /// Base of every request handler. getReportSupport picks the capability flag of the device's
    /// firmware that the report needs; without one the report is always supported.
    /// </summary>
    internal abstract class ShadowSenseApiRequestHandler<TRequest> : IShadowSenseApiRequestHandler
        where TRequest : IShadowSenseApiRequest
    {
        /// <summary>
        /// Null means the report needs no capability flag.
        /// </summary>
        private readonly Func<ShadowSenseSupports, bool> getReportSupport;

        protected ShadowSenseApiRequestHandler(ShadowSenseApiRequestQueue q)
            : this(q, null)
        {
        }

        protected ShadowSenseApiRequestHandler(ShadowSenseApiRequestQueue q, Func<ShadowSenseSupports, bool> getReportSupport)
        {
            Queue = q;
            this.getReportSupport = getReportSupport;
        }

        protected ShadowSenseApiRequestQueue Queue { get; }

        public Type RequestType => typeof(TRequest);

        /// <summary>
        /// Read from the device on every access, so IsReportSupported follows whatever Supports the
        /// device currently reports.
        /// </summary>
        public ShadowSenseSupports Supports => Queue.Device.Supports;

        /// <summary>
        /// True when no selector was given; otherwise it is whatever the selector returns for the
        /// current Supports.
        /// </summary>
        public bool IsReportSupported => getReportSupport == null || getReportSupport(Supports);

        /// <summary>
        /// Cancels every request still waiting behind the one being processed.
        /// </summary>
        public void ClearQueue()
        {
            Queue.ClearQueue();
        }

        public abstract void Validate(ShadowSenseDevice device, TRequest request);

        public abstract Task Process(ShadowSenseDevice device, TRequest request);

        void IShadowSenseApiRequestHandler.Validate(ShadowSenseDevice device, IShadowSenseApiRequest request)
        {
            // The queue looks a handler up by the request's exact runtime type and registers it
            // under typeof(TRequest), so this cast always matches the type the handler was
            // registered for.
            Validate(device, (TRequest)request);
        }

        Task IShadowSenseApiRequestHandler.Process(ShadowSenseDevice device, IShadowSenseApiRequest request)
        {
            return Process(device, (TRequest)request);
        }
    }

    /// <summary>
    /// Runs the device's requests one at a time, in order, each through the handler registered
    /// for its type. A request is validated when it is added; a failed validation faults it
    /// without device traffic.
    /// </summary>
    internal class ShadowSenseApiRequestQueue : IDisposable
    {
        /// <summary>
        /// Keyed by the exact request type; registering a second handler for the same type replaces
        /// the first. Guarded by sync, because the worker reads it while callers may be registering
        /// handlers.
        /// </summary>
        private readonly Dictionary<Type, IShadowSenseApiRequestHandler> handlers = new Dictionary<Type, IShadowSenseApiRequestHandler>();
        /// <summary>
        /// Also guards worker and tokenSource in Start and Stop.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// The ConcurrentQueue underneath makes Take return requests in the order Add received
        /// them.
        /// </summary>
        private BlockingCollection<IShadowSenseApiRequest> pending = new BlockingCollection<IShadowSenseApiRequest>(new ConcurrentQueue<IShadowSenseApiRequest>());
        private CancellationTokenSource tokenSource;
        private Task worker;
        private bool disposed;

        public ShadowSenseApiRequestQueue(ShadowSenseDevice device)
        {
            Device = device;
        }

        public ShadowSenseDevice Device { get; }

        public bool IsRunning => worker != null;

        public void AddApiRequestHandler(IShadowSenseApiRequestHandler handler)
        {
            lock (sync)
            {
                handlers[handler.RequestType] = handler;
            }
        }

        public void StartProcessingRequest(IShadowSenseApiRequest request)
        {
            IShadowSenseApiRequestHandler handler;
            lock (sync)
            {
                // A request whose type has no handler, including a subclass of a registered type,
                // fails at once with NotSupportedException.
                handlers.TryGetValue(request.GetType(), out handler);
            }

            if (handler == null)
            {
                request.SetException(new NotSupportedException($"No handler for {request.GetType().Name}"));
                return;
            }

            try
            {
                // Validation runs on the caller's thread before queuing, so a rejected request is
                // faulted before the worker ever sees it.
                handler.Validate(Device, request);
            }
            catch (Exception ex)
            {
                request.SetException(ex);
                return;
            }

            // Requests can be queued before Start; they wait here until a worker takes them.
            pending.Add(request);
        }

        public void Start()
        {
            lock (sync)
            {
                // Calling Start while a worker is running does nothing.
                if (worker != null) return;
                tokenSource = new CancellationTokenSource();
                // The token is copied out so the worker keeps its own token after Stop clears
                // tokenSource.
                var token = tokenSource.Token;
                worker = Task.Run(() => ProcessAsync(token));
            }
        }

        public void Stop()
        {
            Task running;
            lock (sync)
            {
                if (worker == null) return;
                // Cancel is requested under the lock, but the wait happens outside it. The worker
                // takes sync for every handler lookup, so waiting while holding the lock could
                // leave both sides blocked.
                tokenSource.Cancel();
                running = worker;
                // Clearing worker makes IsRunning false and lets a later Start create a fresh
                // worker.
                worker = null;
            }

            try
            {
                // Blocks until the worker returns. A request already inside a handler's Process is
                // allowed to finish, because the queue token only interrupts the next Take.
                running.Wait();
            }
            catch (AggregateException)
            {
            }

            tokenSource.Dispose();
            tokenSource = null;
            // Requests still queued are canceled so that their waiters return Canceled instead of
            // waiting out their timeouts.
            ClearQueue();
        }

        public void ClearQueue()
        {
            // TryTake never blocks, so the loop ends as soon as the queue is empty. Each request
            // taken is canceled; one that is already complete stays as it was.
            while (pending.TryTake(out IShadowSenseApiRequest request))
            {
                request.SetCanceled();
            }
        }

        private async Task ProcessAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Blocks until a request arrives. Cancelling token makes Take throw
                    // OperationCanceledException, which ends the loop through the outer catch.
                    var request = pending.Take(token);
                    IShadowSenseApiRequestHandler handler;
                    lock (sync)
                    {
                        handlers.TryGetValue(request.GetType(), out handler);
                    }

                    try
                    {
                        // Awaiting here, before the next Take, is what keeps requests strictly one
                        // at a time.
                        await handler.Process(Device, request);
                    }
                    catch (Exception ex)
                    {
                        // A handler's exception is stored on its request so the loop can go on
                        // with the next one.
                        request.SetException(ex);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        public void Dispose()
        {
            // A second Dispose returns at once.
            if (disposed) return;
            // Stop runs first so the worker is no longer taking from pending when pending is
            // disposed.
            Stop();
            pending.Dispose();
            disposed = true;
        }
    }

    /// <summary>
    /// Base handler for feature report writes the device acknowledges: it checks the device is
    /// open and the report supported, formats the buffer, writes it and waits for the write
    /// acknowledge of ReportType. Firmware without acknowledges gets the plain write with the
    /// delays before and after it.
    /// </summary>
    internal abstract class WriteFeatureReportWithAckRequestHandler<TParameter, TRequest> :
        WriteFeatureReportRequestHandler<TParameter, TRequest>
        where TRequest : WriteFeatureReportWithAckRequest<TParameter>
    {
        /// <summary>
        /// Used only on firmware without Supports.Acknowledge, together with DelayAfterWrite. The
        /// two shorter constructors set 50 before the write and 150 after it.
        /// </summary>
        public int DelayBeforeWrite { get; private set; }

        public int DelayAfterWrite { get; private set; }

        public WriteFeatureReportWithAckRequestHandler(ShadowSenseApiRequestQueue q)
            : this(q, null, 50, 150)
        {
        }

        public WriteFeatureReportWithAckRequestHandler(ShadowSenseApiRequestQueue q, Func<ShadowSenseSupports, bool> getReportSupport)
            : this(q, getReportSupport, 50, 150)
        {
        }

        public WriteFeatureReportWithAckRequestHandler(ShadowSenseApiRequestQueue q, Func<ShadowSenseSupports, bool> getReportSupport, int delayBeforeWrite, int delayAfterWrite)
            : base(q, getReportSupport)
        {
            DelayBeforeWrite = delayBeforeWrite;
            DelayAfterWrite = delayAfterWrite;
        }

        protected override Task<ShadowSenseDevice.HidDeviceAsyncCallStatus> Write(ShadowSenseDevice device, TRequest request, byte[] data)
        {
            if (Supports.Acknowledge)
            {
                // Both branches pass ReportType as a byte, together with the request's own token
                // and retry count. Supports is read at the moment of the write, not when the
                // handler was built.
                return device.HidWriteFeatureDataWithRetriesAndAckAsync(data, (byte)request.ReportType, request.Token, request.RetryCount);
            }
            return device.HidWriteFeatureDataWithRetriesAsync(data, (byte)request.ReportType, request.Token, request.RetryCount, DelayBeforeWrite, DelayAfterWrite);
        }
    }
}

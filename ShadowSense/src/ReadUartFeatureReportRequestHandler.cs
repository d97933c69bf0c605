/*
 * Reads a feature report from a UART-connected device: subclasses build the outgoing buffer and
 * parse the reply, while Process checks the connection and report support, sends the buffer, and
 * maps the transport status to an acknowledge result on the request. Each path through Process
 * ends in one SetResult or SetException call on the request. Every failure path except
 * not-connected and not-supported clears the queue before completing. The wrappers turn exceptions
 * from formatting or parsing into a false return, which Process reports as MalformedData.
 */
using static ShadowSense.ShadowSenseRequestFactory;

namespace ShadowSense
{
    /// <summary>
    /// Request handler to read a feature report that sends a request buffer that must be formatted before transmission.
    /// </summary>
    abstract class ReadUartFeatureReportRequestHandler<TReturn, TRequest> : ShadowSenseApiRequestHandler<TRequest>
        where TRequest : ReadFeatureReportRequest<TReturn>
    {
        /// <summary>
        /// Populate the request buffer with any necessary data
        /// </summary>
        /// <param name="request">Request object. You may access any transmission data here.</param>
        /// <param name="data">Buffer to send to the device abstracted from a specific transport type.</param>
        public abstract bool FormatDataRequestBuffer(TRequest request, out byte[] data);

        /// <summary>
        /// Convert the response buffer data to the desired output type.
        /// </summary>
        /// <param name="request">A reference to the original request object.</param>
        /// <param name="data">A reference to the response buffer.</param>
        /// <param name="value">The output value.</param>
        public abstract bool ParseReadBuffer(TRequest request, byte[] data, out TReturn value);

        /// <inheritdoc/>
        public ReadUartFeatureReportRequestHandler(ShadowSenseApiRequestQueue q) : base(q) { }
        /// <inheritdoc/>
        public ReadUartFeatureReportRequestHandler(ShadowSenseApiRequestQueue q, System.Func<ShadowSenseSupports, bool> getReportSupport) : base(q, getReportSupport) { }

        /// <inheritdoc/>
        public override void Validate(IShadowSenseDevice device, TRequest request)  { }
        /// <inheritdoc/>
        public override async System.Threading.Tasks.Task Process(IShadowSenseDevice device, TRequest request)
        {
            // The cast throws an InvalidCastException for any device that is not a
            // ShadowSenseDeviceUART, so this handler only works with UART devices.
            ShadowSenseDeviceUART dev = (ShadowSenseDeviceUART)device;

            // Connection is checked before support, so a closed device reports NotConnected even
            // when the report is unsupported; neither of these two results clears the queue.
            if (!dev.IsDeviceOpen())
            {
                request.SetResult(new Events.AcknowledgeEvent<TReturn>((byte)request.ReportType, Events.AcknowledgeState.NotConnected));
            }
            else if (!IsReportSupported)
            {
                request.SetResult(new Events.AcknowledgeEvent<TReturn>((byte)request.ReportType, Events.AcknowledgeState.NotSupported));
            }
            else
            {
                // A false return or a thrown exception from the subclass both end here as
                // MalformedData, before anything is sent to the device.
                if (!FormatDataRequestBufferInternal(request, out byte[] b))
                {
                    ClearQueue();
                    request.SetResult(new Events.AcknowledgeEvent<TReturn>((byte)request.ReportType, Events.AcknowledgeState.MalformedData));
                }
                else
                {
                    // The request's token is passed to the transport call, and the returned
                    // status.State alone decides which result branch below is taken.
                    ShadowSenseDeviceUART.DeviceAsyncCallStatus status = await dev.UartReadFeatureDataAsync(b, (byte)request.ReportType,
                        request.Token);
                    switch (status.State)
                    {
                        case Events.AcknowledgeState.Fail:
                            ClearQueue();
                            // A transport exception faults the request instead of completing it,
                            // so a caller awaiting the request sees that exception rather than a
                            // BadResponse result.
                            if (status.Exception != null)
                            {
                                request.SetException(status.Exception);
                            }
                            else
                            {
                                request.SetResult(new Events.AcknowledgeEvent<TReturn>((byte)request.ReportType, Events.AcknowledgeState.BadResponse,
                                status.Retries));
                            } 
                            break;
                        case Events.AcknowledgeState.Ok:
                            // The response data is parsed only in the Ok case; parsing can still
                            // fail and downgrade the outcome to MalformedData with the retry count
                            // kept.
                            if (ParseReadBufferInternal(request, status.Data, out TReturn value))
                            {
                                request.SetResult(new Events.AcknowledgeEvent<TReturn>((byte)request.ReportType, Events.AcknowledgeState.Success,
                                    status.Retries, value));
                            }
                            else
                            {
                                ClearQueue();
                                request.SetResult(new Events.AcknowledgeEvent<TReturn>((byte)request.ReportType, Events.AcknowledgeState.MalformedData,
                                    status.Retries));
                            }
                            break;
                        // These three states are passed through unchanged as the result state,
                        // together with the retry count.
                        case Events.AcknowledgeState.CRCFail:
                        case Events.AcknowledgeState.Canceled:
                        case Events.AcknowledgeState.Timeout:
                            ClearQueue();
                            request.SetResult(new Events.AcknowledgeEvent<TReturn>((byte)request.ReportType, status.State, status.Retries));
                            break;
                        // Any state not listed above is reported as BadResponse.
                        default:    // Unknown cases
                            ClearQueue();
                            request.SetResult(new Events.AcknowledgeEvent<TReturn>((byte)request.ReportType, Events.AcknowledgeState.BadResponse,
                                status.Retries));
                            break;
                    }
                }
            }
        }

        // Wrappers
        bool FormatDataRequestBufferInternal(TRequest request, out byte[] data)
        {
            try
            {
                return FormatDataRequestBuffer(request, out data);
            }
            catch (System.Exception)
            {
                // C# requires the out parameter to be assigned on every path; the empty array goes
                // unused because Process sees false and never sends it.
                data = new byte[] { };
                return false;
            }
        }
        bool ParseReadBufferInternal(TRequest request, byte[] data, out TReturn value)
        {
            try
            {
                return ParseReadBuffer(request, data, out value);
            }
            catch (System.Exception)
            {
                // default is null for reference types and zero for numeric types; Process ignores
                // the value whenever this returns false.
                value = default;
                return false;
            }
        }
    }
}

/*
 * Runs one output-report write as a queued request. The request carries the report type, payload,
 * cancellation token and retry count. The handler checks that the device is open and the report
 * supported, asks the subclass to format the bytes, sends them over UART or HID, and turns the
 * send status into an AcknowledgeEvent result. A formatting failure and every failed send status
 * clear the queue; the closed-device and unsupported cases only answer the request.
 */
using ShadowSense.Events;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ShadowSense
{
    /// <summary>
    /// The result type is the AcknowledgeEvent that the handler sets on this request.
    /// </summary>
    internal class WriteOutputReportRequest<TParameter> : ShadowSenseApiRequest<AcknowledgeEvent>
    {
        public WriteOutputReportRequest(OutputReport t, TParameter data, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
        {
            ReportType = t;
            Data = data;
            Token = token;
            RetryCount = retryCount;
        }

        public OutputReport ReportType { get; private set; }

        public TParameter Data { get; private set; }

        public CancellationToken Token { get; private set; }

        public int RetryCount { get; private set; }
    }

    internal abstract class WriteOutputReportRequestHandler<TParameter, TRequest> : ShadowSenseApiRequestHandler<TRequest>
        where TRequest : WriteOutputReportRequest<TParameter>
    {
        /// <summary>
        /// Subclasses fill data with the complete report bytes and return true; a throw is treated
        /// the same as returning false.
        /// </summary>
        public abstract bool FormatWriteBuffer(TRequest request, out byte[] data);

        public WriteOutputReportRequestHandler(ShadowSenseApiRequestQueue q) : base(q)
        {
        }

        public WriteOutputReportRequestHandler(ShadowSenseApiRequestQueue q, Func<ShadowSenseSupports, bool> getReportSupport) : base(q, getReportSupport)
        {
        }

        /// <summary>
        /// Does nothing for any request.
        /// </summary>
        public override void Validate(IShadowSenseDevice device, TRequest request)
        {

        }

        public override async Task Process(IShadowSenseDevice device, TRequest request)
        {
            ShadowSenseDeviceShell.DeviceAsyncCallStatus result;
            // The UART and HID branches repeat the same open, support and format checks; only the
            // send call differs.
            if (device.ConnectionType == ConnectionType.UART)
            {
                // A device whose connection type is UART is cast to ShadowSenseDeviceUART; any
                // other class here throws InvalidCastException.
                ShadowSenseDeviceUART dev = (ShadowSenseDeviceUART)device;
                if (!dev.IsDeviceOpen())
                {
                    request.SetResult(new AcknowledgeEvent((byte)request.ReportType, AcknowledgeState.PipeNotActive));
                    return;
                }

                if (!IsReportSupported)
                {
                    request.SetResult(new AcknowledgeEvent((byte)request.ReportType, AcknowledgeState.NotSupported));
                    return;
                }

                byte[] data;
                if (!FormatWriteBufferInternal(request, out data))
                {
                    ClearQueue();
                    request.SetResult(new AcknowledgeEvent((byte)request.ReportType, AcknowledgeState.FormatFail));
                    return;
                }

                // The UART send passes 1 in its last argument instead of request.RetryCount, which
                // only the HID path uses.
                result = await dev.UartWriteDataAsyncWithAck(
                    data,
                    (byte)request.ReportType,
                    request.Token,
                    1);
            }
            else
            {
                // Every connection that is not UART is cast to ShadowSenseDevice.
                ShadowSenseDevice dev = (ShadowSenseDevice)device;
                if (!dev.IsDeviceOpen())
                {
                    request.SetResult(new AcknowledgeEvent((byte)request.ReportType, AcknowledgeState.PipeNotActive));
                    return;
                }

                if (!IsReportSupported)
                {
                    request.SetResult(new AcknowledgeEvent((byte)request.ReportType, AcknowledgeState.NotSupported));
                    return;
                }
                
                byte[] data;
                if (!FormatWriteBufferInternal(request, out data))
                {
                    ClearQueue();
                    request.SetResult(new AcknowledgeEvent((byte)request.ReportType, AcknowledgeState.FormatFail));
                    return;
                }

                result = await dev.HidWriteOutputDataWithRetries(
                    data,
                    request.Token,
                    request.RetryCount);
            }

            // Maps the send status onto the request. Ok becomes Acknowledged; CRCFail, Canceled
            // and Timeout pass through unchanged; Fail and any other state become WriteFail. Where
            // an event is set, it carries the send's retry count.
            switch (result.State)
            {
                case AcknowledgeState.Fail:
                    ClearQueue();
                    // A failure that carries an exception reaches the caller as that exception
                    // instead of a WriteFail event.
                    if (result.Exception != null)
                    {
                        request.SetException(result.Exception);
                    }
                    else
                    {
                        request.SetResult(new AcknowledgeEvent((byte)request.ReportType, AcknowledgeState.WriteFail, result.Retries));
                    }
                    break;
                case AcknowledgeState.Ok:
                    request.SetResult(new AcknowledgeEvent((byte)request.ReportType, AcknowledgeState.Acknowledged, result.Retries));
                    break;
                case AcknowledgeState.CRCFail:
                case AcknowledgeState.Canceled:
                case AcknowledgeState.Timeout:
                    ClearQueue();
                    request.SetResult(new AcknowledgeEvent((byte)request.ReportType, result.State, result.Retries));
                    break;
                default:
                    ClearQueue();
                    request.SetResult(new AcknowledgeEvent((byte)request.ReportType, AcknowledgeState.WriteFail, result.Retries));
                    break;
            }
        }

        /// <summary>
        /// Turns any exception from FormatWriteBuffer, such as an AngleData array shorter than 30,
        /// into false with an empty buffer. Process then reports FormatFail instead of faulting.
        /// </summary>
        private bool FormatWriteBufferInternal(TRequest request, out byte[] data)
        {
            try
            {
                return FormatWriteBuffer(request, out data);
            }
            catch (Exception)
            {
                data = new byte[0];
                return false;
            }
        }
    }
}

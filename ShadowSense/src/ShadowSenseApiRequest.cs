/*
 * Defines the generic request types and handlers for four kinds of HID exchange: feature-report
 * writes, input-report reads that first send a request buffer, sub-id feature-report reads, and
 * plain feature-report reads. Each request carries a report id, cancellation token and retry
 * count, and its outcome is delivered by calling SetResult or SetException on the request itself.
 * Every handler's Process follows the same order: report Offline if the device is closed, report
 * OperationNotSupported if the report is unsupported, format any outgoing buffer, await a retrying
 * device call, then map its state to an AcknowledgeEvent. ClearQueue is called on formatting,
 * parsing and I/O failures, but not on the Offline or unsupported paths. Subclass formatting and
 * parsing are wrapped so that exceptions become DeviceReportFormattingFailed instead of escaping.
 */
using System;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using ShadowSense.Events;
using ShadowSense.Utils;

namespace ShadowSense
{
	#region Request Base Types
	/// <summary>
	/// Adds no members. It differs from WriteFeatureReportRequest only by type.
	/// </summary>
	internal class WriteFeatureReportWithAckRequest<TParameter> :
		WriteFeatureReportRequest<TParameter>
	{
		public WriteFeatureReportWithAckRequest(OutFeatureReport t, TParameter data, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
			: base(t, data, token, retryCount)
		{
		}
	}

	internal abstract class WriteFeatureReportRequestHandler<TParameter, TRequest> :
		ShadowSenseApiRequestHandler<TRequest>
		where TRequest : WriteFeatureReportRequest<TParameter>
	{
		/// <summary>
		/// Returning false or throwing both lead Process to clear the queue and report
		/// DeviceReportFormattingFailed.
		/// </summary>
		public abstract bool FormatWriteBuffer(TRequest request, out byte[] data);

		public WriteFeatureReportRequestHandler(ShadowSenseApiRequestQueue q)
			: base(q)
		{
		}

		public WriteFeatureReportRequestHandler(ShadowSenseApiRequestQueue q, Func<ShadowSenseSupports, bool> getReportSupport)
			: base(q, getReportSupport)
		{
		}

		/// <summary>
		/// Accepts every request by default. Subclasses override this to reject bad input.
		/// </summary>
		public override void Validate(ShadowSenseDevice device, TRequest request)
		{
		}

		public override async Task Process(ShadowSenseDevice device, TRequest request)
		{
			// The offline check comes before the support check, so a closed device always reports
			// Offline.
			if (!device.IsDeviceOpen())
			{
				request.SetResult(new AcknowledgeEvent((byte)request.ReportType, AcknowledgeState.Offline));
				return;
			}

			if (!IsReportSupported)
			{
				request.SetResult(new AcknowledgeEvent((byte)request.ReportType, AcknowledgeState.OperationNotSupported));
				return;
			}

			if (!FormatWriteBufferInternal(request, out byte[] data))
			{
				// ClearQueue runs before the result is set on every failure path below.
				ClearQueue();
				request.SetResult(new AcknowledgeEvent((byte)request.ReportType, AcknowledgeState.DeviceReportFormattingFailed));
				return;
			}

			// Goes through the virtual Write so a subclass can substitute the transport call.
			var result = await Write(device, request, data);
			switch (result.State)
			{
				// A Fail that carries an exception is rethrown to the awaiting caller through
				// SetException. Without an exception it becomes DeviceReportFailureReceived.
				case AcknowledgeState.Fail:
					ClearQueue();
					if (result.Exception != null)
					{
						request.SetException(result.Exception);
					}
					else
					{
						// The retry count is narrowed to a byte for the event.
						request.SetResult(new AcknowledgeEvent((byte)request.ReportType, AcknowledgeState.DeviceReportFailureReceived, (byte)result.Retries));
					}
					break;
				case AcknowledgeState.Ok:
					request.SetResult(new AcknowledgeEvent((byte)request.ReportType, AcknowledgeState.DeviceReportSuccessReceived, (byte)result.Retries));
					break;
				case AcknowledgeState.CRCFail:
				// These three states are passed on to the caller unchanged, along with the retry
				// count.
				case AcknowledgeState.Canceled:
				case AcknowledgeState.Timeout:
					ClearQueue();
					request.SetResult(new AcknowledgeEvent((byte)request.ReportType, result.State, (byte)result.Retries));
					break;
				default:
					// Any state not listed above is reported as DeviceReportFailureReceived.
					ClearQueue();
					request.SetResult(new AcknowledgeEvent((byte)request.ReportType, AcknowledgeState.DeviceReportFailureReceived, (byte)result.Retries));
					break;
			}
		}

		protected virtual Task<ShadowSenseDevice.HidDeviceAsyncCallStatus> Write(ShadowSenseDevice device, TRequest request, byte[] data)
		{
			// Sends the formatted buffer using the request's own token and retry count.
			return device.HidWriteFeatureDataWithRetries(data, request.Token, request.RetryCount);
		}

		private bool FormatWriteBufferInternal(TRequest request, out byte[] data)
		{
			try
			{
				return FormatWriteBuffer(request, out data);
			}
			catch (Exception)
			{
				// An exception from a subclass is turned into a false return with an empty buffer.
				data = new byte[0];
				return false;
			}
		}
	}

	/// <summary>
	/// Every property is fixed at construction by its private setter.
	/// </summary>
	internal class WriteFeatureReportRequest<TParameter> : 
		ShadowSenseApiRequest<AcknowledgeEvent>
	{
		public WriteFeatureReportRequest(OutFeatureReport t, TParameter data, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
		{
			ReportType = t;
			Data = data;
			Token = token;
			RetryCount = retryCount;
		}

		public OutFeatureReport ReportType { get; private set; }
		public TParameter Data { get; private set; }
		public CancellationToken Token { get; private set; }
		public int RetryCount { get; private set; }
	}

	/// <summary>
	/// Keyed by an OutFeatureReport id: a request buffer is written, and the reply is parsed by the
	/// subclass.
	/// </summary>
	internal abstract class ReadInputReportRequestHandler<TReturn, TRequest> :
		ShadowSenseApiRequestHandler<TRequest>
		where TRequest : ReadInputReportRequest<TReturn>
	{
		public abstract bool FormatWriteBuffer(TRequest request, out byte[] data);
		public abstract bool ParseReadBuffer(TRequest request, byte[] data, out TReturn value);
		
		public ReadInputReportRequestHandler(ShadowSenseApiRequestQueue q)
			: base(q)
		{
		}

		public ReadInputReportRequestHandler(ShadowSenseApiRequestQueue q, Func<ShadowSenseSupports, bool> getReportSupport)
			: base(q, getReportSupport)
		{
		}

		public override void Validate(ShadowSenseDevice device, TRequest request)
		{
		}

		public override async Task Process(ShadowSenseDevice device, TRequest request)
		{
			if (!device.IsDeviceOpen())
			{
				request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, AcknowledgeState.Offline));
				return;
			}

			if (!IsReportSupported)
			{
				request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, AcknowledgeState.OperationNotSupported));
				return;
			}

			if (!FormatWriteBufferInternal(request, out byte[] writeData))
			{
				ClearQueue();
				request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, AcknowledgeState.DeviceReportFormattingFailed));
				return;
			}

			// Sends writeData together with the report id. On Ok, the reply bytes come back in
			// result.Data.
			var result = await device.HidReadInputReportWithRetriesAndAckAsync(writeData, (byte)request.ReportType, request.Token, request.RetryCount);
			switch (result.State)
			{
				case AcknowledgeState.Fail:
					ClearQueue();
					if (result.Exception != null)
					{
						request.SetException(result.Exception);
					}
					else
					{
						request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, AcknowledgeState.DeviceReportFailureReceived, (byte)result.Retries));
					}
					break;
				case AcknowledgeState.Ok:
					// A reply that arrives but cannot be parsed still clears the queue, and is
					// reported as a formatting failure with the retry count.
					if (ParseReadBufferInternal(request, result.Data, out var value))
					{
						request.SetResult(new AcknowledgeEvent <TReturn>((byte)request.ReportType, AcknowledgeState.DeviceReportSuccessReceived, (byte)result.Retries, value));
					}
					else
					{
						ClearQueue();
						request.SetResult(new AcknowledgeEvent <TReturn>((byte)request.ReportType, AcknowledgeState.DeviceReportFormattingFailed, (byte)result.Retries));
					}
					break;
				case AcknowledgeState.CRCFail:
				case AcknowledgeState.Canceled:
				case AcknowledgeState.Timeout:
					ClearQueue();
					request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, result.State, (byte)result.Retries));
					break;
				default:
					ClearQueue();
					request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, AcknowledgeState.DeviceReportFailureReceived, (byte)result.Retries));
					break;
			}
		}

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

		/// <summary>
		/// Parser exceptions become a false return with default(TReturn).
		/// </summary>
		private bool ParseReadBufferInternal(TRequest request, byte[] data, out TReturn value)
		{
			try
			{
				return ParseReadBuffer(request, data, out value);
			}
			catch (Exception)
			{
				value = default(TReturn);
				return false;
			}
		}
	}

	internal class ReadInputReportRequest<TReturn> : ShadowSenseApiRequest<AcknowledgeEvent<TReturn>>
	{
		public ReadInputReportRequest(OutFeatureReport t, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
		{
			ReportType = t;
			Token = token;
			RetryCount = retryCount;
		}

		public OutFeatureReport ReportType { get; private set; }
		public CancellationToken Token { get; private set; }
		public int RetryCount { get; private set; }
	}

	/// <summary>
	/// Reads a feature report selected by a sub-id. The two delay values default to 50 and 150 and
	/// are used only when the device lacks acknowledgement support.
	/// </summary>
	internal abstract class ReadSubIdFeatureReportRequestHandler<TReturn, TRequest> :
		ShadowSenseApiRequestHandler<TRequest>
		where TRequest : ReadSubIdFeatureReportRequest<TReturn>
	{
		public abstract bool FormatWriteBuffer(TRequest request, out byte[] data);
		public abstract bool ParseReadBuffer(TRequest request, byte[] data, out TReturn value);

		public int DelayBeforeWrite { get; private set; }

		public int DelayAfterWrite { get; private set; }

		public ReadSubIdFeatureReportRequestHandler(ShadowSenseApiRequestQueue q)
			: this(q, 50, 150)
		{
		}

		public ReadSubIdFeatureReportRequestHandler(ShadowSenseApiRequestQueue q, Func<ShadowSenseSupports, bool> getReportSupport)
			: this(q, getReportSupport, 50, 150)
		{
		}

		public ReadSubIdFeatureReportRequestHandler(ShadowSenseApiRequestQueue q, int delayBeforeWrite, int delayAfterWrite)
			: base(q)
		{
			DelayBeforeWrite = delayBeforeWrite;
			DelayAfterWrite = delayAfterWrite;
		}

		public ReadSubIdFeatureReportRequestHandler(ShadowSenseApiRequestQueue q, Func<ShadowSenseSupports, bool> getReportSupport, int delayBeforeWrite, int delayAfterWrite)
			: base(q, getReportSupport)
		{
			DelayBeforeWrite = delayBeforeWrite;
			DelayAfterWrite = delayAfterWrite;
		}

		public override void Validate(ShadowSenseDevice device, TRequest request)
		{
		}

		public override async Task Process(ShadowSenseDevice device, TRequest request)
		{
			if (!device.IsDeviceOpen())
			{
				request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, AcknowledgeState.Offline));
				return;
			}

			if (!IsReportSupported)
			{
				request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, AcknowledgeState.OperationNotSupported));
				return;
			}

			//Create write packet
			if (!FormatWriteBufferInternal(request, out byte[] writeData))
			{
				ClearQueue();
				request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, AcknowledgeState.DeviceReportFormattingFailed));
				return;
			}

			ShadowSenseDevice.HidDeviceAsyncCallStatus result;
			// Devices that support acknowledgement use the acked read. Others use the read that
			// waits DelayBeforeWrite and DelayAfterWrite around the write.
			if (Supports.Acknowledge)
			{
				result = await device.HidReadFeatureDataWithSubIdRetriesAndAckAsync(writeData, (byte)request.ReportType, request.Token, request.RetryCount);
			}
			else
			{
				result = await device.HidReadFeatureDataWithSubIdRetriesAsync(writeData, (byte)request.ReportType, request.Token, request.RetryCount, DelayBeforeWrite, DelayAfterWrite);
			}

			switch (result.State)
			{
				case AcknowledgeState.Fail:
					ClearQueue();
					if (result.Exception != null)
					{
						request.SetException(result.Exception);
					}
					else
					{
						request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, AcknowledgeState.DeviceReportFailureReceived, (byte)result.Retries));
					}
					break;
				case AcknowledgeState.Ok:
					// Parsing happens only on Ok, so ParseReadBuffer never receives data from a
					// failed read.
					if (ParseReadBufferInternal(request, result.Data, out var value))
					{
						request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, AcknowledgeState.DeviceReportSuccessReceived, (byte)result.Retries, value));
					}
					else
					{
						ClearQueue();
						request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, AcknowledgeState.DeviceReportFormattingFailed, (byte)result.Retries));
					}
					break;
				case AcknowledgeState.CRCFail:
				case AcknowledgeState.Canceled:
				case AcknowledgeState.Timeout:
					ClearQueue();
					request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, result.State, (byte)result.Retries));
					break;
				default:
					ClearQueue();
					request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, AcknowledgeState.DeviceReportFailureReceived, (byte)result.Retries));
					break;
			}
		}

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

		private bool ParseReadBufferInternal(TRequest request, byte[] data, out TReturn value)
		{
			try
			{
				return ParseReadBuffer(request, data, out value);
			}
			catch (Exception)
			{
				value = default(TReturn);
				return false;
			}
		}
	}

	internal class ReadSubIdFeatureReportRequest<TReturn> :
		ShadowSenseApiRequest<AcknowledgeEvent<TReturn>>
	{
		public ReadSubIdFeatureReportRequest(InFeatureReport t, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
		{
			ReportType = t;
			Token = token;
			RetryCount = retryCount;
		}

		public InFeatureReport ReportType { get; private set; }
		public CancellationToken Token { get; private set; }
		public int RetryCount { get; private set; }
	}

	/// <summary>
	/// No outgoing buffer is formatted here: the report is read directly by its InFeatureReport id.
	/// </summary>
	internal abstract class ReadFeatureReportRequestHandler<TReturn, TRequest> :
		ShadowSenseApiRequestHandler<TRequest>
		where TRequest : ReadFeatureReportRequest<TReturn>
	{
		public abstract bool ParseReadBuffer(TRequest request, byte[] data, out TReturn value);

		public ReadFeatureReportRequestHandler(ShadowSenseApiRequestQueue q)
			: base(q)
		{
		}

		public ReadFeatureReportRequestHandler(ShadowSenseApiRequestQueue q, Func<ShadowSenseSupports, bool> getReportSupport)
			: base(q, getReportSupport)
		{
		}

		public override void Validate(ShadowSenseDevice device, TRequest request)
		{
		}

		public override async Task Process(ShadowSenseDevice device, TRequest request)
		{
			if (!device.IsDeviceOpen())
			{
				request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, AcknowledgeState.Offline));
				return;
			}

			if (!IsReportSupported)
			{
				request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, AcknowledgeState.OperationNotSupported));
				return;
			}

			// Unlike the other readers, only the report id is sent, with no subclass-built request
			// bytes.
			var result = await device.HidReadFeatureDataWithRetries((byte)request.ReportType, request.Token, request.RetryCount);
			switch (result.State)
			{
				case AcknowledgeState.Fail:
					ClearQueue();
					if (result.Exception != null)
					{
						request.SetException(result.Exception);
					}
					else
					{
						request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, AcknowledgeState.DeviceReportFailureReceived, (byte)result.Retries));
					}
					break;
				case AcknowledgeState.Ok:
					if (ParseReadBufferInternal(request, result.Data, out var value))
					{
						request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, AcknowledgeState.DeviceReportSuccessReceived, (byte)result.Retries, value));
					}
					else
					{
						ClearQueue();
						request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, AcknowledgeState.DeviceReportFormattingFailed, (byte)result.Retries));
					}
					break;
				case AcknowledgeState.CRCFail:
				case AcknowledgeState.Canceled:
				case AcknowledgeState.Timeout:
					ClearQueue();
					request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, result.State, (byte)result.Retries));
					break;
				default:
					ClearQueue();
					request.SetResult(new AcknowledgeEvent<TReturn>((byte)request.ReportType, AcknowledgeState.DeviceReportFailureReceived, (byte)result.Retries));
					break;
			}
		}

		private bool ParseReadBufferInternal(TRequest request, byte[] data, out TReturn value)
		{
			try
			{
				return ParseReadBuffer(request, data, out value);
			}
			catch (Exception)
			{
				value = default(TReturn);
				return false;
			}
		}
	}

	/// <summary>
	/// Holds what the plain feature-report handler needs: the InFeatureReport id, the token and the
	/// retry count.
	/// </summary>
	internal class ReadFeatureReportRequest<TReturn> : 
		ShadowSenseApiRequest<AcknowledgeEvent<TReturn>>
	{
		public ReadFeatureReportRequest(InFeatureReport t, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
		{
			ReportType = t;
			Token = token;
			RetryCount = retryCount;
		}

		public InFeatureReport ReportType { get; private set; }
		public CancellationToken Token { get; private set; }
		public int RetryCount { get; private set; }
	}

	#endregion
}

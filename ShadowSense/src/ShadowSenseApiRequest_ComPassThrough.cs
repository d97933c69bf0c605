/*
 * Provides the request and handler that send pass-through data to the device as an acknowledged
 * feature-report write, plus a request type for reading the data back. The handler rejects a null
 * payload or one over 50 bytes. It then writes the output marker, report id, packet type, a length
 * byte, an optional keyboard modifier and the payload, in that order.
 */
using System.Threading;

namespace ShadowSense
{
	#region Write Requests

	/// <summary>
	/// Set ComPassThrough Data
	/// </summary>
	internal class WriteComPassThroughDataRequest : WriteFeatureReportWithAckRequest<ComPassThroughData>
	{
		public WriteComPassThroughDataRequest(ComPassThroughData data, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT) 
			: base(OutFeatureReport.ComPassThrough, data, token, retryCount)
		{
		}
	}
	#endregion

	#region Handlers
	/// <summary>
	/// Set ComPassThrough Data
	/// </summary>
	internal class WriteComPassThroughDataRequestHandler :
		WriteFeatureReportWithAckRequestHandler<ComPassThroughData, WriteComPassThroughDataRequest>
	{
		public WriteComPassThroughDataRequestHandler(ShadowSenseApiRequestQueue q)
			: base(q, (supports) => supports.ComPassThroughData)
		{
		}

		public override void Validate(ShadowSenseDevice device, WriteComPassThroughDataRequest request)
		{
			if (request.Data == null)
			{
				throw new System.ArgumentNullException("request");
			}
			// Payloads over 50 bytes are rejected before any I/O, since they would not fit the
			// fixed-size report.
			if (request.Data.Payload.Count > ComPassThroughData.MaxPayloadSize)
			{
				throw new System.ArgumentException($"Maximum payload size for {nameof(request)} is {ComPassThroughData.MaxPayloadSize}");
			}
		}

		public override bool FormatWriteBuffer(WriteComPassThroughDataRequest request, out byte[] data)
		{
			// The buffer is sized from the report's declared length rather than from the payload.
			HidDataBufferWriter buffer = new HidDataBufferWriter((int)OutFeatureReport.ComPassThrough.GetLength());
			buffer.WriteEnum(OutFeatureReport.Output);
			buffer.WriteEnum(OutFeatureReport.ComPassThrough);
			buffer.WriteEnum(request.Data.PacketType);
			if (request.Data.PacketType == ComPassThroughPacketType.Keyboard)
			{
				// For keyboard packets the length counts the modifier byte as well: a 3-byte
				// payload is written as length 4, then the modifier.
				buffer.WriteByte((byte)(request.Data.Payload.Count + 1));
				buffer.WriteEnum(request.Data.KeyboardModifier);
			}
			else
			{
				buffer.WriteByte((byte)request.Data.Payload.Count);
			}
			
			buffer.WriteData(request.Data.Payload);
			data = buffer.Data;
			return true;
		}
	}
	#endregion

	#region Read Requests
	/// <summary>
	/// Request device to return ComPassThrough data.
	/// </summary>
	internal class ReadComPassThroughDataRequest : ReadSubIdFeatureReportRequest<ComPassThroughData>
	{
		/// <summary>
		/// Reads back through the sub-id feature-report path, using report id
		/// InFeatureReport.ComPassThrough.
		/// </summary>
		public ReadComPassThroughDataRequest(CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
			: base(InFeatureReport.ComPassThrough, token, retryCount)
		{
		}
	}
	#endregion
}

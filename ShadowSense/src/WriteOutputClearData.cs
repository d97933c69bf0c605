/*
 * Builds the debug clear-data output report from a single ClearType byte. The handler passes a
 * DataInjection support check to the base class, which uses it before formatting. The base class
 * then writes the report type and a filtered ClearType into a buffer and sends it through the
 * shared write pipeline, which completes the request with an acknowledge.
 */
namespace ShadowSense
{
    public class OutputClearData
    {
        public byte ClearType;

        public OutputClearData()
        {
        }
    }
    
    internal class WriteOutputClearDataRequest : WriteOutputReportRequest<OutputClearData>
    {
        public WriteOutputClearDataRequest(OutputClearData data, System.Threading.CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT) : base(OutputReport.DebugClearData, data, token, retryCount)
        {
        }
    }

    internal class WriteOutputClearDataRequestHandler : WriteOutputReportRequestHandler<OutputClearData, WriteOutputClearDataRequest>
    {
        public WriteOutputClearDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.DataInjection)
        {
        }

        public override bool FormatWriteBuffer(WriteOutputClearDataRequest request, out byte[] data)
        {
            // The buffer is sized from the length of DebugClearData, and the type byte goes first,
            // so the ClearType value lands at offset 1.
            var DataBuff = new DataBufferWriter((int)OutReportExtensions.GetLength(OutputReport.DebugClearData));
            DataBuff.WriteEnum(OutputReport.DebugClearData);

            // Only 0x34 and 0x36 are passed through. Any other ClearType is sent as 0, and the
            // request still succeeds.
            if (request.Data.ClearType != (byte)0x34 && request.Data.ClearType != (byte)0x36)
                DataBuff.WriteByte((byte)0x00);
            else
                DataBuff.WriteByte(request.Data.ClearType);

            // The buffer is 3 bytes, so the last byte stays 0.
            data = DataBuff.Data;
            // Every ClearType returns true here, so only an exception thrown by the writer can
            // turn this into FormatFail.
            return true;
        }
    }
}

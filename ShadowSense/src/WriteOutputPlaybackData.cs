/*
 * Builds the debug playback output report from a PlaybackType byte and a PlayIndex byte. The
 * handler passes a DataInjection support check to the base class, which uses it before formatting.
 * It writes the report type, a filtered PlaybackType and the index in that order, then hands the
 * buffer to the shared write pipeline, which sends it and completes the request with an
 * acknowledge.
 */
namespace ShadowSense
{
    public class OutputPlaybackData
    {
        public byte PlaybackType;
        public byte PlayIndex;

        public OutputPlaybackData()
        {
        }
    }

    internal class WriteOutputPlaybackDataRequest : WriteOutputReportRequest<OutputPlaybackData>
    {
        public WriteOutputPlaybackDataRequest(OutputPlaybackData data, System.Threading.CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT) : base(OutputReport.DebugPlayBackData, data, token, retryCount)
        {
        }
    }

    internal class WriteOutputPlaybackDataRequestHandler : WriteOutputReportRequestHandler<OutputPlaybackData, WriteOutputPlaybackDataRequest>
    {
        public WriteOutputPlaybackDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.DataInjection)
        {
        }

        public override bool FormatWriteBuffer(WriteOutputPlaybackDataRequest request, out byte[] data)
        {
            var DataBuff = new DataBufferWriter((int)OutReportExtensions.GetLength(OutputReport.DebugPlayBackData));
            DataBuff.WriteEnum(OutputReport.DebugPlayBackData);

            // Only 0x34, 0x36 and 0xFF are passed through; any other type is sent as 0.
            if (request.Data.PlaybackType != (byte)0x34 && request.Data.PlaybackType != (byte)0x36 && request.Data.PlaybackType != (byte)0xFF)
                DataBuff.WriteByte((byte)0x00);
            else
                DataBuff.WriteByte(request.Data.PlaybackType);

            // PlayIndex is written as given, with no range check, at offset 2. Example: type 0x12
            // with index 5 gives the report type, 0x00, 0x05.
            DataBuff.WriteByte(request.Data.PlayIndex);

            data = DataBuff.Data;
            // Always returns true, so a filtered-out type is still sent as 0 rather than failing
            // the request.
            return true;
        }
    }
}

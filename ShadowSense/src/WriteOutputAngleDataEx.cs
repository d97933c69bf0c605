/*
 * Same layout as the plain angle packet, but for the extended angle set: 30 signed values and
 * packet numbering packed into a DebugAngleDataEx report. Handled by the shared acknowledged
 * write, gated by DataInjection support.
 */
namespace ShadowSense
{
    public class OutputAngleDataEx
    {
        public byte PacketNum;
        public byte TotalPacketNum;
        public byte PacketIndex;
        /// <summary>
        /// This array needs at least 30 entries; a shorter one makes formatting throw, and the
        /// request resolves as FormatFail.
        /// </summary>
        public short[] AngleDataEx = new short[30];

        public OutputAngleDataEx()
        {
        }
    }

    internal class WriteOutputAngleDataExRequest : WriteOutputReportRequest<OutputAngleDataEx>
    {
        public WriteOutputAngleDataExRequest(OutputAngleDataEx data, System.Threading.CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT) : base(OutputReport.DebugAngleDataEx, data, token, retryCount)
        {
        }
    }

    internal class WriteOutputAngleDataExRequestHandler : WriteOutputReportRequestHandler<OutputAngleDataEx, WriteOutputAngleDataExRequest>
    {
        public WriteOutputAngleDataExRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.DataInjection)
        {
        }

        public override bool FormatWriteBuffer(WriteOutputAngleDataExRequest request, out byte[] data)
        {
            // The 30 two-byte values and two trailer bytes take 62 of the 63 bytes GetLength
            // gives.
            var DataBuff = new DataBufferWriter((int)OutReportExtensions.GetLength(OutputReport.DebugAngleDataEx));
            DataBuff.WriteEnum(OutputReport.DebugAngleDataEx);
            
            for (byte i = 0; i < 30; ++i)
                DataBuff.WriteInt16(request.Data.AngleDataEx[i]);

            ushort offset = 0;
            // PacketNum+1 goes in the high nibble and TotalPacketNum in the low nibble. For
            // example, packet 1 of 2 gives (2<<4)|2 = 0x22. Totals above 15 would spill into the
            // high nibble.
            byte packetInfo = (byte)((((request.Data.PacketNum + 1) & 0x0F) << 4) | request.Data.TotalPacketNum);
            offset |= packetInfo;

            DataBuff.WriteByte((byte)offset);
            DataBuff.WriteByte(request.Data.PacketIndex);
            
            data = DataBuff.Data;
            return true;
        }
    }
}

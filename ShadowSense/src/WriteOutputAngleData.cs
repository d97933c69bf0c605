/*
 * Carries one packet of 30 signed angle values with packet numbering and packs it into a
 * DebugAngleData report. The report is sent through the shared write-and-acknowledge flow, gated
 * by the DataInjection support flag.
 */
namespace ShadowSense
{
    public class OutputAngleData
    {
        public byte PacketNum;
        public byte TotalPacketNum;
        public byte PacketIndex;        
        /// <summary>
        /// This array must hold at least 30 values. FormatWriteBuffer reads indexes 0 to 29, and a
        /// shorter array ends in a FormatFail result.
        /// </summary>
        public short[] AngleData = new short[30];
        
        public OutputAngleData()
        {
        }
    }
    
    internal class WriteOutputAngleDataRequest : WriteOutputReportRequest<OutputAngleData>
    {
        public WriteOutputAngleDataRequest(OutputAngleData data, System.Threading.CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT) : base(OutputReport.DebugAngleData, data, token, retryCount)
        {
        }
    }

    internal class WriteOutputAngleDataRequestHandler : WriteOutputReportRequestHandler<OutputAngleData, WriteOutputAngleDataRequest>
    {
        public WriteOutputAngleDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.DataInjection)
        {
        }

        public override bool FormatWriteBuffer(WriteOutputAngleDataRequest request, out byte[] data)
        {
            // The 30 two-byte values and two trailer bytes take 62 of the 63 bytes GetLength
            // gives.
            var DataBuff = new DataBufferWriter((int)OutReportExtensions.GetLength(OutputReport.DebugAngleData));
            DataBuff.WriteEnum(OutputReport.DebugAngleData);

            for (byte i = 0; i < 30; ++i)
                DataBuff.WriteInt16(request.Data.AngleData[i]);

            ushort offset = 0;
            // The high nibble holds PacketNum+1, so the number sent counts from one, and the low
            // nibble holds TotalPacketNum. For example, packet 0 of 3 gives 0x13. TotalPacketNum
            // must stay at most 15 to keep clear of the high nibble.
            byte packetInfo = (byte)((((request.Data.PacketNum+1) & 0x0F) << 4) | request.Data.TotalPacketNum);
            offset |= packetInfo;

            DataBuff.WriteByte((byte)offset);
            DataBuff.WriteByte(request.Data.PacketIndex);
            
            data = DataBuff.Data;
            return true;
        }
    }
}

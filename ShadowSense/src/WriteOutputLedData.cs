/*
 * Carries 29 unsigned LED values for one sensor, with a mode and packet numbering, and packs them
 * into a DebugLedData report. The report goes through the shared acknowledged write flow, gated by
 * DataInjection support.
 */
namespace ShadowSense
{
    public class OutputLedData
    {
        public DebugLedMode LedMode;
        public byte SensorId;
        public byte PacketNum;
        public byte TotalPacketNum;
        public byte PacketIndex;
        /// <summary>
        /// This array needs at least 29 entries, since formatting reads indexes 0 to 28; a shorter
        /// array ends in FormatFail.
        /// </summary>
        public ushort[] LedData = new ushort[29];

        public OutputLedData()
        {
        }
    }

    internal class WriteOutputLedDataRequest : WriteOutputReportRequest<OutputLedData>
    {
        public WriteOutputLedDataRequest(OutputLedData data, System.Threading.CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT) : base(OutputReport.DebugLedData, data, token, retryCount)
        {
        }
    }

    internal class WriteOutputLedDataRequestHandler : WriteOutputReportRequestHandler<OutputLedData, WriteOutputLedDataRequest>
    {
        public WriteOutputLedDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.DataInjection)
        {
        }

        public override bool FormatWriteBuffer(WriteOutputLedDataRequest request, out byte[] data)
        {
            var DataBuff = new DataBufferWriter((int)OutReportExtensions.GetLength(OutputReport.DebugLedData));
            DataBuff.WriteEnum(OutputReport.DebugLedData);

            for (byte i = 0; i < 29; ++i)
                DataBuff.WriteUInt16(request.Data.LedData[i]);

            DataBuff.SkipBytes(1);

            byte ledMode = 0;
            // Normal and Delta both encode as 0 and Raw as 1; any other mode value also stays 0.
            if (request.Data.LedMode == DebugLedMode.Normal)
                ledMode = 0;
            else if (request.Data.LedMode == DebugLedMode.Delta)
                ledMode = 0;
            else if (request.Data.LedMode == DebugLedMode.Raw)
                ledMode = 1;

            ushort ledModeNormalized = (ushort)((ledMode & 0x01) << 7);
            byte sensorIdNormalized = request.Data.SensorId;
            // Bit 7 holds the mode and the low bits hold SensorId, which must stay below 128 to
            // keep clear of the mode bit.
            byte packetSource = (byte)(ledModeNormalized | sensorIdNormalized);
            DataBuff.WriteByte(packetSource);

            // Bits 0 to 4 hold TotalPacketNum, bits 5 to 9 hold PacketNum+1, and PacketIndex
            // starts at bit 10. For example, index 2, packet 0 of 3 gives 2048+32+3 = 0x0823. The
            // short cast keeps the bit pattern.
            ushort offset = (ushort)((request.Data.PacketIndex << 10) | ((request.Data.PacketNum + 1) << 5) | request.Data.TotalPacketNum);
            DataBuff.WriteInt16(((short)offset));

            data = DataBuff.Data;
            return true;
        }
    }
}

/*
 * Builds the request bytes for reading COM pass-through data and decodes the device's reply into a
 * packet type and payload. The constructor gives the base handler the queue and a selector for the
 * ComPassThroughData support flag.
 */
using System.Linq;

namespace ShadowSense
{
    internal class ReadComPassThroughDataRequestHandler : ReadSubIdFeatureReportRequestHandler<ComPassThroughData, ReadComPassThroughDataRequest>
    {
        // :: Lifecycle ::

        public ReadComPassThroughDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q, supports => supports.ComPassThroughData)
        {

        }

        // :: ReadSubIdFeatureReportRequestHandler ::

        public override bool FormatWriteBuffer(ReadComPassThroughDataRequest request, out byte[] data)
        {
            // The buffer is sized from the Output report's length and filled in a fixed order:
            // report ID, sub ID, then the requested report type.
            var writer = new HidDataBufferWriter((int)OutFeatureReport.Output.GetLength());
            writer.WriteEnum(OutFeatureReport.Output);
            writer.WriteEnum(OutFeatureReport.SubID);
            writer.WriteEnum(request.ReportType);
            data = writer.Data;
            return true;
        }

        public override bool ParseReadBuffer(ReadComPassThroughDataRequest request, byte[] data, out ComPassThroughData value)
        {
            var reader = new HidDataBufferReader(data);
            reader.ReadEnum<OutFeatureReport>();
            // The reply must echo the requested report type; otherwise parsing fails and the value
            // is null.
            if (reader.ReadEnum<InFeatureReport>() == request.ReportType)
            {
                var ptt = reader.ReadEnum<ComPassThroughPacketType>();
                var payloadLength = reader.ReadByte();
                // One byte between the length and the payload is skipped.
                reader.SkipBytes(1);

                // The payload is limited to 50 bytes.
                if (payloadLength > 50)
                    payloadLength = 50;

                // A declared length of 80 is clamped to 50, so 50 bytes are read.
                var payloadBytes = reader.ReadData(payloadLength);
                // The reply carries no keyboard modifier, so it is set to None.
                value = new ComPassThroughData { PacketType = ptt, Payload = payloadBytes.ToList(), KeyboardModifier = ComPassThroughKeyboardModifier.None };

                return true;
            }
            else
            {
                value = null;
                return false;
            }
        }

    }
}

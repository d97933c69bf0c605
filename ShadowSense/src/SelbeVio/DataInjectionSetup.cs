/*
 * Pairs two read-only feature reports with their parsers: the data-injection setup, returned as
 * six single-byte fields, and a revision number taken from a four-byte block. Each handler sends a
 * buffer holding just the report type enum, sized for the matching out report. It then checks the
 * reply's leading InFeatureReport against a fixed value before reading the fields in order.
 */
using System.Threading;

namespace SelbeVio
{
    /// <summary>
    /// The fields are filled in the order they appear in the reply, one byte each, after the report
    /// type.
    /// </summary>
    public class DataInjectionSetupData
    {
        public byte AngleInjectionFrameLimit;
        public byte LEDInjectionFrameLimit;
        public byte AnglePlaybackDataState;
        public byte LEDPlaybackDataState;
        public byte PlaybackDataState;
        public byte PlaybackDataIndex;

        public DataInjectionSetupData() { }
    }

    internal class ReadDataInjectionSetupDataRequest : ReadFeatureReportRequest<DataInjectionSetupData>
    {
        public ReadDataInjectionSetupDataRequest(CancellationToken token, int retryCount = 10)
          : base(InFeatureReport.DataInjectionSetup, token, retryCount)
        {
        }
    }

    internal class ReadDataInjectionSetupDataRequestHandler : ReadFeatureReportRequestHandler<DataInjectionSetupData, ReadDataInjectionSetupDataRequest>
    {
        public ReadDataInjectionSetupDataRequestHandler(SelbeVioApiRequestQueue q)
          : base(q)
        {
        }

        public override bool FormatDataRequestBuffer(ReadDataInjectionSetupDataRequest request, out byte[] data)
        {
            // The request buffer is sized for OutFeatureReport.DataInjectionSetupRequest and
            // carries only the report type.
            DataBufferWriter writer = new DataBufferWriter((int)GetOutFeatureReportBufferLength(OutFeatureReport.DataInjectionSetupRequest));

            writer.WriteEnum(request.ReportType, true);

            data = writer.Data;
            return true;
        }
        public override bool ParseReadBuffer(ReadDataInjectionSetupDataRequest request, byte[] data, out DataInjectionSetupData value)
        {
            DataBufferReader reader = new DataBufferReader(data);

            InFeatureReport actual = reader.ReadEnum<InFeatureReport>(true);
            // The check uses the constant rather than request.ReportType. The two agree because
            // the request constructor passes InFeatureReport.DataInjectionSetup. A mismatch yields
            // a null value and false.
            if (actual == InFeatureReport.DataInjectionSetup)
            {

                value = new DataInjectionSetupData();
                value.AngleInjectionFrameLimit = reader.ReadByte();
                value.LEDInjectionFrameLimit = reader.ReadByte();
                value.AnglePlaybackDataState = reader.ReadByte();
                value.LEDPlaybackDataState = reader.ReadByte();
                value.PlaybackDataState = reader.ReadByte();
                value.PlaybackDataIndex = reader.ReadByte();

                return true;
            }

            value = null;
            return false;
        }
    }

    internal class ReadVisionNumberDataRequest : ReadFeatureReportRequest<RevisionNumberData>
    {
        /// <summary>
        /// Asks for InFeatureReport.VisionNumber, and the handler returns a RevisionNumberData.
        /// </summary>
        public ReadVisionNumberDataRequest(CancellationToken token, int retryCount = 10)
          : base(InFeatureReport.VisionNumber, token, retryCount)
        {
        }
    }

    internal class ReadUartRevisionNumberDataRequestHandler : ReadFeatureReportRequestHandler<RevisionNumberData, ReadVisionNumberDataRequest>
    {
        public ReadUartRevisionNumberDataRequestHandler(SelbeVioApiRequestQueue q)
          : base(q)
        {
        }

        public override bool FormatDataRequestBuffer(ReadVisionNumberDataRequest request, out byte[] data)
        {
            // The request buffer is sized for OutFeatureReport.VisionNumberRequest and holds only
            // the report type.
            DataBufferWriter writer = new DataBufferWriter((int)GetOutFeatureReportBufferLength(OutFeatureReport.VisionNumberRequest));

            writer.WriteEnum(request.ReportType, true);

            data = writer.Data;
            return true;
        }

        public override bool ParseReadBuffer(ReadVisionNumberDataRequest request, byte[] data, out RevisionNumberData value)
        {
            DataBufferReader reader = new DataBufferReader(data);

            InFeatureReport actual = reader.ReadEnum<InFeatureReport>(true);
            // As in the setup parser, the check is against the fixed VisionNumber value. Only the
            // two revision bytes of the four-byte block are kept.
            if (actual == InFeatureReport.VisionNumber)
            {

                value = new RevisionNumberData();
                reader.SkipBytes(1);                                                // 0 - skip
                value.MajorRevision = reader.ReadByte();                        // 1 - Major revision number
                reader.SkipBytes(1);                                                // 2 - skip
                value.MinorRevision = reader.ReadByte();                        // 3 - Minor revision number
                return true;
            }

            value = null;
            return false;
        }
    }
}

/*
 * Defines payload classes and request/handler pairs that turn each payload into a feature or
 * output report buffer and parse the device's reply. Each request class fixes a report identifier
 * and passes a cancellation token and a retry count (default 10) to its base. Each handler is
 * built around a SelbeVioApiRequestQueue and fills a DataBufferWriter sized by that report's
 * buffer length. Read handlers also walk the reply with a DataBufferReader, and their parsers
 * return false with a null value when the reply's report identifier differs from the one expected.
 * Sensor status travels as one byte per slave with one bit per sensor, and memory peek/poke
 * travels as eight four-byte words.
 */
using System;
using System.Text;
using System.Threading;

namespace SelbeVio
{
    /// <summary>
    /// Holds one status flag per slave and sensor, indexed [slave, sensor]. The parameterless
    /// constructor leaves StatusTable null, while the sized one allocates it and marks every entry
    /// true.
    /// </summary>
    public class SensorStatusData
    {
        public bool[,] StatusTable;

        public SensorStatusData() { }

        public SensorStatusData(int numSlaves, int numSensors)
        {
            StatusTable = new bool[numSlaves, numSensors];

            for (int slave = 0; slave < numSlaves; slave++)
            {
                for (int sensor = 0; sensor < numSensors; sensor++)
                {
                    StatusTable[slave, sensor] = true;
                }
            }
        }
    }    

    // Read
    internal class ReadSensorStatusDataRequest : ReadSubIdFeatureReportRequest<SensorStatusData>
    {
        /// <summary>
        /// Asks for InFeatureReport.SensorStatus through the sub-ID read path, and the handler
        /// checks the reply against this ReportType.
        /// </summary>
        public ReadSensorStatusDataRequest(CancellationToken token, int retryCount = 10)
          : base(InFeatureReport.SensorStatus, token, retryCount)
        {
        }
    }

    internal class ReadSensorStatusDataRequestHandler : ReadSubIdFeatureReportRequestHandler<SensorStatusData, ReadSensorStatusDataRequest>
    {
        /// <summary>
        /// The base receives a selector that picks the SensorStatusData flag from a supports
        /// object, along with InFeatureReport.SensorStatusData as the reply report.
        /// </summary>
        public ReadSensorStatusDataRequestHandler(SelbeVioApiRequestQueue q)
          : base(q, supports => supports.SensorStatusData, InFeatureReport.SensorStatusData)
        {
        }

        // Write
        public override bool FormatWriteBuffer(ReadSensorStatusDataRequest request, out byte[] data)
        {
            // The request is three enum values in a buffer sized for the SubID out report: Output,
            // SubID, then the requested report type.
            DataBufferWriter writer = new DataBufferWriter((int)GetOutFeatureReportBufferLength(OutFeatureReport.SubID));

            writer.WriteEnum(OutFeatureReport.Output);
            writer.WriteEnum(OutFeatureReport.SubID);
            writer.WriteEnum(request.ReportType);

            data = writer.Data;
            return true;
        }

        // Read
        public override bool ParseReadBuffer(ReadSensorStatusDataRequest request, byte[] data, out SensorStatusData value)
        {
            DataBufferReader reader = new DataBufferReader(data);

            // The reply repeats that header: an OutFeatureReport value, then the InFeatureReport
            // that must equal request.ReportType, then the slave and sensor counts as single
            // bytes. The counts are read before the check, so the cursor is on the first status
            // byte in either case.
            var outputReport = reader.ReadEnum<OutFeatureReport>();
            InFeatureReport report = reader.ReadEnum<InFeatureReport>();
            int numSlaves = reader.ReadByte();
            int numSensors = reader.ReadByte();

            if (report == request.ReportType)
            {
                byte datum;
                // The constructor pre-fills every cell with true, but the loops below overwrite
                // every cell, so only the reply's bits decide the result.
                value = new SensorStatusData(numSlaves, numSensors);
                for (var slave = 0; slave < numSlaves; slave++)
                {
                    datum = reader.ReadByte();
                    for (int sensor = 0; sensor < numSensors; sensor++)
                    {
                        // Bit n of a slave's byte is sensor n's flag. For example, datum 0x05
                        // (binary 101) with three sensors gives sensor 0 true, sensor 1 false and
                        // sensor 2 true.
                        if (((datum >> sensor) & 1u) == 1)
                        {
                            value.StatusTable[slave, sensor] = true;
                        }
                        else
                        {
                            value.StatusTable[slave, sensor] = false;
                        }
                    }
                }
                return true;
            }

            value = null;
            return false;
        }

    }

    /// <summary>
    /// Carries the table to send under OutFeatureReport.SensorStatus. The handler takes the
    /// dimensions from StatusTable, so both Data and its table must be non-null.
    /// </summary>
    internal class WriteSensorStatusDataRequest : WriteFeatureReportWithAckRequest<SensorStatusData>
    {
        public WriteSensorStatusDataRequest(SensorStatusData data, CancellationToken token, int retryCount = 10)
          : base(OutFeatureReport.SensorStatus, data, token, retryCount)
        {
        }
    }

    internal class WriteSensorStatusDataRequestHandler : WriteFeatureReportWithAckRequestHandler<SensorStatusData, WriteSensorStatusDataRequest>
    {
        public WriteSensorStatusDataRequestHandler(SelbeVioApiRequestQueue q)
          : base(q, supports => supports.SensorStatusData)
        {
        }

        // Write
        public override bool FormatWriteBuffer(WriteSensorStatusDataRequest request, out byte[] data)
        {

            // The first dimension is the slave count and the second is the sensor count, and both
            // go on the wire as single bytes.
            int slaves = request.Data.StatusTable.GetLength(0);

            int sensors = request.Data.StatusTable.GetLength(1);

            // Unlike the read request, this buffer is sized for the SensorStatus out report,
            // because it carries one byte per slave after the header.
            int OutSubIdMaxLength = (int)GetOutFeatureReportBufferLength(OutFeatureReport.SensorStatus);

            DataBufferWriter writer = new DataBufferWriter(OutSubIdMaxLength);

            writer.WriteEnum(OutFeatureReport.Output);
            writer.WriteEnum(OutFeatureReport.SensorStatus);
            writer.WriteByte((byte)slaves);
            writer.WriteByte((byte)sensors);

	        for (var slave = 0; slave < slaves; slave++)
	        {
		        // Packs one slave's flags into a byte, the inverse of the read parser. For
		        // example, a row of true, false, true gives 1<<0 | 1<<2 = 5.
		        byte datum = 0;
                for (int sensor = 0; sensor < sensors; sensor++)
		        {
			        if (request.Data.StatusTable[slave,sensor])
			        {
				        datum |= (byte) (1<<sensor);
			        }
		        }
                writer.WriteByte(datum);
	        }
            data = writer.Data;
	        return true;
        }
    }

    /// <summary>
    /// Single-byte result shared by the current and the legacy max-contacts reads.
    /// </summary>
    public class MaxContactsData
    {
        public byte MaxTouches;

        public MaxContactsData() { }
    }

    internal class ReadMaxContactsDataRequest : ReadFeatureReportRequest<MaxContactsData>
    {
        public ReadMaxContactsDataRequest(CancellationToken token, int retryCount = 10)
          : base(InFeatureReport.MaxContacts, token, retryCount)
        {
        }
    }

    internal class ReadMaxContactsDataRequestHandler : ReadFeatureReportRequestHandler<MaxContactsData, ReadMaxContactsDataRequest>
    {
        public ReadMaxContactsDataRequestHandler(SelbeVioApiRequestQueue q)
          : base(q)
        {
        }

        /// <summary>
        /// The request holds only the report type enum, in a buffer sized for the
        /// MaxContactsRequest out report. It is written with the same true flag that the parser
        /// passes as littleEndian when reading the type back.
        /// </summary>
        public override bool FormatDataRequestBuffer(ReadMaxContactsDataRequest request, out byte[] data)
        {
            DataBufferWriter writer = new DataBufferWriter((int)GetOutFeatureReportBufferLength(OutFeatureReport.MaxContactsRequest));

            writer.WriteEnum(request.ReportType, true);

            data = writer.Data;
            return true;
        }

        public override bool ParseReadBuffer(ReadMaxContactsDataRequest request, byte[] data, out MaxContactsData value)
        {
            DataBufferReader reader = new DataBufferReader(data);

            // The reply starts with the report type. If it matches, the next byte is the touch
            // count; otherwise value is null and false is returned.
            InFeatureReport actual = reader.ReadEnum<InFeatureReport>(true);
            if (actual == request.ReportType)
            {
                value = new MaxContactsData();

                value.MaxTouches = reader.ReadByte();

                return true;
            }

            value = null;
            return false;
        }
    }

    /// <summary>
    /// Same exchange as ReadMaxContactsDataRequest, but it uses the legacy in and out report
    /// identifiers, and its reply is parsed the same way.
    /// </summary>
    internal class ReadMaxContactsLegacyDataRequest : ReadFeatureReportRequest<MaxContactsData>
    {
        public ReadMaxContactsLegacyDataRequest(CancellationToken token, int retryCount = 10)
          : base(InFeatureReport.MaxContactsLegacy, token, retryCount)
        {
        }
    }

    internal class ReadMaxContactsLegacyDataRequestHandler : ReadFeatureReportRequestHandler<MaxContactsData, ReadMaxContactsLegacyDataRequest>
    {
        public ReadMaxContactsLegacyDataRequestHandler(SelbeVioApiRequestQueue q)
          : base(q)
        {
        }

        public override bool FormatDataRequestBuffer(ReadMaxContactsLegacyDataRequest request, out byte[] data)
        {
            // The only difference from the non-legacy handler is the buffer size, which comes from
            // MaxContactsLegacyRequest.
            DataBufferWriter writer = new DataBufferWriter((int)GetOutFeatureReportBufferLength(OutFeatureReport.MaxContactsLegacyRequest));

            writer.WriteEnum(request.ReportType, true);

            data = writer.Data;
            return true;
        }

        public override bool ParseReadBuffer(ReadMaxContactsLegacyDataRequest request, byte[] data, out MaxContactsData value)
        {
            DataBufferReader reader = new DataBufferReader(data);

            InFeatureReport actual = reader.ReadEnum<InFeatureReport>(true);
            if (actual == request.ReportType)
            {
                value = new MaxContactsData();

                value.MaxTouches = reader.ReadByte();

                return true;
            }

            value = null;
            return false;
        }
    }

    internal class ReadPeekDataRequest : ReadSubIdFeatureReportRequest<Models.PeekPokeMemoryData>
    {
        /// <summary>
        /// Stores the caller's address and size so the handler can format the peek. The reply is
        /// parsed into a new PeekPokeMemoryData, not into this one.
        /// </summary>
        public ReadPeekDataRequest(Models.PeekPokeMemoryData data, CancellationToken token, int retryCount = 10)
          : base(InFeatureReport.PeekMemory, token, retryCount)
        {
            Data = data;
        }

        // in/out
        public Models.PeekPokeMemoryData Data
        {
            get;
            private set;
        }
    }

    internal class ReadPeekDataRequestHandler : ReadSubIdFeatureReportRequestHandler<Models.PeekPokeMemoryData, ReadPeekDataRequest>
    {
        public ReadPeekDataRequestHandler(SelbeVioApiRequestQueue q)
          : base(q, supports => supports.PeekPokeData, InFeatureReport.PeekMemoryData)
        {
        }

        public override bool FormatWriteBuffer(ReadPeekDataRequest request, out byte[] data)
        {
            // The peek is accepted only when MemoryByteListSize is below 8 and the span of
            // MemoryByteListSize + 1 four-byte words fits inside one of two address ranges. The
            // upper limit of each range shrinks by that span. For example, size 1 spans 8 bytes,
            // so in the second range the address may be at most 0x20020000 - 8 = 0x2001FFF8. Any
            // other request leaves data null and returns false.
            if ((((request.Data.Address >= 0x08020000) && (request.Data.Address <= (0x08100000 - ((request.Data.MemoryByteListSize + 1) * 4)))) ||
                 (((request.Data.Address >= 0x20000020) && (request.Data.Address <= (0x20020000 - ((request.Data.MemoryByteListSize + 1) * 4))))))&& request.Data.MemoryByteListSize < 8)
            {
                DataBufferWriter writer = new DataBufferWriter((int)GetOutFeatureReportBufferLength(OutFeatureReport.PeekMemory));

                writer.WriteEnum(request.ReportType, true);
                // The address is written with false as the byte-order flag, unlike the report
                // type, and the size byte follows it.
                writer.WriteUInt32(request.Data.Address, false);
                writer.WriteByte(request.Data.MemoryByteListSize);

                data = writer.Data;
                return true;
            }

            data = null;
            return false;
        }

        public override bool ParseReadBuffer(ReadPeekDataRequest request, byte[] data, out Models.PeekPokeMemoryData value)
        {
            DataBufferReader reader = new DataBufferReader(data);

            InFeatureReport actual = reader.ReadEnum<InFeatureReport>(true);
            if (actual == request.ReportType)
            {
                value = new Models.PeekPokeMemoryData();

                // Every reply is read as eight four-byte words, 32 bytes after the report type.
                // All eight are appended whatever size was requested, and each array keeps the
                // bytes in wire order.
                for (int count = 0; count < 8; count++)
                {
                    value.MemoryByteList.Add(new byte[] { reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte() });
                }

                return true;
            }

            value = null;
            return false;
        }
    }

    internal class WritePokeDataRequest : WriteFeatureReportWithAckRequest<Models.PeekPokeMemoryData>
    {
        public WritePokeDataRequest(Models.PeekPokeMemoryData data, CancellationToken token, int retryCount = 10)
          : base(OutFeatureReport.PokeMemory, data, token, retryCount)
        {
        }
    }

    internal class WritePokeDataRequestHandler : WriteFeatureReportWithAckRequestHandler<Models.PeekPokeMemoryData, WritePokeDataRequest>
    {
        public WritePokeDataRequestHandler(SelbeVioApiRequestQueue q)
          : base(q, supports => supports.PeekPokeData)
        {
        }

        public override bool FormatWriteBuffer(WritePokeDataRequest request, out byte[] data)
        {
            // Only the second of the peek ranges is allowed, with the same span rule and size
            // limit. A request outside it leaves data null and returns false.
            if (((request.Data.Address >= 0x20000020) && (request.Data.Address <= (0x20020000 - ((request.Data.MemoryByteListSize + 1) * 4)))) && request.Data.MemoryByteListSize < 8)
            {
                // Here the buffer size comes from request.ReportType, which the request
                // constructor sets to OutFeatureReport.PokeMemory.
                DataBufferWriter writer = new DataBufferWriter((int)GetOutFeatureReportBufferLength(request.ReportType));

                writer.WriteEnum(request.ReportType, true);
                writer.WriteUInt32(request.Data.Address, false);
                writer.WriteByte(request.Data.MemoryByteListSize);

                // Always emits eight four-byte slots. Slots inside the requested word count carry
                // the caller's words, and the rest are zero-filled. A word whose array is not
                // exactly four bytes long is also sent as four zeros.
                for (int count = 0; count < 8; count++)
                {
                    if (count < request.Data.MemoryByteListSize + 1)
                    {
                        if (request.Data.MemoryByteList[count].Length != 4)
                        {
                            request.Data.MemoryByteListSize--;
                            writer.WriteByte(0x00);
                            writer.WriteByte(0x00);
                            writer.WriteByte(0x00);
                            writer.WriteByte(0x00);
                        }
                        else
                        {
                            writer.WriteByte(request.Data.MemoryByteList[count][0]);
                            writer.WriteByte(request.Data.MemoryByteList[count][1]);
                            writer.WriteByte(request.Data.MemoryByteList[count][2]);
                            writer.WriteByte(request.Data.MemoryByteList[count][3]);
                        }
                    }
                    else
                    {
                        writer.WriteByte(0x00);
                        writer.WriteByte(0x00);
                        writer.WriteByte(0x00);
                        writer.WriteByte(0x00);
                    }
                }

                data = writer.Data;
                return true;
            }

            data = null;
            return false;
        }
    }

    public class ProductNameData
    {
        public string ProductName;

        public ProductNameData() { }
    }

    internal class ReadProductNameDataRequest : ReadSubIdFeatureReportRequest<ProductNameData>
    {
        public ReadProductNameDataRequest(CancellationToken token, int retryCount = 10)
          : base(InFeatureReport.ProductName, token, retryCount)
        {
        }
    }

    internal class ReadProductNameDataRequestHandler : ReadSubIdFeatureReportRequestHandler<ProductNameData, ReadProductNameDataRequest>
    {
        /// <summary>
        /// Unlike the other sub-ID handlers here, this one passes no supports selector to the base,
        /// only the expected reply report.
        /// </summary>
        public ReadProductNameDataRequestHandler(SelbeVioApiRequestQueue q)
          : base(q, InFeatureReport.ProductNameData)
        {
        }

        public override bool FormatWriteBuffer(ReadProductNameDataRequest request, out byte[] data)
        {
            DataBufferWriter writer = new DataBufferWriter((int)GetOutFeatureReportBufferLength(OutFeatureReport.SubID));

            writer.WriteEnum(OutFeatureReport.Output);
            writer.WriteEnum(OutFeatureReport.SubID);
            writer.WriteEnum(request.ReportType);

            data = writer.Data;
            return true;
        }

        public override bool ParseReadBuffer(ReadProductNameDataRequest request, byte[] data, out ProductNameData value)
        {
            DataBufferReader reader = new DataBufferReader(data);

            var outputReport = reader.ReadEnum<OutFeatureReport>();
            // Same reply header as the sensor status read: an OutFeatureReport value, then the
            // InFeatureReport that is compared with request.ReportType.
            InFeatureReport report = reader.ReadEnum<InFeatureReport>();

            if (report == request.ReportType)
            {
                // The name field is 54 bytes of UTF-16 little-endian text (Encoding.Unicode),
                // which is 27 code units. ReadData clamps the read to the bytes that remain. Text
                // after the first NUL is dropped, and the rest is passed through
                // SelbeVioUtil.GetMediaName.
                byte[] media_name = reader.ReadData(54);
                ProductNameData value1 = new ProductNameData();
                string productName = Encoding.Unicode.GetString(media_name).Split('\0')[0];
                value1.ProductName = SelbeVioUtil.GetMediaName(productName);
                value = value1;
                return true;
            }

            value = null;
            return false;
        }
    }

    /// <summary>
    /// An output report with no payload beyond its identifier. The int type argument and the 0
    /// passed to the base are never written by the handler.
    /// </summary>
    internal class WriteIBITTestRequest : WriteOutputReportRequest<int>
    {
        public WriteIBITTestRequest(CancellationToken token, int retryCount = 10)
          : base(OutputReport.IBITTest, 0, token, retryCount)
        {
        }
    }

    internal class WriteIBITTestRequestHandler : WriteOutputReportRequestHandler<int, WriteIBITTestRequest>
    {
        public WriteIBITTestRequestHandler(SelbeVioApiRequestQueue q)
          : base(q, supports => supports.BITData)
        {
        }

        public override bool FormatWriteBuffer(WriteIBITTestRequest request, out byte[] data)
        {
            // The buffer is sized by OutReportExtensions.GetLength for IBITTest, and only the
            // report enum is written into it.
            DataBufferWriter writer = new DataBufferWriter((int)OutReportExtensions.GetLength(OutputReport.IBITTest));

            writer.WriteEnum(OutputReport.IBITTest);

            data = writer.Data;
            return true;
        }
    }

    /// <summary>
    /// Same shape as the IBIT request, but it sends OutputReport.PBITTest and is gated by the same
    /// BITData selector.
    /// </summary>
    internal class WritePBITTestRequest : WriteOutputReportRequest<int>
    {
        public WritePBITTestRequest(CancellationToken token, int retryCount = 10)
          : base(OutputReport.PBITTest, 0, token, retryCount)
        {
        }
    }

    internal class WritePBITTestRequestHandler : WriteOutputReportRequestHandler<int, WritePBITTestRequest>
    {
        public WritePBITTestRequestHandler(SelbeVioApiRequestQueue q)
          : base(q, supports => supports.BITData)
        {
        }

        public override bool FormatWriteBuffer(WritePBITTestRequest request, out byte[] data)
        {
            DataBufferWriter writer = new DataBufferWriter((int)OutReportExtensions.GetLength(OutputReport.PBITTest));

            writer.WriteEnum(OutputReport.PBITTest);

            data = writer.Data;
            return true;
        }
    }
}

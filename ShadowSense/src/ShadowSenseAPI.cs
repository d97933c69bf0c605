/*
 * Reads and writes the water-rejection settings. A read sends an Output/SubID request naming the
 * Water report and decodes the reply; a write sends the settings in a Water report through an
 * acknowledged-write handler. Both directions use the same field order: reject mode, reject
 * amount, then minimum and maximum shadow area as 16-bit values.
 */
using HidLibrary;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Serialization;


namespace ShadowSense
{
    #region WaterReportAPI

    public class WaterReportData
    {
        public WaterRejectMode WaterRejectMode;
        public byte WaterRejectAmount;
        public UInt16 WaterShadowMinimumArea;
        public UInt16 WaterShadowMaximumArea;
    }

    class ReadWaterReportDataRequest : ReadSubIdFeatureReportRequest<WaterReportData>
    {
        /// <summary>
        /// Requests carry the cancellation token and a retry count that defaults to
        /// ShadowSenseDevice.RETRYCOUNT.
        /// </summary>
        public ReadWaterReportDataRequest(System.Threading.CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(InFeatureReport.Water, token, retryCount)
        {
        }
    }

    class ReadWaterReportDataRequestHandler : ReadSubIdFeatureReportRequestHandler<WaterReportData, ReadWaterReportDataRequest>
    {
        /// <summary>
        /// Both handlers give the base a selector for the WaterReportData member of the supports
        /// object.
        /// </summary>
        public ReadWaterReportDataRequestHandler(ShadowSenseApiRequestQueue q)
            : base(q, (supports) => supports.WaterReportData)
        {
        }

        /// <summary>
        /// Always uses the SubID form; there is no branch on Supports.SubId here.
        /// </summary>
        public override bool FormatWriteBuffer(ReadWaterReportDataRequest request, out byte[] data)
        {
            HidDataBufferWriter buffer = new HidDataBufferWriter(OutFeatureReport.Output.GetLength());
            buffer.WriteEnum(OutFeatureReport.Output);
            buffer.WriteEnum(OutFeatureReport.SubID);
            buffer.WriteEnum(request.ReportType);
            data = buffer.Data;
            return true;
        }

        /// <summary>
        /// The first enum is skipped. If the second does not match the requested report, the value
        /// is null and the method returns false.
        /// </summary>
        public override bool ParseReadBuffer(ReadWaterReportDataRequest request, byte[] data, out WaterReportData value)
        {
            HidDataBufferReader buffer = new HidDataBufferReader(data);
            buffer.ReadEnum<OutFeatureReport>();
            if (buffer.ReadEnum<InFeatureReport>() == request.ReportType)
            {
                value = new WaterReportData();
                value.WaterRejectMode = buffer.ReadEnum<WaterRejectMode>();
                value.WaterRejectAmount = buffer.ReadByte();
                value.WaterShadowMinimumArea = buffer.ReadUInt16();
                value.WaterShadowMaximumArea = buffer.ReadUInt16();
                return true;
            }

            value = null;
            return false;
        }
    }

    class WriteWaterReportDataRequest : WriteFeatureReportWithAckRequest<WaterReportData>
    {
        public WriteWaterReportDataRequest(WaterReportData data, System.Threading.CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(OutFeatureReport.Water, data, token, retryCount)
        {
        }
    }

    class WriteWaterReportDataRequestHandler : WriteFeatureReportWithAckRequestHandler<WaterReportData, WriteWaterReportDataRequest>
    {
        public WriteWaterReportDataRequestHandler(ShadowSenseApiRequestQueue q)
            : base(q, (supports) => supports.WaterReportData)
        {
        }

        /// <summary>
        /// Writes the fields in the same order ParseReadBuffer reads them. Changing one side alone
        /// would shift every later field.
        /// </summary>
        public override bool FormatWriteBuffer(WriteWaterReportDataRequest request, out byte[] data)
        {
            HidDataBufferWriter buffer = new HidDataBufferWriter(OutFeatureReport.Water.GetLength());
            buffer.WriteEnum(OutFeatureReport.Output);
            buffer.WriteEnum(OutFeatureReport.Water);
            buffer.WriteEnum(request.Data.WaterRejectMode);
            buffer.WriteByte(request.Data.WaterRejectAmount);
            buffer.WriteUInt16(request.Data.WaterShadowMinimumArea);
            buffer.WriteUInt16(request.Data.WaterShadowMaximumArea);
            data = buffer.Data;
            return true;
        }
    }

    #endregion WaterReportAPI

}

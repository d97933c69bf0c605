/*
 * Defines a request and handler pair for each configuration block the device holds, plus a few
 * commands, and SubIdRequest, the shared helper that builds and checks report headers. A read
 * handler builds its query in FormatWriteBuffer and turns the reply into a model object in
 * ParseReadBuffer, returning false when the reply belongs to another report. A write handler lays
 * the model's fields into a buffer in a fixed order. The read and write sides of a block must keep
 * the same field order and widths, because nothing in the bytes marks where one field ends. Most
 * handlers pass a Supports selector, so the block is used only on firmware that has it.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using ShadowSense.Models;

namespace ShadowSense
{
    // Request/handler pairs registered by the ShadowSenseDevice constructor. Writes send
    // [Output, report id, fields...]; sub-ID reads send [Output, SubID, report id] and get the
    // report back as [Output, report id, fields...], with the fields in the same order the write
    // uses.

    internal static class SubIdRequest
    {
        public static byte[] Format(InFeatureReport report, params byte[] extra)
        {
            // Every sub-ID query is sized to the Output report's length, whichever report is being
            // asked for.
            var buffer = new HidDataBufferWriter(OutFeatureReport.Output.GetLength());
            buffer.WriteEnum(OutFeatureReport.Output);
            buffer.WriteEnum(OutFeatureReport.SubID);
            buffer.WriteEnum(report);
            // Extra bytes follow the three header fields. ReadVirtualButtonData passes its page id
            // here, which gives [Output, SubID, VirtualButton, id].
            buffer.WriteData(extra);
            return buffer.Data;
        }

        /// <summary>
        /// Gives a reader positioned after the header; false if the reply is for another report.
        /// </summary>
        public static bool TryOpen(InFeatureReport report, byte[] data, out HidDataBufferReader reader)
        {
            reader = new HidDataBufferReader(data);
            // The first header field is read only to move past it and is never compared; the
            // report id alone decides the result.
            reader.ReadEnum<OutFeatureReport>();
            // The reader is handed out even when this returns false, and it is already positioned
            // after both header fields.
            return reader.ReadEnum<InFeatureReport>() == report;
        }

        public static HidDataBufferWriter Start(OutFeatureReport report, int length)
        {
            // The caller chooses the length, normally the GetLength of the report being written.
            // The two header fields take the start of the buffer and the block's fields follow.
            var buffer = new HidDataBufferWriter(length);
            buffer.WriteEnum(OutFeatureReport.Output);
            buffer.WriteEnum(report);
            return buffer;
        }

        public static ushort ToHundredths(double percent)
        {
            // Math.Round without a mode rounds halves to even. So 12.5 becomes 1250, while 0.125
            // gives 12.5, which rounds to 12. Values from 0 through 655.35 fit the 16-bit field.
            return (ushort)System.Math.Round(percent * 100.0);
        }

        public static double FromHundredths(ushort value)
        {
            // Inverse of ToHundredths: 1250 gives 12.5, and the largest field value, 65535, gives
            // 655.35.
            return value / 100.0;
        }
    }

    #region CalibrationData
    class ReadCalibrationDataRequest : ReadSubIdFeatureReportRequest<CalibrationData>
    {
        /// <summary>
        /// The token and the retry count, which defaults to ShadowSenseDevice.RETRYCOUNT, travel
        /// with the request to the handler, as they do for every request in this file.
        /// </summary>
        public ReadCalibrationDataRequest(CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(InFeatureReport.CalibrationData, token, retryCount) { }
    }

    class ReadCalibrationDataRequestHandler : ReadSubIdFeatureReportRequestHandler<CalibrationData, ReadCalibrationDataRequest>
    {
        /// <summary>
        /// No Supports selector is given, so this block is read on every firmware.
        /// </summary>
        public ReadCalibrationDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q) { }

        public override bool FormatWriteBuffer(ReadCalibrationDataRequest request, out byte[] data)
        {
            // The query carries no extra bytes; the report id alone names the block.
            data = SubIdRequest.Format(request.ReportType);
            return true;
        }

        public override bool ParseReadBuffer(ReadCalibrationDataRequest request, byte[] data, out CalibrationData value)
        {
            value = null;
            // A reply for another report leaves value null and returns false.
            if (!SubIdRequest.TryOpen(request.ReportType, data, out var reader)) return false;
            // Ten single-byte fields, in the order WriteCalibrationDataRequestHandler writes them.
            // Reordering one side alone would swap settings on the device.
            value = new CalibrationData
            {
                SeparationThreshold = reader.ReadByte(),
                UsbBootDelay = reader.ReadByte(),
                CalibrationPeriod = reader.ReadByte(),
                FilterDepth = reader.ReadByte(),
                FilterSize = reader.ReadByte(),
                IRFrequency = reader.ReadByte(),
                MaximumShadow = reader.ReadByte(),
                MinimumShadow = reader.ReadByte(),
                NewTouchDelay = reader.ReadByte(),
                RecoverySpeed = reader.ReadByte(),
            };
            return true;
        }
    }

    class WriteCalibrationDataRequest : WriteFeatureReportWithAckRequest<CalibrationData>
    {
        public WriteCalibrationDataRequest(CalibrationData data, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(OutFeatureReport.CalibrationData, data, token, retryCount) { }
    }

    class WriteCalibrationDataRequestHandler : WriteFeatureReportWithAckRequestHandler<CalibrationData, WriteCalibrationDataRequest>
    {
        public WriteCalibrationDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q) { }

        public override bool FormatWriteBuffer(WriteCalibrationDataRequest request, out byte[] data)
        {
            // The length comes from the CalibrationData report's own entry, whereas the sub-ID
            // query always uses the Output length.
            var buffer = SubIdRequest.Start(OutFeatureReport.CalibrationData, OutFeatureReport.CalibrationData.GetLength());
            var d = request.Data;
            // Same ten bytes, in the same order the read parser expects.
            buffer.WriteByte(d.SeparationThreshold);
            buffer.WriteByte(d.UsbBootDelay);
            buffer.WriteByte(d.CalibrationPeriod);
            buffer.WriteByte(d.FilterDepth);
            buffer.WriteByte(d.FilterSize);
            buffer.WriteByte(d.IRFrequency);
            buffer.WriteByte(d.MaximumShadow);
            buffer.WriteByte(d.MinimumShadow);
            buffer.WriteByte(d.NewTouchDelay);
            buffer.WriteByte(d.RecoverySpeed);
            data = buffer.Data;
            return true;
        }
    }
    #endregion

    #region CalibrationDataEx
    class ReadCalibrationExRequest : ReadSubIdFeatureReportRequest<CalibrationDataEx>
    {
        public ReadCalibrationExRequest(CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(InFeatureReport.CalibrationDataEx, token, retryCount) { }
    }

    class ReadCalibrationDataExRequestHandler : ReadSubIdFeatureReportRequestHandler<CalibrationDataEx, ReadCalibrationExRequest>
    {
        /// <summary>
        /// Both the read and the write of this block depend on supports.CalibrationDataEx.
        /// </summary>
        public ReadCalibrationDataExRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.CalibrationDataEx) { }

        public override bool FormatWriteBuffer(ReadCalibrationExRequest request, out byte[] data)
        {
            data = SubIdRequest.Format(request.ReportType);
            return true;
        }

        public override bool ParseReadBuffer(ReadCalibrationExRequest request, byte[] data, out CalibrationDataEx value)
        {
            value = null;
            if (!SubIdRequest.TryOpen(request.ReportType, data, out var reader)) return false;
            // Widths vary from field to field, and each ReadUInt16 takes two bytes from the
            // current position. The field list must therefore match the writer byte for byte, or
            // every later field shifts.
            value = new CalibrationDataEx
            {
                ActiveModeFrameTime = reader.ReadByte(),
                ActiveModeLedBrightness = reader.ReadByte(),
                IdleModeFrameTime = reader.ReadUInt16(),
                IdleModeLedBrightness = reader.ReadByte(),
                IdleModeTimeUntilIdle = reader.ReadUInt16(),
                TouchRejectEnable = reader.ReadBoolean(),
                TouchRejectMinimumArea = reader.ReadUInt16(),
                TouchRejectMaximumArea = reader.ReadUInt16(),
            };
            return true;
        }
    }

    class WriteCalibrationDataExRequest : WriteFeatureReportWithAckRequest<CalibrationDataEx>
    {
        public WriteCalibrationDataExRequest(CalibrationDataEx data, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(OutFeatureReport.CalibrationDataEx, data, token, retryCount) { }
    }

    class WriteCalibrationDataExRequestHandler : WriteFeatureReportWithAckRequestHandler<CalibrationDataEx, WriteCalibrationDataExRequest>
    {
        public WriteCalibrationDataExRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.CalibrationDataEx) { }

        public override bool FormatWriteBuffer(WriteCalibrationDataExRequest request, out byte[] data)
        {
            // The fields take 12 bytes after the 2-byte header, more than the 13 the report table
            // gives, so the block goes out in a full Output-sized report.
            var buffer = SubIdRequest.Start(OutFeatureReport.CalibrationDataEx, OutFeatureReport.Output.GetLength());
            var d = request.Data;
            // Order and widths mirror ReadCalibrationDataExRequestHandler: two bytes, a 16-bit
            // value, a byte, a 16-bit value, a flag, then two 16-bit areas.
            buffer.WriteByte(d.ActiveModeFrameTime);
            buffer.WriteByte(d.ActiveModeLedBrightness);
            buffer.WriteUInt16(d.IdleModeFrameTime);
            buffer.WriteByte(d.IdleModeLedBrightness);
            buffer.WriteUInt16(d.IdleModeTimeUntilIdle);
            buffer.WriteBoolean(d.TouchRejectEnable);
            buffer.WriteUInt16(d.TouchRejectMinimumArea);
            buffer.WriteUInt16(d.TouchRejectMaximumArea);
            data = buffer.Data;
            return true;
        }
    }
    #endregion

    #region StylusData
    class ReadStylusDataRequest : ReadSubIdFeatureReportRequest<StylusData>
    {
        public ReadStylusDataRequest(CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(InFeatureReport.Stylus, token, retryCount) { }
    }

    class ReadStylusDataRequestHandler : ReadSubIdFeatureReportRequestHandler<StylusData, ReadStylusDataRequest>
    {
        /// <summary>
        /// Both the read and the write of this block depend on supports.StylusData.
        /// </summary>
        public ReadStylusDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.StylusData) { }

        public override bool FormatWriteBuffer(ReadStylusDataRequest request, out byte[] data)
        {
            data = SubIdRequest.Format(request.ReportType);
            return true;
        }

        public override bool ParseReadBuffer(ReadStylusDataRequest request, byte[] data, out StylusData value)
        {
            value = null;
            if (!SubIdRequest.TryOpen(request.ReportType, data, out var reader)) return false;
            // Stylus settings come first, then eraser settings, each as an enable flag with a
            // 16-bit minimum and maximum area. A one-byte up threshold and a 16-bit palm rejection
            // radius follow, thirteen bytes after the header in all.
            value = new StylusData
            {
                StylusEnable = reader.ReadBoolean(),
                StylusMinimumArea = reader.ReadUInt16(),
                StylusMaximumArea = reader.ReadUInt16(),
                EraserEnable = reader.ReadBoolean(),
                EraserMinimumArea = reader.ReadUInt16(),
                EraserMaximumArea = reader.ReadUInt16(),
                StylusUpThreshold = reader.ReadByte(),
                StylusPalmRejectionRadius = reader.ReadUInt16(),
            };
            return true;
        }
    }

    class WriteStylusDataRequest : WriteFeatureReportWithAckRequest<StylusData>
    {
        public WriteStylusDataRequest(StylusData data, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(OutFeatureReport.Stylus, data, token, retryCount) { }
    }

    class WriteStylusDataRequestHandler : WriteFeatureReportWithAckRequestHandler<StylusData, WriteStylusDataRequest>
    {
        public WriteStylusDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.StylusData) { }

        public override bool FormatWriteBuffer(WriteStylusDataRequest request, out byte[] data)
        {
            // Sized by the Stylus report's own length. The fields follow in the order the read
            // parser takes them.
            var buffer = SubIdRequest.Start(OutFeatureReport.Stylus, OutFeatureReport.Stylus.GetLength());
            var d = request.Data;
            buffer.WriteBoolean(d.StylusEnable);
            buffer.WriteUInt16(d.StylusMinimumArea);
            buffer.WriteUInt16(d.StylusMaximumArea);
            buffer.WriteBoolean(d.EraserEnable);
            buffer.WriteUInt16(d.EraserMinimumArea);
            buffer.WriteUInt16(d.EraserMaximumArea);
            buffer.WriteByte(d.StylusUpThreshold);
            buffer.WriteUInt16(d.StylusPalmRejectionRadius);
            data = buffer.Data;
            return true;
        }
    }
    #endregion

    #region StylusShadowsData
    class ReadStylusShadowsDataRequest : ReadSubIdFeatureReportRequest<StylusShadowsData>
    {
        public ReadStylusShadowsDataRequest(CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(InFeatureReport.StylusShadows, token, retryCount) { }
    }

    class ReadStylusShadowsDataRequestHandler : ReadSubIdFeatureReportRequestHandler<StylusShadowsData, ReadStylusShadowsDataRequest>
    {
        /// <summary>
        /// Both the read and the write of this block depend on supports.StylusShadowsData.
        /// </summary>
        public ReadStylusShadowsDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.StylusShadowsData) { }

        public override bool FormatWriteBuffer(ReadStylusShadowsDataRequest request, out byte[] data)
        {
            data = SubIdRequest.Format(request.ReportType);
            return true;
        }

        public override bool ParseReadBuffer(ReadStylusShadowsDataRequest request, byte[] data, out StylusShadowsData value)
        {
            value = null;
            if (!SubIdRequest.TryOpen(request.ReportType, data, out var reader)) return false;
            // Four 16-bit areas, the stylus pair first and then the eraser pair, eight bytes after
            // the header.
            value = new StylusShadowsData
            {
                StylusShadowMinimumArea = reader.ReadUInt16(),
                StylusShadowMaximumArea = reader.ReadUInt16(),
                EraserShadowMinimumArea = reader.ReadUInt16(),
                EraserShadowMaximumArea = reader.ReadUInt16(),
            };
            return true;
        }
    }

    class WriteStylusShadowsDataRequest : WriteFeatureReportWithAckRequest<StylusShadowsData>
    {
        public WriteStylusShadowsDataRequest(StylusShadowsData data, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(OutFeatureReport.StylusShadows, data, token, retryCount) { }
    }

    class WriteStylusShadowsDataRequestHandler : WriteFeatureReportWithAckRequestHandler<StylusShadowsData, WriteStylusShadowsDataRequest>
    {
        public WriteStylusShadowsDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.StylusShadowsData) { }

        public override bool FormatWriteBuffer(WriteStylusShadowsDataRequest request, out byte[] data)
        {
            // Written in the same stylus-then-eraser order as the read parser takes them.
            var buffer = SubIdRequest.Start(OutFeatureReport.StylusShadows, OutFeatureReport.StylusShadows.GetLength());
            var d = request.Data;
            buffer.WriteUInt16(d.StylusShadowMinimumArea);
            buffer.WriteUInt16(d.StylusShadowMaximumArea);
            buffer.WriteUInt16(d.EraserShadowMinimumArea);
            buffer.WriteUInt16(d.EraserShadowMaximumArea);
            data = buffer.Data;
            return true;
        }
    }
    #endregion

    #region TouchModesData
    class ReadTouchModesDataRequest : ReadSubIdFeatureReportRequest<TouchModesData>
    {
        public ReadTouchModesDataRequest(CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(InFeatureReport.TouchModes, token, retryCount) { }
    }

    /// <summary>
    /// Reads the fields in the order WriteTouchModesDataRequestHandler writes them.
    /// </summary>
    class ReadTouchModesDataRequestHandler : ReadSubIdFeatureReportRequestHandler<TouchModesData, ReadTouchModesDataRequest>
    {
        /// <summary>
        /// Reads of this block depend on supports.TouchModesData.
        /// </summary>
        public ReadTouchModesDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.TouchModesData) { }

        public override bool FormatWriteBuffer(ReadTouchModesDataRequest request, out byte[] data)
        {
            data = SubIdRequest.Format(request.ReportType);
            return true;
        }

        public override bool ParseReadBuffer(ReadTouchModesDataRequest request, byte[] data, out TouchModesData value)
        {
            value = null;
            if (!SubIdRequest.TryOpen(request.ReportType, data, out var reader)) return false;
            // Fields are assigned one by one because the last one is read only on some firmware.
            value = new TouchModesData();
            // The mouse mode enum comes first, then the data and pipe enable flags in pairs for
            // Windows touch, ShadowSense touch and mouse.
            value.MouseMode = reader.ReadEnum<MouseMode>();
            value.WindowsTouchDataEnable = reader.ReadBoolean();
            value.WindowsTouchPipeEnable = reader.ReadBoolean();
            value.ShadowSenseTouchDataEnable = reader.ReadBoolean();
            value.ShadowSenseTouchPipeEnable = reader.ReadBoolean();
            value.MouseDataEnable = reader.ReadBoolean();
            value.MousePipeEnable = reader.ReadBoolean();
            value.MouseRightClickEnable = reader.ReadBoolean();
            value.MouseRightClickSensitivity = reader.ReadByte();
            // The deadband travels in tenths, so a byte of 25 gives 2.5.
            value.MouseDeadband = reader.ReadByte() / 10.0;
            value.MouseMoveTrackModeEnable = reader.ReadBoolean();
            // One byte between the track-mode flag and the hover threshold is passed over unread.
            reader.SkipBytes(1);
            // Supports comes from the handler's device. Without HoverThreshold the byte is not
            // read, and HoverThreshold keeps the value a new TouchModesData starts with.
            if (Supports.HoverThreshold)
            {
                value.HoverThreshold = reader.ReadByte();
            }
            return true;
        }
    }

    class WriteTouchModesDataRequest : WriteFeatureReportWithAckRequest<TouchModesData>
    {
        public WriteTouchModesDataRequest(TouchModesData data, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(OutFeatureReport.TouchModes, data, token, retryCount) { }
    }
    #endregion

    #region PowerModeData
    class ReadPowerModeDataRequest : ReadSubIdFeatureReportRequest<PowerModeData>
    {
        public ReadPowerModeDataRequest(CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(InFeatureReport.PowerMode, token, retryCount) { }
    }

    class ReadPowerModeDataRequestHandler : ReadSubIdFeatureReportRequestHandler<PowerModeData, ReadPowerModeDataRequest>
    {
        /// <summary>
        /// Both the read and the write of this block depend on supports.PowerModeData.
        /// </summary>
        public ReadPowerModeDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.PowerModeData) { }

        public override bool FormatWriteBuffer(ReadPowerModeDataRequest request, out byte[] data)
        {
            data = SubIdRequest.Format(request.ReportType);
            return true;
        }

        public override bool ParseReadBuffer(ReadPowerModeDataRequest request, byte[] data, out PowerModeData value)
        {
            value = null;
            if (!SubIdRequest.TryOpen(request.ReportType, data, out var reader)) return false;
            // The reply carries only the power mode enum.
            value = new PowerModeData { PowerMode = reader.ReadEnum<DevicePowerMode>() };
            return true;
        }
    }

    class WritePowerModeDataRequest : WriteFeatureReportWithAckRequest<PowerModeData>
    {
        /// <summary>
        /// Writes go out under SetPowerMode, a different report id from the PowerMode id the read
        /// asks for.
        /// </summary>
        public WritePowerModeDataRequest(PowerModeData data, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(OutFeatureReport.SetPowerMode, data, token, retryCount) { }
    }

    class WritePowerModeDataRequestHandler : WriteFeatureReportWithAckRequestHandler<PowerModeData, WritePowerModeDataRequest>
    {
        public WritePowerModeDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.PowerModeData) { }

        public override bool FormatWriteBuffer(WritePowerModeDataRequest request, out byte[] data)
        {
            var buffer = SubIdRequest.Start(OutFeatureReport.SetPowerMode, OutFeatureReport.SetPowerMode.GetLength());
            // The single field is the requested mode.
            buffer.WriteEnum(request.Data.PowerMode);
            data = buffer.Data;
            return true;
        }
    }
    #endregion

    #region ScreenMaskData
    class ReadScreenMaskDataRequest : ReadSubIdFeatureReportRequest<ScreenMaskData>
    {
        public ReadScreenMaskDataRequest(CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(InFeatureReport.ScreenMask, token, retryCount) { }
    }

    /// <summary>
    /// Margins travel in hundredths of a percent, so 12.5 is sent as 1250.
    /// </summary>
    class ReadScreenMaskDataRequestHandler : ReadSubIdFeatureReportRequestHandler<ScreenMaskData, ReadScreenMaskDataRequest>
    {
        /// <summary>
        /// No Supports selector is given, so screen mask reads are never refused for lack of a
        /// capability flag.
        /// </summary>
        public ReadScreenMaskDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q) { }

        public override bool FormatWriteBuffer(ReadScreenMaskDataRequest request, out byte[] data)
        {
            data = SubIdRequest.Format(request.ReportType);
            return true;
        }

        public override bool ParseReadBuffer(ReadScreenMaskDataRequest request, byte[] data, out ScreenMaskData value)
        {
            value = null;
            if (!SubIdRequest.TryOpen(request.ReportType, data, out var reader)) return false;
            // Top, bottom, left and right margins come as 16-bit hundredths, followed by a
            // one-byte touch confidence. A field of 500 reads back as 5.0.
            value = new ScreenMaskData
            {
                TopMask = SubIdRequest.FromHundredths(reader.ReadUInt16()),
                BottomMask = SubIdRequest.FromHundredths(reader.ReadUInt16()),
                LeftMask = SubIdRequest.FromHundredths(reader.ReadUInt16()),
                RightMask = SubIdRequest.FromHundredths(reader.ReadUInt16()),
                TouchConfidence = reader.ReadByte(),
            };
            return true;
        }
    }

    class WriteScreenMaskDataRequest : WriteFeatureReportWithAckRequest<ScreenMaskData>
    {
        public WriteScreenMaskDataRequest(ScreenMaskData data, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(OutFeatureReport.ScreenMask, data, token, retryCount) { }
    }

    class WriteScreenMaskDataRequestHandler : WriteFeatureReportWithAckRequestHandler<ScreenMaskData, WriteScreenMaskDataRequest>
    {
        public WriteScreenMaskDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q) { }

        public override bool FormatWriteBuffer(WriteScreenMaskDataRequest request, out byte[] data)
        {
            var buffer = SubIdRequest.Start(OutFeatureReport.ScreenMask, OutFeatureReport.ScreenMask.GetLength());
            var d = request.Data;
            // ToHundredths rounds each margin, so a value with more than two decimals does not
            // come back exactly: 0.125 is stored as 12 and reads back as 0.12.
            buffer.WriteUInt16(SubIdRequest.ToHundredths(d.TopMask));
            buffer.WriteUInt16(SubIdRequest.ToHundredths(d.BottomMask));
            buffer.WriteUInt16(SubIdRequest.ToHundredths(d.LeftMask));
            buffer.WriteUInt16(SubIdRequest.ToHundredths(d.RightMask));
            buffer.WriteByte(d.TouchConfidence);
            data = buffer.Data;
            return true;
        }
    }
    #endregion

    #region RegionsMaskData
    class ReadRegionsMaskDataRequest : ReadSubIdFeatureReportRequest<RegionsMaskData>
    {
        public ReadRegionsMaskDataRequest(CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(InFeatureReport.RegionsMask, token, retryCount) { }
    }

    /// <summary>
    /// Four regions, each as enable, touches allowed, then top, bottom, left, right in
    /// hundredths of a percent.
    /// </summary>
    class ReadRegionsMaskDataRequestHandler : ReadSubIdFeatureReportRequestHandler<RegionsMaskData, ReadRegionsMaskDataRequest>
    {
        /// <summary>
        /// Both the read and the write of this block depend on supports.RegionsMaskData.
        /// </summary>
        public ReadRegionsMaskDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.RegionsMaskData) { }

        public override bool FormatWriteBuffer(ReadRegionsMaskDataRequest request, out byte[] data)
        {
            data = SubIdRequest.Format(request.ReportType);
            return true;
        }

        public override bool ParseReadBuffer(ReadRegionsMaskDataRequest request, byte[] data, out RegionsMaskData value)
        {
            value = null;
            if (!SubIdRequest.TryOpen(request.ReportType, data, out var reader)) return false;
            // ReadRegion writes the margins into the ScreenMask objects the new RegionsMaskData
            // already holds. It returns the enable flag and hands the touch count back through
            // out.
            value = new RegionsMaskData();
            // Regions are read in order 1 to 4, matching the writer, and each takes ten bytes.
            value.Region1Enable = ReadRegion(reader, value.Region1Mask, out value.Region1TouchesAllowed);
            value.Region2Enable = ReadRegion(reader, value.Region2Mask, out value.Region2TouchesAllowed);
            value.Region3Enable = ReadRegion(reader, value.Region3Mask, out value.Region3TouchesAllowed);
            value.Region4Enable = ReadRegion(reader, value.Region4Mask, out value.Region4TouchesAllowed);
            return true;
        }

        private static bool ReadRegion(HidDataBufferReader reader, ScreenMask mask, out byte touchesAllowed)
        {
            // The order is enable flag, touches-allowed byte, then four 16-bit margins converted
            // from hundredths.
            var enable = reader.ReadBoolean();
            touchesAllowed = reader.ReadByte();
            mask.Top = SubIdRequest.FromHundredths(reader.ReadUInt16());
            mask.Bottom = SubIdRequest.FromHundredths(reader.ReadUInt16());
            mask.Left = SubIdRequest.FromHundredths(reader.ReadUInt16());
            mask.Right = SubIdRequest.FromHundredths(reader.ReadUInt16());
            return enable;
        }
    }

    class WriteRegionsMaskDataRequest : WriteFeatureReportWithAckRequest<RegionsMaskData>
    {
        public WriteRegionsMaskDataRequest(RegionsMaskData data, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(OutFeatureReport.RegionsMask, data, token, retryCount) { }
    }

    class WriteRegionsMaskDataRequestHandler : WriteFeatureReportWithAckRequestHandler<RegionsMaskData, WriteRegionsMaskDataRequest>
    {
        public WriteRegionsMaskDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.RegionsMaskData) { }

        public override bool FormatWriteBuffer(WriteRegionsMaskDataRequest request, out byte[] data)
        {
            // Four ten-byte region blocks follow the header, forty bytes in all.
            var buffer = SubIdRequest.Start(OutFeatureReport.RegionsMask, OutFeatureReport.RegionsMask.GetLength());
            var d = request.Data;
            WriteRegion(ref buffer, d.Region1Enable, d.Region1TouchesAllowed, d.Region1Mask);
            WriteRegion(ref buffer, d.Region2Enable, d.Region2TouchesAllowed, d.Region2Mask);
            WriteRegion(ref buffer, d.Region3Enable, d.Region3TouchesAllowed, d.Region3Mask);
            WriteRegion(ref buffer, d.Region4Enable, d.Region4TouchesAllowed, d.Region4Mask);
            data = buffer.Data;
            return true;
        }

        /// <summary>
        /// The buffer is passed by ref, so each call's writes carry on in the caller's buffer from
        /// where the previous region stopped.
        /// </summary>
        private static void WriteRegion(ref HidDataBufferWriter buffer, bool enable, byte touchesAllowed, ScreenMask mask)
        {
            // A missing mask is replaced by a new ScreenMask, so the region still takes its full
            // ten bytes and the regions after it stay in place.
            mask = mask ?? new ScreenMask();
            buffer.WriteBoolean(enable);
            buffer.WriteByte(touchesAllowed);
            buffer.WriteUInt16(SubIdRequest.ToHundredths(mask.Top));
            buffer.WriteUInt16(SubIdRequest.ToHundredths(mask.Bottom));
            buffer.WriteUInt16(SubIdRequest.ToHundredths(mask.Left));
            buffer.WriteUInt16(SubIdRequest.ToHundredths(mask.Right));
        }
    }
    #endregion

    #region SetupData
    class ReadSetupDataRequest : ReadInputReportRequest<DeviceConfiguration>
    {
        /// <summary>
        /// A write to the Setup feature report asks for the data, which comes back as an input
        /// report rather than as a feature reply.
        /// </summary>
        public ReadSetupDataRequest(CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(OutFeatureReport.Setup, token, retryCount) { }
    }

    /// <summary>
    /// Asks the device to send its setup input report and parses that report: rows, columns,
    /// cameras per bar, LED counts, then one flag per camera.
    /// </summary>
    class ReadSetupDataRequestHandler : ReadInputReportRequestHandler<DeviceConfiguration, ReadSetupDataRequest>
    {
        public ReadSetupDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q) { }

        public override bool FormatWriteBuffer(ReadSetupDataRequest request, out byte[] data)
        {
            // The request is the two-field header alone, with nothing after it.
            var buffer = SubIdRequest.Start(OutFeatureReport.Setup, OutFeatureReport.Setup.GetLength());
            data = buffer.Data;
            return true;
        }

        public override bool ParseReadBuffer(ReadSetupDataRequest request, byte[] data, out DeviceConfiguration value)
        {
            value = null;
            // The reply starts with an InputReport id instead of the Output prefix of sub-ID
            // replies, so SubIdRequest.TryOpen does not fit here.
            var reader = new HidDataBufferReader(data);
            // Both the input report id and the setup header type must match. Any other input
            // report parsed here is rejected with false.
            if (reader.ReadEnum<InputReport>() != InputReport.SetupData) return false;
            if (reader.ReadEnum<Parsers.HeaderType>() != Parsers.HeaderType.Setup) return false;

            value = new DeviceConfiguration();
            // ShadowSenseDevice.ReadSetupConfiguration fills the new DeviceConfiguration, starting
            // right after the two header fields.
            ShadowSenseDevice.ReadSetupConfiguration(reader, value, null);
            return true;
        }
    }
    #endregion

    #region Commands
    class ResetCalibrationRequest : WriteFeatureReportWithAckRequest<object>
    {
        /// <summary>
        /// A command with no payload: the data is null and the parameter type is object.
        /// </summary>
        public ResetCalibrationRequest(CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(OutFeatureReport.ResetCalibration, null, token, retryCount) { }
    }

    class ResetCalibrationRequestHandler : WriteFeatureReportWithAckRequestHandler<object, ResetCalibrationRequest>
    {
        public ResetCalibrationRequestHandler(ShadowSenseApiRequestQueue q) : base(q) { }

        public override bool FormatWriteBuffer(ResetCalibrationRequest request, out byte[] data)
        {
            // Only the header is written; the rest of the report's length is left as the writer
            // holds it.
            data = SubIdRequest.Start(OutFeatureReport.ResetCalibration, OutFeatureReport.ResetCalibration.GetLength()).Data;
            return true;
        }
    }

    class RebootRequest : WriteFeatureReportWithAckRequest<object>
    {
        public RebootRequest(CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(OutFeatureReport.Reboot, null, token, retryCount) { }
    }

    class RebootRequestHandler : WriteFeatureReportWithAckRequestHandler<object, RebootRequest>
    {
        public RebootRequestHandler(ShadowSenseApiRequestQueue q) : base(q) { }

        public override bool FormatWriteBuffer(RebootRequest request, out byte[] data)
        {
            // As with ResetCalibration, the command is the header alone.
            data = SubIdRequest.Start(OutFeatureReport.Reboot, OutFeatureReport.Reboot.GetLength()).Data;
            return true;
        }
    }

    /// <summary>
    /// Detaches the master (slave id 0) or one slave into its DFU bootloader.
    /// </summary>
    class WriteHidDetachRequest : WriteFeatureReportWithAckRequest<short>
    {
        public WriteHidDetachRequest(short slaveId, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(OutFeatureReport.DFU, slaveId, token, retryCount) { }
    }

    class WriteHidDetachRequestHandler : WriteFeatureReportWithAckRequestHandler<short, WriteHidDetachRequest>
    {
        public WriteHidDetachRequestHandler(ShadowSenseApiRequestQueue q) : base(q) { }

        public override bool FormatWriteBuffer(WriteHidDetachRequest request, out byte[] data)
        {
            var buffer = SubIdRequest.Start(OutFeatureReport.DFU, OutFeatureReport.DFU.GetLength());
            // The slave id goes out as a signed 16-bit value right after the header.
            buffer.WriteInt16(request.Data);
            data = buffer.Data;
            return true;
        }
    }
    #endregion

    #region Serial / Revision
    class ReadSerialNumberDataRequest : ReadSubIdFeatureReportRequest<SerialNumberData>
    {
        public ReadSerialNumberDataRequest(CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(InFeatureReport.Serial, token, retryCount) { }
    }

    /// <summary>
    /// The serial number travels as a length byte and that many ASCII characters.
    /// </summary>
    class ReadSerialNumberDataRequestHandler : ReadSubIdFeatureReportRequestHandler<SerialNumberData, ReadSerialNumberDataRequest>
    {
        public ReadSerialNumberDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q) { }

        public override bool FormatWriteBuffer(ReadSerialNumberDataRequest request, out byte[] data)
        {
            data = SubIdRequest.Format(request.ReportType);
            return true;
        }

        public override bool ParseReadBuffer(ReadSerialNumberDataRequest request, byte[] data, out SerialNumberData value)
        {
            value = null;
            if (!SubIdRequest.TryOpen(request.ReportType, data, out var reader)) return false;
            // The length byte says how many bytes to take, so a length of 8 reads the next eight
            // bytes as the serial.
            var length = reader.ReadByte();
            // Encoding.ASCII turns any byte above 127 into a question mark.
            value = new SerialNumberData { SerialNumber = Encoding.ASCII.GetString(reader.ReadData(length)) };
            return true;
        }
    }

    class WriteSerialNumberDataRequest : WriteFeatureReportWithAckRequest<SerialNumberData>
    {
        public WriteSerialNumberDataRequest(SerialNumberData data, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(OutFeatureReport.Serial, data, token, retryCount) { }
    }

    class WriteSerialNumberDataRequestHandler : WriteFeatureReportWithAckRequestHandler<SerialNumberData, WriteSerialNumberDataRequest>
    {
        public WriteSerialNumberDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q) { }

        public override bool FormatWriteBuffer(WriteSerialNumberDataRequest request, out byte[] data)
        {
            var buffer = SubIdRequest.Start(OutFeatureReport.Serial, OutFeatureReport.Serial.GetLength());
            // A null serial is sent as an empty string, which gives a length byte of 0 and no
            // text. Characters outside ASCII are encoded as question marks.
            var text = Encoding.ASCII.GetBytes(request.Data.SerialNumber ?? string.Empty);
            // The length goes before the text so the read side knows where the serial ends.
            buffer.WriteByte((byte)text.Length);
            buffer.WriteData(text);
            data = buffer.Data;
            return true;
        }
    }

    class ReadRevisionNumberDataRequest : ReadFeatureReportRequest<RevisionNumberData>
    {
        /// <summary>
        /// This is a plain feature-report read rather than a sub-ID query; its handler overrides
        /// only ParseReadBuffer.
        /// </summary>
        public ReadRevisionNumberDataRequest(CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(InFeatureReport.Revision_Number, token, retryCount) { }
    }

    /// <summary>
    /// Reply layout after the id: skipped byte, major, skipped byte, minor, compiler options.
    /// </summary>
    class ReadRevisionNumberDataRequestHandler : ReadFeatureReportRequestHandler<RevisionNumberData, ReadRevisionNumberDataRequest>
    {
        public ReadRevisionNumberDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q) { }

        public override bool ParseReadBuffer(ReadRevisionNumberDataRequest request, byte[] data, out RevisionNumberData value)
        {
            value = null;
            var reader = new HidDataBufferReader(data);
            // The reply starts directly with the InFeatureReport id, with no Output prefix.
            if (reader.ReadEnum<InFeatureReport>() != InFeatureReport.Revision_Number) return false;
            value = new RevisionNumberData();
            // One byte before each revision number is passed over, so major and minor come from
            // the second and fourth bytes after the id.
            reader.SkipBytes(1);
            value.MajorRevision = reader.ReadByte();
            reader.SkipBytes(1);
            value.MinorRevision = reader.ReadByte();
            // Compiler options follow as a CompilerState enum.
            value.CompilerOptions = reader.ReadEnum<CompilerState>();
            return true;
        }
    }
    #endregion

    #region AuxiliaryPortData
    class ReadAuxiliaryPortDataRequest : ReadSubIdFeatureReportRequest<AuxiliaryPortData>
    {
        public ReadAuxiliaryPortDataRequest(CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(InFeatureReport.AuxiliaryPort, token, retryCount) { }
    }

    class ReadAuxiliaryPortDataRequestHandler : ReadSubIdFeatureReportRequestHandler<AuxiliaryPortData, ReadAuxiliaryPortDataRequest>
    {
        /// <summary>
        /// Both the read and the write of this block depend on supports.AuxiliaryPortData.
        /// </summary>
        public ReadAuxiliaryPortDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.AuxiliaryPortData) { }

        public override bool FormatWriteBuffer(ReadAuxiliaryPortDataRequest request, out byte[] data)
        {
            data = SubIdRequest.Format(request.ReportType);
            return true;
        }

        public override bool ParseReadBuffer(ReadAuxiliaryPortDataRequest request, byte[] data, out AuxiliaryPortData value)
        {
            value = null;
            if (!SubIdRequest.TryOpen(request.ReportType, data, out var reader)) return false;
            // Two port blocks, then the GPIO enable flag, then three GPIO blocks for Rx, Tx and
            // Sel. This order must stay in step with WriteAuxiliaryPortDataRequestHandler.
            value = new AuxiliaryPortData
            {
                Port1 = ReadPort(reader),
                Port2 = ReadPort(reader),
                GpioEnable = reader.ReadBoolean(),
                GpioRx = ReadGpio(reader),
                GpioTx = ReadGpio(reader),
                GpioSel = ReadGpio(reader),
            };
            return true;
        }

        private static AuxiliaryPort ReadPort(HidDataBufferReader reader)
        {
            // In order: enable flag, function enum, four flags, the custom byte, the parity,
            // stop-bit and data-bit enums, and a 32-bit baud rate.
            return new AuxiliaryPort
            {
                Enable = reader.ReadBoolean(),
                Function = reader.ReadEnum<AuxPortFunction>(),
                TouchFlag = reader.ReadBoolean(),
                ShapeFlag = reader.ReadBoolean(),
                KeepAliveFlag = reader.ReadBoolean(),
                CustomFlag = reader.ReadBoolean(),
                CustomField = reader.ReadByte(),
                Parity = reader.ReadEnum<Parity>(),
                StopBits = reader.ReadEnum<StopBits>(),
                DataBits = reader.ReadEnum<DataBits>(),
                BaudRate = reader.ReadUInt32(),
            };
        }

        private static GpioPort ReadGpio(HidDataBufferReader reader)
        {
            // Three enum fields per GPIO line: function, direction, signal.
            return new GpioPort
            {
                UartFunction = reader.ReadEnum<GpioFunction>(),
                Direction = reader.ReadEnum<GpioDirection>(),
                Signal = reader.ReadEnum<GpioSignal>(),
            };
        }
    }

    class WriteAuxiliaryPortDataRequest : WriteFeatureReportWithAckRequest<AuxiliaryPortData>
    {
        public WriteAuxiliaryPortDataRequest(AuxiliaryPortData data, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(OutFeatureReport.AuxiliaryPort, data, token, retryCount) { }
    }

    class WriteAuxiliaryPortDataRequestHandler : WriteFeatureReportWithAckRequestHandler<AuxiliaryPortData, WriteAuxiliaryPortDataRequest>
    {
        public WriteAuxiliaryPortDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.AuxiliaryPortData) { }

        public override bool FormatWriteBuffer(WriteAuxiliaryPortDataRequest request, out byte[] data)
        {
            var buffer = SubIdRequest.Start(OutFeatureReport.AuxiliaryPort, OutFeatureReport.AuxiliaryPort.GetLength());
            var d = request.Data;
            // Null ports and GPIO lines are sent as new default objects, so every block keeps its
            // place and the device always gets the full layout.
            WritePort(ref buffer, d.Port1 ?? new AuxiliaryPort());
            WritePort(ref buffer, d.Port2 ?? new AuxiliaryPort());
            buffer.WriteBoolean(d.GpioEnable);
            WriteGpio(ref buffer, d.GpioRx ?? new GpioPort());
            WriteGpio(ref buffer, d.GpioTx ?? new GpioPort());
            WriteGpio(ref buffer, d.GpioSel ?? new GpioPort());
            data = buffer.Data;
            return true;
        }

        private static void WritePort(ref HidDataBufferWriter buffer, AuxiliaryPort port)
        {
            // Mirror of ReadPort; a change to one must be made to the other.
            buffer.WriteBoolean(port.Enable);
            buffer.WriteEnum(port.Function);
            buffer.WriteBoolean(port.TouchFlag);
            buffer.WriteBoolean(port.ShapeFlag);
            buffer.WriteBoolean(port.KeepAliveFlag);
            buffer.WriteBoolean(port.CustomFlag);
            buffer.WriteByte(port.CustomField);
            buffer.WriteEnum(port.Parity);
            buffer.WriteEnum(port.StopBits);
            buffer.WriteEnum(port.DataBits);
            // The baud rate is the only 32-bit field in the block.
            buffer.WriteUInt32(port.BaudRate);
        }

        private static void WriteGpio(ref HidDataBufferWriter buffer, GpioPort gpio)
        {
            // Mirror of ReadGpio: function, direction, signal.
            buffer.WriteEnum(gpio.UartFunction);
            buffer.WriteEnum(gpio.Direction);
            buffer.WriteEnum(gpio.Signal);
        }
    }
    #endregion

    #region VirtualButtonData
    /// <summary>
    /// Reads the virtual buttons of one button page; the page id follows the report id in the
    /// request.
    /// </summary>
    class ReadVirtualButtonDataRequest : ReadSubIdFeatureReportRequest<List<VirtualButtonData>>
    {
        public ReadVirtualButtonDataRequest(byte id, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(InFeatureReport.VirtualButton, token, retryCount)
        {
            // The page id is kept for FormatWriteBuffer, which appends it to the query.
            Id = id;
        }

        public byte Id { get; private set; }
    }

    /// <summary>
    /// Buttons travel as a count byte and, per button: id, type, left, top, width, height, value.
    /// </summary>
    class ReadVirtualButtonDataRequestHandler : ReadSubIdFeatureReportRequestHandler<List<VirtualButtonData>, ReadVirtualButtonDataRequest>
    {
        public ReadVirtualButtonDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.VirtualButtonData) { }

        public override bool FormatWriteBuffer(ReadVirtualButtonDataRequest request, out byte[] data)
        {
            // Unlike the other reads, this query carries one byte after the report id, the page
            // id.
            data = SubIdRequest.Format(request.ReportType, request.Id);
            return true;
        }

        public override bool ParseReadBuffer(ReadVirtualButtonDataRequest request, byte[] data, out List<VirtualButtonData> value)
        {
            value = null;
            if (!SubIdRequest.TryOpen(request.ReportType, data, out var reader)) return false;
            // A count of 0 gives an empty list. Otherwise each button takes an id byte, the type
            // enum and five 16-bit values: left, top, width, height and value.
            var count = reader.ReadByte();
            // Sized to count up front, so the loop adds without growing the list.
            value = new List<VirtualButtonData>(count);
            for (int i = 0; i < count; i++)
            {
                value.Add(new VirtualButtonData
                {
                    Id = reader.ReadByte(),
                    Type = reader.ReadEnum<VirtualButtonType>(),
                    Left = reader.ReadUInt16(),
                    Top = reader.ReadUInt16(),
                    Width = reader.ReadUInt16(),
                    Height = reader.ReadUInt16(),
                    Value = reader.ReadUInt16(),
                });
            }
            return true;
        }
    }

    class WriteVirtualButtonDataRequest : WriteFeatureReportWithAckRequest<List<VirtualButtonData>>
    {
        public WriteVirtualButtonDataRequest(List<VirtualButtonData> data, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(OutFeatureReport.VirtualButton, data, token, retryCount) { }
    }

    class WriteVirtualButtonDataRequestHandler : WriteFeatureReportWithAckRequestHandler<List<VirtualButtonData>, WriteVirtualButtonDataRequest>
    {
        public WriteVirtualButtonDataRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.VirtualButtonData) { }

        public override bool FormatWriteBuffer(WriteVirtualButtonDataRequest request, out byte[] data)
        {
            var buffer = SubIdRequest.Start(OutFeatureReport.VirtualButton, OutFeatureReport.VirtualButton.GetLength());
            // The count is a single byte and goes before the buttons so the read loop knows how
            // many follow.
            buffer.WriteByte((byte)request.Data.Count);
            foreach (var button in request.Data)
            {
                // Each button is written in the order the read loop takes it: id, type, then the
                // five 16-bit values.
                buffer.WriteByte(button.Id);
                buffer.WriteEnum(button.Type);
                buffer.WriteUInt16(button.Left);
                buffer.WriteUInt16(button.Top);
                buffer.WriteUInt16(button.Width);
                buffer.WriteUInt16(button.Height);
                buffer.WriteUInt16(button.Value);
            }
            data = buffer.Data;
            return true;
        }
    }
    #endregion

    #region DebugLedData
    class ReadToggleDebugLEDRequest : ReadSubIdFeatureReportRequest<DebugLedData>
    {
        public ReadToggleDebugLEDRequest(CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(InFeatureReport.ToggleDebugLED, token, retryCount) { }
    }

    class ReadToggleDebugLEDRequestHandler : ReadSubIdFeatureReportRequestHandler<DebugLedData, ReadToggleDebugLEDRequest>
    {
        /// <summary>
        /// Both the read and the write of this block depend on supports.DebugLedData.
        /// </summary>
        public ReadToggleDebugLEDRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.DebugLedData) { }

        public override bool FormatWriteBuffer(ReadToggleDebugLEDRequest request, out byte[] data)
        {
            data = SubIdRequest.Format(request.ReportType);
            return true;
        }

        public override bool ParseReadBuffer(ReadToggleDebugLEDRequest request, byte[] data, out DebugLedData value)
        {
            value = null;
            if (!SubIdRequest.TryOpen(request.ReportType, data, out var reader)) return false;
            // The mode enum comes first, then the LED id byte, matching the write order.
            value = new DebugLedData { Mode = reader.ReadEnum<DebugLedMode>(), LedId = reader.ReadByte() };
            return true;
        }
    }

    class WriteToggleDebugLEDRequest : WriteFeatureReportWithAckRequest<DebugLedData>
    {
        public WriteToggleDebugLEDRequest(DebugLedData data, CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(OutFeatureReport.ToggleDebugLED, data, token, retryCount) { }
    }

    class WriteToggleDebugLEDRequestHandler : WriteFeatureReportWithAckRequestHandler<DebugLedData, WriteToggleDebugLEDRequest>
    {
        public WriteToggleDebugLEDRequestHandler(ShadowSenseApiRequestQueue q) : base(q, (supports) => supports.DebugLedData) { }

        public override bool FormatWriteBuffer(WriteToggleDebugLEDRequest request, out byte[] data)
        {
            var buffer = SubIdRequest.Start(OutFeatureReport.ToggleDebugLED, OutFeatureReport.ToggleDebugLED.GetLength());
            // Mode first, then LED id, as the read parser expects.
            buffer.WriteEnum(request.Data.Mode);
            buffer.WriteByte(request.Data.LedId);
            data = buffer.Data;
            return true;
        }
    }
    #endregion
}

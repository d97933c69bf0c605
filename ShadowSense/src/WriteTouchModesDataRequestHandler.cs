/*
 * Builds the TouchModes write report. It packs the mouse mode and the touch, pipe and mouse flags
 * in a fixed order into a buffer sized by OutFeatureReport.TouchModes, which is 15 bytes.
 */
namespace ShadowSense
{
    class WriteTouchModesDataRequestHandler : WriteFeatureReportWithAckRequestHandler<TouchModesData, WriteTouchModesDataRequest>
    {
        public WriteTouchModesDataRequestHandler(ShadowSenseApiRequestQueue q)
            : base(q, (supports) => supports.TouchModesData)
        {
        }

        public override bool FormatWriteBuffer(WriteTouchModesDataRequest request, out byte[] data)
        {
            HidDataBufferWriter buffer = new HidDataBufferWriter(OutFeatureReport.TouchModes.GetLength());
            buffer.WriteEnum(OutFeatureReport.Output);
            buffer.WriteEnum(OutFeatureReport.TouchModes);
            buffer.WriteEnum(request.Data.MouseMode);
            buffer.WriteBoolean(request.Data.WindowsTouchDataEnable);
            buffer.WriteBoolean(request.Data.WindowsTouchPipeEnable);
            buffer.WriteBoolean(request.Data.ShadowSenseTouchDataEnable);
            buffer.WriteBoolean(request.Data.ShadowSenseTouchPipeEnable);
            buffer.WriteBoolean(request.Data.MouseDataEnable);
            buffer.WriteBoolean(request.Data.MousePipeEnable);
            buffer.WriteBoolean(request.Data.MouseRightClickEnable);
            buffer.WriteByte(request.Data.MouseRightClickSensitivity);
            // Sends the deadband in tenths, and the cast drops any fraction: 1.5 becomes 15, and
            // 1.55 also becomes 15.
            buffer.WriteByte((byte)(request.Data.MouseDeadband * 10));
            buffer.WriteBoolean(request.Data.MouseMoveTrackModeEnable);
            // A zero byte precedes the hover threshold, which is appended only when the device
            // supports it and omitted otherwise.
            buffer.WriteByte((byte)0);
            if (Supports.HoverThreshold)
            {
                buffer.WriteByte(request.Data.HoverThreshold);
            }
            data = buffer.Data;
            return true;
        }
    }
}

/*
 * Builds the outgoing feature report that writes a touch transform to the device. The request
 * wraps a TouchTransformData for the TouchTransform report, and the handler, which is tied to the
 * device's TouchTransformData support, serializes it. It writes a header of report bytes, the two
 * mode flags and the orientation, then nine int32 slots. TransformMode decides whether those slots
 * hold scaled gain and offset or the scaled 3x3 matrix, in the layout the touch transform read
 * parser decodes.
 */
namespace ShadowSense
{
    class WriteTouchTransformDataRequest : WriteFeatureReportWithAckRequest<TouchTransformData>
    {
        public WriteTouchTransformDataRequest(TouchTransformData data, System.Threading.CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(OutFeatureReport.TouchTransform, data, token, retryCount)
        {
        }
    }

    class WriteTouchTransformDataRequestHandler : WriteFeatureReportWithAckRequestHandler<TouchTransformData, WriteTouchTransformDataRequest>
    {
        public WriteTouchTransformDataRequestHandler(ShadowSenseApiRequestQueue q)
            : base(q, (supports) => supports.TouchTransformData, 50, 50)
        {
        }

        /// <summary>
        /// Always returns true; data is the finished buffer, sized by the TouchTransform report
        /// length.
        /// </summary>
        public override bool FormatWriteBuffer(WriteTouchTransformDataRequest request, out byte[] data)
        {
            HidDataBufferWriter buffer = new HidDataBufferWriter(OutFeatureReport.TouchTransform.GetLength());
            // Output then TouchTransform, with no SubID byte: unlike the read request, this write
            // does not depend on sub-ID support.
            buffer.WriteEnum(OutFeatureReport.Output);
            buffer.WriteEnum(OutFeatureReport.TouchTransform);
            buffer.WriteBoolean(request.Data.TransformMode);
            buffer.WriteBoolean(request.Data.MacTransformEnable);
            buffer.WriteEnum(request.Data.ScreenOrientation);

            // Slot order must match the parser: gain X, 0, offset X, 0, gain Y, offset Y, 0, 0, 1.
            if (request.Data.TransformMode)
            {
                // The int cast truncates toward zero, so a gain of 1.239 is stored as 123. Values
                // that scale past the int range will not fit.
                buffer.WriteInt32((int)(request.Data.TouchPositionGainX * ShadowSenseDevice.GAIN_MULTIPLIER));
                // The zero slots fill matrix positions that gain/offset mode does not use; the
                // parser reads and discards them.
                buffer.WriteInt32(0);
                buffer.WriteInt32((int)(request.Data.TouchPositionOffsetX * ShadowSenseDevice.OFFSET_MULTIPLIER));
                buffer.WriteInt32(0);
                buffer.WriteInt32((int)(request.Data.TouchPositionGainY * ShadowSenseDevice.GAIN_MULTIPLIER));
                buffer.WriteInt32((int)(request.Data.TouchPositionOffsetY * ShadowSenseDevice.OFFSET_MULTIPLIER));
                buffer.WriteInt32(0);
                buffer.WriteInt32(0);
                // This last slot is a raw 1 and is not scaled; the parser discards it as well.
                buffer.WriteInt32(1);
            }
            else
            {
                // The matrix is scaled by 1e5, so each entry must stay within about ±21474 to fit
                // in an int32.
                buffer.WriteInt32((int)(request.Data.M11 * ShadowSenseDevice.TRANSFORM_MATRIX_MULTIPLIER));
                buffer.WriteInt32((int)(request.Data.M12 * ShadowSenseDevice.TRANSFORM_MATRIX_MULTIPLIER));
                buffer.WriteInt32((int)(request.Data.M13 * ShadowSenseDevice.TRANSFORM_MATRIX_MULTIPLIER));
                buffer.WriteInt32((int)(request.Data.M21 * ShadowSenseDevice.TRANSFORM_MATRIX_MULTIPLIER));
                buffer.WriteInt32((int)(request.Data.M22 * ShadowSenseDevice.TRANSFORM_MATRIX_MULTIPLIER));
                buffer.WriteInt32((int)(request.Data.M23 * ShadowSenseDevice.TRANSFORM_MATRIX_MULTIPLIER));
                buffer.WriteInt32((int)(request.Data.M31 * ShadowSenseDevice.TRANSFORM_MATRIX_MULTIPLIER));
                buffer.WriteInt32((int)(request.Data.M32 * ShadowSenseDevice.TRANSFORM_MATRIX_MULTIPLIER));
                buffer.WriteInt32((int)(request.Data.M33 * ShadowSenseDevice.TRANSFORM_MATRIX_MULTIPLIER));
            }
            data = buffer.Data;
            return true;
        }
    }
}

namespace ShadowSense
{
    class WriteTouchTransformDataRequest : WriteFeatureReportWithAckRequest<TouchTransformData>
    {
        public WriteTouchTransformDataRequest(TouchTransformData data, System.Threading.CancellationToken token, int retryCount = 10)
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

        public override bool FormatWriteBuffer(WriteTouchTransformDataRequest request, out byte[] data)
        {
            HidDataBufferWriter buffer = new HidDataBufferWriter(OutFeatureReport.TouchTransform.GetLength());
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
                buffer.WriteInt32((int)(request.Data.TouchPositionGainX * 100.0f));
                buffer.WriteInt32(0);
                buffer.WriteInt32((int)(request.Data.TouchPositionOffsetX * 10000.0f));
                buffer.WriteInt32(0);
                buffer.WriteInt32((int)(request.Data.TouchPositionGainY * 100.0f));
                buffer.WriteInt32((int)(request.Data.TouchPositionOffsetY * 10000.0f));
                buffer.WriteInt32(0);
                buffer.WriteInt32(0);
                buffer.WriteInt32(1);
            }
            else
            {
                // The matrix is scaled by 1e5, so each entry must stay within about ±21474 to fit
                // in an int32.
                buffer.WriteInt32((int)(request.Data.M11 * 100000.0));
                buffer.WriteInt32((int)(request.Data.M12 * 100000.0));
                buffer.WriteInt32((int)(request.Data.M13 * 100000.0));
                buffer.WriteInt32((int)(request.Data.M21 * 100000.0));
                buffer.WriteInt32((int)(request.Data.M22 * 100000.0));
                buffer.WriteInt32((int)(request.Data.M23 * 100000.0));
                buffer.WriteInt32((int)(request.Data.M31 * 100000.0));
                buffer.WriteInt32((int)(request.Data.M32 * 100000.0));
                buffer.WriteInt32((int)(request.Data.M33 * 100000.0));
            }
            data = buffer.Data;
            return true;
        }
    }
}

/*
 * Reads the device's touch transform. The handler builds a request for the TouchTransform report
 * and decodes the reply into TouchTransformData, which holds either a 3×3 matrix or per-axis gain
 * and offset, chosen by TransformMode. Raw values arrive as 32-bit integers scaled by fixed
 * multipliers and are divided back into fractional numbers.
 */
namespace ShadowSense
{
    public class TouchTransformData
    {
        public bool TransformMode;
        public bool MacTransformEnable;
        public ScreenOrientation ScreenOrientation;

        public double M11;
        public double M12;
        public double M13;
        public double M21;
        public double M22;
        public double M23;
        public double M31;
        public double M32;
        public double M33;

        public float TouchPositionGainX;
        public float TouchPositionOffsetX;
        public float TouchPositionGainY;
        public float TouchPositionOffsetY;
    }

    class ReadTouchTransformDataRequest : ReadSubIdFeatureReportRequest<TouchTransformData>
    {
        public ReadTouchTransformDataRequest(System.Threading.CancellationToken token, int retryCount = ShadowSenseDevice.RETRYCOUNT)
            : base(InFeatureReport.TouchTransform, token, retryCount)
        {
        }
    }

    class ReadTouchTransformDataRequestHandler : ReadSubIdFeatureReportRequestHandler<TouchTransformData, ReadTouchTransformDataRequest>
    {
        /// <summary>
        /// Passes the base a selector for the TouchTransformData member of the supports object.
        /// </summary>
        public ReadTouchTransformDataRequestHandler(ShadowSenseApiRequestQueue q)
            : base(q, (supports) => supports.TouchTransformData)
        {
        }

        /// <summary>
        /// With SubId support the request is Output, SubID, then the report id; without it the
        /// SubID entry is left out. Both paths size the buffer at 64 bytes.
        /// </summary>
        public override bool FormatWriteBuffer(ReadTouchTransformDataRequest request, out byte[] data)
        {
            bool subId = Supports.SubId;
            HidDataBufferWriter buffer = new HidDataBufferWriter(subId ? OutFeatureReport.Output.GetLength() : OutFeatureReport.TouchTransform.GetLength());
            buffer.WriteEnum(OutFeatureReport.Output);
            if (subId)
            {
                buffer.WriteEnum(OutFeatureReport.SubID);
            }
            buffer.WriteEnum(request.ReportType);
            data = buffer.Data;
            return true;
        }

        /// <summary>
        /// Returns false with a null value when the echoed report id differs from the one
        /// requested. The leading enum is read only to move past it.
        /// </summary>
        public override bool ParseReadBuffer(ReadTouchTransformDataRequest request, byte[] data, out TouchTransformData value)
        {
            HidDataBufferReader buffer = new HidDataBufferReader(data);
            buffer.ReadEnum<OutFeatureReport>();
            if (buffer.ReadEnum<InFeatureReport>() == request.ReportType)
            {
                value = new TouchTransformData();
                value.TransformMode = buffer.ReadBoolean();
                value.MacTransformEnable = buffer.ReadBoolean();
                value.ScreenOrientation = buffer.ReadEnum<ScreenOrientation>();

                // Both branches consume nine Int32 slots, so the layout is the same either way.
                // Gain/offset mode keeps slots 1, 3, 5 and 6 and discards the rest, leaving M11
                // through M33 at zero.
                if (value.TransformMode)
                {
                    // A raw value of twice GAIN_MULTIPLIER decodes to a gain of 2.0.
                    value.TouchPositionGainX = (float)buffer.ReadInt32() / ShadowSenseDevice.GAIN_MULTIPLIER;
                    buffer.ReadInt32();
                    value.TouchPositionOffsetX = (float)buffer.ReadInt32() / ShadowSenseDevice.OFFSET_MULTIPLIER;
                    buffer.ReadInt32();
                    value.TouchPositionGainY = (float)buffer.ReadInt32() / ShadowSenseDevice.GAIN_MULTIPLIER;
                    value.TouchPositionOffsetY = (float)buffer.ReadInt32() / ShadowSenseDevice.OFFSET_MULTIPLIER;
                    buffer.ReadInt32();
                    buffer.ReadInt32();
                    buffer.ReadInt32();
                }
                else
                {
                    value.M11 = (float)buffer.ReadInt32() / ShadowSenseDevice.TRANSFORM_MATRIX_MULTIPLIER;
                    value.M12 = (float)buffer.ReadInt32() / ShadowSenseDevice.TRANSFORM_MATRIX_MULTIPLIER;
                    value.M13 = (float)buffer.ReadInt32() / ShadowSenseDevice.TRANSFORM_MATRIX_MULTIPLIER;
                    value.M21 = (float)buffer.ReadInt32() / ShadowSenseDevice.TRANSFORM_MATRIX_MULTIPLIER;
                    value.M22 = (float)buffer.ReadInt32() / ShadowSenseDevice.TRANSFORM_MATRIX_MULTIPLIER;
                    value.M23 = (float)buffer.ReadInt32() / ShadowSenseDevice.TRANSFORM_MATRIX_MULTIPLIER;
                    value.M31 = (float)buffer.ReadInt32() / ShadowSenseDevice.TRANSFORM_MATRIX_MULTIPLIER;
                    value.M32 = (float)buffer.ReadInt32() / ShadowSenseDevice.TRANSFORM_MATRIX_MULTIPLIER;
                    value.M33 = (float)buffer.ReadInt32() / ShadowSenseDevice.TRANSFORM_MATRIX_MULTIPLIER;
                    // Matrix mode reports unit gain and zero offset, so the gain and offset fields
                    // have no effect.
                    value.TouchPositionGainX = 1;
                    value.TouchPositionOffsetX = 0;
                    value.TouchPositionGainY = 1;
                    value.TouchPositionOffsetY = 0;
                }
                return true;
            }

            value = null;
            return false;
        }
    }
}

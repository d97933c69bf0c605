namespace Fennedor.Reactiv.DirectX
{
    // H.264 encoder and decoder setting values used by EncoderConfig, EncoderSpatialLayerConfig
    // and DecoderConfig. Numbers follow the H.264 syntax element values (profile_idc, level_idc,
    // VUI video_format, colour_primaries, transfer_characteristics, matrix_coefficients,
    // aspect_ratio_idc) or the encoder's own option numbering.

    public enum UsageType
    {
        CameraVideoRealTime = 0,
    }

    public enum RateControlMode
    {
        BitrateMode = 1,
    }

    public enum ComplexityMode
    {
        Medium = 1,
    }

    public enum ParameterSetStrategy
    {
        ConstantId = 0,
    }

    public enum ProfileIdc
    {
        Baseline = 66,
    }

    public enum LevelIdc
    {
        Level40 = 40,
    }

    public enum SliceMode
    {
        SizeLimited = 3,
    }

    public enum VideoFormatSPS
    {
        VidFmt_Unspecified = 5,
    }

    public enum ColorPrimaries
    {
        ColorPrimaries_Unspecified = 2,
    }

    public enum TransferCharacteristics
    {
        TransferCharacteristics_Unspecified = 2,
    }

    public enum ColorMatrix
    {
        ColorMatrix_Unspecified = 2,
    }

    public enum SampleAspectRatio
    {
        Unspecified = 0,
    }

    public enum ErrorConcealmentMethod
    {
        Disable = 0,
    }

    public enum VideoBitstreamType
    {
        Avc = 0,
    }
}

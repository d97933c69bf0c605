/*
 * Uint error codes in which every value has 0x1234 in its high 16 bits and a running index in its
 * low 16 bits. Masking a code with 0xFFFF gives its index; for example, Timeout 0x1234_0018 gives
 * 24.
 */
using System;

namespace ShadowSense.Upgrade
{
    public enum DeviceError : uint
    {
        /// <summary>
        /// NoError is not zero, so default(DeviceError) is 0, which is not a declared member.
        /// </summary>
        NoError                          = 0x1234_0000,
        Memory                           = 0x1234_0001,
        BadParameter                     = 0x1234_0002,
        NotImplemented                   = 0x1234_0003,
        EnumFinished                     = 0x1234_0004,
        OpenDriverError                  = 0x1234_0005,
        ErrorDescriptorBuilding          = 0x1234_0006,
        PipeCreationError                = 0x1234_0007,
        PipeResetError                   = 0x1234_0008,
        PipeAbortError                   = 0x1234_0009,
        StringDescriptorError            = 0x1234_000A,
        DriverIsClosed                   = 0x1234_000B,
        VendorRqPb                       = 0x1234_000C,
        ErrorWhileReading                = 0x1234_000D,
        ErrorBeforeReading               = 0x1234_000E,
        ErrorWhileWriting                = 0x1234_000F,
        ErrorBeforeWriting               = 0x1234_0010,
        DeviceResetError                 = 0x1234_0011,
        CantUseUnplugEvent               = 0x1234_0012,
        IncorrectBufferSize              = 0x1234_0013,
        DescriptorNotFound               = 0x1234_0014,
        PipesAreClosed                   = 0x1234_0015,
        PipesAreOpen                     = 0x1234_0016,
        UnexpectedError                  = 0x1234_0017,

        /// <summary>
        /// Timeout, CRCError and Canceled continue the running index after UnexpectedError at 0x17,
        /// so a new code would take 0x1234_001B.
        /// </summary>
        Timeout                          = 0x1234_0018,
        CRCError                         = 0x1234_0019,
        Canceled                         = 0x1234_001A,
    }
}

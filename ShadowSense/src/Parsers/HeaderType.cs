/*
 * Short-backed header codes in which both bytes of each value are equal, for example Size is
 * 0x1B1B.
 */
namespace ShadowSense.Parsers
{
    internal enum HeaderType : short
    {
        Size = 0x1B1B,
        Status = 0x1D1D,
        Setup = 0x1F1F,
        Revision = 0x1A1A,
        WriteAck = 0x2121,
        ReadAck = 0x2020,
        SensorPositions = 0x2D2D,
        ComStatus = 0x2E2E,
    }
}

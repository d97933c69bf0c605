/*
 * Maps output report types to the length the write handlers give DataBufferWriter when building
 * each report.
 */
using System;

namespace ShadowSense
{
    internal static class OutReportExtensions
    {
        public static byte GetLength(this OutputReport report)
        {
            switch (report)
            {
                case OutputReport.DebugAngleData:
                case OutputReport.DebugAngleDataEx:
                case OutputReport.DebugLedData:
                case OutputReport.SpiLoopbackTest:
                    return 63;
                case OutputReport.DebugPlayBackData:
                case OutputReport.DebugClearData:
                    return 3;
                case OutputReport.PBITTest:
                case OutputReport.IBITTest:
                    return 1;
                // Any report type not listed throws, so a new report type needs an entry here
                // before its handler can format a buffer.
                default:
                    throw new Exception("Illegal state");
            }
        }
    }
}

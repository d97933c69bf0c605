/*
 * Gives the byte length of an inbound input report: every listed type and any other value yields
 * 64, so it never throws.
 */
namespace ShadowSense
{
    public static class InputReportExtensions
    {
        public static byte GetLength(this InputReport report)
        {
            switch (report)
            {
                case InputReport.SetupData:
                    return 64;
                case InputReport.CameraData:
                    return 64;
                case InputReport.TouchData:
                    return 64;
            }
            return 64;
        }
    }
}

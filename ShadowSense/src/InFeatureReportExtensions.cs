/*
 * Maps each inbound feature report id to the byte length of its HID buffer, so callers can size
 * reads by report type.
 */
using System;

namespace ShadowSense
{
    public static class InFeatureReportExtensions
    {
        public static byte GetLength(this InFeatureReport report)
        {
            // Revision_Number takes 9 bytes and the calibration and screen-mask reports take 13.
            // Power mode and max contacts take 3, touch modes take 15, and every other listed
            // report takes a full 64.
            switch (report)
            {
                case InFeatureReport.Revision_Number:
                    return 9;
                case InFeatureReport.CalibrationData:
                    return 13;
                case InFeatureReport.CalibrationDataEx:
                    return 13;
                case InFeatureReport.PowerMode:
                    return 3;
                case InFeatureReport.ScreenMask:
                    return 13;
                case InFeatureReport.MaxContacts:
                    return 3;
                case InFeatureReport.TouchModes:
                    return 15;
                case InFeatureReport.Stylus:
                    return 64;
                case InFeatureReport.TouchTransform:
                    return 64;
                case InFeatureReport.RegionsMask:
                    return 64;
                case InFeatureReport.Water:
                    return 64;
                case InFeatureReport.StylusShadows:
                    return 64;
                case InFeatureReport.Input:
                    return 64;
                case InFeatureReport.AuxiliaryPort:
                    return 64;
                case InFeatureReport.VirtualButton:
                    return 64;
                case InFeatureReport.Serial:
                    return 64;
                case InFeatureReport.ToggleDebugLED:
                    return 64;
                case InFeatureReport.ComPassThrough:
                    return 64;
            }

            // Any value not listed above, such as an integer cast to the enum, throws a plain
            // Exception instead of returning a default length.
            throw new Exception("Illegal state");
        }
    }
}

using System;
using System.Linq;

namespace ShadowSense
{
    public static class OutFeatureReportExtensions
    {
        /// <summary>
        /// Gives the output report buffer size in bytes. The writers size their buffers from this,
        /// so a wrong value truncates or pads the report.
        /// </summary>
        public static byte GetLength(this OutFeatureReport report)
        {
            switch (report)
            {
                // Device configuration
                case OutFeatureReport.Configuration:
                    return 4;

                // Set the calibration Data for high precision calibration
                case OutFeatureReport.CalibrationDataEx:
                    return 13;

                // Set the calibration Data
                case OutFeatureReport.CalibrationData:
                    return 13;

                // Set the power mode
                case OutFeatureReport.SetPowerMode:
                    return 3;

                //
                // This is for setting the "touch mask" used by the camera, which is a rectangular area set by four points are all adjusted to a uniform size.
                //
                case OutFeatureReport.ScreenMask:
                    return 13;

                // 
                // This is a generic setup for different DLLs to specifiy who is enabled:  touch, mouse, windows touch
                //
                case OutFeatureReport.Setup:
                    return 2;

                //
                // This is for resetting the calibration, deleting the file from storage
                //
                case OutFeatureReport.ResetCalibration:
                    return 2;

                // This is for setting the touch modes used
                case OutFeatureReport.TouchModes:
                    return 15;

                // The generic Output report is 64 bytes, which is why sub-ID requests size their
                // buffer from it.
                case OutFeatureReport.Output:
                    return 64;

                // This is for setting data to the serial port on the back
                case OutFeatureReport.AuxiliaryPort:
                    return 64;

                case OutFeatureReport.UsbMirror:
                    return 64;

                case OutFeatureReport.VirtualButton:
                    return 64;

                case OutFeatureReport.DFU:
                    return 64;

                // This is for setting the stylus mode
                case OutFeatureReport.Stylus:
                    return 64;

                // This is for setting the exclusion regions, used for preventing cameras in certain regions from reporting data, for solving interference issues.
                case OutFeatureReport.RegionsMask:
                    return 64;

                // This is for setting the StylusShadows mode
                case OutFeatureReport.StylusShadows:
                    return 64;

                // This is for setting the Water mode
                case OutFeatureReport.Water:
                    return 64;

                // This is for requesting a specific info report, by providing the id of the needed report
                case OutFeatureReport.SubID:
                    return 64;

                // This is for sending data to the serial ports of devices
                case OutFeatureReport.Serial:
                    return 64;

                // This is for sending/receiving the COMPassthrough command, which enables passing communication to the serial ports on the board
                case OutFeatureReport.ComPassThrough:
                    return 64;

                // This is for setting the transforms
                case OutFeatureReport.TouchTransform:
                    return 64;

                // This is for rebooting the device
                case OutFeatureReport.Reboot:
                    return 2;

                // This is for toggling the debug LED
                case OutFeatureReport.ToggleDebugLED:
                    return 64;
            }
            // An OutFeatureReport value with no case above throws instead of returning a zero
            // length.
            throw new Exception("Illegal state");
        }
    }
}

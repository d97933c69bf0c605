using System;

namespace ShadowSense
{
    /// <summary>
    /// a collection of extensions for the Power Mode enumeration
    /// </summary>
    public static class PowerModeExtensions
    {
        /// <summary>
        /// retrieves the description of a power mode
        /// </summary>
        public static string GetDescription( this DevicePowerMode id )
        {
            // Only the three listed modes are supported; any other value throws.
            switch ( id )
            {
                case DevicePowerMode.Active:
                    return "Power is in active mode";

                case DevicePowerMode.Idle:
                    return "Device is operating in idle mode";

                case DevicePowerMode.Sleep:
                    return "Device is in hibernation mode";
            }

            throw new Exception( "Illegal state" );
        }
    }
}

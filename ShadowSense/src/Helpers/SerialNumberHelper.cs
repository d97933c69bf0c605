using ShadowSense;
using System;
using System.Linq;


namespace ShadowSense.Helpers
{
    /// <summary>
    /// Serial number helper
    /// </summary>
    internal static class SerialNumberHelper
    {
        /// <summary>
        /// Throws on null. An empty string returns false, because the loop never runs.
        /// </summary>
        public static bool CheckIfSerialNumberDefault(string serialNumToCheck)
        {
            return CheckIfSerialNumberDefault(serialNumToCheck.ToCharArray(), serialNumToCheck.Length);
        }

        /// <summary>
        /// Returns true if any of the first numberCharacterInArray characters is not a letter,
        /// digit, '-' or '_'. Only alphanumeric text with dashes and underscores counts as not
        /// default. The count must not exceed the array length, or indexing throws.
        /// </summary>
        public static bool CheckIfSerialNumberDefault(char[] serialNumToCheck, int numberCharacterInArray)
        {
            bool allValidCharacters = true;
            // Check for valid characters (alphanumeric) for each character
            for(int charIndex = 0; charIndex < numberCharacterInArray; charIndex++)
            {
                // Char.IsLetterOrDigit accepts Unicode letters and digits as well as ASCII.
                if((!Char.IsLetterOrDigit(serialNumToCheck[charIndex])) && (serialNumToCheck[charIndex] != '-') && (serialNumToCheck[charIndex] != '_'))
                {
                    allValidCharacters = false;
                    // Stops at the first character that fails, since the result is already known.
                    break;
                }
            }

            // The result is inverted: a string with every character valid returns false.
            return !allValidCharacters;
        }
    }
}

namespace ShadowSense
{
    /// <summary>
    /// OutputReport provides a list of possible output reports.
    /// </summary>
    internal enum OutputReport : byte
    {
        /// <summary>
        /// Report ID to set debug angle data
        /// </summary>
        DebugAngleData          = 52, // 0x34

        /// <summary>
        /// Report ID to set debug extended angle data
        /// </summary>
        DebugAngleDataEx        = 53, // 0x35

        /// <summary>
        /// Report ID to set debug LED data
        /// </summary>
        DebugLedData            = 54, // 0x36

        /// <summary>
        /// Report to play back screen configuration save from the device
        /// </summary>
        DebugPlayBackData       = 55, // 0x37

        /// <summary>
        /// Report to clear the user data from device,
        /// </summary>
        DebugClearData          = 56, // 0x38

        /// <summary>
        /// Report to test SPI Loopback 
        /// </summary>
        SpiLoopbackTest         = 57, // 0x39

        /// <summary>
        /// Report ID for Power Up BIT Test
        /// </summary>
        PBITTest = 233, // 0xE9    0xe9

        /// <summary>
        /// Report ID for BIT Intiation Test
        /// </summary>
        IBITTest = 234, // 0xEA    0xea,
    }

    /// <summary>
    /// Baud Rates available to UART ShadowSense device.
    /// </summary>
    public enum BaudRates : uint
    {
        /// <summary>
        /// Serial port speed option 1
        /// </summary>
        Baud2400 = 2400,

        /// <summary>
        /// Serial port speed option 2
        /// </summary>
        Baud4800 = 4800,

        /// <summary>
        /// Serial port speed option 3
        /// </summary>
        Baud9600 = 9600,

        /// <summary>
        /// Serial port speed option 4
        /// </summary>
        Baud14400 = 14400,

        /// <summary>
        /// Serial port speed option 5
        /// </summary>
        Baud19200 = 19200,

        /// <summary>
        /// Serial port speed option 6
        /// </summary>
        Baud38400 = 38400,

        /// <summary>
        /// Serial port speed option 7
        /// </summary>
        Baud57600 = 57600,

        /// <summary>
        /// Serial port speed option 8
        /// </summary>
        Baud115200 = 115200,

        /// <summary>
        /// Serial port speed option 9
        /// </summary>
        Baud128000 = 128000,

        /// <summary>
        /// Serial port speed option 10
        /// </summary>
        Baud230400 = 230400,

        /// <summary>
        /// Serial port speed option 11
        /// </summary>
        Baud256000 = 256000,

        /// <summary>
        /// Serial port speed option 12
        /// </summary>
        Baud460800 = 460800,

        /// <summary>
        /// Serial port speed option 13
        /// </summary>
        Baud921600 = 921600,

        /// <summary>
        /// Serial port speed option 14
        /// </summary>
        Baud1152000 = 1152000,

        /// <summary>
        /// Serial port speed option 15
        /// </summary>
        Baud1382400 = 1382400,
    }

    /// <summary>
    /// Connection types able to be accessed by a ShadowSense device.  This setting is configured for the
    /// primary and secondary ShadowSense devices. 
    /// </summary>
    public enum ConnectionType : byte
    {
        /// <summary>
        /// This connection is over HID
        /// </summary>
        HID = 0,

        /// <summary>
        /// This connection is over UART
        /// </summary>
        UART = 1,

        /// <summary>
        /// This connection is over the UB-100 USB bridge (HID reports).
        /// </summary>
        UB_100 = 2,
    }

    /// <summary>
    /// BIT exceptions that may be reported by the device after PBIT/IBIT test.
    /// </summary>
    public enum BITExceptionTypes : ushort
    {
        /// <summary>
        /// HardFault caused by an unexpected jump to the HardFault interrupt handler.
        /// </summary>
        HardFault = (0x01),

        /// <summary>
        /// Memory management fault.
        /// </summary>
        MemManageFault = (0x02),

        /// <summary>
        /// BusFault raised when a memory other than Flash/SRAM/Peripheral is accessed.
        /// </summary>
        BusFault = (0x04),

        /// <summary>
        /// UsageFault caused by not allowed CPU instruction (i.e. undefined, unaligned, invalid)
        /// </summary>
        UsageFault = (0x08),
    }

    /// <summary>
    /// Method used to apply the touch trust score.
    /// </summary>
    public enum TouchConfidenceDirectionality : byte
    {
        /// <summary>
        /// Apply single direction to the touch detection and trust score.
        /// </summary>
        BlobsFromOneDirection = 0,

        /// <summary>
        /// Apply blobs from all directions for trust score.
        /// </summary>
        BlobsFromBothDirection = 1,
    }

    /// <summary>
    /// Checksum types that can be used for messaging over the serial port.
    /// </summary>
    public enum CheckSumType : byte
    {
        /// <summary>
        /// Cyclic redundancy check (CRC) - 32 byte
        /// </summary>
        CRC = 0,

        /// <summary>
        /// Xor checksum 
        /// </summary>
        XOR = 1,

        /// <summary>
        /// Sum checksum
        /// </summary>
        SUM = 2,
    }
}

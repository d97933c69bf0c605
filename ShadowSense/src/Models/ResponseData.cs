using System.Collections.Generic;

namespace ShadowSense.Models
{
    /// <summary>
    /// Generic HID response packet
    /// </summary>
    public class ResponseData
    {
        /// <summary>
        /// Data of the packet
        /// </summary>
        public List<byte> Payload;

        /// <summary>
        /// Default constructor
        /// </summary>
        public ResponseData()
        {
            // Length is still 0 here because property initializers have not run yet, so the list
            // starts with capacity 0 whatever Length is set to later.
            Payload = new List<byte>(Length);
        }

        /// <summary>
        /// Type of the packet
        /// </summary>
        public ComPassThroughPacketType Type { get; set; }

        /// <summary>
        /// Length of the packet
        /// </summary>
        public byte Length { get; set; }
    }
}

using System;

namespace ShadowSense.Upgrade
{
    /// <summary>
    /// Settings for a control pipe transfer. The field widths follow the comments on each field.
    /// </summary>
    internal struct CNTRPIPE_RQ
    {
        /// <summary>
        /// Request code, 16 bits wide.
        /// </summary>
        public ushort Function;       // standard device request
        /// <summary>
        /// Direction of transfer, 32 bits wide.
        /// </summary>
        public uint Direction;        // direction of transfer
        public byte Request;          // specific device request
        public ushort Value;          // request specific value
        public ushort Index;          // request specific index
        /// <summary>
        /// Buffer length for the request, 32 bits wide.
        /// </summary>
        public uint Length;           // request specific buffer length
    }
}

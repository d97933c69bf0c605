using System;
using System.Collections.Generic;
using System.Linq;

namespace ShadowSense.Models
{
    /// <summary>
    /// Holds the address, requested size and returned blocks for one memory peek or poke.
    /// </summary>
    public class PeekPokeMemoryData
    {
        #region Constructors
        public PeekPokeMemoryData()
        {
            // Starts empty, never null. Each entry is one returned byte block.
            MemoryByteList = new List<byte[]>();
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Memory address to start peek/poke.
        /// </summary>
        public uint Address { get; set; }

        /// <summary>
        /// Number of bytes requested for peek/poke.
        /// </summary>
        public byte MemoryByteListSize { get; set; }

        /// <summary>
        /// List of memory values returned from peek/poke.
        /// </summary>
        public List<byte[]> MemoryByteList { get; set; }
        #endregion
    }
}

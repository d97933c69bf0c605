/*
 * Names a stylus and its area limits, serialized as five attributes on an element of type name
 * Stylus. Clone copies each value into a new instance, and the ICloneable version returns the same
 * copy as object.
 */
using System;
using System.Xml.Serialization;

namespace ShadowSense.Models
{
    [Serializable]
    [XmlType ("Stylus")]
    public class StylusSettings : ICloneable
    {
        public StylusSettings ( )
        {
        }

        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// The area limits are unsigned 16-bit, so XML values must lie between 0 and 65535; a
        /// negative or larger attribute value makes deserialization fail.
        /// </summary>
        [XmlAttribute]
        public ushort StylusMaxArea { get; set;}

        [XmlAttribute]
        public ushort StylusMinArea { get; set;}

        [XmlAttribute]
        public UInt16 StylusShadowMaxArea { get; set; }

        [XmlAttribute]
        public ushort StylusShadowMinArea { get; set;}

        public StylusSettings Clone ( )
        {
            return new StylusSettings ( )
            {
                Name = this.Name,
                StylusMaxArea = this.StylusMaxArea,
                StylusMinArea = this.StylusMinArea,
                StylusShadowMaxArea = this.StylusShadowMaxArea,
                StylusShadowMinArea = this.StylusShadowMinArea,
            };
        }

        #region ICloneable Members

        object ICloneable.Clone ( )
        {
            return this.Clone ( );
        }

        #endregion
    }
}

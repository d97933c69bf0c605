/*
 * Holds a named set of four unsigned 16-bit eraser area limits, written as XML attributes of an
 * element typed Eraser. A typed Clone copies it field by field, and the ICloneable implementation
 * forwards to that Clone.
 */
using System;
using System.Xml.Serialization;

namespace ShadowSense.Models
{
    /// <summary>
    /// Serializable structure describing the eraser settings
    /// </summary>
    [Serializable]
    [XmlType("Eraser")]
    public class EraserSettings : ICloneable
    {
        #region ----( EXPORTED DATA MEMBERS ]-----

        /// <summary>
        /// User friendly name of the eraser settings
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public ushort EraserMaxArea { get; set; }

        [XmlAttribute]
        public ushort EraserMinArea { get; set; }

        [XmlAttribute]
        public ushort EraserShadowMaxArea { get; set; }

        [XmlAttribute]
        public ushort EraserShadowMinArea { get; set; }

        #endregion

        public EraserSettings()
        {
        }

        /// <summary>
        /// Builds a new instance with all five properties copied. The four limits are value types,
        /// and Name shares the same string reference.
        /// </summary>
        public EraserSettings Clone()
        {
            return new EraserSettings
            {
                Name = Name,
                EraserMaxArea = EraserMaxArea,
                EraserMinArea = EraserMinArea,
                EraserShadowMaxArea = EraserShadowMaxArea,
                EraserShadowMinArea = EraserShadowMinArea,
            };
        }

        object ICloneable.Clone()
        {
            return Clone();
        }
    }
}

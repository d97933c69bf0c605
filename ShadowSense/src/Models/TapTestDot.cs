/*
 * One tap-test target, given by X, Y, Width and Height, serialized as attributes of an element
 * typed Dot. A containing member can rename the element, as TapTestSettings does with TapTestDot.
 * Clone copies the four values into a new instance.
 */
using System;
using System.Xml.Serialization;

namespace ShadowSense.Models
{
    [Serializable]
    [XmlType ("Dot")]
    public class TapTestDot : ICloneable
    {
        public TapTestDot ( )
        {
        }

        [XmlAttribute]
        public double X { get; set; }

        [XmlAttribute]
        public double Y { get; set; }

        [XmlAttribute]
        public double Width { get; set; }

        [XmlAttribute]
        public double Height { get; set; }

        public TapTestDot Clone ( )
        {
            return new TapTestDot ( )
            {
                X = this.X,
                Y = this.Y,
                Width = this.Width,
                Height = this.Height,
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

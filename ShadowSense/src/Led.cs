using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace ShadowSense
{
    /// <summary>
    /// Simple structure representing an LED with its value and ID
    /// </summary>
    [Serializable]
    public class Led
    {
        /// <summary>
        /// Min and Max default to the full int range, so a fresh LED has no bound on its value.
        /// </summary>
        public Led()
        {
            Min = Int32.MinValue;
            Max = Int32.MaxValue;
        }

        /// <summary>
        /// Standard constructor
        /// </summary>
        public Led( int id, int value, bool visibility )
            : this()
        {
            Id = id;
            Value = value;
            Visibility = visibility;
        }

        /// <summary>
        /// LED Identifier
        /// </summary>
        [XmlAttribute( "Id" )]
        public int Id {get; set;}

        /// <summary>
        /// LED Value
        /// </summary>
        [XmlAttribute( "Value" )]
        public int Value {get; set;}

        /// <summary>
        /// minimum value
        /// </summary>
        [XmlAttribute( "Min" )]
        public int Min {get; set;}

        /// <summary>
        /// maximum value
        /// </summary>
        [XmlAttribute( "Max" )]
        public int Max {get; set;}

        /// <summary>
        /// gets or sets the visibility of this LED
        /// </summary>
        [XmlAttribute( "Visible" )]
        [JsonProperty( "Visible" )]
        public bool Visibility {get; set;}
    }
}

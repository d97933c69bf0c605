/*
 * Holds a version and a slave count for XML and JSON. The version lives as a ShadowSenseVersion
 * but is written and read only as a string attribute through VersionNumberString, and SlavesNumber
 * is a plain XML attribute. Clone builds a new Slaves that shares the same VersionNumber value
 * rather than constructing a new version.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;


namespace ShadowSense.Models
{
    [Serializable]
    [XmlType("Slaves")]
    public class Slaves : ICloneable
    {
        public Slaves( )
        {
        }

        [XmlIgnore]
        [JsonIgnore]
        public ShadowSenseVersion VersionNumber { get; set; }

        [XmlAttribute("VersionNumber")]
        [JsonProperty("VersionNumber")]
        public string VersionNumberString
        {
            // Serializers go through this property alone. Reading formats the version with
            // ToString, and writing parses the text by constructing a new ShadowSenseVersion from
            // it.
            get { return (VersionNumber.ToString ()); }
            set { VersionNumber = new ShadowSenseVersion (value); }
        }

        
        [XmlAttribute]
        public int SlavesNumber { get; set; }

        public Slaves Clone()
        {
            return new Slaves()
            {
                VersionNumber = this.VersionNumber,
                SlavesNumber = this.SlavesNumber,
            };
        }

        #region ICloneable Members

        object ICloneable.Clone ( )
        {
            return ( this.Clone ( ) );
        }

        #endregion
    }
}

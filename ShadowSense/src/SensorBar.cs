namespace ShadowSense
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using Newtonsoft.Json;
    using ShadowSense.Models;

    /// <summary>
    /// SensorBar class that stores information about a single ShadowSense sensor bar including version, cameras, and LEDs
    /// </summary>
    [Serializable]
    public class SensorBar
    {
        List<Camera> cameras = new List<Camera>();

        /// <summary>
        /// standard constructor
        /// </summary>
        public SensorBar()
        {
            // Version is never null here, because the Revision getter calls ToString on it.
            Id = 0;
            Version = new ShadowSenseVersion();
        }

        /// <summary>
        /// standard constructor
        /// </summary>
        public SensorBar( int id )
        {
            Id = id;
            Version = new ShadowSenseVersion();
        }

        /// <summary>
        /// Status of sensor bar
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public byte Status { get; set; }

        /// <summary>
        /// Identifier of sensor bar
        /// </summary>
        [XmlAttribute( "Id" )]
        public int Id { get; set; }

        /// <summary>
        /// ShadowSense device version
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public ShadowSenseVersion Version { get; set; }

        /// <summary>
        /// string representation of version
        /// </summary>
        [XmlAttribute( "Revision" )]
        public string Revision
        {
            get{ return this.Version.ToString(); }
            // Setting Revision replaces Version, so XML deserialization restores the version
            // through this string.
            set{ this.Version = new ShadowSenseVersion( value ); }
        }

        /// <summary>
        /// All camera objects associated with this sensor bar
        /// </summary>
        [XmlElement( "Camera" )]
        public List<Camera> Cameras
        {
            get { return cameras; }
        }

        /// <summary>
        /// Gets a camera object from this sensor bar specified by unique ID
        /// </summary>
        public Camera GetCameraById( int id )
        {
            // Returns the first camera with a matching id, or null when the bar has none.
            foreach ( Camera camera in this.Cameras )
            {
                if ( id == camera.Id )
                {
                    return camera;
                }
            }

            return null;
        }
    }
}

/*
 * Describes a device as the root "Device" element: its type, revision, serial number, LED and
 * camera counts, screen size and the list of sensor bars. Camera lookup runs through the sensor
 * bars, asking each one in turn. The revision is stored as a ShadowSenseVersion but is written and
 * read as a string attribute.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ShadowSense.Models;

[Serializable]
[XmlRoot("Device", Namespace = "urn:mtdiagnostic_app", IsNullable = true)]
public class DeviceMediaConfiguration
{
    [XmlAttribute]
    public string Type { get; set; }
    [XmlIgnore, JsonIgnoreAttribute] public ShadowSenseVersion Version { get; set; }
    [XmlAttribute("Revision")]
    public string Revision { get => this.Version.ToString(); set => this.Version = new ShadowSenseVersion(value); }
    [XmlAttribute("SN")]
    public string Serial { get; set; }
    [XmlAttribute]
    public int Rows { get; set; }
    [XmlAttribute]
    public int Columns { get; set; }
    [XmlAttribute]
    public int VerticalLeds { get; set; }
    [XmlAttribute]
    public int HorizontalLeds { get; set; }
    [XmlAttribute, JsonProperty]
    public int CornerLeds { get; set; }
    [XmlAttribute]
    public int CamerasPerSensorBar { get; set; }
    [XmlAttribute]
    public VisibilityUsage VisibilityUsage { get; set; }
    [XmlAttribute]
    public LedBarOrientation LEDOrientation { get; set; }
    [XmlAttribute]
    public int ScreenWidth { get; set; }
    [XmlAttribute]
    public int ScreenHeight { get; set; }
    [XmlElement("SensorBar")]
    public List<SensorBar> SensorBars { get; set; }

    /// <summary>
    /// XmlSerializer runs this constructor before it applies attributes, so any attribute missing
    /// from the input keeps these defaults.
    /// </summary>
    public DeviceMediaConfiguration()
    {
        this.Version = new ShadowSenseVersion();
        this.VisibilityUsage = VisibilityUsage.File;
        this.LEDOrientation = LedBarOrientation.Clockwise;
    }

    /// <summary>
    /// Returns the first match in SensorBars list order, or null if no bar has the id; SensorBars
    /// must be non-null, or the foreach throws.
    /// </summary>
    public Camera GetCameraById(int id)
    {
        Camera camera1 = (Camera)null;
        foreach (SensorBar sensorBar in (IEnumerable<SensorBar>)this.SensorBars)
        {
            camera1 = sensorBar.GetCameraById(id);
            if (camera1 != null)
                return camera1;
        }
        return (Camera)null;
    }
}

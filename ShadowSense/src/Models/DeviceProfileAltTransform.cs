/*
 * Holds an optional offset and gain for each axis, where null means the value is not set, as
 * opposed to zero. Unset values are left out of both XML and JSON output, so only the entries that
 * were set get written. Cloning copies each nullable value, so a field that is unset stays unset
 * in the copy.
 */
using Newtonsoft.Json;
using System;
using System.Xml.Serialization;

namespace ShadowSense.Models;

[Serializable]
public class DeviceProfileAltTransform : ICloneable
{
    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public float? OffsetX { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public float? OffsetY { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public float? GainX { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public float? GainY { get; set; }

    /// <summary>
    /// True when at least one of the four values is set, so a partial transform still counts as
    /// present.
    /// </summary>
    [XmlIgnore, JsonIgnore]
    public bool HasValue => this.OffsetX.HasValue || this.OffsetY.HasValue || this.GainX.HasValue || this.GainY.HasValue;

    public DeviceProfileAltTransform Clone()
    {
        return new DeviceProfileAltTransform()
        {
            OffsetX = this.OffsetX,
            OffsetY = this.OffsetY,
            GainX = this.GainX,
            GainY = this.GainY,
        };
    }
    object ICloneable.Clone() { return this.Clone(); }
    /// <summary>
    /// These ShouldSerialize/Reset pairs follow the name-based pattern that XmlSerializer and
    /// Json.NET look up, so a null field is omitted from output instead of being written as a nil
    /// element.
    /// </summary>
    public bool ShouldSerializeOffsetX() => this.OffsetX.HasValue;
    public void ResetOffsetX() => this.OffsetX = new float?();
    public bool ShouldSerializeOffsetY() => this.OffsetY.HasValue;
    public void ResetOffsetY() => this.OffsetY = new float?();
    public bool ShouldSerializeGainX() => this.GainX.HasValue;
    public void ResetGainX() => this.GainX = new float?();
    public bool ShouldSerializeGainY() => this.GainY.HasValue;
    public void ResetGainY() => this.GainY = new float?();
}

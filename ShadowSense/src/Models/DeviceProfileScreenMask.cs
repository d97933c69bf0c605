/*
 * Holds optional top, left, bottom and right values for a screen mask, each null when not set.
 * Only the edges that are set are written to XML or JSON. Clone keeps each edge set or unset as it
 * was in the source.
 */
namespace ShadowSense.Models;
using Newtonsoft.Json;
using System;
using System.Xml.Serialization;

[Serializable]
public class DeviceProfileScreenMask : ICloneable
{
    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? Top { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? Left { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? Bottom { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? Right { get; set; }

    /// <summary>
    /// True when any single edge is set, so a mask that gives only Top still counts as present.
    /// </summary>
    [XmlIgnore, JsonIgnore]
    public bool HasValue => this.Top.HasValue || this.Left.HasValue || this.Bottom.HasValue || this.Right.HasValue;

    public DeviceProfileScreenMask Clone()
    {
        return new DeviceProfileScreenMask()
        {
            Top = this.Top,
            Left = this.Left,
            Bottom = this.Bottom,
            Right = this.Right,
        };
    }
    object ICloneable.Clone() { return this.Clone(); }
    /// <summary>
    /// Each ShouldSerialize/Reset pair is found by name by the serializers, so a null edge is left
    /// out of output, and resetting it makes it unset again.
    /// </summary>
    public bool ShouldSerializeTop() => this.Top.HasValue;
    public void ResetTop() => this.Top = new double?();
    public bool ShouldSerializeLeft() => this.Left.HasValue;
    public void ResetLeft() => this.Left = new double?();
    public bool ShouldSerializeBottom() => this.Bottom.HasValue;
    public void ResetBottom() => this.Bottom = new double?();
    public bool ShouldSerializeRight() => this.Right.HasValue;
    public void ResetRight() => this.Right = new double?();
}

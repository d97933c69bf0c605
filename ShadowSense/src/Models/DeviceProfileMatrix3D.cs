/*
 * Holds a 3×3 grid of optional double entries, M11 through M33 by row and column. Each entry may
 * be null on its own, which means unset rather than zero. Only the entries that are set are
 * written to XML or JSON, and reading input with some entries missing leaves those entries null.
 * Clone gives an independent copy with the same pattern of set and unset entries.
 */
namespace ShadowSense.Models;
using Newtonsoft.Json;
using System;
using System.Xml.Serialization;

[Serializable]
public class DeviceProfileMatrix3D : ICloneable
{
    /// <summary>
    /// IsNullable allows an explicit nil XML element to read back as null, and the JSON setting
    /// drops null entries from JSON output.
    /// </summary>
    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? M11 { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? M12 { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? M13 { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? M21 { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? M22 { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? M23 { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? M31 { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? M32 { get; set; }

    [XmlElement(IsNullable = true), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? M33 { get; set; }

    /// <summary>
    /// True if any one of the nine entries is set, so a matrix with only M11 set still counts as
    /// having a value.
    /// </summary>
    [XmlIgnore, JsonIgnore]
    public bool HasValue => this.M11.HasValue || this.M12.HasValue || this.M13.HasValue || this.M21.HasValue || this.M22.HasValue || this.M23.HasValue || this.M31.HasValue || this.M32.HasValue || this.M33.HasValue;

    /// <summary>
    /// The entries are nullable value types, so each assignment copies the value, and later edits
    /// to the clone do not affect the source.
    /// </summary>
    public DeviceProfileMatrix3D Clone()
    {
        return new DeviceProfileMatrix3D()
        {
            M11 = this.M11,
            M12 = this.M12,
            M13 = this.M13,
            M21 = this.M21,
            M22 = this.M22,
            M23 = this.M23,
            M31 = this.M31,
            M32 = this.M32,
            M33 = this.M33,
        };
    }
    object ICloneable.Clone() { return this.Clone(); }
    /// <summary>
    /// Each ShouldSerialize method returns false for a null entry, so XmlSerializer and Json.NET
    /// skip that element; each Reset method puts the entry back to null.
    /// </summary>
    public bool ShouldSerializeM11() => this.M11.HasValue;
    public void ResetM11() => this.M11 = new double?();
    public bool ShouldSerializeM12() => this.M12.HasValue;
    public void ResetM12() => this.M12 = new double?();
    public bool ShouldSerializeM13() => this.M13.HasValue;
    public void ResetM13() => this.M13 = new double?();
    public bool ShouldSerializeM21() => this.M21.HasValue;
    public void ResetM21() => this.M21 = new double?();
    public bool ShouldSerializeM22() => this.M22.HasValue;
    public void ResetM22() => this.M22 = new double?();
    public bool ShouldSerializeM23() => this.M23.HasValue;
    public void ResetM23() => this.M23 = new double?();
    public bool ShouldSerializeM31() => this.M31.HasValue;
    public void ResetM31() => this.M31 = new double?();
    public bool ShouldSerializeM32() => this.M32.HasValue;
    public void ResetM32() => this.M32 = new double?();
    public bool ShouldSerializeM33() => this.M33.HasValue;
    public void ResetM33() => this.M33 = new double?();
}

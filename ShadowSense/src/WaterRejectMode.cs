/*
 * XmlEnum attributes serialize each mode as its numeric text; for example, Auto is written as "1".
 */
using System.Xml.Serialization;

namespace ShadowSense
{
    /// <summary>
    /// Water Reject Modes
    /// </summary>
    public enum WaterRejectMode : byte
    {
        [XmlEnum("0")]
        Disabled = 0x00,
        [XmlEnum("1")]
        Auto = 0x01,
        [XmlEnum("2")]
        Enabled = 0x02,
    }
}

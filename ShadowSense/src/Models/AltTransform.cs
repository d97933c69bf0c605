/*
 * Holds a per-axis float offset and gain, defaulting to zero offset and unit gain, and copies all
 * four values into a new instance when cloned.
 */
using System;

namespace ShadowSense.Models;
public class AltTransform : ICloneable
{
    public float OffsetX { get; set; }
    public float OffsetY { get; set; }
    public float GainX { get; set; } = 1;
    public float GainY { get; set; } = 1;
    public AltTransform Clone()
    {
        return new AltTransform() { OffsetX = OffsetX, OffsetY = OffsetY, GainX = GainX, GainY = GainY };
    }
    object ICloneable.Clone() { return this.Clone(); }
}

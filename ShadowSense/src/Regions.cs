/*
 * Flags enum where each region is one bit, so Region1 | Region3 gives 5.
 */
using System;

namespace ShadowSense
{
    [Flags]
    public enum Regions : byte
    {
        None = 0,
        Region1 = 1,
        Region2 = 2,
        Region3 = 4,
        Region4 = 8,
    }
}

/*
 * Serializable profile names numbered from zero, with Default being 0.
 */
using System;

namespace ShadowSense.Models
{
    [Serializable]
    public enum DeviceProfileName : byte
    {
        Default,
        WhiteBoard,
        DigitalSignage,
    }
}

/*
 * Carries one LED delta record with its ids, tick and counts. The constructor starts LedDelta as
 * an empty list, so the list is not null unless it is reassigned.
 */
using System;
using System.Collections.Generic;

namespace ShadowSense.Models
{
    public class ShadowSenseLedDelta
    {

        public ShadowSenseLedDelta()
        {
            LedDelta = new List<UInt16>();
        }

        public int SensorId { get; set; }
        public int SyncId { get; set; }
        public int Tick { get; set; }
        public int NumLeds { get; set; }
        public int NumLedVert { get; set; }
        public List<UInt16> LedDelta { get; set; }
    }
}

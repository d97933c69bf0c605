/*
 * Holds one angle packet: sync id, tick, screen size, packets left and a list of sensors kept in
 * ascending SensorId order. GetSensor does a linear search by id, and GetOrCreateSensor finds or
 * inserts a sensor so that order holds.
 */
using System.Collections.Generic;

namespace ShadowSense.Models
{
    public class ShadowSenseAngle
    {
        public ShadowSenseAngle()
        {
            Sensors = new List<ShadowSenseAngleSensor>(48);
        }

        public int SyncId { get; set; }
        public int Tick { get; set; }
        public ushort ScreenWidth { get; set; }
        public ushort ScreenHeight { get; set; }
        public List<ShadowSenseAngleSensor> Sensors { get; set; }
        public ushort PacketsLeft { get; set; }

        public ShadowSenseAngleSensor GetSensor(int sensorId)
        {
            foreach (var sensor in Sensors)
            {
                if (sensorId != sensor.SensorId)
                    continue;

                return sensor;
            }

            return null;
        }

        /// <summary>
        /// Works in a single pass. It returns a match or inserts a new sensor before the first
        /// larger id; for example, with ids 2,5,9 a request for 7 inserts at index 2, giving
        /// 2,5,7,9. An id past the end is appended.
        /// </summary>
        public ShadowSenseAngleSensor GetOrCreateSensor(int sensorId)
        {
            for (int i = 0; i < Sensors.Count; i++)
            {
                var sensor = Sensors[i];

                if (sensorId == sensor.SensorId)
                    return sensor;

                if (sensorId < sensor.SensorId) //found location, the list is sorted
                {
                    var newSensor = new ShadowSenseAngleSensor { SensorId = sensorId };
                    Sensors.Insert(i, newSensor);

                    return newSensor;
                }
            }

            ShadowSenseAngleSensor emptySensor = new ShadowSenseAngleSensor { SensorId = sensorId };
            Sensors.Add(emptySensor);

            return emptySensor;
        }
    }
}

/*
 * Describes one sensor in an angle packet: its id, actual and screen positions, packet number,
 * calc time and a list of blobs kept in ascending BlobId order. GetBlob searches by id, and
 * GetOrCreateBlob finds or inserts a blob while keeping that order, the same way ShadowSenseAngle
 * manages its sensors. Equality, hashing and ordering use SensorId alone.
 */
using System;
using System.Collections.Generic;

namespace ShadowSense.Models
{
    /// <summary>
    /// A class that describes a sensor in a packet.
    /// That means the id of the sensor, and the actual packet blob(s)
    /// </summary>
    public class ShadowSenseAngleSensor : IEquatable<ShadowSenseAngleSensor>,
                                          IComparable<ShadowSenseAngleSensor>,
                                          IComparable
    {
        public ShadowSenseAngleSensor()
        {
            Blobs = new List<ShadowSenseAngleBlob>(10);
        }

        public int SensorId { get; set; }
        public int ActualXPos { get; set; }
        public int ActualYPos { get; set; }
        public int ScreenXPos { get; set; }
        public int ScreenYPos { get; set; }
        public int PacketNumber { get; set; }
        public ushort CalcTime { get; set; }
        public List<ShadowSenseAngleBlob> Blobs { get; set; }

        /// <summary>
        /// Linear scan that returns the first blob with the given id, or null if none has it; it
        /// does not depend on the sorted order.
        /// </summary>
        public ShadowSenseAngleBlob GetBlob(int blobId)
        {
            foreach (var blob in Blobs)
            {
                if (blobId != blob.BlobId)
                    continue;

                return blob;
            }

            return null;
        }

        /// <summary>
        /// Works in a single pass. It returns an existing blob, inserts a new one before the first
        /// larger id, or appends when the id exceeds every id in the list; for example, with ids
        /// 1,4 a request for 3 inserts at index 1, giving 1,3,4.
        /// </summary>
        public ShadowSenseAngleBlob GetOrCreateBlob(int blobId)
        {
            for (int i = 0; i < Blobs.Count; i++)
            {
                var blob = Blobs[i];

                if (blobId == blob.BlobId)
                    return blob;

                if (blobId < blob.BlobId) //found location, the list is sorted
                {
                    var newBlob = new ShadowSenseAngleBlob { BlobId = blobId };
                    Blobs.Insert(i, newBlob);

                    return newBlob;
                }
            }

            ShadowSenseAngleBlob emptyBlob = new ShadowSenseAngleBlob { BlobId = blobId };
            Blobs.Add(emptyBlob);

            return emptyBlob;
        }

        #region IEquatable, IComparable Region

        public bool Equals(ShadowSenseAngleSensor other)
        {
            return SensorId.Equals(other.SensorId);
        }

        /// <summary>
        /// A null argument returns false; any other non-sensor type throws ArgumentException.
        /// </summary>
        public override bool Equals(Object obj)
        {
            // If parameter is null return false.
            if (obj == null)
                return false;

            // If parameter is not a sensor, throw.
            if (!(obj is ShadowSenseAngleSensor))
                throw new ArgumentException("obj");

            return Equals((ShadowSenseAngleSensor)obj);
        }

        public int CompareTo(ShadowSenseAngleSensor other)
        {
            return SensorId.CompareTo(other.SensorId);
        }

        /// <summary>
        /// Null compares as smaller, so the method returns 1; other types throw
        /// InvalidCastException.
        /// </summary>
        public int CompareTo(Object obj)
        {
            if (obj == null) return 1;

            if (obj is ShadowSenseAngleSensor)
                return CompareTo((ShadowSenseAngleSensor)obj);

            throw new InvalidCastException("obj");
        }

        public override int GetHashCode()
        {
            return SensorId.GetHashCode();
        }

        #endregion
    }
}

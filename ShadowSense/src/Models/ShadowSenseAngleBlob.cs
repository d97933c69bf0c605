/*
 * Describes one blob seen by a sensor, with its transparency, width, entry and exit angles and
 * their validity flags. Equality, hashing and ordering all use BlobId alone, so two blobs with the
 * same id but different angles compare equal and sort together.
 */
using System;

namespace ShadowSense.Models
{
    public class ShadowSenseAngleBlob : IEquatable<ShadowSenseAngleBlob>,
                                        IComparable<ShadowSenseAngleBlob>,
                                        IComparable
    {
        public int BlobId { get; set; }
        public short Transparency { get; set; }
        public short BlobWidth { get; set; }
        public short EntryAngle { get; set; }
        public short ExitAngle { get; set; }
        public bool EntryValid{ get; set; }
        public bool ExitValid { get; set; }


        #region IEquatable, IComparable Region

        public bool Equals(ShadowSenseAngleBlob other)
        {
            return BlobId.Equals(other.BlobId);
        }

        /// <summary>
        /// A null argument returns false, but a non-null object of another type throws
        /// ArgumentException instead of returning false.
        /// </summary>
        public override bool Equals(Object obj)
        {
            // If parameter is null return false.
            if (obj == null)
                return false;

            // If parameter is not a blob, throw.
            if (!(obj is ShadowSenseAngleBlob))
                throw new ArgumentException("obj");

            return Equals((ShadowSenseAngleBlob)obj);
        }

        public int CompareTo(ShadowSenseAngleBlob other)
        {
            return BlobId.CompareTo(other.BlobId);
        }

        /// <summary>
        /// Null sorts before any blob, so the method returns 1; any non-blob argument throws
        /// InvalidCastException.
        /// </summary>
        public int CompareTo(Object obj)
        {
            if (obj == null) return 1;

            if (obj is ShadowSenseAngleBlob)
                return CompareTo((ShadowSenseAngleBlob)obj);

            throw new InvalidCastException("obj");
        }

        public override int GetHashCode()
        {
            return BlobId.GetHashCode();
        }

        #endregion
    }
}

/*
 * Holds a firmware version as two integers and converts it to and from packed, decimal and
 * "major.minor" text forms. Equality and ordering compare major first, then minor. TryParse and
 * ToString are the text pair, and the comparison operators all go through one helper that also
 * handles null.
 */
using System;
using System.Globalization;

namespace ShadowSense
{
    /// <summary>
    /// Firmware version as major and minor number. The text form "major.minor" with a two-digit
    /// minor (e.g. 2.05) is the name of a media version folder, so ToString and TryParse must
    /// round-trip it.
    /// </summary>
    [Serializable]
    public class ShadowSenseVersion : IComparable<ShadowSenseVersion>, IComparable, IEquatable<ShadowSenseVersion>, ICloneable
    {
        /// <summary>
        /// Leaves 0.00, the same result as text that fails to parse or a null copy source.
        /// </summary>
        public ShadowSenseVersion()
        {
        }

        public ShadowSenseVersion(int major, int minor)
        {
            Major = major;
            Minor = minor;
        }

        /// <summary>
        /// Packed form: high byte major, low byte minor, e.g. 0x0215 gives 2.21.
        /// </summary>
        public ShadowSenseVersion(int packed)
            : this((packed & 0xFF00) >> 8, packed & 0xFF)
        {
        }

        /// <summary>
        /// Decimal form: 2.15 gives major 2 and minor 15, 999.99 gives 999.99.
        /// </summary>
        public ShadowSenseVersion(double version)
        {
            Major = (int)Math.Floor(version);
            // Rounding absorbs binary error: 2.15 - 2 is about 0.1499999, times 100 about
            // 14.99999, which rounds to 15 instead of truncating to 14.
            Minor = (int)Math.Round((version - Major) * 100.0);
        }

        public ShadowSenseVersion(string version)
        {
            // Rejected text does not throw; the version simply stays 0.00.
            if (TryParse(version, out ShadowSenseVersion parsed))
            {
                Major = parsed.Major;
                Minor = parsed.Minor;
            }
        }

        public ShadowSenseVersion(ShadowSenseVersion version)
        {
            // == is not overloaded on this type, so this is a reference null check.
            if (version != null)
            {
                Major = version.Major;
                Minor = version.Minor;
            }
        }

        public int Major { get; set; }

        public int Minor { get; set; }

        public ShadowSenseVersion Clone()
        {
            return new ShadowSenseVersion(Major, Minor);
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        public int CompareTo(ShadowSenseVersion other)
        {
            // A null other sorts before every instance.
            if (other is null) return 1;
            var result = Major.CompareTo(other.Major);
            return result != 0 ? result : Minor.CompareTo(other.Minor);
        }

        public int CompareTo(object obj)
        {
            // An object of another type becomes null through as, so it compares as lower instead
            // of throwing.
            return CompareTo(obj as ShadowSenseVersion);
        }

        public bool Equals(ShadowSenseVersion other)
        {
            return !(other is null) && Major == other.Major && Minor == other.Minor;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ShadowSenseVersion);
        }

        public override int GetHashCode()
        {
            // Built from the same two fields Equals uses, so equal versions hash alike.
            return (Major * 397) ^ Minor;
        }

        public override string ToString()
        {
            // D2 pads single-digit minors, so minor 5 prints as 2.05, and TryParse reads that text
            // back as minor 5.
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1:D2}", Major, Minor);
        }

        /// <summary>
        /// Accepts "major.minor" with non-negative numbers; anything else fails.
        /// </summary>
        public static bool TryParse(string text, out ShadowSenseVersion version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var parts = text.Trim().Split('.');
            if (parts.Length != 2) return false;
            // NumberStyles.None rejects signs, inner spaces and separators, and an empty part as
            // in "2." fails. Values above int.MaxValue fail instead of overflowing. "2.5" also
            // yields minor 5, which prints as 2.05.
            if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int major)) return false;
            if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int minor)) return false;
            version = new ShadowSenseVersion(major, minor);
            return true;
        }

        public static bool operator <(ShadowSenseVersion a, ShadowSenseVersion b) => Compare(a, b) < 0;
        public static bool operator >(ShadowSenseVersion a, ShadowSenseVersion b) => Compare(a, b) > 0;
        public static bool operator <=(ShadowSenseVersion a, ShadowSenseVersion b) => Compare(a, b) <= 0;
        public static bool operator >=(ShadowSenseVersion a, ShadowSenseVersion b) => Compare(a, b) >= 0;

        private static int Compare(ShadowSenseVersion a, ShadowSenseVersion b)
        {
            // Two nulls are equal, and a null left operand is less than any instance.
            if (a is null) return b is null ? 0 : -1;
            return a.CompareTo(b);
        }
    }
}

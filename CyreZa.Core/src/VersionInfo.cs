/*
 * Value type for a four-part version number, each part an unsigned 16-bit field, with equality and
 * ordering helpers. Ordering packs the parts into one 64-bit number with Major in the top 16 bits,
 * so comparisons run Major first, then Minor, Revision and Build.
 */
using System;

namespace CyreZa.Core
{
    /// <summary>
    /// A common object that can be passed around and compared to easily.
    /// </summary>
    public struct VersionInfo
    {
        #region Properties
        public ushort Major { get; set; }
        public ushort Minor { get; set; }
        public ushort Revision { get; set; }
        public ushort Build { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Only Major is required; a default-initialised struct reads 0.0.0.0.
        /// </summary>
        public VersionInfo(ushort major, ushort minor = 0, ushort revision = 0, ushort build = 0)
        {
            Major = major;
            Minor = minor;
            Revision = revision;
            Build = build;
        }
        #endregion

        #region Functions

        /// <summary>
        /// The full version of the device in the format: Major.Minor.Revision.Build
        /// </summary>
        public string VersionString => $"{Major}.{Minor}.{Revision}.{Build}";

        /// <summary>
        /// The full version of the device in long format.
        /// </summary>
        public ulong VersionAsLong => (((ulong) Major) << 48) | (((ulong)Minor) << 32) | (((ulong)Revision) << 16) | Build;

        public override bool Equals(object obj)
        {
            if (obj is VersionInfo)
            {
                VersionInfo compare = (VersionInfo)obj;

                return Major == compare.Major &&
                    Minor == compare.Minor &&
                    Revision == compare.Revision &&
                    Build == compare.Build;
            }

            return false;
        }

        public bool IsNewerThan(VersionInfo other)
        {
            return VersionAsLong > other.VersionAsLong;
        }

        public bool IsNewerThanOrEqualTo(VersionInfo other)
        {
            return VersionAsLong >= other.VersionAsLong;
        }

        public bool IsOlderThan(VersionInfo other)
        {
            return VersionAsLong < other.VersionAsLong;
        }

        public bool IsOlderThanOrEqualTo(VersionInfo other)
        {
            return VersionAsLong <= other.VersionAsLong;
        }
        
        public bool IsSameVersion(VersionInfo other)
        {
            return VersionAsLong == other.VersionAsLong;
        }

        public override int GetHashCode()
        {
            // Hashes the same four parts Equals compares, so equal versions hash alike.
            return HashCode.Combine(Major, Minor, Revision, Build);
        }
        #endregion
    }
}

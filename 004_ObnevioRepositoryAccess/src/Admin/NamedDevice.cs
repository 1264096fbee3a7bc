using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Obnevio.RepositoryAccess.Admin
{
    /// <summary>
    /// Structure that defines a named device.
    /// </summary>
    [Serializable]
    public struct NamedDevice
    {
        /// <summary>
        /// Name of the device.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Format of a device: xx-xx-xx-xx-xx-xx, all characters lower case.
        /// </summary>
        public string DeviceId { get; set; }
        public bool ReadOnly { get; set; }

        /// <summary>
        /// This unboxes and defers to ==, so Name is ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is NamedDevice))
                return false;

            return this == (NamedDevice)obj;
        }

        /// <summary>
        /// This uses the same fields as ==. A null DeviceId hashes like "". A true ReadOnly flips
        /// bit 4 (value 16).
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = (DeviceId ?? "").GetHashCode();
            hashCode ^= ReadOnly.GetHashCode() << 4;
            return hashCode;
        }

        public bool Equals(NamedDevice other)
        {
            return this == other;
        }

        /// <summary>
        /// DeviceId is compared ordinally and case-sensitively, together with ReadOnly. Name is not
        /// compared, so two names for one id are equal.
        /// </summary>
        public static bool operator ==(NamedDevice lhs, NamedDevice rhs)
        {
            return lhs.DeviceId == rhs.DeviceId
                && lhs.ReadOnly == rhs.ReadOnly;
        }

        public static bool operator !=(NamedDevice lhs, NamedDevice rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>
        /// A null deviceId throws ArgumentNullException from Regex, so callers check for null
        /// first.
        /// </summary>
        internal static bool IsValidId(string deviceId)
        {
            return NamedDevice.regex.IsMatch(deviceId);
        }

        /// <summary>
        /// A null deviceId throws NullReferenceException at ToLowerInvariant.
        /// </summary>
        public static string FormatDeviceId(string deviceId)
        {
            // Make the device name lower-case.  This lets us do
            // case-insentive string comparisons in FindDevice, which improves
            // performance.
            deviceId = deviceId.ToLowerInvariant();

            StringBuilder sb = new StringBuilder(deviceId.Length);

            // Allow colons instead of dashes.
            int nextSeparatorPosition = 2;
            // Characters are replaced, not inserted: whatever sits at positions 2, 5, 8, 11 and 14
            // becomes '-', and the length is unchanged. For example, "00:40:D0:77:D8:49" becomes
            // "00-40-d0-77-d8-49".
            for (int index = 0; index < deviceId.Length; index++)
            {
                if (index == nextSeparatorPosition && nextSeparatorPosition < 15)
                {
                    sb.Append('-');
                    nextSeparatorPosition += 3;
                }
                else
                {
                    sb.Append(deviceId[index]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Match a string of the form "xx-xx-xx-xx-xx-xx", for example "00-40-D0-77-D8-49".
        /// Case insensitive.
        /// </summary>
        private static readonly Regex regex = new Regex("^[a-fA-F0-9]{2}([-:][a-fA-F0-9]{2}){5}\\z");
    }
}

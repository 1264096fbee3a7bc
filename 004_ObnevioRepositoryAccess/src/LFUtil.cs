using System;
using System.Text.RegularExpressions;
using System.Globalization;

using Obnevio.I18n;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Collection of utility constant value and internal methods.
    /// </summary>
    public static class LFUtil
    {
        #region Constants

        /// <summary>
        /// Maximum length of field name, excluding the null terminator.
        /// </summary>
        public const int MaxFieldNameLen = 63;

        /// <summary>
        /// Maximum length of field constraint, excluding the null terminator.
        /// </summary>
        public const int MaxFieldConstraintLen = 127;

        /// <summary>
        /// Maximum length of field constraint error, excluding the null terminator.
        /// </summary>
        public const int MaxFieldConstraintErrLen = 400;

        /// <summary>
        /// Maximum length of template name, excluding the null terminator.
        /// </summary>
        public const int MaxTemplateNameLen = 63;

        /// <summary>
        /// The maximum length of the name of the account, excluding terminating null.
        /// </summary>
        public const int MaxAccountNameLen = 47;

        /// <summary>
        /// Maximum length of entry link type name, excluding the null terminator.
        /// </summary>
        public const int MaxLinkTypeNameLen = 63;

        /// <summary>
        /// The maximum length of the retention cutoff name, excluding terminating null.
        /// </summary>
        public const int MaxCutoffNameLen = 255;

        /// <summary>
        /// The maximum length of the disposition schedule name, excluding terminating null.
        /// </summary>
        public const int MaxDispositionScheduleNameLen = 255;

        /// <summary>
        /// The maximum length of the retention event name, excluding terminating null.
        /// </summary>
        public const int MaxEventNameLen = 255;

        /// <summary>
        /// The maximum length of the retention location name, excluding terminating null.
        /// </summary>
        public const int MaxLocationNameLen = 255;

        /// <summary>
        /// The maximum length of an annotation stamp name.
        /// </summary>
        public const int MaxStampNameLen = 63;

        /// <summary>
        /// The maximum length of a tag name.
        /// </summary>
        public const int MaxTagNameLen = 63;

        /// <summary>
        /// The maximum length of a tag description.
        /// </summary>
        public const int MaxTagDescriptionLen = 100;

        /// <summary>
        /// The maximum length of a tag comment.
        /// </summary>
        public const int MaxTagCommentLen = 100;

        /// <summary>
        /// The maximum length of a record series name.
        /// </summary>
        public const int MaxRecordSeriesName = 255;

        /// <summary>
        /// The maximum length of an email server profile name, excluding terminating null.
        /// </summary>
        public const int MaxEmailServerProfileNameLen = 63;
        #endregion

        /// <summary>
        /// Always appends or updates a numeric suffix found in the base name with the new numeric value.
        /// This method is useful when re-attempting to inserting entries or rename entries.
        /// </summary>
        /// <param name="baseName">The base name of a entry</param>
        /// <param name="iteration">The iteration that the name is being generated for. It starts at 0.</param>
        /// <param name="maxLength">The length of the maximum allowed Obnevio entry name, not settable.</param>
        /// <returns>A candidate name for a resulting entry in the repository.</returns>
        internal static string GetCandidateName(string baseName, int iteration, int maxLength)
        {
            MatchCollection matches = reNumSuffix.Matches(baseName);
            string result;
            string suffix;

            // A suffix counts only if it ends the name and is not the whole name, so " (3)" on its
            // own gets a new suffix appended.
            if (matches.Count > 0 &&
                matches[matches.Count - 1].Value != baseName &&
                baseName.EndsWith(matches[matches.Count - 1].Value))
            {
                // Found a "numeric suffix" such as " (42)" in the base name:
                string suffixString = matches[matches.Count - 1].Value;
                // The match has the form " (n)", so skipping the leading " (" and the trailing ")"
                // leaves the digits. For example, " (42)" yields 42.
                int suffixVal = int.Parse(suffixString.Substring(2, suffixString.Length - 3), CultureInfo.InvariantCulture);

                string nameWithoutSuffix = baseName.Substring(0, baseName.Length - suffixString.Length);

                // The existing number is advanced by the iteration. For example, "Report (3)" at
                // iteration 2 becomes "Report (5)".
                suffix = " (" + (suffixVal + iteration).ToString(CultureInfo.InvariantCulture) + ")";

                if (nameWithoutSuffix.Length + suffix.Length <= maxLength)
                {
                    result = nameWithoutSuffix + suffix;
                }
                else
                {
                    // Truncate nameWithoutSuffix to fit in maxLength including the new " (#)" suffix.
                    result = nameWithoutSuffix.Substring(0, maxLength - suffix.Length) + suffix;
                }

                return result;
            }

            // Didn't find a suffix in the base name, so append one,
            // and truncate baseName if needed:
            suffix = " (" + (iteration + 1).ToString(CultureInfo.InvariantCulture) + ")";

            if (baseName.Length + suffix.Length <= maxLength)
            {
                result = baseName + suffix;
            }
            else
            {
                // Truncate name to fit in maxLength including the new " (#)" suffix
                result = baseName.Substring(0, maxLength - suffix.Length) + suffix;
            }

            return result;
        }

        /// <summary>
        /// Parses a version string and returns the integer value.
        /// </summary>
        /// <param name="strVersion">Version string in the format of "Obnevio Server #.#.#.#" or "#.#.#.#",
        /// where each # specifies a version number</param>
        /// <returns>The encoded version number, or 0 if none was found.</returns>
        internal static int ParseVersion(string strVersion)
        {
            int uiVersion = 0;
            if (!string.IsNullOrEmpty(strVersion))
            {
                MatchCollection mc = versionRegex.Matches(strVersion);
                if (mc.Count > 0 && mc[0].Groups.Count > 0)
                {
                    int add = 100;
                    for (int i = 1; i <= System.Math.Min(mc[0].Groups.Count, 3); i++)
                    {
                        uiVersion += Convert.ToInt32(mc[0].Groups[i].Captures[0].Value) * add;
                        add /= 10;
                    }
                }
            }
            return uiVersion;
        }

        /// <summary>Converts the specified version number into a version string.</summary>
        /// <param name="lfversion">The version number to be converted into string. Version numbers
        /// are encoded as integers where a version number of x.y.xz is coded as xyz.</param>
        /// <returns>The string representation of the version number</returns>
        internal static string GetVersionString(LFVersion lfversion)
        {
            if (lfversion == LFVersion.Unknown)
            {
                return "";
            }

            int encodedVer = (int)lfversion;
            // This reverses the encoding used by ParseVersion. For example, 812 gives "8.1.2".
            int majorVer = encodedVer / 100;
            int minorVer = (encodedVer / 10) % 10;
            int revisionVer = encodedVer % 10;
            return string.Format("{0}.{1}.{2}", majorVer, minorVer, revisionVer, CultureInfo.InvariantCulture);
        }

        internal static string DBMSToString(SqlDbmsType dbmsType)
        {
            if (dbmsType == SqlDbmsType.Oracle)
            {
                return "ORACLE";
            }
            else if (dbmsType == SqlDbmsType.SqlServer)
            {
                return "MSSQL";
            }
            else if (dbmsType == SqlDbmsType.SqlServerDesktop)
            {
                return "MSDE";
            }
            else if (dbmsType == SqlDbmsType.Pervasive)
            {
                return "Pervasive";
            }

            throw new InvalidOperationException("Unsupported DBMS type.");
        }

        internal static string Format(NumberFormat numberFmt, LocaleFormat format, object value)
        {
            Type type = value.GetType();
            double? percentValue = null;

            if (type == typeof(int) || type == typeof(uint) || type == typeof(short) ||
                type == typeof(ushort) || type == typeof(sbyte) || type == typeof(byte))
            {
                int currentValue = Convert.ToInt32(value);
                if (format != LocaleFormat.Percent)
                {
                    return numberFmt.Format(currentValue);
                }

                // For percent format the value is divided by 100 first. For example, 42 is
                // formatted as 0.42.
                percentValue = currentValue / 100d;
            }
            else if (type == typeof(double) || type == typeof(decimal) || type == typeof(float))
            {
                double currentValue = Convert.ToDouble(value);
                if (format != LocaleFormat.Percent)
                {
                    return numberFmt.Format(currentValue);
                }

                percentValue = currentValue / 100d;
            }
            else if (type == typeof(long) || type == typeof(ulong))
            {
                long currentValue = Convert.ToInt64(value);
                if (format != LocaleFormat.Percent)
                {
                    return numberFmt.Format(currentValue);
                }

                percentValue = currentValue / 100d;
            }
            else
            {
                // Only the listed primitive numeric types are accepted; any other type, including
                // strings, is rejected.
                throw new NotSupportedException("value");
            }

            return numberFmt.Format(percentValue.Value);
        }

        private static readonly Regex versionRegex = new Regex(@"^\D*(\d{1,2})\.(\d{1,2})\.(\d{1,2})\D+.*$");
        private static readonly Regex reNumSuffix = new Regex(@" \([1-9]\d*\)");

        #region Briefcase Constants

        internal const string BriefcaseKeyName = "Obnevio Encrypted Briefcase";
        internal const string BriefcaseHeaderName = "LFBriefcaseHeader";
        internal const string SignedBriefcaseMarkerElementName = "LFSignedBriefcase";

        #endregion Briefcase Constants
    }
}

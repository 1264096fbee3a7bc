using System;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Holds patterns in the server's format; a property stays null when its source pattern
    /// converts to null or empty.
    /// </summary>
    internal class LfDateTimeFormatInfo
    {
        //
        // Pattern converted from CultureInfo.DateTimeFormat.ShortDatePattern
        //
        public string ShortDatePattern { get; set; }
        //
        // Pattern converted from CultureInfo.DateTimeFormat.LongDatePattern
        //
        public string LongDatePattern { get; set; }
        //
        // Pattern converted from CultureInfo.DateTimeFormat.ShortDatePattern 
        // concatenated with CultureInfo.DateTimeFormat.LongTimePattern.
        //
        public string ShortDateTimePattern { get; set; }
        //
        // Pattern converted from CultureInfo.DateTimeFormat.LongDatePattern 
        // concatenated with CultureInfo.DateTimeFormat.LongTimePattern
        //
        public string LongDateTimePattern { get; set; }
        //
        // Pattern converted from CultureInfo.DateTimeFormat.ShortTimePattern
        //
        public string ShortTimePattern { get; set; }
        //
        // Pattern converted from CultureInfo.DateTimeFormat.LongTimePattern
        //
        public string LongTimePattern { get; set; }

        public static LfDateTimeFormatInfo GetUserOverride(Int32 lcid)
        {
            LfDateTimeFormatInfo lfFormat = new LfDateTimeFormatInfo();
            // Passing true takes the user's customised settings when lcid matches the current
            // user's culture.
            CultureInfo ci = new CultureInfo(lcid, true);

            System.Globalization.DateTimeFormatInfo df = ci.DateTimeFormat;
            string shortDate = FromWinDatePattern(df.ShortDatePattern);
            string longDate = FromWinDatePattern(df.LongDatePattern);
            string longTime = FromWinTimePattern(df.LongTimePattern);
            string shortTime = FromWinTimePattern(df.ShortTimePattern);

            // The combined patterns are set only when both parts exist; "M/d/yyyy" with "h:mm:ss
            // tt" gives "M/d/yyyy h:mm:ss a".
            if (!String.IsNullOrEmpty(shortDate))
            {
                lfFormat.ShortDatePattern = shortDate;
                if (!String.IsNullOrEmpty(longTime))
                {
                    lfFormat.ShortDateTimePattern = shortDate + " " + longTime;
                }
            }

            if (!String.IsNullOrEmpty(longDate))
            {
                lfFormat.LongDatePattern = longDate;
                if (!String.IsNullOrEmpty(longTime))
                {
                    lfFormat.LongDateTimePattern = longDate + " " + longTime;
                }
            }

            if (!String.IsNullOrEmpty(longTime))
            {
                lfFormat.LongTimePattern = longTime;
            }

            if (!String.IsNullOrEmpty(shortTime))
            {
                lfFormat.ShortTimePattern = shortTime;
            }

            return lfFormat;
        }

        public static string FromWinTimePattern(string pattern)
        {
            if (String.IsNullOrEmpty(pattern))
            {
                return null;
            }
            StringBuilder strBldr = new StringBuilder(pattern);
            // AM/PM designator
            strBldr = strBldr.Replace("tt", "a");
            strBldr = strBldr.Replace("t", "a");

            //We will not replace "h" or "H"
            //hours: win h = lj h, win hh = lj h, win H = lj H, win HH = lj HH 

            //minutes: win m = lj m, win mm = lj mm

            //seconds: win s = lj s, win ss = lj ss
            return strBldr.ToString();
        }

        /// <summary>
        /// Translates a date and time pattern from .NET to LSD time format.
        /// </summary>
        /// <remarks>
        /// Date and time patterns in .NET & LSD are mostly the same, 
        /// but some tokens need translation. They are: d dd ddd dddd gg.
        /// </remarks>
        /// <param name="pattern">A date and time pattern in .NET.</param>
        /// <returns>Equivalent .NET times in LSD</returns>
        public static string FromWinDatePattern(string pattern)
        {
            if (String.IsNullOrEmpty(pattern))
            {
                return null;
            }
            StringBuilder strBldr = new StringBuilder(pattern);
            // Longer tokens are replaced first so that a four-letter day name is not split by the
            // three-letter rule; "dddd, MMMM d" becomes "EEEE, MMMM d". Lowercase "dd" and "d"
            // pass through unchanged.
            strBldr = strBldr.Replace("DDDD", "EEEE");
            strBldr = strBldr.Replace("Dddd", "EEEE");
            strBldr = strBldr.Replace("dddd", "EEEE");
            strBldr = strBldr.Replace("DDD", "EEE");
            strBldr = strBldr.Replace("Ddd", "EEE");
            strBldr = strBldr.Replace("ddd", "EEE");
            //We treat Day in format "D" as if they were "DD"
            strBldr = strBldr.Replace("DD", "dd");
            strBldr = strBldr.Replace("Dd", "dd");
            strBldr = strBldr.Replace("D", "d");
            //Convert Eras format
            strBldr = strBldr.Replace("gg", "G");
            return strBldr.ToString();
        }
    }
}

using System;
using System.Globalization;

namespace Obnevio.RepositoryAccess.Common
{
    /// <summary>
    /// Exposes the time of day information.
    /// </summary>
    [Serializable()]
    public struct TimeOfDay : IComparable, IComparable<TimeOfDay>, IEquatable<TimeOfDay>, IFormattable
    {
        /// <summary>
        /// A tick is 100 ns, the same unit as DateTime and TimeSpan, so ticks convert to and from
        /// them without scaling.
        /// </summary>
        private const long TICKS_PER_MILLISECOND = 10000;
        private const long TICKS_PER_SECOND = TICKS_PER_MILLISECOND * 1000;
        private const long TICKS_PER_MINUTE = TICKS_PER_SECOND * 60;
        private const long TICKS_PER_HOUR = TICKS_PER_MINUTE * 60;
        /// <summary>
        /// 24 hours × 60 × 60 × 10,000,000 = 864,000,000,000 ticks.
        /// </summary>
        private const long TICKS_PER_DAY = TICKS_PER_HOUR * 24;

        /// <summary>
        /// Invariant: 0 &lt;= ticks &lt; TICKS_PER_DAY. Every constructor enforces it, and
        /// arithmetic goes through a constructor. The default struct value is midnight.
        /// </summary>
        private long ticks;

        /// <summary>
        /// Gets the hour component of the time represented by the current TimeOfDay structure.
        /// </summary>
        public int Hour
        {
            get { return (int)(ticks / TICKS_PER_HOUR); }
        }

        /// <summary>
        /// Gets the hour in AM/PM notation (range 1-12) for the specified TimeOfDay.
        /// </summary>
        public int Hour12
        {
            get
            {
                int hour = Hour;
                // Maps 0 to 12 and 13..23 to 1..11, while 12 stays 12. For example, 00:30 gives 12
                // and 13:05 gives 1.
                if (hour == 0)
                {
                    return 12;
                }
                else if (hour <= 12)
                {
                    return hour;
                }
                else
                {
                    return hour - 12;
                }
            }
        }

        /// <summary>
        /// Tells if the TimeOfDay represents a time before noon.
        /// </summary>
        public bool IsAM
        {
            get
            {
                // Noon itself (12:00:00.000) counts as PM.
                return (ticks < 12 * TICKS_PER_HOUR);
            }
        }

        /// <summary>
        /// Tells if the TimeOfDay represents a time after noon.
        /// </summary>
        public bool IsPM
        {
            get
            {
                return !IsAM;
            }
        }

        /// <summary>
        /// Gets the minute component of the time represented by the current TimeOfDay structure.
        /// </summary>
        public int Minute
        {
            get { return (int)((ticks % TICKS_PER_HOUR) / TICKS_PER_MINUTE); }
        }

        /// <summary>
        /// Gets the second component of the time represented by the current TimeOfDay structure.
        /// </summary>
        public int Second
        {
            get { return (int)((ticks % TICKS_PER_MINUTE) / TICKS_PER_SECOND); }
        }

        /// <summary>
        /// Gets the millisecond component of the time represented by the current TimeOfDay structure.
        /// </summary>
        public int Millisecond
        {
            // Ticks finer than a millisecond are kept in ticks but are not reported by any
            // component property.
            get { return (int)((ticks % TICKS_PER_SECOND) / TICKS_PER_MILLISECOND); }
        }

        /// <summary>
        /// Gets the ticks that represent this time.
        /// </summary>
        public long Ticks
        {
            get { return ticks; }
        }

        /// <summary>
        /// Represents the smallest possible value of TimeOfDay.
        /// </summary>
        public static readonly TimeOfDay MinValue = new TimeOfDay(0L);

        /// <summary>
        /// Represents the largest possible value of TimeOfDay.
        /// </summary>
        public static readonly TimeOfDay MaxValue = new TimeOfDay(TICKS_PER_DAY - 1);

        /// <summary>
        /// Initializes a new instance of the TimeOfDay structure to a specified number of ticks.
        /// </summary>
        /// <param name="ticks"></param>
        public TimeOfDay(long ticks)
        {
            // Rejects negatives and a full day or more. Adding or subtracting therefore throws
            // rather than wrapping past midnight.
            if (ticks < 0 || ticks >= TICKS_PER_DAY)
            {
                throw new ArgumentOutOfRangeException("ticks");
            }
            this.ticks = ticks;
        }

        /// <summary>
        /// Initializes a new instance of the TimeOfDay structure to the specified hour, minute, and second.
        /// </summary>
        /// <param name="hour"></param>
        /// <param name="minute"></param>
        /// <param name="second"></param>
        public TimeOfDay(int hour, int minute, int second)
            : this(hour, minute, second, 0)
        {
        }

        /// <summary>
        /// Initializes a new instance of the TimeOfDay structure to the specified hour, minute, second, and millisecond.
        /// </summary>
        /// <param name="hour"></param>
        /// <param name="minute"></param>
        /// <param name="second"></param>
        /// <param name="millisecond"></param>
        public TimeOfDay(int hour, int minute, int second, int millisecond)
        {
            if (hour < 0 || hour > 23)
            {
                throw new ArgumentOutOfRangeException("hour");
            }
            if (minute < 0 || minute > 59)
            {
                throw new ArgumentOutOfRangeException("minute");
            }
            if (second < 0 || second > 59)
            {
                throw new ArgumentOutOfRangeException("second");
            }
            if (millisecond < 0 || millisecond > 999)
            {
                throw new ArgumentOutOfRangeException("millisecond");
            }

            // 14:25:01.500 gives 14×36,000,000,000 + 25×600,000,000 + 1×10,000,000 + 500×10,000 =
            // 519,015,000,000 ticks. The const long factors keep the products in 64-bit
            // arithmetic.
            ticks = hour * TICKS_PER_HOUR
                + minute * TICKS_PER_MINUTE
                + second * TICKS_PER_SECOND
                + millisecond * TICKS_PER_MILLISECOND;
        }

        /// <summary>
        /// Initializes a new instance of the TimeOfDay structure to the specified time defined by a TimeSpan value.
        /// </summary>
        /// <param name="ts"></param>
        public TimeOfDay(TimeSpan ts)
            : this(ts.Ticks)
        {
        }
        /// <summary>
        /// Returns a new TimeOfDay instance that adds the specified TimeSpan to the specified TimeOfDay.
        /// </summary>
        /// <param name="ts"></param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if the resulting TimeOfDay occurs before midnight or after 23:59:59.999.
        /// </exception>
        public TimeOfDay Add(TimeSpan ts)
        {
            return this + ts;
        }
        /// <summary>
        /// Returns a new TimeOfDay instance that adds the specified number of hours to the value of this instance.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if the resulting TimeOfDay occurs before midnight or after 23:59:59.999.
        /// </exception>
        public TimeOfDay AddHours(int hours)
        {
            // The product is long because TICKS_PER_HOUR is long. For example, 23:00 plus 1 hour
            // reaches 864,000,000,000 ticks and throws.
            return AddTicks(hours * TICKS_PER_HOUR);
        }
        /// <summary>
        /// Returns a new TimeOfDay instance that adds the specified number of minutes to the value of this instance.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if the resulting TimeOfDay occurs before midnight or after 23:59:59.999.
        /// </exception>
        public TimeOfDay AddMinutes(int minutes)
        {
            return AddTicks(minutes * TICKS_PER_MINUTE);
        }
        /// <summary>
        /// Returns a new TimeOfDay instance that adds the specified number of seconds to the value of this instance.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if the resulting TimeOfDay occurs before midnight or after 23:59:59.999.
        /// </exception>
        public TimeOfDay AddSeconds(int seconds)
        {
            return AddTicks(seconds * TICKS_PER_SECOND);
        }
        /// <summary>
        /// Returns a new TimeOfDay instance that adds the specified number of milliseconds to the value of this instance.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if the resulting TimeOfDay occurs before midnight or after 23:59:59.999.
        /// </exception>
        public TimeOfDay AddMilliseconds(int milliseconds)
        {
            return AddTicks(milliseconds * TICKS_PER_MILLISECOND);
        }

        /// <summary>
        /// Returns a new TimeOfDay that adds the specified time to the specified TimeOfDay.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if the resulting TimeOfDay occurs before midnight or after 23:59:59.999.
        /// </exception>
        public TimeOfDay AddTicks(long ticks)
        {
            return new TimeOfDay(this.ticks + ticks);
        }
        /// <summary>
        /// Returns a new TimeSpan object whose value is the difference between the specified TimeOfDay and this TimeOfDay.
        /// </summary>
        public TimeSpan Subtract(TimeOfDay tod)
        {
            // The result may be negative. For example, 08:00 minus 09:30 gives -01:30:00.
            return this - tod;
        }

        /// <summary>
        /// Returns a new TimeOfDay object whose value is the difference between the specified TimeOfDay and this TimeOfDay.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if the resulting TimeOfDay occurs before midnight.
        /// </exception>
        public TimeOfDay Subtract(TimeSpan ts)
        {
            return this - ts;
        }

        /// <summary>
        /// Converts a TimeOfDay instance to a TimeSpan instance.
        /// </summary>
        public static implicit operator TimeSpan(TimeOfDay tod)
        {
            // Always a non-negative TimeSpan below one day.
            return new TimeSpan(tod.ticks);
        }

        /// <summary>
        /// Converts this TimeOfDay value to a DateTime value using the specified date.
        /// </summary>
        public DateTime ToDateTime(DateTime day)
        {
            // Only the date part of day is used; its time and Kind are discarded, and the result
            // has Kind Unspecified. Sub-millisecond ticks are lost.
            return new DateTime(day.Year, day.Month, day.Day,
                Hour, Minute, Second, Millisecond);
        }

        /// <summary>
        /// Converts this TimeOfDay value to a DateTime value using the specified date.
        /// </summary>
        public DateTime ToDateTime(int year, int month, int day)
        {
            return new DateTime(year, month, day,
                Hour, Minute, Second, Millisecond);
        }
        /// <summary>
        /// Converts the value of the current local time of day object to a TimeOfDay 
        /// representing the equivalent time in Coordinated Universal Time (UTC).
        /// </summary>
        public TimeOfDay ToUniversalTime()
        {
            // The UTC offset is taken for today's date, so the result depends on the
            // daylight-saving state on the day of the call. The result keeps whole seconds;
            // milliseconds are dropped.
            DateTime dt = ToDateTime(DateTime.Now).ToUniversalTime();
            return new TimeOfDay(dt.Hour, dt.Minute, dt.Second);
        }

        /// <summary>
        /// Returns a new TimeOfDay structure representing the time of day 
        /// portion of the specified DateTime structure.
        /// </summary>
        public static TimeOfDay FromDateTime(DateTime dt)
        {
            // DateTime.TimeOfDay is always below one day, so this constructor never throws. The
            // DateTime's Kind is ignored.
            return new TimeOfDay(dt.TimeOfDay.Ticks);
        }
        /// <summary>
        /// Returns a value indicating whether the value of this instance is equal to the value of a specified object.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is TimeOfDay))
            {
                return false;
            }

            return (this == (TimeOfDay)obj);
        }

        /// <summary>
        /// Returns a value indicating whether the value of this instance is equal to the value of another TimeOfDay instance.
        /// </summary>
        public bool Equals(TimeOfDay other)
        {
            return this == other;
        }
        /// <summary>
        /// Returns the hash code for the TimeOfDay.
        /// </summary>
        public override int GetHashCode()
        {
            // Equal ticks give equal hashes, which keeps this consistent with ==.
            return ticks.GetHashCode();
        }
        /// <summary>
        /// Converts the value of the current TimeOfDay object to its equivalent long time string representation using
        /// the formatting conventions of the current culture.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return ToString("T", CultureInfo.CurrentCulture);
        }
        /// <summary>
        /// Converts the value of the current TimeOfDay object to its equivalent string representation using the specified format. 
        /// </summary>
        /// <param name="format">
        /// A standard date and time format string.<br/>
        /// The following table shows the supported format values: 
        /// <table>
        /// <tr><td>Format value</td><td>Example value</td></tr>
        /// <tr><td>"t"</td><td>14:25</td></tr>
        /// <tr><td>"T"</td><td>14:25:01</td></tr>
        /// </table>
        /// Passing null or an empty string as <paramref name="format"/> throws a <see cref="FormatException"/>.
        /// </param>
        /// <returns></returns>
        public string ToString(string format)
        {
            return ToString(format, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Converts the value of the current TimeOfDay object to its equivalent 
        /// string representation using the specified format and culture-specific 
        /// format information.
        /// </summary>
        /// <param name="format">
        /// A standard date and time time format string.<br/>
        /// For a list of valid format strings, see <see cref="ToString(string)"/>.
        /// </param>
        /// <param name="formatProvider">
        /// A <see cref="System.IFormatProvider"/> that supplies culture-specific formatting information.<br/>
        /// Passing null is the same as specifying a formatProvider argument of <see cref="System.Globalization.CultureInfo.CurrentCulture"/>.
        /// </param>
        /// <exception cref="FormatException"><paramref name="format"/> is not a valid format string.</exception>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            if (string.IsNullOrEmpty(format))
            {
                throw new FormatException("Not a valid TimeOfDay format.");
            }

            // "u" is culture-independent and fixed-width. For example, 14:25:01.500 gives
            // "14:25:01.500".
            if (format == "u")
            {
                // universal format
                return string.Format(CultureInfo.InvariantCulture,
                    "{0:00}:{1:00}:{2:00}.{3:000}",
                    Hour, Minute, Second, Millisecond);
            }

            // Only "t", "T" and "u" are valid single-letter formats. Longer strings are treated as
            // custom DateTime patterns, so date specifiers in them show the fixed 2000-01-01 date.
            if (format.Length == 1 && format != "t" && format != "T")
            {
                throw new FormatException("Not a valid TimeOfDay format.");
            }

            if (formatProvider == null)
            {
                formatProvider = CultureInfo.CurrentCulture;
            }

            // Any valid date works as a carrier, because only the time fields reach the output.
            // Ticks below a millisecond are dropped here.
            DateTime dt = ToDateTime(2000, 1, 1);
            return dt.ToString(format, formatProvider);
        }

        /// <summary>
        /// Converts the specified string representation of a time of day to its TimeOfDay equivalent.
        /// </summary>
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="s"/> is null.
        /// </exception>
        /// <exception cref="FormatException">
        /// Thrown if <paramref name="s"/> does not contain valid hour, minute, and second information.
        /// </exception>
        public static TimeOfDay Parse(string s)
        {
            TimeOfDay tod;
            if (!TryParse(s, out tod))
            {
                throw new FormatException();
            }
            return tod;
        }

        /// <summary>
        /// Converts the specified string representation of a time of day to its TimeOfDay equivalent and returns a value that indicates whether the conversion succeeded.
        /// </summary>
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="s"/> is null.
        /// </exception>
        public static bool TryParse(string s, out TimeOfDay tod)
        {
            // tod is set before any exit, because an out parameter must be assigned even on the
            // throwing path.
            tod = MinValue;
            if (s == null)
            {
                throw new ArgumentNullException("s");
            }

            // The pattern is not anchored, so the first h:m:s found anywhere in the string is
            // used. For example, "at 7:05:09 pm" gives 07:05:09, and the "pm" is ignored.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(s,
                @"(\d{1,2}):(\d{1,2}):(\d{1,2})(?:[.,](\d{1,3}))?",
                System.Text.RegularExpressions.RegexOptions.Singleline);

            if (!m.Success) return false;

            System.Text.RegularExpressions.GroupCollection c = m.Groups;

            // The fraction is read as a whole number of milliseconds, not as a decimal fraction.
            // For example, "1:02:03.5" gives 5 ms and "1:02:03.500" gives 500 ms.
            try
            {
            if (c[4].Success)
            {
                // Two-digit groups can exceed the valid ranges, as in "25:00:00". In that case the
                // constructor throws ArgumentOutOfRangeException, and TryParse returns false.
                tod = new TimeOfDay(
                    int.Parse(c[1].Value, CultureInfo.InvariantCulture),
                    int.Parse(c[2].Value, CultureInfo.InvariantCulture),
                    int.Parse(c[3].Value, CultureInfo.InvariantCulture),
                    int.Parse(c[4].Value, CultureInfo.InvariantCulture));
            }
            else
            {
                tod = new TimeOfDay(
                    int.Parse(c[1].Value, CultureInfo.InvariantCulture),
                    int.Parse(c[2].Value, CultureInfo.InvariantCulture),
                    int.Parse(c[3].Value, CultureInfo.InvariantCulture));
            }
            }
            catch (ArgumentOutOfRangeException)
            {
                tod = MinValue;
                return false;
            }
            return true;
        }

        // operators

        /// <summary>
        /// Determines whether two specified instances of TimeOfDay are equal.
        /// </summary>
        public static bool operator ==(TimeOfDay tod1, TimeOfDay tod2)
        {
            return (tod1.ticks == tod2.ticks);
        }
        /// <summary>
        /// Determines whether two specified instances of TimeOfDay are unequal.
        /// </summary>
        public static bool operator !=(TimeOfDay tod1, TimeOfDay tod2)
        {
            return !(tod1 == tod2);
        }
        /// <summary>
        /// Determines whether a TimeOfDay is less than another TimeOfDay.
        /// </summary>
        public static bool operator <(TimeOfDay tod1, TimeOfDay tod2)
        {
            return (tod1.ticks < tod2.ticks);
        }
        /// <summary>
        /// Determines whether a TimeOfDay is less than or equal to another TimeOfDay.
        /// </summary>
        public static bool operator <=(TimeOfDay tod1, TimeOfDay tod2)
        {
            return (tod1.ticks <= tod2.ticks);
        }
        /// <summary>
        /// Determines whether a TimeOfDay is greater than another TimeOfDay.
        /// </summary>
        public static bool operator >(TimeOfDay tod1, TimeOfDay tod2)
        {
            return (tod1.ticks > tod2.ticks);
        }
        /// <summary>
        /// Determines whether a TimeOfDay is greater than or equal to another TimeOfDay.
        /// </summary>
        public static bool operator >=(TimeOfDay tod1, TimeOfDay tod2)
        {
            return (tod1.ticks >= tod2.ticks);
        }

        /// <summary>
        /// Creates a new TimeOfDay from a TimeSpan plus the time of day specified.
        /// </summary>
        public static TimeOfDay operator +(TimeOfDay tod, TimeSpan ts)
        {
            // The sum is range-checked by the constructor. For example, 23:30 plus 1 hour throws
            // and does not give 00:30.
            return new TimeOfDay(tod.Ticks + ts.Ticks);
        }

        /// <summary>
        /// Creates a new TimeSpan from a difference between two TimeOfDay values.
        /// </summary>
        public static TimeSpan operator -(TimeOfDay tod1, TimeOfDay tod2)
        {
            return new TimeSpan(tod1.Ticks - tod2.Ticks);
        }

        /// <summary>
        /// Creates a new TimeOfDay from a TimeSpan subtracted from the time of day specified.
        /// </summary>
        public static TimeOfDay operator -(TimeOfDay tod, TimeSpan ts)
        {
            // Subtracting past midnight throws. For example, 00:10 minus 20 minutes throws.
            return new TimeOfDay(tod.Ticks - ts.Ticks);
        }

        // comparison methods
        /// <summary>
        /// Compares two TimeOfDay values and returns an integer that indicates whether the first value is earlier than, the same as, or later than the second value.
        /// </summary>
        public static int Compare(TimeOfDay tod1, TimeOfDay tod2)
        {
            return tod1.ticks.CompareTo(tod2.ticks);
        }

        /// <summary>
        /// Compares the value of this instance to a specified TimeOfDay value and returns an integer that indicates whether this instance is earlier than, the same as, or later than the specified TimeOfDay value.
        /// </summary>
        public int CompareTo(object obj)
        {
            // Null and other types throw, even though IComparable conventionally sorts null first.
            if (obj == null || !(obj is TimeOfDay))
            {
                throw new ArgumentException("Object is null or not a TimeOfDay value.", "obj");
            }
            return Compare(this, (TimeOfDay)obj);
        }

        /// <summary>
        /// Compares the value of this instance to a specified TimeOfDay value and returns an integer that indicates whether this instance is earlier than, the same as, or later than the specified TimeOfDay value.
        /// </summary>
        public int CompareTo(TimeOfDay other)
        {
            return ticks.CompareTo(other.ticks);
        }
    }
}

using System;
using Obnevio.I18n;
using Obnevio.RepositoryAccess.Common;
using TimeZone = Obnevio.I18n.TimeZone;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// RepositoryAccess implementation of <see cref="ILfLocale" /> that wraps the I18n Locale and TimeZone.
    /// </summary>
    public sealed class OfflineLocale : ILfLocale, IDisposable
    {
        private Obnevio.I18n.Locale locale;
        private Obnevio.I18n.TimeZone timeZone;
        private string calendarType;
        private string currency;
        private string tokenSpelling;
        [NonSerialized]
        private LfDateTimeFormatInfo formatInfo;
        [NonSerialized]
        private Calendar calendar;

        public OfflineLocale()
            : this(String.Empty, String.Empty)
        {
        }

        /// <summary>
        /// Constructs a new <see cref="OfflineLocale" /> object using given locale and time zone codes.
        /// </summary>
        /// <param name="localeName">String that represents a valid ICU locale. e.g. en-US.</param>
        /// <param name="tzid">String that represents a valid ICU timezone ID. e.g. Canada/Mountain.</param>
        public OfflineLocale(string localeName, string tzid)
        {
            // If anything throws before success is set, the finally block disposes whatever zone
            // and locale were already created so that no native handle leaks.
            bool success = false;
            try
            {
                if (String.IsNullOrEmpty(localeName))
                    locale = new Obnevio.I18n.Locale();
                else
                    locale = Locale.CreateFromName(localeName);

                if (String.IsNullOrEmpty(tzid))
                    timeZone = TimeZone.CreateDefault();
                else
                    timeZone = TimeZone.CreateTimeZone(tzid);

                Initialize();
                success = true;
            }
            finally
            {
                if (!success)
                {
                    if (timeZone != null) timeZone.Dispose();
                    if (locale != null) locale.Dispose();
                }
            }
        }

        /// <summary>
        /// Constructs a new <see cref="OfflineLocale" /> object using given locale and time zone codes.
        /// </summary>
        /// <param name="localeName">String that represents a valid ICU locale. e.g. en-US.</param>
        /// <param name="tzid">String that represents a valid ICU time zone ID. e.g. Canada/Mountain.</param>
        /// <param name="useUserOverride">Boolean that represents if the date time format of <paramref name="localeName" /> will be overriden 
        /// by the in Windows with the user locale customized settings.</param>
        public OfflineLocale(string localeName, string tzid, bool useUserOverride)
        {
            bool success = false;
            // This must be set before Initialize, which reads it to decide whether to load the
            // user's Windows overrides.
            this.UseUserOverride = useUserOverride;
            try
            {
                if (String.IsNullOrEmpty(localeName))
                    locale = new Locale();
                else
                    locale = Locale.CreateFromName(localeName);

                if (String.IsNullOrEmpty(tzid))
                    timeZone = TimeZone.CreateDefault();
                else
                    timeZone = TimeZone.CreateTimeZone(tzid);

                Initialize();
                success = true;
            }
            finally
            {
                if (!success)
                {
                    if (timeZone != null) timeZone.Dispose();
                    if (locale != null) locale.Dispose();
                }
            }
        }

        /// <summary>
        /// Constructs a new <see cref="OfflineLocale" /> object using given ICU Locale and TimeZone.
        /// </summary>
        /// <param name="localeToAdopt">ICU locale object.</param>
        /// <param name="timeZoneToAdopt">ICU time zone object.</param>
        public OfflineLocale(Locale localeToAdopt, TimeZone timeZoneToAdopt)
        {
            if (localeToAdopt == null)
                throw new ArgumentNullException("localeToAdopt");
            if (timeZoneToAdopt == null)
                throw new ArgumentNullException("timeZoneToAdopt");

            // From here on the instance owns the adopted objects; they are disposed on failure
            // here, or later by Dispose.
            this.locale = localeToAdopt;
            this.timeZone = timeZoneToAdopt;
            bool success = false;
            try
            {
                Initialize();
                success = true;
            }
            finally
            {
                if (!success)
                {
                    this.timeZone.Dispose();
                    this.locale.Dispose();
                }
            }
        }

        private void Initialize()
        {
            if (UseUserOverride)
                formatInfo = LfDateTimeFormatInfo.GetUserOverride(locale.Lcid);
            else
                formatInfo = new LfDateTimeFormatInfo();

            // A locale without a calendar keyword gets the gregorian type.
            calendarType = locale.GetKeywordValue("calendar");
            if (String.IsNullOrEmpty(calendarType))
                calendarType = "gregorian";

            // Currency is kept non-null, so GetNumberFormat can test its Length safely; an empty
            // value means the locale's default currency is used.
            currency = locale.GetKeywordValue("currency") ?? String.Empty;

            UpdateCalendar();
        }

        /// <summary>
        /// Returns the ICU Locale object encapsulated by this instance. Changing the ICU Locale object's State will 
        /// corrupt the state of this instance.
        /// </summary>
        public Locale ObnevioLocale
        {
            get { return locale; }
        }

        /// <summary>
        /// Returns the ICU TimeZone object encapsulated by this instance. Changing the ICU TimeZone object's State will 
        /// corrupt the state of this instance.
        /// </summary>
        public TimeZone ObnevioTimeZone
        {
            get { return timeZone; }
        }

        /// <summary>
        /// If true indicates that the date time format of the specified locale will be overriden 
        /// by the application in Windows with the user locale customized settings.
        /// </summary>
        public bool UseUserOverride
        {
            get;
            private set;
        }

        /// <summary>
        /// Read-only. Always throws <see cref="InvalidOperationException"/>.
        /// </summary>
        public string LocaleName
        {
            get
            {
                return locale.BaseName;
            }
            set
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Gets or sets the string that represents the localized name for the token token spelling,
        /// which is used with localized formatting. e.g. NAME.
        /// </summary>
        public string TokenSpelling
        {
            get { return tokenSpelling; }
            set
            {
                if (String.IsNullOrEmpty(value))
                    throw new ArgumentException("CalendarType cannot be null or empty.", "value");

                tokenSpelling = value;
            }
        }

        /// <summary>
        /// Read-only. Always throws <see cref="InvalidOperationException"/>.
        /// </summary>
        public string TimeZoneId
        {
            get
            {
                return timeZone.Id;
            }
            set
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Gets or Sets the string that represents the calendar type given to this object's construction.
        /// </summary>
        public string CalendarType
        {
            get { return calendarType; }
            set
            {
                if (String.IsNullOrEmpty(value))
                    throw new ArgumentException("CalendarType cannot be null or empty.", "value");

                calendarType = value;
                // The locale must be rebuilt first, because UpdateCalendar passes the current
                // locale to the new calendar.
                UpdateLocale();
                UpdateCalendar();
            }
        }

        /// <summary>
        /// Gets or Sets the string that represents the currency given to this object's construction.
        /// </summary>
        public string Currency
        {
            get { return currency; }
            set
            {
                // The only check is a length of exactly three characters; the code itself is not
                // validated here.
                if (value == null || value.Length != 3)
                    throw new ArgumentException("Currency is invalid.");

                currency = value;
            }
        }

        /// <summary>
        /// Returns localized format of a date, time or number represented by an instance of the specified type.
        /// The specific date, time or number format depends on the locale used during this object's construction.
        /// </summary>
        /// <param name="value">The value to format. Must be of type <see cref="DateTime"/>, <see cref="TimeOfDay"/>, or a number type.</param>
        /// <param name="localeFormat"><see cref="LocaleFormat"/> used to format the given <paramref name="value"/>.</param>
        /// <returns>A string containing the specified format.</returns>
        public string Format(object value, LocaleFormat localeFormat)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            Type valueType = value.GetType();

            // Get format for date/time
            switch (localeFormat)
            {
                case LocaleFormat.ShortDate:
                case LocaleFormat.LongDate:
                case LocaleFormat.ShortDateTime:
                case LocaleFormat.LongDateTime:
                    // For date formats, any value that is not a DateTime fails this cast with
                    // InvalidCastException.
                    return FormatDate(localeFormat, (DateTime)value);

                case LocaleFormat.ShortTime:
                case LocaleFormat.LongTime:
                    TimeOfDay time;
                    if (valueType == typeof(DateTime))
                    {
                        DateTime dateTime = (DateTime)value;
                        // Only hours, minutes and seconds are kept; the date and fractional
                        // seconds are dropped.
                        time = new TimeOfDay(dateTime.Hour, dateTime.Minute, dateTime.Second);
                    }
                    else if (valueType == typeof(TimeOfDay))
                        time = (TimeOfDay)value;
                    else
                        throw new NotSupportedException("Unsupported value type");

                    return FormatTime(localeFormat, time);

                case LocaleFormat.GeneralNumber:
                case LocaleFormat.Scientific:
                case LocaleFormat.Percent:
                case LocaleFormat.Currency:
                    break;

                default:
                    throw new ArgumentException("The specified value of localeFormat is not supported.");
            }

            // Get format for numbers
            string result;
            using (Obnevio.I18n.NumberFormat nf = GetNumberFormat(localeFormat, currency))
            {
                result = LFUtil.Format(nf, localeFormat, value);
            }
            
            return result;
        }

        /// <summary>
        /// Returns specific localized format of a date or number represented
        /// by an instance of the specified type. The specific date or number
        /// format depends on the locale used during this object's construction.
        /// </summary>
        /// <param name="value">The value to format. Must be of type <see cref="DateTime"/>, <see cref="TimeOfDay"/>, or a number type.</param>
        /// <param name="pattern">A valid date format used to format <paramref name="value"/>.</param>
        /// <returns></returns>
        public string FormatCustom(object value, string pattern)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            if (pattern == null)
                throw new ArgumentNullException("pattern");

            var valueType = value.GetType();
            if (valueType == typeof(DateTime))
                return FormatDate(pattern, (DateTime)value);
            else if (valueType == typeof(TimeOfDay))
                return FormatTime(pattern, (TimeOfDay)value);

            using (Obnevio.I18n.NumberFormat nf = GetNumberFormat(pattern))
            {
                return LFUtil.Format(nf, LocaleFormat.GeneralNumber, value);
            }
        }

        /// <summary>
        /// Returns the formatted currency value represented by the given value.
        /// </summary>
        /// <param name="value">Either a <see cref="Decimal"/>, <see cref="Int32"/>, or <see cref="Double"/> type.</param>
        /// <param name="currencyCode">The currency code used to represent the currency value.</param>
        /// <returns>A string containing the formatted String representation of the <paramref name="value"/>.</returns>
        public string FormatCurrency(object value, string currencyCode)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            Type t = value.GetType();

            using (Obnevio.I18n.NumberFormat nf = GetNumberFormat(LocaleFormat.Currency, currencyCode))
            {
                return LFUtil.Format(nf, LocaleFormat.Currency, value);
            }
        }

        /// <summary>
        /// Loads a vlue from a string, which has been written using the localized format
        /// specified by <paramref name="format" />.
        /// </summary>
        /// <param name="strVal">The string to load from.</param>
        /// <param name="format">The localized format used to encode the value held by the string.</param>
        /// <returns>An object which holds, as appropriate, a <see cref="DateTime"/>, <see cref="TimeOfDay"/>, <see cref="int"/>,
        /// <see cref="long"/>, or <see cref="double"/>.</returns>
        public object Parse(string strVal, LocaleFormat format)
        {
            if (String.IsNullOrEmpty(strVal))
                throw new ArgumentException("String value cannot be null or empty.", "strVal");

            ParsePosition pos = null;
            Formattable parsed = null;
            try
            {
                pos = new ParsePosition();
                switch (format)
                {
                    case LocaleFormat.ShortDate:
                    case LocaleFormat.LongDate:
                    case LocaleFormat.ShortDateTime:
                    case LocaleFormat.LongDateTime:
                        using (Obnevio.I18n.DateFormat df = GetDateFormat(format))
                        {
                            // Parse writes its result into the shared calendar, and the return
                            // value below is read from it after the format is disposed.
                            df.Parse(strVal, calendar, pos);
                        }
                        if (pos.Index == 0)
                            throw new FormatException("strVal");
                        return calendar.GetTime();

                    case LocaleFormat.ShortTime:
                    case LocaleFormat.LongTime:
                        using (Obnevio.I18n.DateFormat df = GetDateFormat(format))
                        {
                            df.Parse(strVal, calendar, pos);
                        }
                        if (pos.Index == 0)
                            throw new FormatException("strVal");
                        return new TimeOfDay(calendar.HourOfDay, calendar.Minute, calendar.Second);

                    case LocaleFormat.GeneralNumber:
                    case LocaleFormat.Scientific:
                    case LocaleFormat.Percent:
                    case LocaleFormat.Currency:
                        using (Obnevio.I18n.NumberFormat nf = GetNumberFormat(format, currency))
                        {
                            parsed = nf.Parse(strVal, pos);
                        }
                        // Only numeric results are accepted; any other parsed kind is rejected
                        // with NotSupportedException.
                        if (!parsed.IsNumeric)
                            throw new NotSupportedException("strVal");

                        switch (parsed.Type)
                        {
                            case I18nType.Double:
                                return parsed.Double;
                            case I18nType.Int64:
                                return parsed.Int64;
                            // I18nType.Int32 maps to a 32-bit int result, and Int64 maps to long.
                            case I18nType.Int32:
                                return parsed.Int32;
                            default:
                                throw new NotSupportedException("strVal");
                        }

                    default:
                        throw new NotSupportedException("format");
                }
            }
            finally
            {
                // Both native handles are released on every path, including the early returns and
                // throws inside the switch.
                if (pos != null)
                    pos.Dispose();
                if (parsed != null)
                    parsed.Dispose();
            }
        }

        /// <summary>
        /// Converts a <see cref="DateTime"/> to the local timezone (the timezone configured in the OfflineLocale or Repository).
        /// </summary>
        /// <param name="dateTime">The <see cref="DateTime"/> to convert.</param>
        /// <returns>A <see cref="DateTime"/> that represents the local time.</returns>
        public DateTime ToLocalTime(DateTime dateTime)
        {
            DateTime local = dateTime;
            if (dateTime.Kind == DateTimeKind.Local)
            {
                // A Local value is first brought to UTC, so the offset below is always applied to
                // a UTC instant; Unspecified and Utc inputs are both treated as already UTC.
                local = dateTime.ToUniversalTime();
            }

            int rawOffset, dstOffset;
            // The false argument asks for the offset of a UTC instant, whereas ToUniversalTime
            // passes true because its input is wall-clock time.
            timeZone.GetOffset(local, false, out rawOffset, out dstOffset);

            // Reinterprets the UTC ticks as wall-clock ticks and adds the zone offset in
            // milliseconds. Example: 12:00 UTC with raw -25200000 and dst 3600000 gives 06:00
            // local.
            return new DateTime(local.Ticks, DateTimeKind.Unspecified).AddMilliseconds(rawOffset + dstOffset);
        }

        /// <summary>
        /// Converts a <see cref="TimeOfDay"/> to the local timezone (the timezone configured in the OfflineLocale or Repository).
        /// </summary>
        /// <param name="time">The <see cref="TimeOfDay"/> to convert.</param>
        /// <returns>A <see cref="TimeOfDay"/> that represents the local time.</returns>
        public TimeOfDay ToLocalTime(TimeOfDay time)
        {
            // Today's date is borrowed so that the offset, including daylight saving, is the one
            // in force today; the date part is then dropped, so a shift past midnight wraps
            // around.
            DateTime local = ToLocalTime(time.ToDateTime(DateTime.Now));
            return new TimeOfDay(local.Hour, local.Minute, local.Second);
        }

        /// <summary>
        /// Converts a <see cref="DateTime"/> to the UTC timezone.
        /// </summary>
        /// <param name="dateTime">The <see cref="DateTime"/> to convert.</param>
        /// <returns>A <see cref="DateTime"/> that represents UTC time.</returns>
        public DateTime ToUniversalTime(DateTime dateTime)
        {
            // Only Utc is returned unchanged; Local and Unspecified values are both read as
            // wall-clock time in this instance's zone, not the machine's.
            if (dateTime.Kind == DateTimeKind.Utc)
                return dateTime;

            int rawOffset, dstOffset;
            timeZone.GetOffset(dateTime, true, out rawOffset, out dstOffset);

            // Subtracts the offset, the reverse of ToLocalTime. Example: 06:00 local with a total
            // offset of -21600000 ms gives 12:00 UTC.
            return new DateTime(dateTime.Ticks, DateTimeKind.Utc).AddMilliseconds(-(rawOffset + dstOffset));
        }

        /// <summary>
        /// Converts a <see cref="TimeOfDay"/> to the local timezone (the timezone configured in the OfflineLocale or Repository).
        /// </summary>
        /// <param name="time">The <see cref="TimeOfDay"/> to convert.</param>
        /// <returns>A <see cref="TimeOfDay"/> that represents UTC time.</returns>
        public TimeOfDay ToUniversalTime(TimeOfDay time)
        {
            DateTime utcTime = ToUniversalTime(time.ToDateTime(DateTime.Now));
            return new TimeOfDay(utcTime.Hour, utcTime.Minute, utcTime.Second);
        }

        /// <summary>
        /// Frees the memory associated with this locale object.
        /// </summary>
        public void Dispose()
        {
            // Fields are set to null after disposal, so calling Dispose a second time does
            // nothing.
            if (calendar != null)
            {
                calendar.Dispose();
                calendar = null;
            }
            if (timeZone != null)
            {
                timeZone.Dispose();
                timeZone = null;
            }
            if (locale != null)
            {
                locale.Dispose();
                locale = null;
            }
        }

        #region Private Helpers
        private bool IsIslamicCalendar
        {
            // Every "islamic-" variant matches here, and "islamic-saudi" is also picked out
            // separately by IsUmmAlQura.
            get { return calendarType != null && calendarType.StartsWith("islamic-"); }
        }
        private bool IsUmmAlQura
        {
            get { return calendarType == "islamic-saudi"; }
        }
        private void UpdateCalendar()
        {
            // The previous calendar is disposed before it is replaced, so that changing
            // CalendarType repeatedly leaves only one native calendar alive.
            if (calendar != null)
                calendar.Dispose();

            // Umm al-Qura uses a dedicated calendar
            if (IsUmmAlQura)
            {
                calendar = Calendar.CreateUmmAlQura(ObnevioTimeZone, ObnevioLocale);
                return;
            }

            calendar = Calendar.CreateInstance(calendarType, ObnevioTimeZone, ObnevioLocale);
        }
        private void UpdateLocale()
        {
            string localeStem = locale.BaseName;
            // The old locale is disposed before its replacement exists, so if CreateFromName
            // throws, the field still refers to a disposed object.
            locale.Dispose();

            // all Islamic variants are mapped to islamic-civil
            string updatedLocale;
            // Every calendar type that starts with "islamic-" gets the same locale keyword, while
            // UpdateCalendar below still builds the calendar from the exact calendarType.
            if (IsIslamicCalendar)
                updatedLocale = localeStem + "@calendar=islamic-civil";
            else
                updatedLocale = localeStem + "@calendar=" + calendarType;

            locale = Locale.CreateFromName(updatedLocale);
        }

        private Obnevio.I18n.NumberFormat GetNumberFormat(string pattern)
        {
            Obnevio.I18n.NumberFormat numberFormat = new DecimalFormat(pattern, locale);

            // A custom pattern uses the instance currency only when one is set, otherwise the
            // locale's default.
            if (currency.Length != 0)
            {
                numberFormat.Currency = currency;
            }
            return numberFormat;
        }
        private Obnevio.I18n.NumberFormat GetNumberFormat(LocaleFormat format, string myCurrency)
        {
            switch (format)
            {
                case LocaleFormat.GeneralNumber:
                    return Obnevio.I18n.NumberFormat.CreateInstance(locale);

                case LocaleFormat.Currency:
                    Obnevio.I18n.NumberFormat nf = Obnevio.I18n.NumberFormat.CreateCurrencyInstance(locale);
                    if (!String.IsNullOrEmpty(myCurrency))
                        nf.Currency = myCurrency;
                    return nf;

                case LocaleFormat.Percent:
                    return Obnevio.I18n.NumberFormat.CreatePercentInstance(locale);

                case LocaleFormat.Scientific:
                    return Obnevio.I18n.NumberFormat.CreateScientificInstance(locale);

                default:
                    throw new ArgumentOutOfRangeException("format");
            }
        }
        private Obnevio.I18n.DateFormat GetDateFormat(LocaleFormat format)
        {
            switch (format)
            {
                case LocaleFormat.ShortDate:
                    // A non-empty pattern from the user override replaces the locale's default
                    // pattern; with no override every pattern is empty and the ICU style is used.
                    if (!String.IsNullOrEmpty(formatInfo.ShortDatePattern))
                        return new Obnevio.I18n.SimpleDateFormat(formatInfo.ShortDatePattern, locale);
                    return Obnevio.I18n.DateFormat.CreateDateInstance(DateFormatStyle.Short, locale); 

                case LocaleFormat.LongDate:
                    if (!String.IsNullOrEmpty(formatInfo.LongDatePattern))
                        return new Obnevio.I18n.SimpleDateFormat(formatInfo.LongDatePattern, locale);
                    return Obnevio.I18n.DateFormat.CreateDateInstance(DateFormatStyle.Long, locale); 

                case LocaleFormat.ShortDateTime:
                    if (!String.IsNullOrEmpty(formatInfo.ShortDateTimePattern))
                        return new Obnevio.I18n.SimpleDateFormat(formatInfo.ShortDateTimePattern, locale);
                    // Date-time formats always pair their date style with a medium time style.
                    return Obnevio.I18n.DateFormat.CreateDateTimeInstance(DateFormatStyle.Short, DateFormatStyle.Medium, locale);

                case LocaleFormat.LongDateTime:
                    if (!String.IsNullOrEmpty(formatInfo.LongDateTimePattern))
                        return new Obnevio.I18n.SimpleDateFormat(formatInfo.LongDateTimePattern, locale);
                    return Obnevio.I18n.DateFormat.CreateDateTimeInstance(DateFormatStyle.Long, DateFormatStyle.Medium, locale);

                case LocaleFormat.ShortTime:
                    if (!String.IsNullOrEmpty(formatInfo.ShortTimePattern))
                        return new Obnevio.I18n.SimpleDateFormat(formatInfo.ShortTimePattern, locale);
                    return Obnevio.I18n.DateFormat.CreateTimeInstance(DateFormatStyle.Short, locale);

                case LocaleFormat.LongTime:
                    if (!String.IsNullOrEmpty(formatInfo.LongTimePattern))
                        return new Obnevio.I18n.SimpleDateFormat(formatInfo.LongTimePattern, locale);
                    return Obnevio.I18n.DateFormat.CreateTimeInstance(DateFormatStyle.Medium, locale);

                default:
                    throw new ArgumentOutOfRangeException("format");
            }
        }
        private string FormatTime(string pattern, TimeOfDay time)
        {
            return FormatDate(pattern, time.ToDateTime(DateTime.Today));
        }
        private string FormatTime(LocaleFormat format, TimeOfDay time)
        {
            return FormatDate(format, time.ToDateTime(DateTime.Today));
        }
        private string FormatDate(string pattern, DateTime date)
        {
            using (Obnevio.I18n.SimpleDateFormat df = new SimpleDateFormat(pattern, locale))
            {
                // The shared calendar is attached only for Islamic types; for other types
                // df.Format still reads its fields from the calendar passed below.
                if (IsIslamicCalendar)
                    df.UseCalendar = calendar;

                // The Kind is cleared so the ticks reach the calendar exactly as given, without
                // any conversion based on Kind.
                DateTime shifted = new DateTime(date.Ticks, DateTimeKind.Unspecified);

                // This writes into the instance-wide calendar, so concurrent formatting or parsing
                // on one instance can clash.
                calendar.SetTime(shifted);
                using (Obnevio.I18n.FieldPosition fp = new Obnevio.I18n.FieldPosition())
                {
                    return df.Format(calendar, fp);
                }
            }
        }
        private string FormatDate(LocaleFormat format, DateTime date)
        {
            using (Obnevio.I18n.DateFormat df = GetDateFormat(format))
            {
                if (IsIslamicCalendar)
                    df.UseCalendar = calendar;

                DateTime shifted = new DateTime(date.Ticks, DateTimeKind.Unspecified);

                calendar.SetTime(shifted);
                using (Obnevio.I18n.FieldPosition fp = new Obnevio.I18n.FieldPosition())
                {
                    return df.Format(calendar, fp);
                }
            }
        }

        #endregion
    }
}

/*
 * Holds one session's locale settings (locale name, time zone, calendar, currency, six date and
 * time patterns and token spelling) and uses them to format and parse dates, times and numbers
 * through the ICU wrapper. Setters only change local fields and set a bit in a modification mask.
 * Save PUTs just the flagged attributes and Refresh GETs the full set from the same server
 * resource, and both pass the reply to FromXml. FromXml reloads the fields, rebuilds the locale,
 * calendar and time zone objects where flags require it, and clears the mask. Those ICU objects
 * and a per-pattern date format cache are native-backed, so they are disposed and recreated as
 * their inputs change. The calendar used by date formatting is only built through UpdateCalendar,
 * which FromXml calls.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using System.Xml;

using Obnevio.RepositoryAccess.Common;
using ICU = Obnevio.I18n;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
  /// <summary>
  /// Session specific locale settings
  /// </summary>
  [Serializable]
  public class SessionLocale : MarshalByRefObject, ILfLocale, IDisposable
  {
    /// <summary>
    /// The CalendarType setter rejects any name not in this list. Array.IndexOf compares with
    /// string equality, so the match is exact and case-sensitive.
    /// </summary>
    private static readonly string[] SUPPORTED_CALENDARS = new string[] 
      {
            "gregorian",
            "islamic-saudi",
            "islamic-civil",
            "islamic-kuwaiti",
            "islamic-fatimid",
            "roc",
            "chinese",
            "hebrew",
            "japanese",
            "buddhist",
            "indian",
            "persian",
            "coptic",
            "ethiopic",
            "ethiopic-amete-alem"
      };

    /// <summary>
    /// One bit per property that Save can send. All is 0x07ff, the low eleven bits, which covers
    /// every member above it.
    /// </summary>
    [Flags]
    private enum SessionLocalProperties : int
    {
      LocaleName = 0x0001,
      TimeZoneId = 0x0002,
      CalendarType = 0x0004,
      Currency = 0x0008,
      ShortDatePattern = 0x0010,
      LongDatePattern = 0x0020,
      ShortDateTimePattern = 0x0040,
      LongDateTimePattern = 0x0080,
      ShortTimePattern = 0x0100,
      LongTimePattern = 0x0200,
      TokenSpelling = 0x0400,
      All = 0x07ff
    }

    private string localeName;
    private string timeZoneId;
    private string calendarType;
    private string currency;
    /// <summary>
    /// The pattern fields stay null until UpdatePatterns applies user-override values or FromXml
    /// reads them from a server reply.
    /// </summary>
    private string shortDatePattern, longDatePattern, shortDateTimePattern, longDateTimePattern, shortTimePattern, longTimePattern, tokenSpelling;

    private string displayname;

    /// <summary>
    /// A single FieldPosition is reused by every FormatDate call.
    /// </summary>
    [NonSerialized]
    ICU.FieldPosition fieldPos = new ICU.FieldPosition();
    /// <summary>
    /// Caches date formats keyed by pattern text. UpdateLocale, UpdateCalendar and UpdateTimeZone
    /// clear it, because cached formats were built with the previous locale or calendar.
    /// </summary>
    [NonSerialized]
    Dictionary<string, ICU.SimpleDateFormat> dateFormater = new Dictionary<string, ICU.SimpleDateFormat>();

    /// <summary>
    /// Both fields are rebuilt on demand by ObnevioLocale and ObnevioTimeZone when null, for
    /// example after Dispose.
    /// </summary>
    private ICU.Locale locale;
    private ICU.TimeZone timeZone;

    /// <summary>
    /// One GMT zone shared by all instances. It is passed to every calendar UpdateCalendar creates,
    /// while ToLocalTime and ToUniversalTime apply offsets separately through
    /// Session.ObnevioTimeZone.
    /// </summary>
    [NonSerialized]
    private static ICU.TimeZone gmt = ICU.TimeZone.GetGmt();
    /// <summary>
    /// Holds the properties changed locally since the last server reply. Because the field is
    /// NonSerialized, a deserialized copy starts with zero, meaning no pending changes.
    /// </summary>
    [NonSerialized]
    private SessionLocalProperties setProps;
    /// <summary>
    /// Becomes true only after FromXml has processed a server reply.
    /// </summary>
    [NonSerialized]
    private bool isCompleted;

    internal SessionLocale(Session session, bool useUserOverride )
    {
      Session = session;
      UseUserOverride = useUserOverride;
      // Maps the current .NET culture's calendar class to an ICU calendar name. For example
      // UmAlQuraCalendar gives "islamic-saudi", and any class not listed, including
      // GregorianCalendar, gives "gregorian".
      Type calendarType = CultureInfo.CurrentCulture.Calendar.GetType();
      if (calendarType == typeof(UmAlQuraCalendar))
      {
        this.calendarType = "islamic-saudi";
      }
      else if (calendarType == typeof(HijriCalendar))
      {
        this.calendarType = "islamic-civil";
      }
      else if (calendarType == typeof(JapaneseCalendar))
      {
        this.calendarType = "japanese";
      }
      else if (calendarType == typeof(TaiwanCalendar))
      {
        this.calendarType = "roc";
      }
      else if (calendarType == typeof(ThaiBuddhistCalendar))
      {
        this.calendarType = "buddhist";
      }
      else if (calendarType == typeof(HebrewCalendar))
      {
        this.calendarType = "hebrew";
      }
      else if (calendarType == typeof(PersianCalendar))
      {
        this.calendarType = "persian";
      }
      else if (calendarType == typeof(ChineseLunisolarCalendar))
      {
        this.calendarType = "chinese";
      }
      else
      {
        this.calendarType = "gregorian";
      }

      // UpdateLocale must run first because UpdatePatterns reads locale.Lcid, and the currency
      // line below reads ObnevioLocale.
      UpdateLocale();
      UpdatePatterns();
      UpdateTimeZone();
      // Takes the currency from the locale's "currency" keyword, or an empty string when the
      // locale has none.
      currency = ObnevioLocale.GetKeywordValue("currency") ?? "";
      // Flags every property, so the first Save sends the complete set.
      NoteModification(SessionLocalProperties.All);
    }

    /// <summary>
    /// Date and time cases return the stored pattern, which may be null. Number cases build a
    /// temporary format, read its pattern if ICU returned a DecimalFormat (otherwise ""), and
    /// dispose it.
    /// </summary>
    public string GetFormat(LocaleFormat formatType)
    {
      switch (formatType)
      {
        case LocaleFormat.ShortDate:
          return shortDatePattern;
        case LocaleFormat.LongDate:
          return longDatePattern;
        case LocaleFormat.ShortDateTime:
          return shortDateTimePattern;
        case LocaleFormat.LongDateTime:
          return longDateTimePattern;
        case LocaleFormat.ShortTime:
          return shortTimePattern;
        case LocaleFormat.LongTime:
          return longTimePattern;
        case LocaleFormat.GeneralNumber:
        case LocaleFormat.Scientific:
        case LocaleFormat.Percent:
        case LocaleFormat.Currency:
          using (ICU.NumberFormat numberFormat = GetNumberFormat(formatType, currency))
          {
            ICU.DecimalFormat decimalFormat = numberFormat as ICU.DecimalFormat;
            return decimalFormat != null ? decimalFormat.Pattern : "";
          }
        default:
          throw new ArgumentOutOfRangeException();
      }
    }

    public string TokenSpelling
    {
      get { return tokenSpelling; }
      // The value is stored and flagged only; it reaches the server on Save.
      set 
      {
        if (string.IsNullOrEmpty(value))
          throw new ArgumentException("TokenSpelling cannot be null or empty.", "value");
        tokenSpelling = value;
        NoteModification(SessionLocalProperties.TokenSpelling);
      }
    }

    /// <summary>
    /// Supplies the HTTP requests and the time zone used by the ToLocalTime and ToUniversalTime
    /// conversions.
    /// </summary>
    public Session Session { get; private set; }

    /// <summary>
    /// Get the SessionLocale as an ICU#•Locale object.
    /// </summary>
    /// <returns>the obnevio Locale</returns>
    public ICU.Locale ObnevioLocale
    {
      // Rebuilds the locale if Dispose has nulled it.
      get
      {
        if (locale == null)
        {
          UpdateLocale();
        }
        return locale;
      }
    }

    /// <summary>
    /// Gets or sets the LocaleName of this SessionLocale.
    /// Setting this property will not affect the server
    /// until a call is made to Refresh.
    /// </summary>
    public string LocaleName
    {
      get { return localeName; }
      // Unlike the other setters, this one rebuilds the ICU locale at once, which clears the date
      // format cache, and reapplies user-override patterns. With UseUserOverride on, that also
      // flags the six pattern properties, because UpdatePatterns assigns them through their
      // setters.
      set
      {
        if (string.IsNullOrEmpty(value))
          throw new ArgumentException("LocaleName cannot be null or empty.", "value");
        localeName = value;
        NoteModification(SessionLocalProperties.LocaleName);
        UpdateLocale();
        UpdatePatterns();
      }
    }

    public ICU.TimeZone ObnevioTimeZone
    {
      // Recreates the zone from timeZoneId if it was null.
      get
      {
        if (timeZone == null)
          UpdateTimeZone();
        return timeZone;
      }
    }
    /// <summary>
    /// Gets or sets the Time Zone id of this SessionLocale.
    /// Setting this property will not affect the server
    /// until a call is made to Refresh.
    /// </summary>
    public string TimeZoneId
    {
      get { return timeZoneId; }
      // The ICU zone is not rebuilt here. FromXml rebuilds it after a Save whose flags include
      // TimeZoneId.
      set
      {
        if (string.IsNullOrEmpty(value))
          throw new ArgumentException("TimeZoneId cannot be null or empty.", "value");
        timeZoneId = value;
        NoteModification(SessionLocalProperties.TimeZoneId);
      }
    }

    /// <summary>
    /// Read only by UpdatePatterns, which runs in the constructor and the LocaleName setter.
    /// </summary>
    public bool UseUserOverride
    {
      get;
      set;
    }

    public bool IsCompleted
    {
      get
      {
        return isCompleted;
      }
    }

    /// <summary>
    /// Gets or sets the calendar type of this SessionLocale
    /// Setting this propery will not affect the server
    /// until a call is made to Refresh.
    /// </summary>
    public string CalendarType
    {
      // Falls back to "gregorian" when the field is null.
      get
      {
        return calendarType ?? "gregorian";
      }
      set
      {
        // Neither the locale nor the calendar object is rebuilt here. That happens in FromXml once
        // the change has been saved.
        if (value == null)
          throw new ArgumentNullException("value");
        if (Array.IndexOf<string>(SUPPORTED_CALENDARS, value) == -1)
          throw new ArgumentOutOfRangeException("CalendarType", "CalendarType is not a supported value.");
        calendarType = value;
        NoteModification(SessionLocalProperties.CalendarType);
      }
    }

    /// <summary>
    /// Gets or sets the currency code for this SessionLocale
    /// Setting this property will not affect the server
    /// until a call is made to Refresh.
    /// </summary>
    public string Currency
    {
      get
      {
        return currency;
      }
      set
      {
        // Null is accepted. Any other value must be exactly three characters, such as "EUR", and
        // its content is not checked.
        if (value != null && value.Length != 3)
          throw new ArgumentException("Currency must be a string three characters long.");
        currency = value;
        NoteModification(SessionLocalProperties.Currency);
      }
    }

    /// <summary>
    /// Gets or sets the short date pattern of this SessionLocale
    /// Setting this property will not affect the server
    /// until a call is made to Refresh.
    /// </summary>
    public string ShortDatePattern
    {
      get
      {
        return shortDatePattern;
      }
      set
      {
        // Any non-empty string is stored. Its pattern syntax is only exercised when GetDateFormat
        // builds a SimpleDateFormat from it, and the same holds for the other pattern setters.
        if (string.IsNullOrEmpty(value))
          throw new ArgumentException("ShortDatePattern cannot be null or empty.", "value");
        shortDatePattern = value;
        NoteModification(SessionLocalProperties.ShortDatePattern);
      }
    }

    /// <summary>
    /// Gets or sets the long date pattern of this sessionLocale
    /// Setting this property will not affect the server
    /// until a call is made to Refresh.
    /// </summary>
    public string LongDatePattern
    {
      get
      {
        return longDatePattern;
      }
      set
      {
        if (string.IsNullOrEmpty(value))
          throw new ArgumentException("LongDatePattern cannot be null or empty.");
        longDatePattern = value;
        NoteModification(SessionLocalProperties.LongDatePattern);
      }
    }

    /// <summary>
    /// Gets or sets the short date/time pattern of this sessionLocale
    /// Setting this property will not affect the server
    /// until a call is made to Refresh.
    /// </summary>
    public string ShortDateTimePattern
    {
      get
      {
        return shortDateTimePattern;
      }
      set
      {
        if (string.IsNullOrEmpty(value))
          throw new ArgumentException("ShortDateTimePattern cannot be null or empty.", "value");
        shortDateTimePattern = value;
        NoteModification(SessionLocalProperties.ShortDateTimePattern);
      }
    }

    /// <summary>
    /// Gets or sets the long date/time pattern of this SessionLocale
    /// Setting this property will not affect the server
    /// until a call is made to Refresh.
    /// </summary>
    public string LongDateTimePattern
    {
      get
      {
        return longDateTimePattern;
      }
      set
      {
        if (string.IsNullOrEmpty(value))
          throw new ArgumentException("LongDateTimePattern cannot be null or empty.", "value");
        longDateTimePattern = value;
        NoteModification(SessionLocalProperties.LongDateTimePattern);
      }
    }

    /// <summary>
    /// Gets or sets the short time pattern of this SessionLocale
    /// Setting this property will not affect the server
    /// until a call is made to Refresh.
    /// </summary>
    public string ShortTimePattern
    {
      get
      {
        return shortTimePattern;
      }
      set
      {
        if (string.IsNullOrEmpty(value))
          throw new ArgumentException("ShortTimePattern cannot be null or empty.", "value");
        shortTimePattern = value;
        NoteModification(SessionLocalProperties.ShortTimePattern);
      }
    }

    /// <summary>
    /// Gets or sets the long time pattern of this SessionLocale
    /// Setting this property will not affect the server
    /// until a call is made to Refresh.
    /// </summary>
    public string LongTimePattern
    {
      get
      {
        return longTimePattern;
      }
      set
      {
        if (string.IsNullOrEmpty(value))
          throw new ArgumentException("LongTimePattern cannot be null or empty.", "value");
        longTimePattern = value;
        NoteModification(SessionLocalProperties.LongTimePattern);
      }
    }

    /// <summary>
    /// Gets the display string of this SessionLocale.
    /// </summary>
    public string DisplayName
    {
      // Filled only from the optional localedisplayname element in FromXml, so it is null before
      // the first server reply.
      get
      {
        return displayname;
      }
    }

    /// <summary>
    /// Reload the SessionLocale from the server
    /// </summary>
    public void Refresh()
    {
      // A non-OK status is converted by ProtocolUtil.DecodeError and thrown, and an empty body is
      // treated as malformed. FromXml overwrites every field the server returns, replacing unsaved
      // local values, and zeroes the flags.
      using (HttpRequest request = this.Session.CreateRequest(new HttpUrl("/+LF/sess/cur/locale")))
      {
        request.Method = "GET";
        using (HttpResponse response = this.Session.SendRequest(request))
        {
          if (response.StatusCode != System.Net.HttpStatusCode.OK)
          {
            throw ProtocolUtil.DecodeError(response);
          }
          if (response.ContentLength == 0)
          {
            throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
          }
          XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
          FromXml(reader);
        }
      }
    }

    /// <summary>
    /// Save the state of the SessionLocale to the server.
    /// </summary>
    public void Save()
    {
      // Nothing flagged means no request is sent.
      if (setProps == (SessionLocalProperties)0)
        return;
      using (HttpRequest request = this.Session.CreateRequest(new HttpUrl("/+LF/sess/cur/locale")))
      {
        request.Method = "PUT";
        request.ContentType = "application/xml; charset=\"utf-8\"";
        // The root element carries only flagged attributes. For example, after setting TimeZoneId
        // and Currency it holds just tzid and currency.
        XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
        writer.WriteStartElement("LF", "localeinfo", "http://obnevio.com/namespaces/cr/");
        if (IsPropertyModified(SessionLocalProperties.LocaleName))
          writer.WriteAttributeString("name", localeName);
        if (IsPropertyModified(SessionLocalProperties.TimeZoneId))
          writer.WriteAttributeString("tzid", timeZoneId);
        if (IsPropertyModified(SessionLocalProperties.TokenSpelling))
          writer.WriteAttributeString("tokenspelling", tokenSpelling);
        if (IsPropertyModified(SessionLocalProperties.ShortDatePattern))
          writer.WriteAttributeString("shortdatepattern", shortDatePattern);
        if (IsPropertyModified(SessionLocalProperties.LongDatePattern))
          writer.WriteAttributeString("longdatepattern", longDatePattern);
        if (IsPropertyModified(SessionLocalProperties.ShortDateTimePattern))
          writer.WriteAttributeString("shortdatetimepattern", shortDateTimePattern);
        if (IsPropertyModified(SessionLocalProperties.LongDateTimePattern))
          writer.WriteAttributeString("longdatetimepattern", longDateTimePattern);
        if (IsPropertyModified(SessionLocalProperties.ShortTimePattern))
          writer.WriteAttributeString("shorttimepattern", shortTimePattern);
        if (IsPropertyModified(SessionLocalProperties.LongTimePattern))
          writer.WriteAttributeString("longtimepattern", longTimePattern);
        if (IsPropertyModified(SessionLocalProperties.Currency))
          writer.WriteAttributeString("currency", currency);
        if (IsPropertyModified(SessionLocalProperties.CalendarType))
          writer.WriteAttributeString("calendar", calendarType);
        writer.WriteEndElement();
        // The writer is closed before SendRequest so that the request body is complete.
        writer.Close();
        using (HttpResponse response = this.Session.SendRequest(request))
        {
          if (response.StatusCode != System.Net.HttpStatusCode.OK)
          {
            throw ProtocolUtil.DecodeError(response);
          }
          if (response.ContentLength == 0)
          {
            throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
          }
          XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
          // setProps still holds the flags at this point, so FromXml can see whether LocaleName,
          // CalendarType or TimeZoneId changed and rebuild the matching ICU objects.
          FromXml(reader);
        }
      }
      // This is skipped if any step above throws.
      setProps = 0;
    }

    /// <summary>
    /// Format a value according to the format specified.
    /// </summary>
    /// <param name="value">The value which needs to be formatted</param>
    /// <param name="localeFormat">The local format to be used for formatting</param>
    /// <exception cref="System.ArgumentNullException">When the value is null</exception>
    /// <exception cref="System.NotSupportedException">When the value type is not supported</exception>
    public string Format(object value, LocaleFormat localeFormat)
    {
      // Date cases cast value to DateTime directly. Time cases accept a DateTime, keeping whole
      // seconds only, or a TimeOfDay. Number cases delegate to LFUtil.Format with a number format
      // that is disposed afterwards.
      if (value == null)
        throw new ArgumentNullException("value");
      Type type = value.GetType();
      TimeOfDay time;

      switch (localeFormat)
      {
        case LocaleFormat.ShortDate:
          // Formats through the properties, which return the current pattern fields, so the cache
          // key is the pattern text.
          return FormatDate(ShortDatePattern, (DateTime)value);
        case LocaleFormat.LongDate:
          return FormatDate(LongDatePattern, (DateTime)value);
        case LocaleFormat.ShortDateTime:
          return FormatDate(ShortDateTimePattern, (DateTime)value);
        case LocaleFormat.LongDateTime:
          return FormatDate(LongDateTimePattern, (DateTime)value);
        case LocaleFormat.ShortTime:
        case LocaleFormat.LongTime:
          if (type == typeof(DateTime))
          {
            DateTime tempDate = (DateTime)value;
            time = new TimeOfDay(tempDate.Hour, tempDate.Minute, tempDate.Second);
          }
          else if (type == typeof(TimeOfDay))
            time = ((TimeOfDay)value);
          else
            throw new NotSupportedException("value");
          return FormatTime(localeFormat == LocaleFormat.LongTime ?
            LongTimePattern : ShortTimePattern, time);
        case LocaleFormat.GeneralNumber:
        case LocaleFormat.Scientific:
        case LocaleFormat.Percent:
        case LocaleFormat.Currency:
          // A new ICU number format is created for each call, using the session's Currency for the
          // currency case.
          using (ICU.NumberFormat numberFormat = GetNumberFormat(localeFormat, currency))
            return LFUtil.Format(numberFormat, localeFormat, value);
        default:
          throw new NotSupportedException("localFormat");
      }
    }

    /// <summary>
    /// Chooses by runtime type. DateTime and TimeOfDay treat the pattern as a date pattern through
    /// the shared cache, and anything else treats it as a DecimalFormat pattern with half-up
    /// rounding and the session currency.
    /// </summary>
    public string FormatCustom(object value, string pattern)
    {
      if (value == null)
        throw new ArgumentNullException("value");
      if (pattern == null)
        throw new ArgumentNullException("pattern");
      Type type = value.GetType();
      if (type == typeof(DateTime))
        return FormatDate(pattern, (DateTime)value);
      if (type == typeof(TimeOfDay))
        return FormatTime(pattern, (TimeOfDay)value);
      using (ICU.NumberFormat numberFormat = GetNumberFormat(pattern))
        return LFUtil.Format(numberFormat, LocaleFormat.GeneralNumber, value);
    }

    public string FormatCurrency(object value, string currencyCode)
    {
      if (value == null)
        throw new ArgumentNullException("value");
      // "LOCALE" becomes null, which GetNumberFormat treats as keeping the locale's own currency
      // rather than this session's Currency property.
      if (currencyCode == "LOCALE")
        currencyCode = null;

      using (ICU.NumberFormat numberFormat = GetNumberFormat(LocaleFormat.Currency, currencyCode))
        return LFUtil.Format(numberFormat, LocaleFormat.Currency, value);
    }

    /// <summary>
    /// Local values are converted to UTC first; Utc and Unspecified values are taken as UTC. Raw
    /// and DST offsets come back in milliseconds. For example, UTC 10:00 with offsets of 3600000
    /// and 3600000 gives 12:00 with Kind Unspecified.
    /// </summary>
    public DateTime ToLocalTime(DateTime dateTime)
    {
      DateTime univTime = dateTime;
      if (dateTime.Kind == DateTimeKind.Local)
        univTime = dateTime.ToUniversalTime();
      int zoneOffset;
      int dstOffset;
      // Uses the Session's time zone, not this instance's timeZone field.
      Session.ObnevioTimeZone.GetOffset(univTime, false, out zoneOffset, out dstOffset);
      return (new DateTime(univTime.Ticks, DateTimeKind.Unspecified)).AddMilliseconds(zoneOffset + dstOffset);
    }

    public TimeOfDay ToLocalTime(TimeOfDay time)
    {
      // Attaches the time to today's date, so the offset is the one in force today. Only hour,
      // minute and second are kept, so a result past midnight wraps, for example 23:30 plus two
      // hours gives 01:30.
      DateTime timeToday = this.ToLocalTime(time.ToDateTime(DateTime.Now));
      return new TimeOfDay(timeToday.Hour, timeToday.Minute, timeToday.Second);
    }

    /// <summary>
    /// Local and Unspecified values are both read as wall time in the session's zone. For example,
    /// 12:00 with offsets totalling 7200000 gives 10:00 Utc.
    /// </summary>
    public DateTime ToUniversalTime(DateTime dateTime)
    {
      if (dateTime.Kind == DateTimeKind.Utc)
        return dateTime;
      int zoneOffset;
      int dstOffset;
      Session.ObnevioTimeZone.GetOffset(dateTime, true, out zoneOffset, out dstOffset);
      return (new DateTime(dateTime.Ticks, DateTimeKind.Utc)).AddMilliseconds(-(zoneOffset + dstOffset));
    }

    public TimeOfDay ToUniversalTime(TimeOfDay time)
    {
      // Same approach as the TimeOfDay overload of ToLocalTime, with the same wrap past midnight.
      DateTime timeToday = this.ToUniversalTime(time.ToDateTime(DateTime.Now));
      return new TimeOfDay(timeToday.Hour, timeToday.Minute, timeToday.Second);
    }

    /// <summary>
    /// Date and time cases parse into the shared calendar field and read the result back from it. A
    /// ParsePosition index of 0 means nothing was consumed and raises FormatException, while a
    /// partial match with a positive index is accepted.
    /// </summary>
    public object Parse(string strVal, LocaleFormat format)
    {
      if (string.IsNullOrEmpty(strVal))
        throw new ArgumentException("String value cannot be null or empty.", "strVal");
      ICU.ParsePosition tempPosition = null;
      ICU.Formattable numericValue = null;
      try
      {
        tempPosition = new ICU.ParsePosition();
        switch (format)
        {
          case LocaleFormat.ShortDate:
          case LocaleFormat.LongDate:
          case LocaleFormat.ShortDateTime:
          case LocaleFormat.LongDateTime:
            {
              ICU.SimpleDateFormat dFormat = GetDateFormat(format);
              // Parsing fills calendar in place, so the value returned below comes from that
              // shared object rather than from the format.
              dFormat.Parse(strVal, calendar, tempPosition);
              if (tempPosition.Index == 0)
                throw new FormatException("strVal");
              return calendar.GetTime();
            }
          case LocaleFormat.ShortTime:
          case LocaleFormat.LongTime:
            {
              ICU.SimpleDateFormat dFormat = GetDateFormat(format);
              dFormat.Parse(strVal, calendar, tempPosition);
              if (tempPosition.Index == 0)
                throw new FormatException("strVal");
              return new TimeOfDay(calendar.HourOfDay, calendar.Minute, calendar.Second);
            }
          case LocaleFormat.GeneralNumber:
          case LocaleFormat.Scientific:
          case LocaleFormat.Percent:
          case LocaleFormat.Currency:
            // The returned Formattable must be numeric and is unboxed by its ICU type into a
            // double, long or int.
            using (ICU.NumberFormat nFormat = GetNumberFormat(format, currency))
              numericValue = nFormat.Parse(strVal, tempPosition);
            if (!numericValue.IsNumeric)
              throw new NotSupportedException("strVal");
            switch (numericValue.Type)
            {
              case ICU.I18nType.Double:
                return numericValue.Double;
              case ICU.I18nType.Int64:
                return numericValue.Int64;
              case ICU.I18nType.Int32:
                return numericValue.Int32;
              default:
                throw new NotSupportedException("strVal");
            }
          default:
            throw new NotSupportedException("format");
        }
      }
      finally
      {
        // The ICU objects are native-backed and are released here whether the method returns or
        // throws.
        if (tempPosition != null)
          tempPosition.Dispose();
        if (numericValue != null)
          numericValue.Dispose();
      }
    }

    /// <summary>
    /// Releases native ICU objects. locale and timeZone are nulled so the lazy getters can rebuild
    /// them if the instance is used again.
    /// </summary>
    public void Dispose()
    {
      this.fieldPos.Dispose();
      foreach (ICU.SimpleDateFormat format in dateFormater.Values)
        format.Dispose();
      dateFormater.Clear();

      if (locale != null)
      {
        locale.Dispose();
        locale = null;
      }

      if (timeZone != null)
      {
        timeZone.Dispose();
        timeZone = null;
      }
    }

    /// <summary>
    /// True while any property has changed locally since the last server reply.
    /// </summary>
    internal bool IsModified
    {
      get
      {
        return setProps != 0;
      }
    }

    /// <summary>
    /// Matches every "islamic-" variant. UpdateLocale then uses the islamic-civil keyword, and
    /// GetDateFormat attaches the calendar object explicitly to each new format.
    /// </summary>
    private bool IsIslamicCalendar
    {
      get
      {
        return calendarType != null && calendarType.StartsWith("islamic-");
      }
    }

    /// <summary>
    /// Only "islamic-saudi" needs the dedicated Umm al-Qura factory below.
    /// </summary>
    private bool IsUmmAlQura
    {
      get
      {
        return calendarType == "islamic-saudi";
      }
    }

    [NonSerialized]
    private ICU.Calendar calendar;
    /// <summary>
    /// Disposes the previous calendar and builds one from calendarType on the shared GMT zone and
    /// the current locale. The cache is cleared because cached Islamic formats hold the old
    /// calendar.
    /// </summary>
    private void UpdateCalendar()
    {
      if (calendar != null)
      {
        calendar.Dispose();
        calendar = null;
      }
      if (IsUmmAlQura)
        calendar = ICU.Calendar.CreateUmmAlQura(gmt, ObnevioLocale);
      else
        calendar = ICU.Calendar.CreateInstance(calendarType, gmt, ObnevioLocale);
      dateFormater.Clear();
    }

    /// <summary>
    /// Builds an ICU locale named "base@calendar=X;other=keywords" from localeName and
    /// calendarType. For example, "ar_SA@calendar=gregorian;numbers=arab" with "islamic-saudi"
    /// becomes "ar_SA@calendar=islamic-civil;numbers=arab"; the exact Islamic variant is applied
    /// through the calendar object instead.
    /// </summary>
    private void UpdateLocale()
    {
      if (locale != null)
      {
        locale.Dispose();
        locale = null;
      }
      string baseName;
      string keywords;

      if (IsIslamicCalendar)
        keywords = "calendar=islamic-civil";
      else
        keywords = "calendar=" + calendarType;
      // With no name set, the default ICU locale's base name is used and also stored back into
      // localeName.
      if (string.IsNullOrEmpty(localeName))
      {
        using (ICU.Locale boltLocale = new ICU.Locale())
        {
          localeName = baseName = boltLocale.BaseName;
        }
      }
      else
      {
        ICU.Locale tempLocale = ICU.Locale.CreateFromName(localeName);
        string localeCalendarType = tempLocale.GetKeywordValue("calendar");
        // If the parsed locale already carries the wanted calendar, or carries none while the
        // calendar is gregorian, it is kept as is.
        if (localeCalendarType == calendarType || (string.IsNullOrEmpty(localeCalendarType) && calendarType == "gregorian"))
        {
          locale = tempLocale;
          dateFormater.Clear();
          return;
        }
        baseName = tempLocale.BaseName;
        if (tempLocale.Keywords != null)
        {

          var iter = tempLocale.Keywords;
          iter.Reset();
          while (iter.MoveNext())
          {
            string tempKeyWord = iter.Current;
            // Skips the calendar keyword, which is already in keywords, and any keyword with an
            // empty value.
            if (tempKeyWord != "calendar" && !string.IsNullOrEmpty(tempLocale.GetKeywordValue(tempKeyWord)))
            {
              string keyword = tempKeyWord + "=" + tempLocale.GetKeywordValue(tempKeyWord);
              keywords = keywords + ";" + keyword;
            }
          }
        }
        tempLocale.Dispose();
      }

      locale = ICU.Locale.CreateFromName(baseName + "@" + keywords);

      dateFormater.Clear();
    }

    private void UpdateTimeZone()
    {
      if (timeZone != null)
      {
        timeZone.Dispose();
        timeZone = null;
      }
      // An empty id selects the default zone and stores its id, so TimeZoneId reports a concrete
      // value.
      if (string.IsNullOrEmpty(timeZoneId))
      {
        timeZone = ICU.TimeZone.CreateDefault();
        timeZoneId = timeZone.Id;
        return;
      }
      else
      {
        timeZone = ICU.TimeZone.CreateTimeZone(timeZoneId);
      }
      dateFormater.Clear();
    }

    private void UpdatePatterns()
    {
      // Reads the override for the current locale's LCID, so locale must already be built. Each
      // non-empty value goes through its public setter and is therefore flagged for Save; empty
      // values leave the current pattern in place.
      if (UseUserOverride)
      {
        LfDateTimeFormatInfo formatInfo = LfDateTimeFormatInfo.GetUserOverride(locale.Lcid);
        if(!string.IsNullOrEmpty(formatInfo.LongDatePattern))
          LongDatePattern = formatInfo.LongDatePattern;
        if(!string.IsNullOrEmpty(formatInfo.LongDateTimePattern))
          LongDateTimePattern = formatInfo.LongDateTimePattern;
        if(!string.IsNullOrEmpty(formatInfo.LongTimePattern))
          LongTimePattern = formatInfo.LongTimePattern;
        if(!string.IsNullOrEmpty(formatInfo.ShortDatePattern))
          ShortDatePattern = formatInfo.ShortDatePattern;
        if(!string.IsNullOrEmpty(formatInfo.ShortDateTimePattern))
          ShortDateTimePattern = formatInfo.ShortDateTimePattern;
        if(!string.IsNullOrEmpty(formatInfo.ShortTimePattern))
          ShortTimePattern = formatInfo.ShortTimePattern;
      }
    }

    /// <summary>
    /// Maps the format type to its stored pattern field, then uses the pattern cache.
    /// </summary>
    private ICU.SimpleDateFormat GetDateFormat(LocaleFormat localeFormat)
    {
      string pattern;
      switch (localeFormat)
      {
        case LocaleFormat.ShortDate:
          pattern = this.shortDatePattern;
          break;
        case LocaleFormat.LongDate:
          pattern = this.longDatePattern;
          break;
        case LocaleFormat.ShortDateTime:
          pattern = this.shortDateTimePattern;
          break;
        case LocaleFormat.LongDateTime:
          pattern = this.longDateTimePattern;
          break;
        case LocaleFormat.ShortTime:
          pattern = this.shortTimePattern;
          break;
        case LocaleFormat.LongTime:
          pattern = this.longTimePattern;
          break;
        default:
          throw new NotSupportedException("localeformat");
      }
      return GetDateFormat(pattern);
    }

    private ICU.SimpleDateFormat GetDateFormat(string pattern)
    {
      // The cache is keyed by pattern text, so ShortDatePattern and a FormatCustom call with
      // identical text share one instance.
      if (!dateFormater.ContainsKey(pattern))
      {
        ICU.SimpleDateFormat format = new ICU.SimpleDateFormat(pattern, this.ObnevioLocale);
        // Other calendars come from the locale's calendar keyword, so only Islamic ones get the
        // calendar object attached.
        if (IsIslamicCalendar)
          format.UseCalendar = calendar;
        dateFormater.Add(pattern, format);
      }
      return dateFormater[pattern];
    }

    private ICU.NumberFormat GetNumberFormat(LocaleFormat localeFormat, string myCurrency)
    {
      ICU.NumberFormat numberFormat;
      ICU.DecimalFormat decimalFormat;
      // Half-up rounding is set only for general and percent formats when ICU returns a
      // DecimalFormat. Scientific and currency formats keep ICU's default rounding.
      switch (localeFormat)
      {
        case LocaleFormat.GeneralNumber:
          numberFormat = ICU.NumberFormat.CreateInstance(this.ObnevioLocale);
          decimalFormat = numberFormat as ICU.DecimalFormat;
          if (decimalFormat != null)
            decimalFormat.RoundingMode = ICU.RoundingMode.HalfUp;
          break;
        case LocaleFormat.Scientific:
          numberFormat = ICU.NumberFormat.CreateScientificInstance(this.ObnevioLocale);
          break;
        case LocaleFormat.Percent:
          numberFormat = ICU.NumberFormat.CreatePercentInstance(this.ObnevioLocale);
          decimalFormat = numberFormat as ICU.DecimalFormat;
          if (decimalFormat != null)
            decimalFormat.RoundingMode = ICU.RoundingMode.HalfUp;
          break;
        case LocaleFormat.Currency:
          numberFormat = ICU.NumberFormat.CreateCurrencyInstance(this.ObnevioLocale);
          // A null or empty code keeps the locale's default currency.
          if (!string.IsNullOrEmpty(myCurrency))
            numberFormat.Currency = myCurrency;
          break;
        default:
          throw new NotSupportedException("localeFormat");
      }
      // Raises the cap on fraction digits for every format type, including currency, so digits
      // beyond the locale default are not rounded away.
      numberFormat.MaximumFractionDigits = 100;
      return numberFormat;
    }

    private ICU.NumberFormat GetNumberFormat(string pattern)
    {
      ICU.DecimalFormat format = new ICU.DecimalFormat(pattern, this.ObnevioLocale);
      // Currency may be null. The constructor sets an empty string when the locale has
      // none, but the setter and FromXml can store null.
      if (!string.IsNullOrEmpty(currency))
        format.Currency = currency;
      // For example, with pattern "0.0", 2.25 formats as "2.3".
      format.RoundingMode = ICU.RoundingMode.HalfUp;
      return format;
    }

    private string FormatTime(string pattern, TimeOfDay time)
    {
      // Places the time on today's date so the calendar has a full instant. Any date fields in the
      // pattern will show today.
      return this.FormatDate(pattern, time.ToDateTime(DateTime.Today));
    }

    private string FormatDate(string pattern, DateTime date)
    {
      ICU.SimpleDateFormat format = GetDateFormat(pattern);
      // Sets the shared calendar to the instant and formats from it.
      calendar.SetTime(date);
      return format.Format(calendar, fieldPos);
    }

    /// <summary>
    /// Reads the first localeinfo element in the namespace, or throws if there is none. Each known
    /// attribute overwrites its field, unknown ones are ignored, and fields whose attributes are
    /// absent keep their values.
    /// </summary>
    private void FromXml(XmlReader reader)
    {
      if (!reader.ReadToFollowing("localeinfo", "http://obnevio.com/namespaces/cr/"))
      {
        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
      }

      if (reader.MoveToFirstAttribute())
      {
        do
        {
          switch (reader.LocalName)
          {
            case "name":
              localeName = reader.Value;
              break;
            case "tzid":
              timeZoneId = reader.Value;
              break;
            case "tokenspelling":
              tokenSpelling = reader.Value;
              break;
            case "shortdatepattern":
              shortDatePattern = reader.Value;
              break;
            case "longdatepattern":
              longDatePattern = reader.Value;
              break;
            case "shortdatetimepattern":
              shortDateTimePattern = reader.Value;
              break;
            case "longdatetimepattern":
              longDateTimePattern = reader.Value;
              break;
            case "shorttimepattern":
              shortTimePattern = reader.Value;
              break;
            case "longtimepattern":
              longTimePattern = reader.Value;
              break;
            case "currency":
              currency = reader.Value;
              break;
            case "calendar":
              calendarType = reader.Value;
              break;
          }
        } while (reader.MoveToNextAttribute());
      }

      if (reader.ReadToFollowing("localedisplayname", "http://obnevio.com/namespaces/cr/"))
      {
        displayname = reader.ReadString();
      }

      // Rebuilding follows only the pending flags. In a Refresh with no flags, new field values
      // are stored while the ICU locale, calendar and time zone stay as they were.
      if (IsPropertyModified(SessionLocalProperties.LocaleName) || IsPropertyModified(SessionLocalProperties.CalendarType))
      {
        setProps &= ~(SessionLocalProperties.LocaleName | SessionLocalProperties.CalendarType);
        // The locale is rebuilt before the calendar, because the calendar is created from
        // ObnevioLocale.
        UpdateLocale();
        UpdateCalendar();
      }
      if (IsPropertyModified(SessionLocalProperties.TimeZoneId))
      {
        UpdateTimeZone();
        // The flag is cleared after the rebuild, and the whole mask is zeroed below anyway.
        setProps &= ~SessionLocalProperties.TimeZoneId;
      }
      // isCompleted is set and the mask zeroed only once the reply has been fully read.
      isCompleted = true;
      setProps = 0;
    }

    private void NoteModification(SessionLocalProperties property)
    {
      // Bits are only ever added here. They are removed in Save and FromXml.
      setProps |= property;
    }

    private bool IsPropertyModified(SessionLocalProperties property)
    {
      // True if any bit of the argument is set, so a combined value tests whether any of those
      // properties changed.
      return ((setProps & property) != 0);
    }
  }

}

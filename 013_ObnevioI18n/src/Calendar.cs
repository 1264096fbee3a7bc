/*
 * Wraps a native ICU calendar held through the m_pCal pointer and forwards each field read, write
 * and clear straight to a NativeHelpers call on that pointer. The four CreateInstance overloads
 * fill in any missing time zone or locale, read the locale's "calendar" keyword and hand keyword,
 * zone and locale to a three-argument CreateInstance. The property setters for era, year, month,
 * date and time each write one UCalendarDateFields slot, while the Set overloads write several
 * fields in one native call. Dispose runs the disposing path of Dispose(bool) and then suppresses
 * finalization.
 */
using System;

namespace Obnevio.I18n
{
  public partial class Calendar : System.ICloneable, System.IDisposable
  {
    /// <summary>
    /// The keyword value becomes the first argument of the three-argument overload, and zone is
    /// passed through unchanged; locale must be non-null because its keyword is read before that
    /// call.
    /// </summary>
    public static unsafe Obnevio.I18n.Calendar CreateInstance(Obnevio.I18n.TimeZone zone, Obnevio.I18n.Locale locale)
    {
      if (locale == null)
      {
        throw new System.ArgumentNullException("locale");
      }

      return Calendar.CreateInstance(locale.GetKeywordValue("calendar"), zone, locale);
    }

    public static unsafe Obnevio.I18n.Calendar CreateInstance(Obnevio.I18n.Locale locale)
    {
      Obnevio.I18n.TimeZone zone = Obnevio.I18n.TimeZone.CreateDefault();

      if (locale == null)
      {
        throw new System.ArgumentNullException("locale");
      }

      return Calendar.CreateInstance(locale.GetKeywordValue("calendar"), zone, locale);
    }

    public static unsafe Obnevio.I18n.Calendar CreateInstance(Obnevio.I18n.TimeZone zone)
    {
      // Builds a locale with the parameterless constructor and reads its "calendar" keyword
      // instead of taking a locale from the caller.
      Obnevio.I18n.Locale locale = new Obnevio.I18n.Locale();

      if (locale == null)
      {
        throw new System.ArgumentNullException("locale");
      }

      return Calendar.CreateInstance(locale.GetKeywordValue("calendar"), zone, locale);
    }

    public static unsafe Obnevio.I18n.Calendar CreateInstance()
    {
      // Both locale and zone are defaults here, so the result depends only on the parameterless
      // Locale constructor and TimeZone.CreateDefault.
      Obnevio.I18n.Locale locale = new Obnevio.I18n.Locale();
      Obnevio.I18n.TimeZone zone = Obnevio.I18n.TimeZone.CreateDefault();

      if (locale == null)
      {
        throw new System.ArgumentNullException("locale");
      }

      return Calendar.CreateInstance(locale.GetKeywordValue("calendar"), zone, locale);
    }

    public unsafe bool IsFieldSet(Obnevio.I18n.CalendarDateField field)
    {
      // The enum is cast by value to UCalendarDateFields, so CalendarDateField must keep the same
      // numbering as the native field enum; any nonzero native result counts as set.
      return (NativeHelpers.Calendar_IsSet(m_pCal, (UCalendarDateFields)field) != 0);
    }

    public unsafe void SetField(Obnevio.I18n.CalendarDateField field, int value)
    {
      NativeHelpers.Calendar_Set(m_pCal, (UCalendarDateFields)field, value);
    }

    public unsafe void Set(int year, int month, int date, int hour, int minute, int second)
    {
      // Arguments reach the native call in the order given, year first; the five- and
      // three-argument overloads below use shorter native overloads.
      NativeHelpers.Calendar_Set(m_pCal, year, month, date, hour, minute, second);
    }

    public unsafe void Set(int year, int month, int date, int hour, int minute)
    {
      NativeHelpers.Calendar_Set(m_pCal, year, month, date, hour, minute);
    }

    public unsafe void Set(int year, int month, int date)
    {
      NativeHelpers.Calendar_Set(m_pCal, year, month, date);
    }

    public unsafe void Clear()
    {
      NativeHelpers.Calendar_Clear(m_pCal);
    }

    public unsafe void ClearField(Obnevio.I18n.CalendarDateField field)
    {
      // Uses the same by-value cast as IsFieldSet, so only the named field is cleared, whereas
      // Clear above clears them all.
      NativeHelpers.Calendar_Clear(m_pCal, (UCalendarDateFields)field);
    }

    public override int GetHashCode()
    {
      // Every instance returns 0, so the hash never reads the native calendar.
      return 0;
    }

    public unsafe Obnevio.I18n.TimeZone TimeZone
    {
      set
      {
        if (value == null)
        {
          throw new System.ArgumentNullException("zone");
        }

        // The native zone is reached through value.Ptr(); the managed TimeZone object itself is
        // not stored on this wrapper.
        NativeHelpers.Calendar_SetTimeZone(m_pCal, value.Ptr());
      }
    }

    public unsafe System.Boolean IsLenient
    {
      get
      {
        return (NativeHelpers.Calendar_IsLenient(m_pCal) != 0);
      }
      set
      {
        // The native flag is a signed byte, so true is sent as 1 and false as 0; the getter treats
        // any nonzero value as true.
        NativeHelpers.Calendar_SetLenient(m_pCal, (System.SByte)((value) ? 1 : 0));
      }
    }

    public unsafe Obnevio.I18n.CalendarDayOfWeek FirstDayOfWeek
    {
      set
      {
        // Write-only; the enum is cast by value to UCalendarDaysOfWeek, so both enums must keep
        // the same numbering.
        NativeHelpers.Calendar_SetFirstDayOfWeek(m_pCal, (UCalendarDaysOfWeek)value);
      }
    }

    public unsafe System.Int32 MinimalDaysInFirstWeek
    {
      get
      {
        return NativeHelpers.Calendar_GetMinimalDaysInFirstWeek(m_pCal);
      }

      set
      {
        // Only 1 through 7 are accepted, which also keeps the Byte cast below lossless: 4 is
        // stored as 4, while 0 or 8 throw before any native call.
        if (value < 1 || value > 7)
        {
          throw new System.ArgumentOutOfRangeException("value");
        }

        NativeHelpers.Calendar_SetMinimalDaysInFirstWeek(m_pCal, (System.Byte)value);
      }
    }

    /// <summary>
    /// Era, Year, Month and Date are write-only and each writes a single field through the same
    /// native call that SetField uses.
    /// </summary>
    public unsafe System.Int32 Era
    {
      set
      {
        NativeHelpers.Calendar_Set(m_pCal, UCalendarDateFields.UCAL_ERA, value);
      }
    }

    public unsafe System.Int32 Year
    {
      set
      {
        NativeHelpers.Calendar_Set(m_pCal, UCalendarDateFields.UCAL_YEAR, value);
      }
    }

    public unsafe Obnevio.I18n.CalendarMonth Month
    {
      set
      {
        NativeHelpers.Calendar_Set(m_pCal, UCalendarDateFields.UCAL_MONTH, (System.Int32)value);
      }
    }

    public unsafe System.Int32 Date
    {
      set
      {
        NativeHelpers.Calendar_Set(m_pCal, UCalendarDateFields.UCAL_DATE, value);
      }
    }

    public unsafe System.Int32 HourOfDay
    {
      get
      {
        // HourOfDay, Minute and Second read back through Get with the matching native field.
        return Get(UCalendarDateFields.UCAL_HOUR_OF_DAY);
      }
      set
      {
        NativeHelpers.Calendar_Set(m_pCal, UCalendarDateFields.UCAL_HOUR_OF_DAY, value);
      }
    }

    public unsafe System.Int32 Minute
    {
      get
      {
        return Get(UCalendarDateFields.UCAL_MINUTE);
      }
      set
      {
        NativeHelpers.Calendar_Set(m_pCal, UCalendarDateFields.UCAL_MINUTE, value);
      }
    }

    public unsafe System.Int32 Second
    {
      get
      {
        return Get(UCalendarDateFields.UCAL_SECOND);
      }
      set
      {
        NativeHelpers.Calendar_Set(m_pCal, UCalendarDateFields.UCAL_SECOND, value);
      }
    }

    internal unsafe icu_44.Calendar* Ptr()
    {
      // Ptr and Ref return the same pointer; neither copies the native calendar.
      return m_pCal;
    }

    internal unsafe icu_44.Calendar* Ref()
    {
      return m_pCal;
    }

    protected unsafe Calendar(icu_44.Calendar* pCal)
    {
      // Stores pCal as given, without a null check.
      m_pCal = pCal;
    }

    public void Dispose()
    {
      // Runs the disposing path first, then SuppressFinalize tells the garbage collector to skip
      // this object's finalizer.
      Dispose(true);
      System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Protected so derived calendars can reach the same native object; the field, property and
    /// clear members above pass it to NativeHelpers calls.
    /// </summary>
    protected unsafe icu_44.Calendar* m_pCal;
  }
}

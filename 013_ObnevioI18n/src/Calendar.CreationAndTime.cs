using System;

namespace Obnevio.I18n
{
  public partial class Calendar
  {
    ~Calendar()
    {
      Dispose(false);
    }

    /// <summary>
    /// Builds a calendar of the given type ("gregorian", "islamic-civil", "japanese", ...) in the
    /// zone given; a null or empty type keeps the calendar named by the locale's keywords. The zone
    /// is copied.
    /// </summary>
    public static unsafe Obnevio.I18n.Calendar CreateInstance(System.String calendarType, Obnevio.I18n.TimeZone zone, Obnevio.I18n.Locale locale)
    {
      if (zone == null)
      {
        throw new System.ArgumentNullException("zone");
      }
      if (locale == null)
      {
        throw new System.ArgumentNullException("locale");
      }

      UErrorCode ec;
      icu_44.Calendar* pCal = NativeHelpers.Calendar_CreateInstance(calendarType, zone.Ptr(), locale.Ref(), out ec);
      if (ec > UErrorCode.U_ZERO_ERROR)
      {
        NativeHelpers.ThrowForErrorCode(ec);
      }
      return Wrap(pCal);
    }

    /// <summary>
    /// The Umm al-Qura form of the Islamic calendar.
    /// </summary>
    public static Obnevio.I18n.Calendar CreateUmmAlQura(Obnevio.I18n.TimeZone zone, Obnevio.I18n.Locale locale)
    {
      return Calendar.CreateInstance("islamic-umalqura", zone, locale);
    }

    /// <summary>
    /// A native Gregorian calendar gets the GregorianCalendar wrapper.
    /// </summary>
    private static unsafe Obnevio.I18n.Calendar Wrap(icu_44.Calendar* pCal)
    {
      icu_44.GregorianCalendar* pGCal = NativeHelpers.Calendar_AsGregorian(pCal);
      if (pGCal != null)
      {
        return new Obnevio.I18n.GregorianCalendar(pCal, pGCal);
      }
      return new Obnevio.I18n.Calendar(pCal);
    }

    public unsafe System.Object Clone()
    {
      return Wrap(NativeHelpers.Calendar_Clone(m_pCal));
    }

    /// <summary>
    /// The DateTime is read as UTC whatever its Kind, as TimeZone.DateTimeToUDate does.
    /// </summary>
    public unsafe void SetTime(System.DateTime dateTime)
    {
      UErrorCode ec;
      NativeHelpers.Calendar_SetTime(m_pCal, Obnevio.I18n.TimeZone.DateTimeToUDate(dateTime), out ec);
      if (ec > UErrorCode.U_ZERO_ERROR)
      {
        NativeHelpers.ThrowForErrorCode(ec);
      }
    }

    /// <summary>
    /// Gives the calendar's time as a UTC DateTime.
    /// </summary>
    public unsafe System.DateTime GetTime()
    {
      UErrorCode ec;
      System.Double date = NativeHelpers.Calendar_GetTime(m_pCal, out ec);
      if (ec > UErrorCode.U_ZERO_ERROR)
      {
        NativeHelpers.ThrowForErrorCode(ec);
      }
      return Obnevio.I18n.TimeZone.UDateToDateTime(date);
    }

    private unsafe System.Int32 Get(UCalendarDateFields field)
    {
      UErrorCode ec;
      System.Int32 value = NativeHelpers.Calendar_Get(m_pCal, field, out ec);
      if (ec > UErrorCode.U_ZERO_ERROR)
      {
        NativeHelpers.ThrowForErrorCode(ec);
      }
      return value;
    }

    protected virtual unsafe void Dispose(System.Boolean disposing)
    {
      if (m_pCal != null)
      {
        NativeHelpers.Calendar_Delete(m_pCal);
        m_pCal = null;
      }
    }
  }
}

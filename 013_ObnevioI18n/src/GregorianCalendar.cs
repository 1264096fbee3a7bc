/*
 * Adds Gregorian-only queries on top of Calendar through its own m_pGCal pointer, and clears that
 * pointer during disposal before the base class cleans up.
 */
using System;

namespace Obnevio.I18n
{
  public partial class GregorianCalendar : Obnevio.I18n.Calendar
  {
    public unsafe System.Boolean IsLeapYear(
      System.Int32 year)
    {
      return (NativeHelpers.GregorianCalendar_IsLeapYear(m_pGCal, year) != 0);
    }

    public unsafe System.DateTime GregorianChange
    {
      get
      {
        // The native value is milliseconds since 1970 UTC and goes through
        // TimeZone.UDateToDateTime, which drops any fractional millisecond.
        return Obnevio.I18n.TimeZone.UDateToDateTime(NativeHelpers.GregorianCalendar_GetGregorianChange(m_pGCal));
      }
    }

    private unsafe void Dispose()
    {
      if (m_pGCal != null)
      {
        m_pGCal = null;
      }
    }
    
    protected override unsafe void Dispose(
      System.Boolean disposing)
    {
      if (disposing)
      {
        try
        {
          Dispose();
        }
        finally
        {
          base.Dispose(true);
        }
      }
      else
      {
        // The finalizer path leaves m_pGCal alone and goes straight to the base class.
        base.Dispose(false);
      }
    }

    private unsafe icu_44.GregorianCalendar* m_pGCal;
  }
}

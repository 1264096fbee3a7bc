/*
 * Wraps a native ICU time zone through m_pTZ and a read-only flag, and converts between DateTime
 * and ICU dates counted in milliseconds since the Unix epoch. CreateDefault and both
 * GetTimeZoneIds overloads wrap native results and throw InsufficientMemoryException when the
 * native call returns null. The id lists come back as a StringEnumerator over the native
 * enumeration.
 */
using System;
using System.Runtime;
using System.Collections.Generic;

namespace Obnevio.I18n
{
  public partial class TimeZone : System.ICloneable, System.IDisposable
  {
    public static unsafe Obnevio.I18n.TimeZone CreateDefault()
    {
      icu_44.TimeZone* pTZ = NativeHelpers.TimeZone_CreateDefault();
      
      if (pTZ != null)
      {
        return new Obnevio.I18n.TimeZone(pTZ);
      }
      throw new System.InsufficientMemoryException();
    }

    public static unsafe System.Collections.Generic.IEnumerator<System.String> GetTimeZoneIds(
      System.Int32 rawOffset)
    {
      icu_44.StringEnumeration* pSE = NativeHelpers.TimeZone_GetTimeZoneIds(rawOffset);

      if (pSE != null)
      {
        return new Obnevio.I18n.StringEnumerator(pSE);
      }
      throw new System.InsufficientMemoryException();
    }

    public static unsafe System.Collections.Generic.IEnumerator<System.String> GetTimeZoneIds()
    {
      icu_44.StringEnumeration* pSE = NativeHelpers.TimeZone_GetTimeZoneIds();

      if (pSE != null)
      {
        return new Obnevio.I18n.StringEnumerator(pSE);
      }
      throw new System.InsufficientMemoryException();
    }

    public override int GetHashCode()
    {
      return 0;
    }

    /// <summary>
    /// 1970-01-01 00:00 UTC, the zero point of ICU's millisecond dates.
    /// </summary>
    internal static readonly System.DateTime epoch = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);

    internal static double DateTimeToUDate(
      System.DateTime dt)
    {
      // DateTime subtraction ignores Kind, so a local dt is measured as if its clock reading were
      // UTC; 1970-01-01 00:00:01 gives 1000.
      System.TimeSpan elapsedTime = dt - epoch;
      return elapsedTime.TotalMilliseconds;
    }

    internal static System.DateTime UDateToDateTime(
      System.Double date)
    {
      // The cast truncates before scaling, so 1500.7 becomes 1500 ms, then 15,000,000 ticks,
      // giving 1.5 seconds after the epoch; adding to epoch keeps its Utc kind.
      long ticks = (long)date * System.TimeSpan.TicksPerMillisecond;
      System.TimeSpan elapsedTime = new System.TimeSpan(ticks);
      return epoch + elapsedTime;
    }

    // RO.
    internal unsafe TimeZone(
      icu_44.TimeZone* pTZ, System.Boolean readOnly)
    {
      m_pTZ = pTZ;
      // m_readonly is set to true whatever readOnly holds.
      m_readonly = true;
    }

    // RW.
    internal unsafe TimeZone(
      icu_44.TimeZone* pTZ)
    {
      m_pTZ = pTZ;
      m_readonly = false;
    }

    internal unsafe icu_44.TimeZone* Ptr()
    {
      return m_pTZ;
    }

    internal unsafe icu_44.TimeZone* Ref()
    {
      return m_pTZ;
    }

    public void Dispose()
    {
      Dispose(true);
      System.GC.SuppressFinalize(this);
    }

    private unsafe icu_44.TimeZone* m_pTZ;
    private System.Boolean m_readonly;

    public enum DisplayType
    {
      Short = 1,
      Long = 2
    }
  }
}

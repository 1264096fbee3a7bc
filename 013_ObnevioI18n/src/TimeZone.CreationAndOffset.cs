using System;

namespace Obnevio.I18n
{
  public partial class TimeZone
  {
    ~TimeZone()
    {
      Dispose(false);
    }

    /// <summary>
    /// The GMT zone. It is shared and owned by the native library, so disposing it frees nothing.
    /// </summary>
    public static unsafe Obnevio.I18n.TimeZone GetGmt()
    {
      return new Obnevio.I18n.TimeZone(NativeHelpers.TimeZone_GetGMT(), true);
    }

    /// <summary>
    /// The zone with an id such as "Europe/Berlin"; an id the native library does not know gives
    /// the zone "Etc/Unknown", which behaves as GMT.
    /// </summary>
    public static unsafe Obnevio.I18n.TimeZone CreateTimeZone(System.String id)
    {
      icu_44.TimeZone* pTZ = NativeHelpers.TimeZone_CreateTimeZone(id);

      if (pTZ != null)
      {
        return new Obnevio.I18n.TimeZone(pTZ);
      }
      throw new System.InsufficientMemoryException();
    }

    public unsafe System.Object Clone()
    {
      return new Obnevio.I18n.TimeZone(NativeHelpers.TimeZone_Clone(m_pTZ));
    }

    public unsafe System.String Id
    {
      get
      {
        return NativeHelpers.TakeString(NativeHelpers.TimeZone_GetID(m_pTZ));
      }
    }

    /// <summary>
    /// Gives the raw and daylight-saving offsets from UTC in milliseconds at the time given; local
    /// tells whether that time is wall-clock time in this zone or UTC.
    /// </summary>
    public unsafe void GetOffset(System.DateTime date, System.Boolean local, out System.Int32 rawOffset, out System.Int32 dstOffset)
    {
      UErrorCode ec;
      NativeHelpers.TimeZone_GetOffset(m_pTZ, DateTimeToUDate(date), (System.SByte)((local) ? 1 : 0), out rawOffset, out dstOffset, out ec);
      if (ec > UErrorCode.U_ZERO_ERROR)
      {
        NativeHelpers.ThrowForErrorCode(ec);
      }
    }

    /// <summary>
    /// A read-only zone belongs to the native library and is never freed here.
    /// </summary>
    protected virtual unsafe void Dispose(System.Boolean disposing)
    {
      if (!m_readonly && m_pTZ != null)
      {
        NativeHelpers.TimeZone_Delete(m_pTZ);
      }
      m_pTZ = null;
    }
  }
}

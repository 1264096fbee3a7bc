using System;

namespace Obnevio.I18n
{
  public partial class GregorianCalendar
  {
    /// <summary>
    /// Both pointers name the same native calendar; the base class owns it.
    /// </summary>
    internal unsafe GregorianCalendar(icu_44.Calendar* pCal, icu_44.GregorianCalendar* pGCal)
      : base(pCal)
    {
      m_pGCal = pGCal;
    }
  }
}

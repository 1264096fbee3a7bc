using System;

namespace Obnevio.I18n
{
  public partial class DecimalFormat
  {
    /// <summary>
    /// A format for a pattern such as "#,##0.00" with the locale's symbols; a bad pattern throws
    /// FormattingParseException.
    /// </summary>
    public unsafe DecimalFormat(System.String pattern, Obnevio.I18n.Locale locale)
      : this(DecimalFormat.Create(pattern, locale))
    {
    }

    internal unsafe DecimalFormat(icu_44.NumberFormat* pNF)
      : base(pNF)
    {
      m_pDF = NativeHelpers.NumberFormat_AsDecimal(pNF);
    }

    private static unsafe icu_44.NumberFormat* Create(System.String pattern, Obnevio.I18n.Locale locale)
    {
      if (locale == null)
      {
        throw new System.ArgumentNullException("locale");
      }

      UErrorCode ec;
      icu_44.NumberFormat* pNF = NativeHelpers.DecimalFormat_Create(pattern, locale.Ref(), out ec);
      if (ec > UErrorCode.U_ZERO_ERROR)
      {
        NativeHelpers.ThrowForErrorCode(ec);
      }
      return pNF;
    }

    public unsafe System.String Pattern
    {
      get
      {
        return NativeHelpers.TakeString(NativeHelpers.DecimalFormat_ToPattern(m_pDF));
      }
    }

    /// <summary>
    /// The enum value is passed straight to native code, so RoundingMode keeps the native
    /// numbering.
    /// </summary>
    public unsafe Obnevio.I18n.RoundingMode RoundingMode
    {
      set
      {
        NativeHelpers.DecimalFormat_SetRoundingMode(m_pDF, (System.Int32)value);
      }
    }
  }
}

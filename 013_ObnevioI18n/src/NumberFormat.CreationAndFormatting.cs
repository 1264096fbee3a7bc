using System;

namespace Obnevio.I18n
{
  public partial class NumberFormat
  {
    ~NumberFormat()
    {
      Dispose(false);
    }

    public static Obnevio.I18n.NumberFormat CreateInstance(Obnevio.I18n.Locale locale)
    {
      return NumberFormat.CreateInstance(locale, 1);
    }

    public static Obnevio.I18n.NumberFormat CreateCurrencyInstance(Obnevio.I18n.Locale locale)
    {
      return NumberFormat.CreateInstance(locale, 2);
    }

    public static Obnevio.I18n.NumberFormat CreatePercentInstance(Obnevio.I18n.Locale locale)
    {
      return NumberFormat.CreateInstance(locale, 3);
    }

    public static Obnevio.I18n.NumberFormat CreateScientificInstance(Obnevio.I18n.Locale locale)
    {
      return NumberFormat.CreateInstance(locale, 4);
    }

    /// <summary>
    /// The style is the native number style: 1 decimal, 2 currency, 3 percent, 4 scientific.
    /// </summary>
    private static unsafe Obnevio.I18n.NumberFormat CreateInstance(Obnevio.I18n.Locale locale, System.Int32 style)
    {
      if (locale == null)
      {
        throw new System.ArgumentNullException("locale");
      }

      UErrorCode ec;
      icu_44.NumberFormat* pNF = NativeHelpers.NumberFormat_CreateInstance(locale.Ref(), style, out ec);
      if (ec > UErrorCode.U_ZERO_ERROR)
      {
        NativeHelpers.ThrowForErrorCode(ec);
      }
      return Wrap(pNF);
    }

    /// <summary>
    /// A native decimal format gets the DecimalFormat wrapper.
    /// </summary>
    private static unsafe Obnevio.I18n.NumberFormat Wrap(icu_44.NumberFormat* pNF)
    {
      if (NativeHelpers.NumberFormat_AsDecimal(pNF) != null)
      {
        return new Obnevio.I18n.DecimalFormat(pNF);
      }
      return new Obnevio.I18n.NumberFormat(pNF);
    }

    public unsafe System.Object Clone()
    {
      return Wrap(NativeHelpers.NumberFormat_Clone(m_pNF));
    }

    public unsafe System.String Format(System.Int32 value)
    {
      return NativeHelpers.TakeString(NativeHelpers.NumberFormat_FormatInt32(m_pNF, value));
    }

    public unsafe System.String Format(System.Int64 value)
    {
      return NativeHelpers.TakeString(NativeHelpers.NumberFormat_FormatInt64(m_pNF, value));
    }

    public unsafe System.String Format(System.Double value)
    {
      return NativeHelpers.TakeString(NativeHelpers.NumberFormat_FormatDouble(m_pNF, value));
    }

    /// <summary>
    /// Parses a number from the parse position on. The position moves past the text read; on
    /// failure it stays and its ErrorIndex is set. The caller should dispose the result.
    /// </summary>
    public unsafe Obnevio.I18n.Formattable Parse(System.String text, Obnevio.I18n.ParsePosition parsePosition)
    {
      return new Obnevio.I18n.Formattable(NativeHelpers.NumberFormat_Parse(m_pNF, text, parsePosition.Ptr()));
    }

    protected virtual unsafe void Dispose(System.Boolean disposing)
    {
      if (m_pNF != null)
      {
        NativeHelpers.NumberFormat_Delete(m_pNF);
        m_pNF = null;
      }
    }
  }
}

/*
 * Base wrapper for a native ICU number formatter held through m_pNF. Its properties read
 * formatting settings natively, and Currency reads and writes the currency code, turning native
 * failures into exceptions through ThrowForErrorCode.
 */
using System;

namespace Obnevio.I18n
{
  public partial class NumberFormat : System.ICloneable, System.IDisposable
  {
    public override int GetHashCode()
    {
      // Every instance hashes to 0.
      return 0;
    }

    public unsafe System.Boolean ParseIntegerOnly
    {
      get
      {
        // Any nonzero native value counts as true, as in IsGroupingUsed.
        return (NativeHelpers.NumberFormat_IsParseIntegerOnly(m_pNF) != 0);
      }
    }

    public unsafe System.Boolean IsGroupingUsed
    {
      get
      {
        return (NativeHelpers.NumberFormat_IsGroupingUsed(m_pNF) != 0);
      }
    }

    public unsafe System.Int32 MaximumIntegerDigits
    {
      get
      {
        return (NativeHelpers.NumberFormat_GetMaximumIntegerDigits(m_pNF));
      }
    }

    public unsafe System.Int32 MinimumIntegerDigits
    {
      get
      {
        return (NativeHelpers.NumberFormat_GetMinimumIntegerDigits(m_pNF));
      }
    }

    public unsafe System.Int32 MaximumFractionDigits
    {
      get
      {
        return (NativeHelpers.NumberFormat_GetMaximumFractionDigits(m_pNF));
      }
      set
      {
        NativeHelpers.NumberFormat_SetMaximumFractionDigits(m_pNF, value);
      }
    }

    public unsafe System.Int32 MinimumFractionDigits
    {
      get
      {
        return (NativeHelpers.NumberFormat_GetMinimumFractionDigits(m_pNF));
      }
    }

    public unsafe System.String Currency
    {
      get
      {
        // The native currency buffer is copied into a new managed string on every read.
        return new System.String(NativeHelpers.NumberFormat_GetCurrency(m_pNF));
      }
      set
      {
        // An ISO 4217 code such as "EUR".
        UErrorCode ec;
        NativeHelpers.NumberFormat_SetCurrency(m_pNF, value, out ec);
        // Only codes above U_ZERO_ERROR count as failures; zero means success, and negative
        // values, which ICU uses for warnings, pass without an exception.
        if (ec > UErrorCode.U_ZERO_ERROR)
        {
          NativeHelpers.ThrowForErrorCode(ec);
        }
      }
    }

    protected unsafe NumberFormat(
      icu_44.NumberFormat* pNF)
    {
      // Stores pNF as given, without a null check.
      m_pNF = pNF;
    }

    public void Dispose()
    {
      Dispose(true);
      System.GC.SuppressFinalize(this);
    }

    protected unsafe icu_44.NumberFormat* m_pNF;
  }
}

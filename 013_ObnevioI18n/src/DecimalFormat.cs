/*
 * Extends NumberFormat with decimal-specific getters and setters that read and write the native
 * decimal formatter through this class's own m_pDF pointer, separate from the base class's m_pNF.
 * Boolean results treat any nonzero native value as true. Dispose(bool) sets m_pDF to null on
 * either path and then always lets the base class run its own cleanup.
 */
using System;

namespace Obnevio.I18n
{
  public partial class DecimalFormat : Obnevio.I18n.NumberFormat
  {
    /// <summary>
    /// Private and parameterless, so the call inside Dispose(bool) binds here rather than to the
    /// base class's public Dispose; an already-null pointer is left alone, so repeat calls change
    /// nothing.
    /// </summary>
    private unsafe void Dispose()
    {
      if (m_pDF != null)
      {
        m_pDF = null;
      }
    }

    public unsafe System.Int32 Multiplier
    {
      get
      {
        return NativeHelpers.DecimalFormat_GetMultiplier(m_pDF);
      }
    }

    public unsafe System.Int32 GroupingSize
    {
      get
      {
        return NativeHelpers.DecimalFormat_GetGroupingSize(m_pDF);
      }
    }

    public unsafe System.Int32 SecondaryGroupingSize
    {
      get
      {
        return NativeHelpers.DecimalFormat_GetSecondaryGroupingSize(m_pDF);
      }
    }

    public unsafe System.Boolean IsDecimalSeparatorAlwaysShown
    {
      get
      {
        return (NativeHelpers.DecimalFormat_IsDecimalSeparatorAlwaysShown(m_pDF) != 0);
      }
    }

    public unsafe System.Int32 MaximumSignificantDigits
    {
      get
      {
        return NativeHelpers.DecimalFormat_GetMaximumSignificantDigits(m_pDF);
      }
      set
      {
        NativeHelpers.DecimalFormat_SetMaximumSignificantDigits(m_pDF, value);
      }
    }

    public unsafe System.Int32 MinimumSignificantDigits
    {
      get
      {
        return NativeHelpers.DecimalFormat_GetMinimumSignificantDigits(m_pDF);
      }
      set
      {
        NativeHelpers.DecimalFormat_SetMinimumSignificantDigits(m_pDF, value);
      }
    }

    public unsafe System.Boolean AreSignificantDigitsUsed
    {
      get
      {
        return (NativeHelpers.DecimalFormat_AreSignificantDigitsUsed(m_pDF) != 0);
      }
      set
      {
        // true is sent as 1 and false as 0 in a signed byte.
        NativeHelpers.DecimalFormat_SetSignificantDigitsUsed(m_pDF, (System.SByte)((value) ? 1 : 0));
      }
    }

    private unsafe void ReleaseNative()
    {
      if (m_pDF != null)
      {
        m_pDF = null;
      }
    }

    protected override unsafe void Dispose(
      System.Boolean disposing)
    {
      if (disposing)
      {
        // The finally block runs base.Dispose(true) even if the step here throws, so the base
        // class always gets its cleanup call.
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
        // The finalizer path uses ReleaseNative, which clears the pointer the same way, and then
        // passes false to the base class.
        try
        {
          ReleaseNative();
        }
        finally
        {
          base.Dispose(false);
        }
      }
    }

    private unsafe icu_44.DecimalFormat* m_pDF;
  }
}

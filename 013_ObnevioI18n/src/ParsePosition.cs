/*
 * Wraps a native ICU ParsePosition, a parse index plus an error index, through m_pp. Both values
 * are exposed as read-write properties, and instances are compared and hashed by them.
 */
using System;

namespace Obnevio.I18n
{
  public sealed partial class ParsePosition : System.IDisposable
  {
    public sealed override unsafe System.Boolean Equals(
      System.Object obj)
    {
      Obnevio.I18n.ParsePosition rhs = obj as Obnevio.I18n.ParsePosition;

      if (rhs == null)
      {
        return false;
      }

      // Null and non-ParsePosition arguments are unequal; otherwise the native comparison decides.
      return (NativeHelpers.ParsePosition_Equals(m_pp, rhs.m_pp) != 0);
    }

    public sealed override unsafe System.Int32 GetHashCode()
    {
      // Index fills the upper 16 bits and ErrorIndex is XORed in: index 3 with error index -1
      // gives 196608 ^ -1 = -196609. Only the low 16 bits of Index survive the shift.
      System.Int32 x = NativeHelpers.ParsePosition_GetIndex(m_pp) << 16;
      return NativeHelpers.ParsePosition_GetErrorIndex(m_pp) ^ x;
    }

    public unsafe System.Int32 Index
    {
      get
      {
        return NativeHelpers.ParsePosition_GetIndex(m_pp);
      }

      set
      {
        NativeHelpers.ParsePosition_SetIndex(m_pp, value);
      }
    }

    public unsafe System.Int32 ErrorIndex
    {
      get
      {
        return NativeHelpers.ParsePosition_GetErrorIndex(m_pp);
      }

      set
      {
        NativeHelpers.ParsePosition_SetErrorIndex(m_pp, value);
      }
    }

    internal unsafe icu_44.ParsePosition* Ptr()
    {
      return m_pp;
    }

    internal unsafe icu_44.ParsePosition* Ref()
    {
      return m_pp;
    }

    public void Dispose()
    {
      Dispose(true);
      System.GC.SuppressFinalize(this);
    }

    private unsafe icu_44.ParsePosition* m_pp;
  }
}

/*
 * Wraps a native ICU FieldPosition, which holds a field id plus begin and end indices, through the
 * m_fp pointer. Every constructor takes either of two field enums or a raw int and passes it as an
 * int to Init. The properties read and write the three values natively, and Equals and GetHashCode
 * are built on them.
 */
using System;

namespace Obnevio.I18n
{
  public sealed partial class FieldPosition : System.IDisposable
  {
    public static System.Int32 DONT_CARE = -1;

    public FieldPosition(Obnevio.I18n.NumberAlignmentField field)
    {
      // Enum values are cast to int, so NumberAlignmentField and DateFormatField ids reach Init
      // unchanged.
      Init((System.Int32)field);
    }

    public FieldPosition(Obnevio.I18n.DateFormatField field)
    {
      Init((System.Int32)field);
    }

    public FieldPosition(System.Int32 field)
    {
      Init(field);
    }

    public sealed override unsafe System.Boolean Equals(
      System.Object obj)
    {
      Obnevio.I18n.FieldPosition rhs = obj as Obnevio.I18n.FieldPosition;

      if (rhs == null)
      {
        return false;
      }

      // Null and non-FieldPosition objects compare unequal; otherwise the native comparison
      // decides.
      return (NativeHelpers.FieldPosition_Equals(m_fp, rhs.m_fp) != 0);
    }

    public sealed override unsafe System.Int32 GetHashCode()
    {
      // Mixes the three values by shifting 12 bits per round: field 1, begin 2, end 5 gives x =
      // 4096, y = 4098, z = 16785408 and a hash of 16785413. The field ends up shifted 24 bits, so
      // only its low 8 bits affect the hash; bits shifted out are dropped without an exception.
      System.Int32 x = NativeHelpers.FieldPosition_GetField(m_fp) << 12;
      System.Int32 y = NativeHelpers.FieldPosition_GetBeginIndex(m_fp) ^ x;
      System.Int32 z = y << 12;

      return NativeHelpers.FieldPosition_GetEndIndex(m_fp) ^ z;
    }

    public unsafe System.Int32 Field
    {
      get
      {
        return NativeHelpers.FieldPosition_GetField(m_fp);
      }

      set
      {
        NativeHelpers.FieldPosition_SetField(m_fp, value);
      }
    }

    public unsafe System.Int32 BeginIndex
    {
      get
      {
        return NativeHelpers.FieldPosition_GetBeginIndex(m_fp);
      }

      set
      {
        NativeHelpers.FieldPosition_SetBeginIndex(m_fp, value);
      }
    }

    public unsafe System.Int32 EndIndex
    {
      get
      {
        return NativeHelpers.FieldPosition_GetEndIndex(m_fp);
      }

      set
      {
        NativeHelpers.FieldPosition_SetEndIndex(m_fp, value);
      }
    }

    internal unsafe icu_44.FieldPosition* Ptr()
    {
      return m_fp;
    }

    internal unsafe icu_44.FieldPosition* Ref()
    {
      return m_fp;
    }

    public void Dispose()
    {
      Dispose(true);
      System.GC.SuppressFinalize(this);
    }

    private unsafe icu_44.FieldPosition* m_fp;
  }
}

/*
 * Wraps one native field position: Init creates it through FieldPosition_Create, and Dispose, run
 * from the finalizer, deletes it and clears the pointer so a second call does nothing.
 */
using System;

namespace Obnevio.I18n
{
  public sealed partial class FieldPosition
  {
    /// <summary>
    /// A position that matches no field (DONT_CARE).
    /// </summary>
    public FieldPosition()
    {
      Init(DONT_CARE);
    }

    ~FieldPosition()
    {
      Dispose(false);
    }

    private unsafe void Init(System.Int32 field)
    {
      m_fp = NativeHelpers.FieldPosition_Create(field);
    }

    private unsafe void Dispose(System.Boolean disposing)
    {
      if (m_fp != null)
      {
        NativeHelpers.FieldPosition_Delete(m_fp);
        m_fp = null;
      }
    }
  }
}

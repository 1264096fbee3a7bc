using System;

namespace Obnevio.I18n
{
  public sealed partial class ParsePosition
  {
    /// <summary>
    /// A position at the start of the text, with no error (ErrorIndex -1).
    /// </summary>
    public unsafe ParsePosition()
    {
      m_pp = NativeHelpers.ParsePosition_Create(0);
    }

    ~ParsePosition()
    {
      Dispose(false);
    }

    private unsafe void Dispose(System.Boolean disposing)
    {
      if (m_pp != null)
      {
        NativeHelpers.ParsePosition_Delete(m_pp);
        m_pp = null;
      }
    }
  }
}

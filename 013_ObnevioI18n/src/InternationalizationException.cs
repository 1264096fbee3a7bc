/*
 * Base exception type for the library, carrying an ErrorCode alongside the usual message and inner
 * exception.
 */
using System;

namespace Obnevio.I18n
{
  [Serializable]
  public partial class InternationalizationException : System.Exception
  {
    public InternationalizationException(System.String message, System.Exception innerException)
      : base(message, innerException)
    {
    }

    public InternationalizationException(System.String message)
      : base(message)
    {
    }

    public InternationalizationException()
    {
    }
    
    public Obnevio.I18n.ErrorCode Code
    {
      get
      {
        return m_code;
      }
    }
    
    /// <summary>
    /// The three constructors here never assign it, so exceptions built through them report
    /// ErrorCode's default value.
    /// </summary>
    private Obnevio.I18n.ErrorCode m_code;
  }
}

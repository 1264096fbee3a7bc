using System;

namespace Obnevio.I18n
{
  public partial class InternationalizationException
  {
    /// <summary>
    /// Keeps the native code as an ErrorCode. ErrorCode starts at U_ILLEGAL_ARGUMENT_ERROR and has
    /// no U_MESSAGE_PARSE_ERROR or U_MULTIPLE_EXPONENTIAL_SYMBOLS, so the codes after each gap are
    /// shifted down; codes of other blocks keep their value.
    /// </summary>
    internal unsafe InternationalizationException(UErrorCode ec)
      : base(new System.String(NativeHelpers.ErrorName(ec)))
    {
      if (ec < UErrorCode.U_MESSAGE_PARSE_ERROR)
      {
        m_code = (Obnevio.I18n.ErrorCode)(ec - 1);
      }
      else if (ec < UErrorCode.U_PARSE_ERROR_START)
      {
        m_code = (Obnevio.I18n.ErrorCode)(ec - 2);
      }
      else if (ec > UErrorCode.U_MULTIPLE_EXPONENTIAL_SYMBOLS && ec < UErrorCode.U_FMT_PARSE_ERROR_LIMIT)
      {
        m_code = (Obnevio.I18n.ErrorCode)(ec - 1);
      }
      else
      {
        m_code = (Obnevio.I18n.ErrorCode)ec;
      }
    }
  }
}

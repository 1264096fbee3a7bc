/*
 * Exception for ICU formatting parse errors; IsParseError decides which error codes belong to it.
 */
using System;

namespace Obnevio.I18n
{
  [Serializable]
  public class FormattingParseException : InternationalizationException
  {
    internal FormattingParseException(UErrorCode ec)
      : base(ec)
    {
    }

    public FormattingParseException(System.String message, System.Exception innerException)
      : base(message, innerException)
    {
    }

    public FormattingParseException(System.String message)
      : base(message)
    {
    }

    public FormattingParseException()
    {
    }

    static internal System.Boolean IsParseError(UErrorCode ec)
    {
      // The range is inclusive and 17 codes wide: START+3 counts as a parse error, START+17 does
      // not.
      return (ec >= UErrorCode.U_FMT_PARSE_ERROR_START && ec <= UErrorCode.U_FMT_PARSE_ERROR_START + 16);
    }
  }
}

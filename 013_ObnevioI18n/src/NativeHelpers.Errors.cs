/*
 * Turns a native ICU error code into a thrown .NET exception.
 */
using System;

internal partial class NativeHelpers
{
	internal static void ThrowForErrorCode(UErrorCode ec)
	{
		// Every path throws, so this never returns: four codes map to standard exceptions, codes
		// in the parse range to FormattingParseException and all others to
		// InternationalizationException.
		switch (ec)
		{
		case UErrorCode.U_ILLEGAL_ARGUMENT_ERROR:
			throw new ArgumentException();
		case UErrorCode.U_MEMORY_ALLOCATION_ERROR:
			throw new InsufficientMemoryException();
		case UErrorCode.U_INDEX_OUTOFBOUNDS_ERROR:
			throw new IndexOutOfRangeException();
		case UErrorCode.U_UNSUPPORTED_ERROR:
			throw new InvalidOperationException();
		default:
		{
			if (Obnevio.I18n.FormattingParseException.IsParseError(ec))
			{
				throw new Obnevio.I18n.FormattingParseException(ec);
			}
			throw new Obnevio.I18n.InternationalizationException(ec);
		}
		}
	}
}

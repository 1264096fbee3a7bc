using System;
using System.Runtime.InteropServices;

// The native ICU objects behind the wrappers. Each type is an opaque handle, public because the
// wrappers' protected members carry it: its storage lives in the native helper library
// (native/NativeHelpers.cpp) and is only ever reached through a pointer.
namespace icu_44
{
  public struct Locale { }
  public struct TimeZone { }
  public struct Calendar { }
  public struct GregorianCalendar { }
  public struct NumberFormat { }
  public struct DecimalFormat { }
  public struct SimpleDateFormat { }
  public struct FieldPosition { }
  public struct ParsePosition { }
  public struct StringEnumeration { }

  public struct DateFormat
  {
    /// <summary>
    /// Same numbering as Obnevio.I18n.DateFormatStyle.
    /// </summary>
    internal enum EStyle
    {
      kNone = -1,
      kFull = 0,
      kLong = 1,
      kMedium = 2,
      kShort = 3
    }
  }

  public struct Formattable
  {
    [DllImport(NativeHelpers.NativeLibrary, EntryPoint = "Formattable_GetType")]
    internal static extern unsafe int getType(Formattable* f);
    [DllImport(NativeHelpers.NativeLibrary, EntryPoint = "Formattable_IsNumeric")]
    internal static extern unsafe sbyte isNumeric(Formattable* f);
    [DllImport(NativeHelpers.NativeLibrary, EntryPoint = "Formattable_GetDouble")]
    internal static extern unsafe double getDouble(Formattable* f);
    [DllImport(NativeHelpers.NativeLibrary, EntryPoint = "Formattable_SetDouble")]
    internal static extern unsafe void setDouble(Formattable* f, double value);
    [DllImport(NativeHelpers.NativeLibrary, EntryPoint = "Formattable_GetLong")]
    internal static extern unsafe int getLong(Formattable* f);
    [DllImport(NativeHelpers.NativeLibrary, EntryPoint = "Formattable_SetLong")]
    internal static extern unsafe void setLong(Formattable* f, int value);
    [DllImport(NativeHelpers.NativeLibrary, EntryPoint = "Formattable_GetInt64")]
    internal static extern unsafe long getInt64(Formattable* f);
    [DllImport(NativeHelpers.NativeLibrary, EntryPoint = "Formattable_SetInt64")]
    internal static extern unsafe void setInt64(Formattable* f, long value);
    [DllImport(NativeHelpers.NativeLibrary, EntryPoint = "Formattable_GetDate")]
    internal static extern unsafe double getDate(Formattable* f);
    [DllImport(NativeHelpers.NativeLibrary, EntryPoint = "Formattable_SetDate")]
    internal static extern unsafe void setDate(Formattable* f, double value);
  }

  public struct UnicodeString
  {
    [DllImport(NativeHelpers.NativeLibrary, EntryPoint = "UnicodeString_IsEmpty")]
    internal static extern unsafe sbyte isEmpty(UnicodeString* s);
    [DllImport(NativeHelpers.NativeLibrary, EntryPoint = "UnicodeString_GetBuffer")]
    internal static extern unsafe char* getBuffer(UnicodeString* s);
    [DllImport(NativeHelpers.NativeLibrary, EntryPoint = "UnicodeString_Length")]
    internal static extern unsafe int length(UnicodeString* s);
  }
}

/// <summary>
/// ICU's status codes (utypes.h). Values above U_ZERO_ERROR are failures, those below are warnings.
/// </summary>
internal enum UErrorCode
{
  U_ZERO_ERROR = 0,
  U_ILLEGAL_ARGUMENT_ERROR = 1,
  U_MESSAGE_PARSE_ERROR = 6,
  U_MEMORY_ALLOCATION_ERROR = 7,
  U_INDEX_OUTOFBOUNDS_ERROR = 8,
  U_UNSUPPORTED_ERROR = 16,
  U_PARSE_ERROR_START = 0x10000,
  U_FMT_PARSE_ERROR_START = 0x10100,
  U_MULTIPLE_EXPONENTIAL_SYMBOLS = 0x10102,
  U_FMT_PARSE_ERROR_LIMIT = 0x10114
}

/// <summary>
/// ICU's calendar fields (ucal.h), numbered as Obnevio.I18n.CalendarDateField.
/// </summary>
internal enum UCalendarDateFields
{
  UCAL_ERA = 0,
  UCAL_YEAR = 1,
  UCAL_MONTH = 2,
  UCAL_DATE = 5,
  UCAL_HOUR_OF_DAY = 11,
  UCAL_MINUTE = 12,
  UCAL_SECOND = 13
}

/// <summary>
/// ICU's days of the week (ucal.h), numbered as Obnevio.I18n.CalendarDayOfWeek.
/// </summary>
internal enum UCalendarDaysOfWeek
{
  UCAL_SUNDAY = 1,
  UCAL_MONDAY,
  UCAL_TUESDAY,
  UCAL_WEDNESDAY,
  UCAL_THURSDAY,
  UCAL_FRIDAY,
  UCAL_SATURDAY
}

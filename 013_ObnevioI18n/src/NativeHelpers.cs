/*
 * Declares the P/Invoke entry points into the native helper library, plus one managed helper,
 * TakeString, that turns a returned native string into a .NET string. The wrapper classes keep the
 * icu_44 pointers that the Create and Clone helpers return, pass them back into the other helpers,
 * and free them through the matching Delete helper in Dispose. Helpers with an out UErrorCode
 * report failure through it, and the callers shown throw only when the code is above U_ZERO_ERROR,
 * so ICU's negative warning codes count as success. Most string results come back as UnicodeString
 * objects that TakeString copies and frees.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// The native helpers, built from native/NativeHelpers.cpp into libObnevioI18nNative.so by the project
/// and copied next to the assembly.
/// </summary>
internal partial class NativeHelpers
{
  /// <summary>
  /// Given without prefix or extension; the .NET runtime adds the platform's lib prefix and library
  /// suffix when it probes, so every DllImport below binds to the same native file.
  /// </summary>
  internal const string NativeLibrary = "ObnevioI18nNative";

  /// <summary>
  /// Copies a string a helper returned into a managed one and frees the native copy; null stays
  /// null.
  /// </summary>
  internal static unsafe string TakeString(icu_44.UnicodeString* s)
  {
    // A helper such as Locale_GetKeywordValue gives null for a missing value, and that null
    // reaches the caller as null rather than as an empty string.
    if (s == null)
    {
      return null;
    }
    // The finally frees the native string even when reading its buffer or building the managed
    // copy throws.
    try
    {
      // The string constructor copies length(s) units starting at offset 0, so the result no
      // longer depends on the native buffer; an 8-unit pattern such as "#,##0.00" yields an
      // 8-character string.
      return new string(icu_44.UnicodeString.getBuffer(s), 0, icu_44.UnicodeString.length(s));
    }
    finally
    {
      // Deleting here makes TakeString the owner of its argument, so it must only be given strings
      // the caller owns; StringEnumerator keeps Snext results instead of passing them here.
      UnicodeString_Delete(s);
    }
  }

  /// <summary>
  /// Gives an 8-bit name for a status code; InternationalizationException copies it with new
  /// String(sbyte*) and does not free it.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte* ErrorName(UErrorCode ec);
  [DllImport(NativeLibrary)] internal static extern unsafe void UnicodeString_Delete(icu_44.UnicodeString* s);
  /// <summary>
  /// Gives the next string or null at the end; the result stays owned by the enumeration, and Reset
  /// starts it over.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.UnicodeString* StringEnumeration_Snext(icu_44.StringEnumeration* e);
  [DllImport(NativeLibrary)] internal static extern unsafe void StringEnumeration_Reset(icu_44.StringEnumeration* e);
  [DllImport(NativeLibrary)] internal static extern unsafe void StringEnumeration_Delete(icu_44.StringEnumeration* e);

  /// <summary>
  /// Locale ids, keywords and calendar types cross as 8-bit C strings (LPStr), while time zone ids,
  /// patterns, parse text and currencies cross as UTF-16 (LPWStr); a null C# string arrives as a
  /// null pointer.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.Locale* Locale_Create([MarshalAs(UnmanagedType.LPStr)] string language, [MarshalAs(UnmanagedType.LPStr)] string country, [MarshalAs(UnmanagedType.LPStr)] string variant, [MarshalAs(UnmanagedType.LPStr)] string keywords);
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.Locale* Locale_CreateDefault();
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.Locale* Locale_CreateFromName([MarshalAs(UnmanagedType.LPStr)] string name);
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.Locale* Locale_Clone(icu_44.Locale* l);
  [DllImport(NativeLibrary)] internal static extern unsafe void Locale_Delete(icu_44.Locale* l);
  /// <summary>
  /// An sbyte result or argument carries the native one-byte boolean: 0 is false and any other
  /// value is true.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte Locale_Equals(icu_44.Locale* a, icu_44.Locale* b);
  [DllImport(NativeLibrary)] internal static extern unsafe int Locale_HashCode(icu_44.Locale* l);
  /// <summary>
  /// These give 8-bit C strings rather than UnicodeString objects, so TakeString does not apply to
  /// them.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte* Locale_GetLanguage(icu_44.Locale* l);
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte* Locale_GetScript(icu_44.Locale* l);
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte* Locale_GetCountry(icu_44.Locale* l);
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte* Locale_GetVariant(icu_44.Locale* l);
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte* Locale_GetName(icu_44.Locale* l);
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte* Locale_GetBaseName(icu_44.Locale* l);
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte* Locale_GetISO3Language(icu_44.Locale* l);
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte* Locale_GetISO3Country(icu_44.Locale* l);
  [DllImport(NativeLibrary)] internal static extern unsafe uint Locale_GetLCID(icu_44.Locale* l);
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte Locale_IsBogus(icu_44.Locale* l);
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.UnicodeString* Locale_GetKeywordValue(icu_44.Locale* l, [MarshalAs(UnmanagedType.LPStr)] string keyword);
  /// <summary>
  /// The StringEnumerator that Locale.Keywords builds on this result owns it and frees it with
  /// StringEnumeration_Delete in its Dispose.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.StringEnumeration* Locale_CreateKeywords(icu_44.Locale* l);

  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.TimeZone* TimeZone_CreateDefault();
  /// <summary>
  /// Null is the only failure signal here, as there is no status argument; TimeZone.CreateTimeZone
  /// turns it into InsufficientMemoryException.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.TimeZone* TimeZone_CreateTimeZone([MarshalAs(UnmanagedType.LPWStr)] string id);
  /// <summary>
  /// This pointer must never reach TimeZone_Delete, which is why TimeZone.GetGmt passes true as the
  /// read-only flag.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.TimeZone* TimeZone_GetGMT();
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.TimeZone* TimeZone_Clone(icu_44.TimeZone* tz);
  [DllImport(NativeLibrary)] internal static extern unsafe void TimeZone_Delete(icu_44.TimeZone* tz);
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.UnicodeString* TimeZone_GetID(icu_44.TimeZone* tz);
  /// <summary>
  /// date is an ICU UDate, a double of milliseconds since the Unix epoch in UTC, as made by
  /// TimeZone.DateTimeToUDate; local is 1 or 0. Offsets come back in milliseconds, so a zone one
  /// hour east of UTC, during summer time, gives rawOffset 3600000 and dstOffset 3600000.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe void TimeZone_GetOffset(icu_44.TimeZone* tz, double date, sbyte local, out int rawOffset, out int dstOffset, out UErrorCode status);
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.StringEnumeration* TimeZone_GetTimeZoneIds();
  /// <summary>
  /// EntryPoint lets both overloads share the managed name TimeZone_GetTimeZoneIds while binding to
  /// distinct C exports; rawOffset is in milliseconds like GetOffset's results.
  /// </summary>
  [DllImport(NativeLibrary, EntryPoint = "TimeZone_GetTimeZoneIdsForRawOffset")] internal static extern unsafe icu_44.StringEnumeration* TimeZone_GetTimeZoneIds(int rawOffset);

  /// <summary>
  /// calendarType may be null; Calendar.CreateInstance checks status for a value above U_ZERO_ERROR
  /// before Wrap adopts the pointer.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.Calendar* Calendar_CreateInstance([MarshalAs(UnmanagedType.LPStr)] string calendarType, icu_44.TimeZone* zone, icu_44.Locale* locale, out UErrorCode status);
  /// <summary>
  /// Gives null when the calendar is not Gregorian; Calendar.Wrap uses the result to choose between
  /// the Calendar and GregorianCalendar wrappers.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.GregorianCalendar* Calendar_AsGregorian(icu_44.Calendar* cal);
  /// <summary>
  /// The clone is a separate native object that Calendar.Clone wraps, so the clone and the original
  /// are freed independently.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.Calendar* Calendar_Clone(icu_44.Calendar* cal);
  [DllImport(NativeLibrary)] internal static extern unsafe void Calendar_Delete(icu_44.Calendar* cal);
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte Calendar_IsSet(icu_44.Calendar* cal, UCalendarDateFields field);
  [DllImport(NativeLibrary)] internal static extern unsafe void Calendar_Set(icu_44.Calendar* cal, UCalendarDateFields field, int value);
  /// <summary>
  /// Calendar_Set3, Calendar_Set5 and Calendar_Set6 bind to overloads of Calendar_Set by argument
  /// count; the values are passed unchanged, so month follows the native numbering.
  /// </summary>
  [DllImport(NativeLibrary, EntryPoint = "Calendar_Set3")] internal static extern unsafe void Calendar_Set(icu_44.Calendar* cal, int year, int month, int date);
  [DllImport(NativeLibrary, EntryPoint = "Calendar_Set5")] internal static extern unsafe void Calendar_Set(icu_44.Calendar* cal, int year, int month, int date, int hour, int minute);
  [DllImport(NativeLibrary, EntryPoint = "Calendar_Set6")] internal static extern unsafe void Calendar_Set(icu_44.Calendar* cal, int year, int month, int date, int hour, int minute, int second);
  [DllImport(NativeLibrary)] internal static extern unsafe int Calendar_Get(icu_44.Calendar* cal, UCalendarDateFields field, out UErrorCode status);
  [DllImport(NativeLibrary)] internal static extern unsafe void Calendar_Clear(icu_44.Calendar* cal);
  /// <summary>
  /// The one-field form binds to Calendar_ClearField, so both forms keep the managed name
  /// Calendar_Clear.
  /// </summary>
  [DllImport(NativeLibrary, EntryPoint = "Calendar_ClearField")] internal static extern unsafe void Calendar_Clear(icu_44.Calendar* cal, UCalendarDateFields field);
  [DllImport(NativeLibrary)] internal static extern unsafe void Calendar_SetTimeZone(icu_44.Calendar* cal, icu_44.TimeZone* zone);
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte Calendar_IsLenient(icu_44.Calendar* cal);
  [DllImport(NativeLibrary)] internal static extern unsafe void Calendar_SetLenient(icu_44.Calendar* cal, sbyte lenient);
  [DllImport(NativeLibrary)] internal static extern unsafe void Calendar_SetFirstDayOfWeek(icu_44.Calendar* cal, UCalendarDaysOfWeek day);
  /// <summary>
  /// The minimal number of days in the first week travels as an unsigned byte in both directions.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe byte Calendar_GetMinimalDaysInFirstWeek(icu_44.Calendar* cal);
  [DllImport(NativeLibrary)] internal static extern unsafe void Calendar_SetMinimalDaysInFirstWeek(icu_44.Calendar* cal, byte days);
  /// <summary>
  /// Both use a UDate in milliseconds since the Unix epoch; Calendar.SetTime and GetTime convert
  /// through TimeZone.DateTimeToUDate and UDateToDateTime.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe void Calendar_SetTime(icu_44.Calendar* cal, double date, out UErrorCode status);
  [DllImport(NativeLibrary)] internal static extern unsafe double Calendar_GetTime(icu_44.Calendar* cal, out UErrorCode status);
  /// <summary>
  /// These take the GregorianCalendar* view from Calendar_AsGregorian, not the plain Calendar
  /// pointer.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte GregorianCalendar_IsLeapYear(icu_44.GregorianCalendar* cal, int year);
  [DllImport(NativeLibrary)] internal static extern unsafe double GregorianCalendar_GetGregorianChange(icu_44.GregorianCalendar* cal);

  /// <summary>
  /// field is the native field id whose begin and end indexes DateFormat_Format writes into the
  /// position.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.FieldPosition* FieldPosition_Create(int field);
  [DllImport(NativeLibrary)] internal static extern unsafe void FieldPosition_Delete(icu_44.FieldPosition* fp);
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte FieldPosition_Equals(icu_44.FieldPosition* a, icu_44.FieldPosition* b);
  [DllImport(NativeLibrary)] internal static extern unsafe int FieldPosition_GetField(icu_44.FieldPosition* fp);
  [DllImport(NativeLibrary)] internal static extern unsafe int FieldPosition_GetBeginIndex(icu_44.FieldPosition* fp);
  [DllImport(NativeLibrary)] internal static extern unsafe int FieldPosition_GetEndIndex(icu_44.FieldPosition* fp);
  [DllImport(NativeLibrary)] internal static extern unsafe void FieldPosition_SetField(icu_44.FieldPosition* fp, int value);
  [DllImport(NativeLibrary)] internal static extern unsafe void FieldPosition_SetBeginIndex(icu_44.FieldPosition* fp, int value);
  [DllImport(NativeLibrary)] internal static extern unsafe void FieldPosition_SetEndIndex(icu_44.FieldPosition* fp, int value);

  /// <summary>
  /// index is where parsing starts; ParsePosition's default constructor passes 0.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.ParsePosition* ParsePosition_Create(int index);
  [DllImport(NativeLibrary)] internal static extern unsafe void ParsePosition_Delete(icu_44.ParsePosition* pp);
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte ParsePosition_Equals(icu_44.ParsePosition* a, icu_44.ParsePosition* b);
  [DllImport(NativeLibrary)] internal static extern unsafe int ParsePosition_GetIndex(icu_44.ParsePosition* pp);
  [DllImport(NativeLibrary)] internal static extern unsafe int ParsePosition_GetErrorIndex(icu_44.ParsePosition* pp);
  [DllImport(NativeLibrary)] internal static extern unsafe void ParsePosition_SetIndex(icu_44.ParsePosition* pp, int value);
  [DllImport(NativeLibrary)] internal static extern unsafe void ParsePosition_SetErrorIndex(icu_44.ParsePosition* pp, int value);

  /// <summary>
  /// Among these helpers a Formattable comes only from NumberFormat_Parse; Formattable's Dispose
  /// frees it here.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe void Formattable_Delete(icu_44.Formattable* f);

  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.DateFormat* DateFormat_CreateInstance();
  /// <summary>
  /// EStyle is the native style enum, passed through without conversion.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.DateFormat* DateFormat_CreateTimeInstance(icu_44.DateFormat.EStyle style, icu_44.Locale* locale);
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.DateFormat* DateFormat_CreateDateInstance(icu_44.DateFormat.EStyle style, icu_44.Locale* locale);
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.DateFormat* DateFormat_CreateDateTimeInstance(icu_44.DateFormat.EStyle dateStyle, icu_44.DateFormat.EStyle timeStyle, icu_44.Locale* locale);
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.DateFormat* DateFormat_Clone(icu_44.DateFormat* df);
  [DllImport(NativeLibrary)] internal static extern unsafe void DateFormat_Delete(icu_44.DateFormat* df);
  /// <summary>
  /// The format stores its own copy of the calendar, so the caller still owns and disposes the
  /// Calendar it passed.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe void DateFormat_SetCalendar(icu_44.DateFormat* df, icu_44.Calendar* cal);
  /// <summary>
  /// Writes the begin and end of the position's field into fp and returns a new string that
  /// DateFormat.Format hands to TakeString.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.UnicodeString* DateFormat_Format(icu_44.DateFormat* df, icu_44.Calendar* cal, icu_44.FieldPosition* fp);
  /// <summary>
  /// Writes the parsed fields into cal and moves pp; with no status argument, failure shows only
  /// through pp.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe void DateFormat_Parse(icu_44.DateFormat* df, [MarshalAs(UnmanagedType.LPWStr)] string text, icu_44.Calendar* cal, icu_44.ParsePosition* pp);
  /// <summary>
  /// Failure comes back in status; SimpleDateFormat_AsDateFormat then gives the DateFormat* form
  /// that the DateFormat helpers take.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.SimpleDateFormat* SimpleDateFormat_Create([MarshalAs(UnmanagedType.LPWStr)] string pattern, icu_44.Locale* locale, out UErrorCode status);
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.DateFormat* SimpleDateFormat_AsDateFormat(icu_44.SimpleDateFormat* sdf);

  /// <summary>
  /// style is the native number style as an int, from 1 for decimal to 4 for scientific, as
  /// NumberFormat's creation methods pass it.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.NumberFormat* NumberFormat_CreateInstance(icu_44.Locale* locale, int style, out UErrorCode status);
  /// <summary>
  /// Null means the format is not a DecimalFormat; NumberFormat.Wrap tests this to pick the
  /// wrapper, and DecimalFormat's constructor keeps the result beside the base pointer it owns.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.DecimalFormat* NumberFormat_AsDecimal(icu_44.NumberFormat* nf);
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.NumberFormat* NumberFormat_Clone(icu_44.NumberFormat* nf);
  [DllImport(NativeLibrary)] internal static extern unsafe void NumberFormat_Delete(icu_44.NumberFormat* nf);
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte NumberFormat_IsParseIntegerOnly(icu_44.NumberFormat* nf);
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte NumberFormat_IsGroupingUsed(icu_44.NumberFormat* nf);
  [DllImport(NativeLibrary)] internal static extern unsafe int NumberFormat_GetMaximumIntegerDigits(icu_44.NumberFormat* nf);
  [DllImport(NativeLibrary)] internal static extern unsafe int NumberFormat_GetMinimumIntegerDigits(icu_44.NumberFormat* nf);
  [DllImport(NativeLibrary)] internal static extern unsafe int NumberFormat_GetMaximumFractionDigits(icu_44.NumberFormat* nf);
  [DllImport(NativeLibrary)] internal static extern unsafe int NumberFormat_GetMinimumFractionDigits(icu_44.NumberFormat* nf);
  [DllImport(NativeLibrary)] internal static extern unsafe void NumberFormat_SetMaximumFractionDigits(icu_44.NumberFormat* nf, int value);
  /// <summary>
  /// Gives a raw UTF-16 pointer rather than a UnicodeString, so TakeString does not apply to it.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe char* NumberFormat_GetCurrency(icu_44.NumberFormat* nf);
  [DllImport(NativeLibrary)] internal static extern unsafe void NumberFormat_SetCurrency(icu_44.NumberFormat* nf, [MarshalAs(UnmanagedType.LPWStr)] string currency, out UErrorCode status);
  /// <summary>
  /// Each Format overload returns a new UnicodeString that NumberFormat.Format hands to TakeString.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.UnicodeString* NumberFormat_FormatInt32(icu_44.NumberFormat* nf, int value);
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.UnicodeString* NumberFormat_FormatInt64(icu_44.NumberFormat* nf, long value);
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.UnicodeString* NumberFormat_FormatDouble(icu_44.NumberFormat* nf, double value);
  /// <summary>
  /// Gives a new Formattable that NumberFormat.Parse wraps; a failed parse shows only through pp's
  /// error index.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.Formattable* NumberFormat_Parse(icu_44.NumberFormat* nf, [MarshalAs(UnmanagedType.LPWStr)] string text, icu_44.ParsePosition* pp);

  /// <summary>
  /// The result has the base NumberFormat* type: DecimalFormat hands it to the NumberFormat
  /// constructor, which owns it, and gets the DecimalFormat* view through NumberFormat_AsDecimal.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.NumberFormat* DecimalFormat_Create([MarshalAs(UnmanagedType.LPWStr)] string pattern, icu_44.Locale* locale, out UErrorCode status);
  [DllImport(NativeLibrary)] internal static extern unsafe icu_44.UnicodeString* DecimalFormat_ToPattern(icu_44.DecimalFormat* df);
  [DllImport(NativeLibrary)] internal static extern unsafe void DecimalFormat_SetRoundingMode(icu_44.DecimalFormat* df, int mode);
  [DllImport(NativeLibrary)] internal static extern unsafe int DecimalFormat_GetMultiplier(icu_44.DecimalFormat* df);
  [DllImport(NativeLibrary)] internal static extern unsafe int DecimalFormat_GetGroupingSize(icu_44.DecimalFormat* df);
  [DllImport(NativeLibrary)] internal static extern unsafe int DecimalFormat_GetSecondaryGroupingSize(icu_44.DecimalFormat* df);
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte DecimalFormat_IsDecimalSeparatorAlwaysShown(icu_44.DecimalFormat* df);
  [DllImport(NativeLibrary)] internal static extern unsafe int DecimalFormat_GetMaximumSignificantDigits(icu_44.DecimalFormat* df);
  [DllImport(NativeLibrary)] internal static extern unsafe int DecimalFormat_GetMinimumSignificantDigits(icu_44.DecimalFormat* df);
  [DllImport(NativeLibrary)] internal static extern unsafe void DecimalFormat_SetMaximumSignificantDigits(icu_44.DecimalFormat* df, int value);
  [DllImport(NativeLibrary)] internal static extern unsafe void DecimalFormat_SetMinimumSignificantDigits(icu_44.DecimalFormat* df, int value);
  [DllImport(NativeLibrary)] internal static extern unsafe sbyte DecimalFormat_AreSignificantDigitsUsed(icu_44.DecimalFormat* df);
  /// <summary>
  /// value is the one-byte boolean flag, 0 for false.
  /// </summary>
  [DllImport(NativeLibrary)] internal static extern unsafe void DecimalFormat_SetSignificantDigitsUsed(icu_44.DecimalFormat* df, sbyte value);
}

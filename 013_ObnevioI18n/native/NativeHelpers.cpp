// The native helpers of Obnevio.I18n, over ICU. Each one wraps one ICU C++ call behind a
// plain C entry point that the C# wrappers reach through DllImport (see src/NativeHelpers.cs).
// Objects are created here and released only through the matching *_Delete helper. Helpers that
// can fail report the ICU status through their last argument.

#include <string>
#include <unicode/locid.h>
#include <unicode/strenum.h>
#include <unicode/unistr.h>
#include <unicode/calendar.h>
#include <unicode/gregocal.h>
#include <unicode/timezone.h>
#include <unicode/datefmt.h>
#include <unicode/smpdtfmt.h>
#include <unicode/numfmt.h>
#include <unicode/decimfmt.h>
#include <unicode/dcfmtsym.h>
#include <unicode/fieldpos.h>
#include <unicode/parsepos.h>
#include <unicode/fmtable.h>

using namespace icu;

typedef char16_t UChar16;

extern "C" {

// The name of a status code, such as "U_ILLEGAL_ARGUMENT_ERROR".
const char* ErrorName(UErrorCode status) { return u_errorName(status); }

// UnicodeString and StringEnumeration

int8_t UnicodeString_IsEmpty(const UnicodeString* s) { return s->isEmpty() ? 1 : 0; }
const UChar16* UnicodeString_GetBuffer(const UnicodeString* s) { return s->getBuffer(); }
int32_t UnicodeString_Length(const UnicodeString* s) { return s->length(); }
void UnicodeString_Delete(UnicodeString* s) { delete s; }

// The returned string belongs to the enumeration and stays valid until the next call.
const UnicodeString* StringEnumeration_Snext(StringEnumeration* e)
{
  UErrorCode status = U_ZERO_ERROR;
  const UnicodeString* s = e->snext(status);
  return U_SUCCESS(status) ? s : nullptr;
}
void StringEnumeration_Reset(StringEnumeration* e) { UErrorCode status = U_ZERO_ERROR; e->reset(status); }
void StringEnumeration_Delete(StringEnumeration* e) { delete e; }

// Locale

Locale* Locale_Create(const char* language, const char* country, const char* variant, const char* keywords)
{
  return new Locale(language, country, variant, keywords);
}
Locale* Locale_CreateDefault() { return new Locale(); }
Locale* Locale_CreateFromName(const char* name) { return new Locale(Locale::createFromName(name)); }
Locale* Locale_Clone(const Locale* l) { return l->clone(); }
void Locale_Delete(Locale* l) { delete l; }
int8_t Locale_Equals(const Locale* a, const Locale* b) { return *a == *b ? 1 : 0; }
int32_t Locale_HashCode(const Locale* l) { return l->hashCode(); }
const char* Locale_GetLanguage(const Locale* l) { return l->getLanguage(); }
const char* Locale_GetScript(const Locale* l) { return l->getScript(); }
const char* Locale_GetCountry(const Locale* l) { return l->getCountry(); }
const char* Locale_GetVariant(const Locale* l) { return l->getVariant(); }
const char* Locale_GetName(const Locale* l) { return l->getName(); }
const char* Locale_GetBaseName(const Locale* l) { return l->getBaseName(); }
const char* Locale_GetISO3Language(const Locale* l) { return l->getISO3Language(); }
const char* Locale_GetISO3Country(const Locale* l) { return l->getISO3Country(); }
uint32_t Locale_GetLCID(const Locale* l) { return l->getLCID(); }
int8_t Locale_IsBogus(const Locale* l) { return l->isBogus() ? 1 : 0; }

// Null when the locale has no such keyword.
UnicodeString* Locale_GetKeywordValue(const Locale* l, const char* keyword)
{
  UErrorCode status = U_ZERO_ERROR;
  std::string value = l->getKeywordValue<std::string>(keyword, status);
  if (U_FAILURE(status) || value.empty())
    return nullptr;
  return new UnicodeString(UnicodeString::fromUTF8(value));
}

// Null when the locale has no keywords.
StringEnumeration* Locale_CreateKeywords(const Locale* l)
{
  UErrorCode status = U_ZERO_ERROR;
  StringEnumeration* e = l->createKeywords(status);
  if (U_FAILURE(status))
  {
    delete e;
    return nullptr;
  }
  return e;
}

// TimeZone

TimeZone* TimeZone_CreateDefault() { return TimeZone::createDefault(); }
TimeZone* TimeZone_CreateTimeZone(const UChar16* id) { return TimeZone::createTimeZone(UnicodeString(id)); }
// Owned by ICU: never deleted.
const TimeZone* TimeZone_GetGMT() { return TimeZone::getGMT(); }
TimeZone* TimeZone_Clone(const TimeZone* tz) { return tz->clone(); }
void TimeZone_Delete(TimeZone* tz) { delete tz; }

UnicodeString* TimeZone_GetID(const TimeZone* tz)
{
  UnicodeString* id = new UnicodeString();
  tz->getID(*id);
  return id;
}

void TimeZone_GetOffset(const TimeZone* tz, double date, int8_t local, int32_t* rawOffset, int32_t* dstOffset, UErrorCode* status)
{
  *status = U_ZERO_ERROR;
  tz->getOffset(date, local != 0, *rawOffset, *dstOffset, *status);
}

StringEnumeration* TimeZone_GetTimeZoneIds()
{
  UErrorCode status = U_ZERO_ERROR;
  StringEnumeration* e = TimeZone::createEnumeration(status);
  return U_SUCCESS(status) ? e : nullptr;
}

StringEnumeration* TimeZone_GetTimeZoneIdsForRawOffset(int32_t rawOffset)
{
  UErrorCode status = U_ZERO_ERROR;
  StringEnumeration* e = TimeZone::createEnumerationForRawOffset(rawOffset, status);
  return U_SUCCESS(status) ? e : nullptr;
}

// Calendar

// An empty calendar type keeps the locale's own "calendar" keyword.
Calendar* Calendar_CreateInstance(const char* calendarType, const TimeZone* zone, const Locale* locale, UErrorCode* status)
{
  *status = U_ZERO_ERROR;
  Locale loc(*locale);
  if (calendarType != nullptr && *calendarType != 0)
  {
    loc.setKeywordValue("calendar", calendarType, *status);
    if (U_FAILURE(*status))
      return nullptr;
  }
  Calendar* cal = Calendar::createInstance(*zone, loc, *status);
  if (U_FAILURE(*status))
  {
    delete cal;
    return nullptr;
  }
  return cal;
}
GregorianCalendar* Calendar_AsGregorian(Calendar* cal) { return dynamic_cast<GregorianCalendar*>(cal); }
Calendar* Calendar_Clone(const Calendar* cal) { return cal->clone(); }
void Calendar_Delete(Calendar* cal) { delete cal; }
int8_t Calendar_IsSet(const Calendar* cal, UCalendarDateFields field) { return cal->isSet(field) ? 1 : 0; }
void Calendar_Set(Calendar* cal, UCalendarDateFields field, int32_t value) { cal->set(field, value); }
void Calendar_Set3(Calendar* cal, int32_t y, int32_t m, int32_t d) { cal->set(y, m, d); }
void Calendar_Set5(Calendar* cal, int32_t y, int32_t m, int32_t d, int32_t h, int32_t mi) { cal->set(y, m, d, h, mi); }
void Calendar_Set6(Calendar* cal, int32_t y, int32_t m, int32_t d, int32_t h, int32_t mi, int32_t s) { cal->set(y, m, d, h, mi, s); }
int32_t Calendar_Get(const Calendar* cal, UCalendarDateFields field, UErrorCode* status) { *status = U_ZERO_ERROR; return cal->get(field, *status); }
void Calendar_Clear(Calendar* cal) { cal->clear(); }
void Calendar_ClearField(Calendar* cal, UCalendarDateFields field) { cal->clear(field); }
void Calendar_SetTimeZone(Calendar* cal, const TimeZone* zone) { cal->setTimeZone(*zone); }
int8_t Calendar_IsLenient(const Calendar* cal) { return cal->isLenient() ? 1 : 0; }
void Calendar_SetLenient(Calendar* cal, int8_t lenient) { cal->setLenient(lenient != 0); }
void Calendar_SetFirstDayOfWeek(Calendar* cal, UCalendarDaysOfWeek day) { cal->setFirstDayOfWeek(day); }
uint8_t Calendar_GetMinimalDaysInFirstWeek(const Calendar* cal) { return cal->getMinimalDaysInFirstWeek(); }
void Calendar_SetMinimalDaysInFirstWeek(Calendar* cal, uint8_t days) { cal->setMinimalDaysInFirstWeek(days); }
void Calendar_SetTime(Calendar* cal, double date, UErrorCode* status) { *status = U_ZERO_ERROR; cal->setTime(date, *status); }
double Calendar_GetTime(const Calendar* cal, UErrorCode* status) { *status = U_ZERO_ERROR; return cal->getTime(*status); }

int8_t GregorianCalendar_IsLeapYear(const GregorianCalendar* cal, int32_t year) { return cal->isLeapYear(year) ? 1 : 0; }
double GregorianCalendar_GetGregorianChange(const GregorianCalendar* cal) { return cal->getGregorianChange(); }

// FieldPosition and ParsePosition

FieldPosition* FieldPosition_Create(int32_t field) { return new FieldPosition(field); }
void FieldPosition_Delete(FieldPosition* fp) { delete fp; }
int8_t FieldPosition_Equals(const FieldPosition* a, const FieldPosition* b) { return *a == *b ? 1 : 0; }
int32_t FieldPosition_GetField(const FieldPosition* fp) { return fp->getField(); }
int32_t FieldPosition_GetBeginIndex(const FieldPosition* fp) { return fp->getBeginIndex(); }
int32_t FieldPosition_GetEndIndex(const FieldPosition* fp) { return fp->getEndIndex(); }
void FieldPosition_SetField(FieldPosition* fp, int32_t v) { fp->setField(v); }
void FieldPosition_SetBeginIndex(FieldPosition* fp, int32_t v) { fp->setBeginIndex(v); }
void FieldPosition_SetEndIndex(FieldPosition* fp, int32_t v) { fp->setEndIndex(v); }

ParsePosition* ParsePosition_Create(int32_t index) { return new ParsePosition(index); }
void ParsePosition_Delete(ParsePosition* pp) { delete pp; }
int8_t ParsePosition_Equals(const ParsePosition* a, const ParsePosition* b) { return *a == *b ? 1 : 0; }
int32_t ParsePosition_GetIndex(const ParsePosition* pp) { return pp->getIndex(); }
int32_t ParsePosition_GetErrorIndex(const ParsePosition* pp) { return pp->getErrorIndex(); }
void ParsePosition_SetIndex(ParsePosition* pp, int32_t v) { pp->setIndex(v); }
void ParsePosition_SetErrorIndex(ParsePosition* pp, int32_t v) { pp->setErrorIndex(v); }

// Formattable

void Formattable_Delete(Formattable* f) { delete f; }
int32_t Formattable_GetType(const Formattable* f) { return f->getType(); }
int8_t Formattable_IsNumeric(const Formattable* f) { return f->isNumeric() ? 1 : 0; }
double Formattable_GetDouble(const Formattable* f) { return f->getDouble(); }
void Formattable_SetDouble(Formattable* f, double v) { f->setDouble(v); }
int32_t Formattable_GetLong(const Formattable* f) { return f->getLong(); }
void Formattable_SetLong(Formattable* f, int32_t v) { f->setLong(v); }
int64_t Formattable_GetInt64(const Formattable* f) { return f->getInt64(); }
void Formattable_SetInt64(Formattable* f, int64_t v) { f->setInt64(v); }
double Formattable_GetDate(const Formattable* f) { return f->getDate(); }
void Formattable_SetDate(Formattable* f, double v) { f->setDate(v); }

// DateFormat

DateFormat* DateFormat_CreateInstance() { return DateFormat::createInstance(); }
DateFormat* DateFormat_CreateTimeInstance(DateFormat::EStyle style, const Locale* l) { return DateFormat::createTimeInstance(style, *l); }
DateFormat* DateFormat_CreateDateInstance(DateFormat::EStyle style, const Locale* l) { return DateFormat::createDateInstance(style, *l); }
DateFormat* DateFormat_CreateDateTimeInstance(DateFormat::EStyle dateStyle, DateFormat::EStyle timeStyle, const Locale* l)
{
  return DateFormat::createDateTimeInstance(dateStyle, timeStyle, *l);
}
DateFormat* DateFormat_Clone(const DateFormat* df) { return df->clone(); }
void DateFormat_Delete(DateFormat* df) { delete df; }
void DateFormat_SetCalendar(DateFormat* df, const Calendar* cal) { df->setCalendar(*cal); }

UnicodeString* DateFormat_Format(const DateFormat* df, Calendar* cal, FieldPosition* fp)
{
  UnicodeString* s = new UnicodeString();
  df->format(*cal, *s, *fp);
  return s;
}

void DateFormat_Parse(const DateFormat* df, const UChar16* text, Calendar* cal, ParsePosition* pp)
{
  df->parse(UnicodeString(text), *cal, *pp);
}

SimpleDateFormat* SimpleDateFormat_Create(const UChar16* pattern, const Locale* l, UErrorCode* status)
{
  *status = U_ZERO_ERROR;
  SimpleDateFormat* sdf = new SimpleDateFormat(UnicodeString(pattern), *l, *status);
  if (U_FAILURE(*status))
  {
    delete sdf;
    return nullptr;
  }
  return sdf;
}
DateFormat* SimpleDateFormat_AsDateFormat(SimpleDateFormat* sdf) { return sdf; }

// NumberFormat and DecimalFormat

// The style is one of ICU's UNumberFormatStyle values.
NumberFormat* NumberFormat_CreateInstance(const Locale* l, int32_t style, UErrorCode* status)
{
  *status = U_ZERO_ERROR;
  NumberFormat* nf = NumberFormat::createInstance(*l, (UNumberFormatStyle)style, *status);
  if (U_FAILURE(*status))
  {
    delete nf;
    return nullptr;
  }
  return nf;
}
DecimalFormat* NumberFormat_AsDecimal(NumberFormat* nf) { return dynamic_cast<DecimalFormat*>(nf); }
NumberFormat* NumberFormat_Clone(const NumberFormat* nf) { return nf->clone(); }
void NumberFormat_Delete(NumberFormat* nf) { delete nf; }
int8_t NumberFormat_IsParseIntegerOnly(const NumberFormat* nf) { return nf->isParseIntegerOnly() ? 1 : 0; }
int8_t NumberFormat_IsGroupingUsed(const NumberFormat* nf) { return nf->isGroupingUsed() ? 1 : 0; }
int32_t NumberFormat_GetMaximumIntegerDigits(const NumberFormat* nf) { return nf->getMaximumIntegerDigits(); }
int32_t NumberFormat_GetMinimumIntegerDigits(const NumberFormat* nf) { return nf->getMinimumIntegerDigits(); }
int32_t NumberFormat_GetMaximumFractionDigits(const NumberFormat* nf) { return nf->getMaximumFractionDigits(); }
int32_t NumberFormat_GetMinimumFractionDigits(const NumberFormat* nf) { return nf->getMinimumFractionDigits(); }
void NumberFormat_SetMaximumFractionDigits(NumberFormat* nf, int32_t v) { nf->setMaximumFractionDigits(v); }
const UChar16* NumberFormat_GetCurrency(const NumberFormat* nf) { return nf->getCurrency(); }

void NumberFormat_SetCurrency(NumberFormat* nf, const UChar16* currency, UErrorCode* status)
{
  *status = U_ZERO_ERROR;
  nf->setCurrency(currency, *status);
}

UnicodeString* NumberFormat_FormatInt32(const NumberFormat* nf, int32_t v) { UnicodeString* s = new UnicodeString(); nf->format(v, *s); return s; }
UnicodeString* NumberFormat_FormatInt64(const NumberFormat* nf, int64_t v) { UnicodeString* s = new UnicodeString(); nf->format(v, *s); return s; }
UnicodeString* NumberFormat_FormatDouble(const NumberFormat* nf, double v) { UnicodeString* s = new UnicodeString(); nf->format(v, *s); return s; }

Formattable* NumberFormat_Parse(const NumberFormat* nf, const UChar16* text, ParsePosition* pp)
{
  Formattable* f = new Formattable();
  nf->parse(UnicodeString(text), *f, *pp);
  return f;
}

// The pattern is read with the locale's symbols.
NumberFormat* DecimalFormat_Create(const UChar16* pattern, const Locale* l, UErrorCode* status)
{
  *status = U_ZERO_ERROR;
  DecimalFormatSymbols* symbols = new DecimalFormatSymbols(*l, *status);
  if (U_FAILURE(*status))
  {
    delete symbols;
    return nullptr;
  }
  DecimalFormat* df = new DecimalFormat(UnicodeString(pattern), symbols, *status);
  if (U_FAILURE(*status))
  {
    delete df;
    return nullptr;
  }
  return df;
}

UnicodeString* DecimalFormat_ToPattern(const DecimalFormat* df) { UnicodeString* s = new UnicodeString(); df->toPattern(*s); return s; }
void DecimalFormat_SetRoundingMode(DecimalFormat* df, int32_t mode) { df->setRoundingMode((DecimalFormat::ERoundingMode)mode); }
int32_t DecimalFormat_GetMultiplier(const DecimalFormat* df) { return df->getMultiplier(); }
int32_t DecimalFormat_GetGroupingSize(const DecimalFormat* df) { return df->getGroupingSize(); }
int32_t DecimalFormat_GetSecondaryGroupingSize(const DecimalFormat* df) { return df->getSecondaryGroupingSize(); }
int8_t DecimalFormat_IsDecimalSeparatorAlwaysShown(const DecimalFormat* df) { return df->isDecimalSeparatorAlwaysShown() ? 1 : 0; }
int32_t DecimalFormat_GetMaximumSignificantDigits(const DecimalFormat* df) { return df->getMaximumSignificantDigits(); }
int32_t DecimalFormat_GetMinimumSignificantDigits(const DecimalFormat* df) { return df->getMinimumSignificantDigits(); }
void DecimalFormat_SetMaximumSignificantDigits(DecimalFormat* df, int32_t v) { df->setMaximumSignificantDigits(v); }
void DecimalFormat_SetMinimumSignificantDigits(DecimalFormat* df, int32_t v) { df->setMinimumSignificantDigits(v); }
int8_t DecimalFormat_AreSignificantDigitsUsed(const DecimalFormat* df) { return df->areSignificantDigitsUsed() ? 1 : 0; }
void DecimalFormat_SetSignificantDigitsUsed(DecimalFormat* df, int8_t v) { df->setSignificantDigitsUsed(v != 0); }

}

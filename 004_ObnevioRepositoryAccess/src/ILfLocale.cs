/*
 * Public locale contract with settable locale name, time zone, calendar, currency and token
 * spelling, alongside methods that format, parse and convert times.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    public interface ILfLocale
    {
        string LocaleName { get; set; }

        string TimeZoneId { get; set; }

        string CalendarType { get; set; }

        string Currency { get; set; }

        string TokenSpelling { get; set; }

        string Format(object value, LocaleFormat localeFormat);

        string FormatCustom(object value, string pattern);

        string FormatCurrency(object value, string currency);

        /// <summary>
        /// Parse takes the same LocaleFormat as Format but returns object, so callers must cast the
        /// result.
        /// </summary>
        object Parse(string strVal, LocaleFormat format);

        /// <summary>
        /// Each time conversion has both a DateTime overload and a Common.TimeOfDay overload.
        /// </summary>
        DateTime ToLocalTime(DateTime dateTime);

        Common.TimeOfDay ToLocalTime(Common.TimeOfDay time);

        DateTime ToUniversalTime(DateTime dateTime);

        Common.TimeOfDay ToUniversalTime(Common.TimeOfDay time);
        
    }
}

/*
 * Checks the Obnevio.I18n wrappers against ICU's own results for locales, Gregorian dates,
 * numbers, time zones and error codes. Every wrapper object is disposable and sits in a using
 * block, so each native object is released even when an assertion fails. Expected strings are
 * exact ICU output for each locale, including the no-break spaces German puts before the euro and
 * percent signs.
 */
using System;
using Obnevio.I18n;
using Xunit;
using TimeZone = Obnevio.I18n.TimeZone;

/// <summary>
/// Runs 013's wrappers over ICU through the native helpers in libObnevioI18nNative.so.
/// </summary>
public class I18nTests
{
    [Fact]
    public void LocaleNamesItsLanguageCountryAndKeywords()
    {
        using (Locale locale = new Locale("de", "DE"))
        {
            Assert.Equal("de", locale.Language);
            Assert.Equal("DE", locale.Territory);
            Assert.Equal("de_DE", locale.Name);
            Assert.Equal("deu", locale.Iso3Language);
            // A locale without keywords gives null for any keyword value and null for Keywords,
            // not an empty enumerator.
            Assert.Null(locale.GetKeywordValue("calendar"));
            Assert.Null(locale.Keywords);
        }
        // Everything after '@' is keywords: BaseName leaves them out, and their values are read by
        // name.
        using (Locale locale = Locale.CreateFromName("fr_CA@currency=EUR;calendar=japanese"))
        {
            Assert.Equal("fr_CA", locale.BaseName);
            Assert.Equal("EUR", locale.GetKeywordValue("currency"));
            // The keywords come back as calendar then currency, not in the order the name gives
            // them; Reset starts the enumeration over.
            var keywords = locale.Keywords;
            Assert.True(keywords.MoveNext());
            Assert.Equal("calendar", keywords.Current);
            Assert.True(keywords.MoveNext());
            Assert.Equal("currency", keywords.Current);
            Assert.False(keywords.MoveNext());
            keywords.Reset();
            Assert.True(keywords.MoveNext());
            Assert.Equal("calendar", keywords.Current);
            // The enumerator is not in a using block, so it is disposed here by hand.
            keywords.Dispose();
        }
    }

    [Theory]
    [InlineData("en_US", "EEEE, MMMM d, yyyy HH:mm", "Friday, March 5, 2021 14:30")]
    [InlineData("de_DE", "EEEE, d. MMMM yyyy HH:mm", "Freitag, 5. März 2021 14:30")]
    public void DateIsFormattedAndParsedBack(string localeName, string pattern, string text)
    {
        // 14:30 UTC, read through a GMT calendar so the hour formatted with HH is the UTC hour.
        DateTime date = new DateTime(2021, 3, 5, 14, 30, 0, DateTimeKind.Utc);
        using (Locale locale = Locale.CreateFromName(localeName))
        using (Calendar calendar = Calendar.CreateInstance("gregorian", TimeZone.GetGmt(), locale))
        using (SimpleDateFormat format = new SimpleDateFormat(pattern, locale))
        using (FieldPosition position = new FieldPosition())
        using (ParsePosition parsePosition = new ParsePosition())
        {
            // CreateInstance returns the Gregorian subclass for the "gregorian" type.
            Assert.IsType<GregorianCalendar>(calendar);
            calendar.SetTime(date);
            Assert.Equal(text, format.Format(calendar, position));

            // Clear empties every field, so the parse has to set the whole date and time on its
            // own.
            calendar.Clear();
            format.Parse(text, calendar, parsePosition);
            // The parse position moving to the text's length shows the whole string was consumed.
            Assert.Equal(text.Length, parsePosition.Index);
            // DateTime equality compares ticks and ignores Kind, so this checks the instant read
            // back.
            Assert.Equal(date, calendar.GetTime());
            Assert.Equal(14, calendar.HourOfDay);
            Assert.Equal(30, calendar.Minute);
        }
    }

    [Theory]
    [InlineData("en_US", "1,234,567.891", "$1,234.50", "25%", "€1,234.50")]
    [InlineData("de_DE", "1.234.567,891", "1.234,50\u00a0€", "25\u00a0%", "1.234,50\u00a0€")]
    public void NumbersCurrencyAndPercentAreFormatted(string localeName, string number, string currency, string percent, string euro)
    {
        using (Locale locale = Locale.CreateFromName(localeName))
        {
            using (NumberFormat format = NumberFormat.CreateInstance(locale))
            {
                Assert.IsType<DecimalFormat>(format);
                Assert.Equal(number, format.Format(1234567.891));
                // Cutting the last four characters, ".891" or ",891", gives the integer form, such
                // as "1,234,567" for en_US.
                Assert.Equal(number.Substring(0, number.Length - 4), format.Format(1234567L));
            }
            using (NumberFormat format = NumberFormat.CreateCurrencyInstance(locale))
            {
                Assert.Equal(currency, format.Format(1234.5));
                // Setting EUR changes the symbol but keeps the locale's layout: "€1,234.50" for
                // en_US, "1.234,50 €" for de_DE.
                format.Currency = "EUR";
                Assert.Equal("EUR", format.Currency);
                Assert.Equal(euro, format.Format(1234.5));
            }
            using (NumberFormat format = NumberFormat.CreatePercentInstance(locale))
            {
                Assert.Equal(percent, format.Format(0.25));
            }
        }
    }

    [Fact]
    public void ParsedNumbersKeepTheirTypeAndRoundingModeApplies()
    {
        using (Locale locale = new Locale("en", "US"))
        using (NumberFormat format = NumberFormat.CreateInstance(locale))
        using (ParsePosition position = new ParsePosition())
        {
            // An integral text parses to an Int32 value, and "1.5" below parses to a Double.
            using (Formattable value = format.Parse("12,345", position))
            {
                Assert.Equal(I18nType.Int32, value.Type);
                Assert.Equal(12345, value.Int32);
            }
            // Parse moves Index past what it read, so it is reset to 0 before each new text.
            position.Index = 0;
            using (Formattable value = format.Parse("1.5", position))
            {
                Assert.Equal(I18nType.Double, value.Type);
                Assert.Equal(1.5, value.Double);
            }
            position.Index = 0;
            using (Formattable value = format.Parse("abc", position))
            {
                // Nothing in "abc" parses, and ErrorIndex 0 marks the first character.
                Assert.Equal(0, position.ErrorIndex);
            }
        }
        using (Locale locale = new Locale("en", "US"))
        using (DecimalFormat format = new DecimalFormat("0.0", locale))
        {
            // 0.25 lies halfway between 0.2 and 0.3; the default rounding gives 0.2, and HalfUp
            // below gives 0.3.
            Assert.Equal("0.2", format.Format(0.25));
            format.RoundingMode = RoundingMode.HalfUp;
            Assert.Equal("0.3", format.Format(0.25));
            // Changing the rounding mode leaves the pattern as it was.
            Assert.Equal("0.0", format.Pattern);
        }
    }

    [Fact]
    public void TimeZoneGivesItsIdAndOffsets()
    {
        using (TimeZone zone = TimeZone.CreateTimeZone("Europe/Berlin"))
        {
            Assert.Equal("Europe/Berlin", zone.Id);
            int raw, dst;
            zone.GetOffset(new DateTime(2021, 1, 15, 12, 0, 0, DateTimeKind.Utc), false, out raw, out dst);
            // Offsets are in milliseconds: 3,600,000 is one hour of standard offset, with no
            // daylight part in January.
            Assert.Equal(3600000, raw);
            Assert.Equal(0, dst);
            zone.GetOffset(new DateTime(2021, 7, 15, 12, 0, 0, DateTimeKind.Utc), false, out raw, out dst);
            Assert.Equal(3600000, raw);
            // In July the same raw offset holds, and daylight saving adds a further hour.
            Assert.Equal(3600000, dst);
        }
        Assert.Equal("GMT", TimeZone.GetGmt().Id);
    }

    [Fact]
    public void BadPatternsAndLocaleNamesTakeTheErrorPath()
    {
        using (Locale locale = new Locale("en", "US"))
        {
            // The ICU error name becomes the exception message, and this error has its own
            // exception subclass.
            FormattingParseException parse = Assert.Throws<FormattingParseException>(() => new DecimalFormat("0*", locale));
            Assert.Equal(ErrorCode.PatternSyntaxError, parse.Code);
            Assert.Equal("U_PATTERN_SYNTAX_ERROR", parse.Message);

            // Throws checks the exact type, so this error comes out as the base
            // InternationalizationException.
            InternationalizationException other = Assert.Throws<InternationalizationException>(() => new DecimalFormat("0.0.0", locale));
            Assert.Equal("U_UNQUOTED_SPECIAL", other.Message);
        }
        // Creating a locale from an overlong name does not fail, but making a number format from
        // it throws ArgumentException.
        using (Locale locale = Locale.CreateFromName("en_US_" + new string('x', 300)))
        {
            Assert.Throws<ArgumentException>(() => NumberFormat.CreateInstance(locale));
        }
    }
}

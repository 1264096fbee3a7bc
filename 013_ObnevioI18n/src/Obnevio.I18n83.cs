/*
 * Wraps native ICU 4.4 objects behind managed types. Formattable keeps a raw pointer to a native
 * formattable value and sends every property read and write straight to it, converting dates
 * through TimeZone's UDate helpers. SimpleDateFormat builds a native pattern formatter, checks the
 * returned error code, and then keeps a DateFormat view of the same object. StringEnumerator
 * exposes a native string enumeration as IEnumerator<string>, copying the current native string
 * into a new managed string on each read. The enums give the native numeric constants managed
 * names.
 */
using System;
using System.Collections.Generic;

namespace Obnevio.I18n
{
    public sealed partial class Formattable : IDisposable
    {
        /// <summary>
        /// Stores the native pointer as given; every later property access goes through it.
        /// </summary>
        unsafe internal Formattable(icu_44.Formattable* pF)
        {
            m_pF = pF;
        }
        public unsafe I18nType Type
        {
            // The native type code is cast directly, so a native 5 reads as I18nType.Int64; the
            // I18nType numbers must keep matching the native ones.
            get { return (I18nType)icu_44.Formattable.getType(m_pF); }
        }
        public unsafe bool IsNumeric
        {
            // The native call returns an integer flag, and any nonzero value is treated as true.
            get { return icu_44.Formattable.isNumeric(m_pF) != 0; }
        }
        public unsafe double Double
        {
            get { return icu_44.Formattable.getDouble(m_pF); }
            set { icu_44.Formattable.setDouble(m_pF, value); }
        }
        public unsafe int Int32
        {
            get { return icu_44.Formattable.getLong(m_pF); }
            set { icu_44.Formattable.setLong(m_pF, value); }
        }
        public unsafe long Int64
        {
            get { return icu_44.Formattable.getInt64(m_pF); }
            set { icu_44.Formattable.setInt64(m_pF, value); }
        }
        public unsafe DateTime DateTime
        {
            // Native dates are UDate values: the getter converts them to DateTime, and the setter
            // converts back before storing.
            get { return TimeZone.UDateToDateTime(icu_44.Formattable.getDate(m_pF)); }
            set { icu_44.Formattable.setDate(m_pF, TimeZone.DateTimeToUDate(value)); }
        }
        /// <summary>
        /// Gives other code in the assembly the raw pointer so this value can be passed to native
        /// calls.
        /// </summary>
        internal unsafe icu_44.Formattable* Ref()
        {
            return m_pF;
        }
        public void Dispose()
        {
            // After cleanup, SuppressFinalize tells the runtime this object's finalizer no longer
            // needs to run.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        unsafe private icu_44.Formattable* m_pF;
    }
}

namespace Obnevio.I18n
{
    public enum CalendarAM_PM
    {
        AM = 0,
        PM = 1,
    }
}

namespace Obnevio.I18n
{
    public enum CalendarDateField
    {
        /// <summary>
        /// DayOfMonth and Date share 5, so both names map to the same native field.
        /// </summary>
        DayOfMonth = 5,
        IsLeapMonth = 22,
        MillisecondsInDay = 21,
        JulianDay = 20,
        ExtendedYear = 19,
        DowLocal = 18,
        YearWoy = 17,
        DstOffset = 16,
        ZoneOffset = 15,
        Millisecond = 14,
        Second = 13,
        Minute = 12,
        HourOfDay = 11,
        Hour = 10,
        AM_PM = 9,
        DayOfWeekInMonth = 8,
        DayOfYear = 6,
        Date = 5,
        WeekOfMonth = 4,
        WeekOfYear = 3,
        Month = 2,
        Year = 1,
        Era = 0,
        DayOfWeek = 7,
    }
}

namespace Obnevio.I18n
{
    public enum CalendarDayOfWeek
    {
        Saturday = 7,
        Friday = 6,
        Thursday = 5,
        Wednesday = 4,
        Tuesday = 3,
        Monday = 2,
        /// <summary>
        /// Weekdays are numbered 1 to 7 starting from Sunday, not from zero.
        /// </summary>
        Sunday = 1,
    }
}

namespace Obnevio.I18n
{
    public enum CalendarMonth
    {
        /// <summary>
        /// Months are zero-based, with January as 0, and Undecimber (12) makes a thirteenth value.
        /// </summary>
        Undecimber = 12,
        December = 11,
        November = 10,
        October = 9,
        September = 8,
        August = 7,
        July = 6,
        June = 5,
        May = 4,
        April = 3,
        March = 2,
        February = 1,
        January = 0,
    }
}

namespace Obnevio.I18n
{
    public enum CalendarType
    {
        Gregorian = 1,
        Traditional = 0,
    }
}


namespace Obnevio.I18n
{
    public enum DateFormatField
    {
        MillisecondsInDay = 22,
        JulianDay = 21,
        ExtendedYear = 20,
        AM_PM = 14,
        WeekOfMonth = 13,
        WeekOfYear = 12,
        DayOfWeekInMonth = 11,
        DayOfYear = 10,
        Second = 7,
        Minute = 6,
        Date = 3,
        Month = 2,
        Year = 1,
        Era = 0,
        TimeZoneSpecial = 29,
        StandaloneQuarter = 28,
        Quarter = 27,
        StandaloneMonth = 26,
        StandaloneDay = 25,
        TimeZoneGeneric = 24,
        TimeZoneRfc = 23,
        DoWLocal = 19,
        YearWoY = 18,
        TimeZone = 17,
        Hour0 = 16,
        Hour1 = 15,
        DayOfWeek = 9,
        FractionalSecond = 8,
        HourOfDay0 = 5,
        HourOfDay1 = 4,
    }
}

namespace Obnevio.I18n
{
    public enum DateFormatStyle
    {
        /// <summary>
        /// Default is an alias of Medium (2), and Relative is an alias of FullRelative (128). Each
        /// relative style is its base style plus 128, for example ShortRelative 131 = Short 3 +
        /// 128.
        /// </summary>
        Default = 2,
        ShortRelative = 131,
        MediumRelative = 130,
        LongRelative = 129,
        FullRelative = 128,
        Relative = 128,
        DateOffset = 4,
        Short = 3,
        Medium = 2,
        Long = 1,
        Full = 0,
        None = -1,
        DateTime = 8,
    }
    public class SimpleDateFormat : DateFormat
    {
        /// <summary>
        /// A format for a pattern such as "yyyy-MM-dd HH:mm" with the locale's names and symbols.
        /// </summary>
        public unsafe SimpleDateFormat(string pattern, Locale locale)
        {
            // The null check has to come first, because locale.Ref() is called on it in the native
            // create call.
            if (locale == null)
            {
                throw new System.ArgumentNullException("locale");
            }

            UErrorCode ec;
            m_pSDF = NativeHelpers.SimpleDateFormat_Create(pattern, locale.Ref(), out ec);
            // Only codes above U_ZERO_ERROR count as failures, so zero and the negative warning
            // codes let construction go on.
            if (ec > UErrorCode.U_ZERO_ERROR)
            {
                NativeHelpers.ThrowForErrorCode(ec);
            }
            // Stores the DateFormat view of the same native object in m_pDF, so the inherited
            // DateFormat members act on this pattern formatter.
            m_pDF = NativeHelpers.SimpleDateFormat_AsDateFormat(m_pSDF);
        }
        /// <summary>
        /// Points to the same native object as m_pDF, but typed as the pattern formatter.
        /// </summary>
        unsafe icu_44.SimpleDateFormat* m_pSDF;
    }
}

namespace Obnevio.I18n
{
    public enum ErrorCode
    {
        /// <summary>
        /// Codes from 65792 upward form a separate block for pattern and formatting errors, apart
        /// from the general codes 0 to 28.
        /// </summary>
        DefaultKeywordMissing = 65806,
        UndefinedKeyword = 65805,
        DuplicatedKeyword = 65804,
        ArgumentTypeMismatch = 65803,
        UnsupportedAttribute = 65802,
        UnsupportedProperty = 65801,
        UnmatchedBraces = 65800,
        IllegalPadPosition = 65799,
        PatternSyntaxError = 65798,
        MultiplePadSpecifiers = 65797,
        MultiplePermillSymbols = 65796,
        MultiplePercentSymbols = 65795,
        MalformedExponentialPattern = 65794,
        MultipleDecimalSeparators = 65793,
        UnexpectedToken = 65792,
        NoWritePermission = 28,
        UselessCollatorError = 27,
        CollatorVersionMismatch = 26,
        InvalidStateError = 25,
        InvariantConversionError = 24,
        EnumOutOfSyncError = 23,
        TooManyAliasesError = 22,
        StateTooOldError = 21,
        PrimaryTooLongError = 20,
        CENotFoundError = 19,
        NoSpaceAvailable = 18,
        UnsupportedEscapeSequence = 17,
        IllegalEscapeSequence = 16,
        ResourceTypeMismatch = 15,
        UnsupportedError = 14,
        BufferOverflowError = 13,
        InvalidTableFile = 12,
        InvalidTableFormat = 11,
        IllegalCharError = 10,
        TruncatedCharError = 9,
        InvalidCharError = 8,
        ParseError = 7,
        IndexOutOfBoundsError = 6,
        MemoryAllocationError = 5,
        InternalProgramError = 4,
        FileAccessError = 3,
        InvalidFormatError = 2,
        MissingResourceError = 1,
        IllegalArgumentError = 0,
    }
}

namespace Obnevio.I18n
{
    public enum I18nType
    {
        Object = 6,
        Int64 = 5,
        Array = 4,
        String = 3,
        Int32 = 2,
        Double = 1,
        /// <summary>
        /// Cast directly from the native type code returned by Formattable.Type.
        /// </summary>
        DateTime = 0,
    }
}

namespace Obnevio.I18n
{
    public enum NumberAlignmentField
    {
        Fraction = 1,
        Integer = 0,
    }
}

namespace Obnevio.I18n
{
    public enum PadPosition
    {
        AfterSuffix = 3,
        BeforeSuffix = 2,
        AfterPrefix = 1,
        BeforePrefix = 0,
    }
}

namespace Obnevio.I18n
{
    public enum RoundingMode
    {
        HalfUp = 6,
        HalfDown = 5,
        HalfEven = 4,
        Up = 3,
        Down = 2,
        Floor = 1,
        Ceiling = 0,
    }
}

namespace Obnevio.I18n
{
    internal partial class StringEnumerator : System.Collections.IEnumerator, IEnumerator<string>
    {
        public unsafe StringEnumerator(icu_44.StringEnumeration* senum)
        {
            m_pSEnum = senum;
            // m_pStr starts null, so Current returns null until it is set to a native string.
            m_pStr = null;
        }

        virtual public unsafe string Current
        {
            get 
            {
                // A null native string gives null, an empty one gives string.Empty, and anything
                // else is copied from its buffer using its length. For example, a length of 3
                // copies three UTF-16 units into a new string on every read.
                if (m_pStr == null) { return null; }
                if (icu_44.UnicodeString.isEmpty(m_pStr) != 0) { return string.Empty; }
                return new string(icu_44.UnicodeString.getBuffer(m_pStr), 0, icu_44.UnicodeString.length(m_pStr));
            }
        }
        object System.Collections.IEnumerator.Current
        {
            // The non-generic Current returns the same value as the typed property.
            get { return Current; }
        }
        public void Dispose()
        {
            // Same pattern as Formattable: cleanup through Dispose(true), then finalization is
            // suppressed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        unsafe private icu_44.StringEnumeration* m_pSEnum;
        unsafe private icu_44.UnicodeString* m_pStr;
    }
}

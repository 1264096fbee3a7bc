/*
 * Display format codes for fields. They are grouped in tens: dates at 10 and 11, date-times at 20
 * and 21, times at 30 and 31, numbers from 40 to 43, with Custom at 9999.
 */
namespace Obnevio.RepositoryAccess
{
    public enum FieldFormat
    {
        None = 0,
        Custom = 9999,
        ShortDate = 10,
        LongDate = 11,
        ShortDateTime = 20,
        LongDateTime = 21,
        ShortTime = 30,
        LongTime = 31,
        GeneralNumber = 40,
        Currency = 41,
        Percent = 42,
        Scientific = 43,
    }
}

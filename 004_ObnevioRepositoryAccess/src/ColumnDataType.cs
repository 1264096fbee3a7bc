/*
 * Internal codes for a column's data type, numbered 0 to 13 in order, with Unknown as zero, which
 * is also the value of an uninitialised field.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    enum ColumnDataType
    {
        Unknown = 0,
        Int = 1,
        Int8 = 2,
        Double = 3,
        Bool = 4,
        String = 5,
        Date = 6,
        DateTime = 7,
        Time = 8,
        Uuid = 9,
        Blob = 10,
        Hresult = 11,
        Decimal = 12,
        Null = 13,
    }
}

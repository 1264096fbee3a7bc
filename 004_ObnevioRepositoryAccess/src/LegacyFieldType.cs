/*
 * Internal legacy field type codes. They start at 1, so no member is zero, and CharList jumps to
 * 17.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    enum LegacyFieldType
    {
        String = 1,
        Long = 2,
        Short = 3,
        Char = 4,
        Date = 5,
        DateTime = 6,
        CharList = 17
    }
}

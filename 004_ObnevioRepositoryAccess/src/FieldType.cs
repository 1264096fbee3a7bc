/*
 * Field type codes whose values are the character codes of single letters, so casting
 * FieldType.Number to char gives 'N'.
 */
using System;
using System.Collections.Generic;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public enum FieldType
    {
        String = 'S',
        List = 'L',
        Blob = 'B',
        Date = 'D',
        DateTime = 'A',
        Time = 'T',
        Number = 'N',
        ShortInteger = 'H',
        LongInteger = 'I',
    }
}

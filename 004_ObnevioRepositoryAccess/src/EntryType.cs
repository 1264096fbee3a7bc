/*
 * Entry kinds; Document and Shortcut have negative values, and Folder is zero.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public enum EntryType
    {
        Document = -2,
        Shortcut = -1,
        Folder = 0,
        RecordSeries = 1,
    }
}

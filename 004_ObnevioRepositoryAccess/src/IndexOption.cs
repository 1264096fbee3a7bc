/*
 * Indexing choices; None is zero, so it is the default.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public enum IndexOption
    {
        None = 0,
        Reindex = 1,
        IndexAll = 2,
    }
}

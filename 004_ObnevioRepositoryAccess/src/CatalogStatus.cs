/*
 * Status values for a catalog, with Unknown as the zero default.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public enum CatalogStatus
    {
        Unknown = 0,
        NotExist = 1,
        Ready = 2,
        LFFTSOffline = 3,
        Stopped = 4
    }
}

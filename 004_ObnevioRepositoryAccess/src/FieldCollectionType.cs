/*
 * Selects which fields a collection covers; All is zero, so it is the default.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public enum FieldCollectionType
    {
        All = 0,
        Assigned = 1,
        Unassigned = 2
    }
}

/*
 * Choices for a document conflict; Fail is zero, so it is the default.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public enum DocumentConflictStrategy
    {
        Fail = 0,
        Overwrite = 1,
        MakeUnique = 2,
        Skip = 3
    }
}

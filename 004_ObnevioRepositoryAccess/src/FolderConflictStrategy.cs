/*
 * Choices for a folder conflict; Merge is zero, so it is the default.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public enum FolderConflictStrategy
    {
        Merge = 0,
        MakeUnique = 1,
        Fail = 2
    }
}

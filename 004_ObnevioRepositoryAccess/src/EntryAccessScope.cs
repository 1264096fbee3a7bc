/*
 * Access scope values numbered 0 to 8. The type is not marked Flags, so its values are meant to be
 * used one at a time, not combined.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public enum EntryAccessScope
    {
        ThisEntry = 0,
        Folders = 1,
        All = 2,
        NotThisEntry = 3,
        FoldersOnly = 4,
        DocumentsOnly = 5,
        Immediate = 6,
        ImmediateChildren = 7,
        ImmediateDocuments = 8,
    }
}

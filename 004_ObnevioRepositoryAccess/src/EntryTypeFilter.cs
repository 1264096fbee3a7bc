/*
 * Filter values for choosing entries by type. They are plain values 0 to 7, not flags, and
 * AllTypes is the default.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public enum EntryTypeFilter
    {
        AllTypes = 0,
        Folders = 1,
        Documents = 2,
        Shortcuts = 3,
        NotFolders = 4,
        NotDocuments = 5,
        FolderShortcuts = 6,
        DocumentShortcuts = 7,
    }
}

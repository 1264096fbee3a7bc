/*
 * Naming option flags with one bit each, from 0x1 to 0x20, so any set of them can be combined with
 * bitwise OR.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    [Flags]
    public enum EntryNameOption
    {
        None = 0,
        AutoRename = 0x1,
        Overwrite = 0x2,
        EnableTokenSubstitution = 0x4,
        IncludeAcls = 0x8,
        FoldersOnly = 0x10,
        ForcePurge = 0x20,
    }
}

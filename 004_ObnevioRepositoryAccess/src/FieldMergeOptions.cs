/*
 * Flags for merging fields; RemoveFromTemplates and AutoRename can be combined.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    [Flags]
    public enum FieldMergeOptions
    {
        None = 0,
        RemoveFromTemplates = 0x1,
        AutoRename = 0x2,
    }
}

/*
 * Bit flags for rights on an entry, one bit per right from Browse at 0x1 to TakeOwnership at
 * 0x80000. No member is zero, so an empty set of rights prints as 0.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    [Flags]
    public enum EntryRights
    {
        Browse = 0x1,
        Read = 0x2,
        WriteContent = 0x4,
        AddPage = 0x8,
        Rename = 0x10,
        RemovePage = 0x20,
        Freeze = 0x40,
        Annotate = 0x80,
        SeeThroughRedactions = 0x100,
        SeeAnnotations = 0x200,
        SetReviewDate = 0x400,
        WriteMetadata = 0x800,
        CreateFolder = 0x1000,
        CreateDocument = 0x2000,
        SetEventDate = 0x4000,
        Close = 0x8000,
        Delete = 0x10000,
        ReadPermissions = 0x20000,
        ChangePermissions = 0x40000,
        TakeOwnership = 0x80000,
        /// <summary>
        /// 0xfffff sets all twenty bits from Browse through TakeOwnership.
        /// </summary>
        FullControl = 0xfffff,
    }
}

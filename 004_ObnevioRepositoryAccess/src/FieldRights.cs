/*
 * Flag bits for field rights. Read, Write and FullControl are ready-made unions of the single
 * bits.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    [Flags]
    public enum FieldRights
    {
        ReadValue = 0x1,
        SetValue = 0x2,
        SetValueOnce = 0x4,
        ModifyDefinition = 0x8,
        Delete = 0x10000,
        ReadPermissions = 0x20000,
        ChangePermissions = 0x40000,
        TakeOwnership = 0x80000,
        /// <summary>
        /// 0x20001 is ReadPermissions (0x20000) plus ReadValue (0x1).
        /// </summary>
        Read = 0x20001,
        /// <summary>
        /// 6 is SetValue (2) plus SetValueOnce (4).
        /// </summary>
        Write = 0x00006,
        /// <summary>
        /// This evaluates to 0xF000F.
        /// </summary>
        FullControl = (Delete | ReadPermissions | ChangePermissions | TakeOwnership | Read | Write | ModifyDefinition),
    }
}

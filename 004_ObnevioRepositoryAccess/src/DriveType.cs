/*
 * Flag bits for drive kinds; All is 0x1F, the union of Removable, Fixed, Remote, CDRom and
 * RamDisk.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    [Flags]
    public enum DriveType
    {
        Unknown = 0x0,
        Removable = 0x1,
        Fixed = 0x2,
        Remote = 0x4,
        CDRom = 0x8,
        RamDisk = 0x10,
        All = 0x1F
    }
}

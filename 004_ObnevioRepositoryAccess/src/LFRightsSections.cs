/*
 * Flags that select rights sections; Common is 0xf, the union of Audit, Access, Owner and Group.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Flags]
    enum LFRightsSections
    {
        None = 0x0,
        Audit = 0x1,
        Access = 0x2,
        Owner = 0x4,
        Group = 0x8,
        Common = 0xf,
        CurrentUserRights = 0x10,
    }
}

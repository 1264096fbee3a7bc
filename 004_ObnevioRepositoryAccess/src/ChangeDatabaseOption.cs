/*
 * Flags for a database change; ForceUnmount and Validate are separate bits that can be combined,
 * and None is zero.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    [Flags]
    public enum ChangeDatabaseOption
    {
        None = 0,
        ForceUnmount = 0x1,
        Validate = 0x2
    }
}

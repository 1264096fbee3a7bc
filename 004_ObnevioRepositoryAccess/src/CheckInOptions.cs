/*
 * Int-backed check-in flags; KeepCheckedOut is the only bit besides None.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    [Flags]
    public enum CheckInOptions : int
    {
        None = 0,
        KeepCheckedOut = 1,
    }
}

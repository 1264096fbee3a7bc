/*
 * Indexing states; Stopped is zero, so a default value reads as stopped.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public enum IndexingStatus
    {
        Stopped = 0,
        Idle = 1,
        Indexing = 2,
        Paused = 3,
    }
}

/*
 * Internal lock kinds numbered from 1, so a default zero value matches none of them.
 */
namespace Obnevio.RepositoryAccess
{
    enum LFLockType
    {
        LOCK_TYPE_WRITE = 1,
        LOCK_TYPE_CONSISTENT_READ = 2,
        LOCK_TYPE_WRITE_WITH_CHECK = 3,
        LOCK_TYPE_READ_WITH_CHECK = 4,
    }
}

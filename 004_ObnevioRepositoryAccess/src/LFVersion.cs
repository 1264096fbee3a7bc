/*
 * Internal version codes: LF_82 is 820, LF_83 is 830, and Unknown is zero.
 */
namespace Obnevio.RepositoryAccess
{
    enum LFVersion
    {
       Unknown = 0,
       LF_82 = 820,
       LF_83 = 830,
    }
}

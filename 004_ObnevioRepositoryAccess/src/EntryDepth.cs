/*
 * Depth choices Zero, One and Infinite, with Zero as the default.
 */
namespace Obnevio.RepositoryAccess
{
    public enum EntryDepth
    {
        Zero = 0,
        One = 1,
        Infinite = 2
    }
}

/*
 * Kinds of directory entry, with Unknown as the zero default.
 */
namespace Obnevio.RepositoryAccess
{
    public enum DirectoryEntryType
    {
        Unknown = 0,
        User = 1,
        Group = 2,
        Location = 3
    }
}

/*
 * Kinds of entry listing; Folder is zero, so it is the default.
 */
namespace Obnevio.RepositoryAccess
{
    public enum EntryListingType
    {
        Folder = 0,
        SearchResults = 1,
        SingleEntry = 2,
        UserArea = 3,
    }
}

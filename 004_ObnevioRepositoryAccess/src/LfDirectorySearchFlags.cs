/*
 * Flags choosing which directory entry kinds a search covers; combine them with bitwise OR.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Flags]
    public enum LfDirectorySearchFlags
    {
        None = 0,
        Users = 1,
        Groups = 2,
        Locations = 4,
    }
}

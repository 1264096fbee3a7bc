/*
 * What to do on a label conflict: Add, which is the zero default, or Set.
 */
namespace Obnevio.RepositoryAccess
{
    public enum LabelConflictStrategy
    {
        Add = 0,
        Set = 1,
    }
}

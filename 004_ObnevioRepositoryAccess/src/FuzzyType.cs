/*
 * Fuzzy matching modes; None is zero, so a fresh value means no fuzziness.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public enum FuzzyType
    {
        None = 0,
        Percentage = 1,
        NumberOfLetters = 2
    }
}

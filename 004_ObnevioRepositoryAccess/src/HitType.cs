/*
 * Kinds of hit, with PageContent as zero and therefore the default.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public enum HitType
    {
        PageContent = 0,
        Note = 1,
        Callout = 2,
        TextBox = 3,
    }
}

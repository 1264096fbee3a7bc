/*
 * Ways to resolve a field merge; MakeMultivalue is zero, so it is the default.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public enum FieldMergeResolutionStrategy
    {
        MakeMultivalue = 0,
        UseFirstField = 1,
        Fail = 2
    }
}

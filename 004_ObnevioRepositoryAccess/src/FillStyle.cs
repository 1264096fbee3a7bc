/*
 * Fill style values: None is zero and Solid is one.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public enum FillStyle
    {
        None = 0,
        Solid = 1,
    }
}

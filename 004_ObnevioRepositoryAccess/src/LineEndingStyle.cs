/*
 * Styles for the ends of a line, with values from 0 to 9; None is zero, so it is the default.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public enum LineEndingStyle
    {
        None = 0,
        Open = 1,
        Closed = 2,
        OpenReversed = 3,
        ClosedReversed = 4,
        Butt = 5,
        Diamond = 6,
        Round = 7,
        Square = 8,
        Slash = 9,
    }
}

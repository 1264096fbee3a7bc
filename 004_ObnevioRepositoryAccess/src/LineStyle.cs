/*
 * Line styles in which the dash styles also carry alias names. An alias shares its value, so Dots
 * equals Dashed2 and compares equal to it.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public enum LineStyle
    {
        Solid = 0,
        Dashed1 = 1,
        Dashed2 = 2,
        Dashed3 = 3,
        Dashed4 = 4,
        Dashed5 = 5,
        Dashed6 = 6,
        Cloud1 = 7,
        Cloud2 = 8,

        // Aliases:
        Dashes = Dashed1,
        /// <summary>
        /// Because aliases share values, ToString on one of these values may print either name.
        /// </summary>
        Dots = Dashed2,
        DashDot = Dashed3,
        DashDotDot = Dashed4,
    }
}

/*
 * Int-backed feature right flags. Bits 0 to 13 are named in order, and then ApplyWatermarks jumps
 * to bit 29.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    [Flags]
    public enum FeatureRights : int
    {
        None = 0,
        Scan = (1 << 0),
        Export = (1 << 1),
        Print = (1 << 2),
        Search = (1 << 3),
        Delete = (1 << 4),
        Import = (1 << 5),
        AddTemplate = (1 << 6),
        AddVolume = (1 << 7),
        Move = (1 << 8),
        Process = (1 << 9),
        Edit = (1 << 10),
        AssignTemplate = (1 << 11),
        Migrate = (1 << 12),
        GetInformation = (1 << 13),
        ApplyWatermarks = (1 << 29),
        /// <summary>
        /// Print (4) combined with Export (2) gives 6.
        /// </summary>
        AllTagFeatureRights = Print | Export,
        /// <summary>
        /// 0x7fffffff sets every bit except the sign bit, including bits that have no name here.
        /// </summary>
        All = 0x7fffffff
    }
}

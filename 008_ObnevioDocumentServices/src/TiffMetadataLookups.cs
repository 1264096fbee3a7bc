/*
 * Holds five static string-to-integer dictionaries shared across the assembly; each starts null,
 * so code must assign them before reading.
 */
using System;
using System.Collections.Generic;

internal class TiffMetadataLookups {
    internal static Dictionary<String, Int32> FirstLookup = null;
    internal static Dictionary<String, Int32> SecondLookup = null;
    internal static Dictionary<String, Int32> ThirdLookup = null;
    internal static Dictionary<String, Int32> FourthLookup = null;
    internal static Dictionary<String, Int32> FifthLookup = null;
}

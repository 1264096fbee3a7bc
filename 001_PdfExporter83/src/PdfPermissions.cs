/*
 * Permission flags combined with bitwise OR; All (-4) has every bit set except the two lowest, so
 * it covers each listed flag.
 */
using System;
using System.Runtime.InteropServices;

namespace PdfExporter83
{
    [Flags]
    [Guid("751F27D9-3B48-4477-BAF2-F1559B9F1B74")]
    public enum PdfPermissions
    {
        None = 0,
        AllowAssembly = 1024,
        AllowCopy = 16,
        AllowDegradedPrinting = 4,
        AllowFillIn = 256,
        AllowModifyAnnotations = 32,
        AllowModifyContents = 8,
        AllowPrinting = 2052,
        AllowScreenReaders = 512,
        All = -4,
    }
}

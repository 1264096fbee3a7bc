/*
 * Flag set choosing which metadata to export; All is -1, setting every bit.
 */
using System;
using System.Runtime.InteropServices;

namespace PdfExporter83
{
    [Guid("6FFB3746-C319-4da0-8489-C2AEF7CEFB7C")]
    [Flags]
    public enum MetaDataOptions
    {
        None = 0,
        DublinCore = 1,
        LfFieldData = 2,
        All = -1,
    }
}

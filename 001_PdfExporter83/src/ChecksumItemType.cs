/*
 * COM-visible enum naming the kind of item a checksum callback reports.
 */
using System;
using System.Runtime.InteropServices;

namespace PdfExporter83
{
    [Guid("BDC162C3-BAC1-4f68-A16B-09218DE9BE33")]
    public enum ChecksumItemType
    {
        Image = 0,
        Attachment = 1,
    }
}

/*
 * COM-visible enum of redaction modes; Apply is zero.
 */
using System;
using System.Runtime.InteropServices;

namespace PdfExporter83
{
    [Guid("C08451BC-EBCA-4e19-B5E1-28A1758FF6BA")]
    public enum RedactionOptions
    {
        Apply = 0,
        Indicate = 1,
        Omit = 2,
    }
}

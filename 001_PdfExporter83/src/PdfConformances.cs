/*
 * COM-visible enum of PDF conformance targets, with None as zero.
 */
using System;
using System.Runtime.InteropServices;

namespace PdfExporter83
{
    [Guid("FE0D71F4-3AFC-479a-A672-ACFF3ABBE170")]
    public enum PdfConformances
    {
        None = 0,
        PDFA_1b = 1,
    }
}

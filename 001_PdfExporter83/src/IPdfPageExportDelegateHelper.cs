/*
 * COM-visible interface that turns native function pointers into the two managed callback delegate
 * types the export options store.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace PdfExporter83
{
    [
    ComVisible(true)
    ]
    [Guid("EB3E8C82-C3CC-45bd-AE2B-3E8BED94BFF0")]
    public interface IPdfPageExportDelegateHelper
    {
        PdfPageExportDelegate ExportCallbackWrapper(System.IntPtr funcPtr_in);
        ChecksumMismatchDelegate ChecksumMismatchWrapper(System.IntPtr funcPtr_in);
    };
}

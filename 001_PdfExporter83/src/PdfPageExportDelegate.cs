/*
 * Progress callback signature: context pointer, pages processed, total pages and a by-ref cancel
 * flag.
 */
using System;

namespace PdfExporter83
{
    public delegate void PdfPageExportDelegate(IntPtr pContext, int pagesProcessed, int totalPages, ref bool bCancel);
}

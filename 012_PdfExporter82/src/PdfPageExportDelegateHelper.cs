/*
 * Wraps a native function pointer as a PdfPageExportDelegate, so unmanaged callers can supply the
 * progress callback the exporter calls during export.
 */
using System.Runtime.InteropServices;
using System;

namespace PdfExporter82
{
    [ComVisible(true), Guid("7AB452EC-6418-4881-8A27-D3ACC4A05355")]
    public class PdfPageExportDelegateHelper : IPdfPageExportDelegateHelper
    {
        public PdfPageExportDelegate ExportCallbackWrapper(IntPtr funcPtr_in)
        {

            System.Delegate delegateForFunctionPointer = System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(funcPtr_in, typeof(PdfPageExportDelegate));
            // The as-cast keeps the type, since the delegate was created as PdfPageExportDelegate.
            return (delegateForFunctionPointer as PdfPageExportDelegate);
        }
    }
}

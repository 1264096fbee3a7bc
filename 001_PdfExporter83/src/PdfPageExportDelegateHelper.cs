/*
 * Wraps native function pointers as managed delegates through
 * Marshal.GetDelegateForFunctionPointer, so COM clients can supply the export callbacks.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace PdfExporter83
{
    [ComVisibleAttribute(true)]
    [Guid("AAA8CAF6-3705-44b4-BD8D-EC955BF439AA")]
    public class PdfPageExportDelegateHelper : IPdfPageExportDelegateHelper
	{
        /// <summary>
        /// IntPtr.Zero makes GetDelegateForFunctionPointer throw, and the native function must stay
        /// valid for as long as the returned delegate is called.
        /// </summary>
        public PdfPageExportDelegate ExportCallbackWrapper(System.IntPtr funcPtr_in)
        {
            Delegate MyDelegate =
                Marshal.GetDelegateForFunctionPointer(funcPtr_in,
                                        typeof(PdfPageExportDelegate));
            return MyDelegate as PdfPageExportDelegate;
        }

        /// <summary>
        /// Same conversion for the checksum callback type.
        /// </summary>
        public ChecksumMismatchDelegate ChecksumMismatchWrapper(IntPtr funcPtr_in)
        {
            Delegate MyDelegate =
                Marshal.GetDelegateForFunctionPointer(funcPtr_in,
                typeof(ChecksumMismatchDelegate));
            return MyDelegate as ChecksumMismatchDelegate;
        }
    }
}

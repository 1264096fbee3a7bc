/*
 * Callback signature taking an opaque context pointer, the item kind and a by-ref cancel flag.
 */
using System;

namespace PdfExporter83
{
    public delegate void ChecksumMismatchDelegate(IntPtr pContext, ChecksumItemType item, ref bool bCancel);
}

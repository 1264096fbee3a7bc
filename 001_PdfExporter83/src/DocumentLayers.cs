/*
 * Flag set of layers to export, combined with bitwise OR; All is -1, which sets every bit.
 */
using System;
using System.Runtime.InteropServices;

namespace PdfExporter83
{
    [Guid("AE276686-D6F5-4d57-BC4D-468A79E58E6E")]
    [Flags]
    public enum DocumentLayers
    {
        None = 0,
        Text = 1,
        Image = 2,
        Annotations = 4,
        All = -1,
    }
}

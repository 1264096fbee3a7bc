/*
 * COM-visible enum choosing the annotation mode; PDFAnnotation is zero.
 */
using System;
using System.Runtime.InteropServices;

namespace PdfExporter83
{
    [Guid("9B27E7A5-6621-4f97-A2B2-4E8C9F9062BC")]
    public enum AnnotationOptions
    {
        PDFAnnotation = 0,
        RenderAnnotation = 1,
    }
}

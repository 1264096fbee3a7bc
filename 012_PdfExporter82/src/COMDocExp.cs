/*
 * Exports a single page of a repository document as bytes through one COM exporter that is created
 * with the object. GetImageData selects the page, applies the redaction, annotation, format,
 * bit-depth and watermark settings, then returns the exporter's output. ReleaseComObject frees the
 * COM object and must be called last, because any export after it would use a null exporter.
 */
using System;
using System.Collections.Generic;
using DocumentProcessor82;
using LFSO82Lib;

namespace PdfExporter82
{
    /// <summary>
    /// A C# wrapper around the COM document exporter.
    /// </summary>
    class COMDocExp
    {
        private DocumentExporterClass m_docExp;
        private List<IWatermarkSpecification> m_watermarks;

        public COMDocExp()
        {
            m_docExp = new DocumentExporterClass();
        }

        public List<IWatermarkSpecification> Watermarks
        {
            get { return m_watermarks; }
            set { m_watermarks = value; }
        }

        public byte[] GetImageData(ILFDocument doc, ILFDocumentPages pages, int pageNum, bool applyRedaction, bool applyAnnotations, Document_Format format, int bitDepth)
        {
            if (pages == null)
                pages = doc.Pages;

            // Clearing every mark before marking pageNum leaves only that page selected in the
            // collection given to the exporter.
            pages.UnmarkAllPages();
            pages.MarkPageByIndex(pageNum);

            m_docExp.AddSourcePages((Object)pages);
            m_docExp.BlackoutRedactions = applyRedaction;
            m_docExp.Format = format;
            m_docExp.Annotate = applyAnnotations;
            // Passing -1 leaves the exporter's own output bit depth unchanged.
            if (bitDepth != -1)
                m_docExp.OutputBitDepth = bitDepth;

            if(m_watermarks != null)
                foreach(IWatermarkSpecification w in m_watermarks)
                {
                    // The cast to the concrete class throws InvalidCastException for any other
                    // implementation of the interface.
                    WatermarkSpecification spec = (WatermarkSpecification)w;
                    m_docExp.AddWatermark(spec);
                }

            return (byte[])m_docExp.Export();
        }

        /// <summary>
        /// Releases the COM document exporter.
        /// </summary>
        public void ReleaseComObject()
        {
            if (m_docExp != null)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(m_docExp);
                // Setting the field to null turns a second call into a no-op.
                m_docExp = null;
            }
        }
    }
}

/*
 * Exports one page of a document or document version as image bytes through a single exporter COM
 * object, with optional redaction blackout, annotations, watermarks and output bit depth.
 * GetImageData and GetVersionImageData only choose the page collection, falling back to the
 * document's or the version's own pages, and then hand off to GetImageDataEx, which configures the
 * shared exporter and calls Export. A caller can register a checksum-mismatch delegate, and doing
 * so also turns image checksum verification on. ReleaseComObject frees the exporter, and no export
 * call can be made after it.
 */
using System;
using System.Collections.Generic;

using System.Runtime.InteropServices;
using LFSO92Lib;

using DocumentProcessor92;

namespace PdfExporter92
{
    class COMDocExp
    {
        /// <summary>
        /// Created once in the constructor and reused by every export until ReleaseComObject sets
        /// it to null.
        /// </summary>
        private DocumentExporterClass m_docExp;

        public COMDocExp()
        {
            m_docExp = new DocumentExporterClass();
            // The exporter raises InvalidChecksum for a page image that fails verification.
            m_docExp.InvalidChecksum += InvalidChecksumCallback;
        }

        /// <summary>
        /// When non-null, applied on every export; each entry must be a WatermarkSpecification at
        /// runtime, because GetImageDataEx casts each entry to that class.
        /// </summary>
        List<IWatermarkSpecification> m_watermarks;
        public List<IWatermarkSpecification> Watermarks
        {
            get { return m_watermarks; }
            set { m_watermarks = value; }
        }

        private ChecksumMismatchDelegate checksumCallbackDelegate;
        private IntPtr checksumCallbackContext;

        /// <summary>
        /// Forwards the exporter's event to the registered delegate, together with the caller's
        /// context and the item type Image; Cancel is passed by reference so the delegate's
        /// decision reaches the exporter. With no delegate the event is ignored and Cancel keeps
        /// the value the exporter gave it.
        /// </summary>
        public void InvalidChecksumCallback(ref bool Cancel)
        {
            if (checksumCallbackDelegate != null)
            {
                checksumCallbackDelegate(checksumCallbackContext, ChecksumItemType.Image, ref Cancel);
            }
        }

        public void SetChecksumMismatchDelegate(ChecksumMismatchDelegate checksumCallbackDelegate, IntPtr pContext)
        {
            this.checksumCallbackDelegate = checksumCallbackDelegate;
            this.checksumCallbackContext = pContext;

            // Verification is switched on only here, so the mismatch event can fire only after a
            // delegate has been registered.
            m_docExp.VerifyImageChecksum = true;
        }


        protected byte[] GetImageDataEx(ILFDocumentPages pages, ILFFolder parent, int pageNum, bool applyRedaction, bool applyAnnotations, Document_Format format, int bitDepth)
        {
            // Clearing all marks first makes pageNum the only marked page when the collection is
            // added as the export source.
            pages.UnmarkAllPages();
            pages.MarkPageByIndex(pageNum);
            m_docExp.AddSourcePages(pages);
            m_docExp.BlackoutRedactions = applyRedaction;
            m_docExp.Format = format;
            m_docExp.Annotate = applyAnnotations;
            m_docExp.ParentFolder = parent;
            // Passing -1 leaves the exporter's current output bit depth unchanged.
            if (bitDepth != -1)
            {
                m_docExp.OutputBitDepth = bitDepth;
            }

            if (m_watermarks != null)
            {
                foreach (IWatermarkSpecification wiface in m_watermarks)
                {
                    WatermarkSpecification w = (WatermarkSpecification)wiface;
                    m_docExp.AddWatermark(w);
                }
            }

            return (byte[])m_docExp.Export();
        }

        public byte[] GetImageData(ILFDocument doc, ILFDocumentPages pages, ILFFolder parent, int pageNum, bool applyRedaction, bool applyAnnotations, Document_Format format, int bitDepth)
        {
            if (pages == null)
            {
                pages = doc.Pages;
            }

            return GetImageDataEx(pages, parent, pageNum, applyRedaction, applyAnnotations, format, bitDepth);
        }

        public byte[] GetVersionImageData(ILFDocumentVersion version, ILFDocumentPages pages, ILFFolder parent, int pageNum, bool applyRedaction, bool applyAnnotations, Document_Format format, int bitDepth)
        {
            if (pages == null)
            {
                pages = version.Pages;
            }

            return GetImageDataEx(pages, parent, pageNum, applyRedaction, applyAnnotations, format, bitDepth);
        }

        public void ReleaseComObject()
        {
            if (m_docExp != null)
            {
                Marshal.ReleaseComObject(m_docExp);
                m_docExp = null;
            }
        }
    }
}

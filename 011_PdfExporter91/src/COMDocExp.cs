/*
 * Exports one page of a repository document or document version as a byte array through a shared
 * COM exporter. GetImageData and GetVersionImageData fall back to the document's or version's own
 * pages, then both call GetImageDataEx. GetImageDataEx marks the requested page, sets redaction,
 * format, annotation, folder, bit depth and watermark options, and returns the result of Export.
 * Registering a checksum delegate turns on image checksum verification, and
 * InvalidChecksumCallback passes each mismatch on to that delegate. ReleaseComObject frees the
 * exporter and leaves m_docExp null.
 */
using System;
using System.Collections.Generic;
using LFSO91Lib;
using DocumentProcessor91;
using System.Runtime.InteropServices;

namespace PdfExporter91
{	
	
class COMDocExp
{
    public List<IWatermarkSpecification> Watermarks
    {
        set{ m_watermarks = value; }
        get{ return m_watermarks; }
    }
    /// <summary>
    /// Does nothing until SetChecksumMismatchDelegate has stored a delegate; Cancel is passed by
    /// reference, so whatever the delegate sets reaches the caller.
    /// </summary>
    public void InvalidChecksumCallback(ref bool Cancel)
    { 
        if (checksumCallbackDelegate != null)
            checksumCallbackDelegate(checksumCallbackContext,ChecksumItemType.Image,ref Cancel);
    }
    public void SetChecksumMismatchDelegate(ChecksumMismatchDelegate checksumCallbackDelegate, IntPtr pContext)
    {
        this.checksumCallbackDelegate = checksumCallbackDelegate;
        checksumCallbackContext = pContext;

        m_docExp.VerifyImageChecksum = true;
    }

    protected byte[] GetImageDataEx(ILFDocumentPages pages, ILFFolder parent, int pageNum,
        bool applyRedaction, bool applyAnnotations, Document_Format format, int bitDepth)
    {
        // Clearing every mark first means only pageNum is exported, even when an earlier call
        // marked another page of the same collection.
        pages.UnmarkAllPages();
        pages.MarkPageByIndex(pageNum);
        m_docExp.AddSourcePages(pages);
        m_docExp.BlackoutRedactions = applyRedaction;
        m_docExp.Format = format;
        m_docExp.Annotate = applyAnnotations;
        m_docExp.ParentFolder = parent;
        // A bitDepth of -1 leaves the exporter's current output bit depth unchanged.
        if (bitDepth != -1)
            m_docExp.OutputBitDepth = bitDepth;

        if (Watermarks != null)
        {
            foreach (IWatermarkSpecification specif in Watermarks)
            {
                // This explicit cast throws InvalidCastException for any IWatermarkSpecification
                // that is not a WatermarkSpecification.
                WatermarkSpecification spec = (WatermarkSpecification)specif;
                m_docExp.AddWatermark(spec);
            }
        }

        return (byte[])m_docExp.Export();
    }

    public byte[] GetImageData(ILFDocument doc, ILFDocumentPages pages, ILFFolder parent, int pageNum, 
        bool applyRedaction, bool applyAnnotations, Document_Format format, int bitDepth)
    {
        if (pages == null)
            pages = doc.Pages;

        return GetImageDataEx(pages, parent, pageNum, applyRedaction, applyAnnotations, format, bitDepth);
    }

    public byte[] GetVersionImageData(ILFDocumentVersion version, ILFDocumentPages pages, ILFFolder parent, int pageNum, 
        bool applyRedaction, bool applyAnnotations, Document_Format format, int bitDepth)
    {
        if (pages == null)
            pages = version.Pages;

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
	
    private DocumentExporterClass m_docExp;
    private List<IWatermarkSpecification> m_watermarks;
    private ChecksumMismatchDelegate checksumCallbackDelegate;
    private IntPtr checksumCallbackContext;
}
}

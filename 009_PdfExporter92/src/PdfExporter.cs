using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.codec;
using PdfExporter92.Properties;
using LFSO92Lib;
using DocumentProcessor92;
using System.Diagnostics;

namespace PdfExporter92
{
	[Guid("1228FD26-E2C9-43BB-B483-49D8FDEA51A5")]
    public class PdfExporter : IPdfExporter
    {
        #region Member Variables

        ExportOptions m_options;
        FontSelector fonts;

        int m_nPagesProcessed;
        int m_nTotalPages;

        ILFFolder m_parent = null;
        LfText m_lftext = new LfText();

        #endregion

        /// <summary>
        /// Create a PdfWriter with options
        /// </summary>
        /// <param name="options">The export options for converting documents to PDF</param>
        public PdfExporter(IExportOptions options)
        {
            SetOptions(options);
        }

        /// <summary>
        /// Create a PdfWriter with default settings
        /// </summary>
        public PdfExporter()
        {
            // Use the default options
            m_options = new ExportOptions();
            m_options.Layers = DocumentLayers.All;
            m_options.MetadataOptions = MetaDataOptions.LfFieldData;
            m_options.RedactionOption = RedactionOptions.Apply;
            m_options.AnnotationOption = AnnotationOptions.PDFAnnotation;
        }

        /// <summary>
        /// Set the options for converting documents to PDF
        /// </summary>
        /// <param name="options">The export options</param>
        public void SetOptions(IExportOptions options)
        {
            // The cast throws InvalidCastException for any IExportOptions implementation other
            // than ExportOptions.
            m_options = (ExportOptions)options;
            // At least one of the text or image layers is required, because without either one a
            // page would produce no content.
            if ((m_options.Layers & (DocumentLayers.Text | DocumentLayers.Image)) == 0)
            {
                throw new ArgumentException("You must select either text or image", "options");
            }
        }

        /// <summary>
        /// Returns the list of pages from the specified ILFDocumentPages that are supposed to be exported, apply this consistently to always ignore pages with 0 image size for example
        /// </summary>
        /// <param name="pages">The pages collection</param>
        /// <returns>An enumeration of pages</returns>
        private IEnumerable<int> GetPagesToExport(ILFDocumentPages pages)
        {
            // An explicit page list is yielded exactly as given, with no range check, no sorting
            // and no removal of duplicates, so a page listed twice is exported twice.
            if (m_options.PagesToExport != null && m_options.PagesToExport.Count > 0)
            {
                foreach (int p in m_options.PagesToExport)
                {
                    yield return p;
                }
            }
            else
            {
                // Page numbers are 1-based, up to and including Count.
                for (int nPageNum = 1; nPageNum <= pages.Count; ++nPageNum)
                {
                    yield return nPageNum;
                }
            }
        }

        /// <summary>
        /// Create and return an iTextSharp.text.Document based on the specified options
        /// </summary>
        /// <param name="rect">The page layout</param>
        /// <param name="pdfStream">The stream to receive the PDF data</param>
        /// <param name="pdfa">True if output should be PDFA</param>
        /// <param name="writer">Receives the PdfWriter for the document</param>
        /// <returns>An iTextSharp.text.Document object</returns>
        static Document CreateDocument(Rectangle rect, Stream pdfStream, bool pdfa, out PdfWriter writer)
        {
            // Zero margins let the page image fill the whole page from the origin.
            Document doc = new Document(rect, 0, 0, 0, 0);
            writer = PdfWriter.GetInstance(doc, pdfStream);
            if (pdfa)
            {
                // PDFXConformance has to be set before doc.Open so that the writer enforces
                // PDF/A-1b from the first object; otherwise the PDF version is fixed at 1.6.
                writer.PdfxConformance = PdfWriter.PDFA1B;
            }
            else
            {
                writer.PdfVersion = PdfWriter.VERSION_1_6;
            }
            // The output intent is added after Open because AddToBody needs an open writer.
            doc.Open();

            if (pdfa)
            {
                PdfDictionary outi = new PdfDictionary(PdfName.Outputintent);
                outi.Put(PdfName.Outputconditionidentifier, new PdfString("sRGB IEC61966-2.1"));
                outi.Put(PdfName.Info, new PdfString("sRGB IEC61966-2.1"));
                outi.Put(PdfName.S, PdfName.GtsPdfa1);
                IccProfile icc = IccProfile.GetInstance(Resources.srgb);
                PdfIccBased dper = new PdfIccBased(icc);
                // The Alternate entry is removed from the ICC stream so the profile dictionary
                // carries only what the PDF/A output intent needs.
                dper.Remove(PdfName.Alternate);
                outi.Put(PdfName.Destoutputprofile, writer.AddToBody(dper).IndirectReference);
                // PDF/A-1b requires an output intent with an embedded ICC profile; sRGB matches
                // the colour space of the page images.
                writer.ExtraCatalog.Put(PdfName.Outputintents, new PdfArray(outi));
            }
            return doc;
        }

        /// <summary>
        /// Write the pages of the document DocObject to the stream
        /// </summary>
        /// <param name="docObject">The ILFDocument or ILFDocumentVersion whose pages we want to write to the stream</param>
        /// <param name="pdfStream">The stream to write our pages to</param>
        protected void WritePagesToStream(ILFObject docObject, Stream pdfStream)
        {
            SetPreferredFonts();

            Document doc = null;
            PdfWriter writer = null;
            bool bVersion = false;
            ILFDocumentVersion lfDocVersion = docObject as ILFDocumentVersion;
            ILFDocument lfDoc = docObject as ILFDocument;

            if (lfDocVersion != null)
            {
                bVersion = true;
                // For a version, lfDoc is set to the owning document because the metadata is
                // always read from the document, not from the version.
                lfDoc = (ILFDocument)((ILFVersionControlInfo)((ILFVersionHistory)lfDocVersion.VersionHistory).VersionControlInfo).Document;
            }

            // Enumerate the pages and write them
            ILFDocumentPages pages = bVersion ? lfDocVersion.Pages : lfDoc.Pages;
            m_nPagesProcessed = 0;
            // The total is the full page count even when PagesToExport selects fewer pages, so
            // reported progress may never reach the total.
            m_nTotalPages = pages.Count;

            bool bCancel = false;
            var layersAnnotations = (m_options.Layers & DocumentLayers.Annotations) == DocumentLayers.Annotations;
            var renderAnnot = layersAnnotations && m_options.AnnotationOption == AnnotationOptions.RenderAnnotation;
            foreach (int pageNum in GetPagesToExport(pages))
            {
                // get the png image from the document and any annotations
                ILFImage imgLf = null; ILFPage lfPage = null;
                var image = GetPageImage(docObject, pages, pageNum, renderAnnot, out lfPage, out imgLf);
                if (m_options.callbackDelegate != null)
                {
                    // Progress is reported before the page is written as well as after it, so a
                    // cancel stops the export before the costly write of the current page.
                    m_options.callbackDelegate(m_options.callbackContext, m_nPagesProcessed, m_nTotalPages, ref bCancel);
                }
                if (!bCancel && image != null)
                {
                    if (IsPDFAConformance(m_options.PdfConformance))
                    {
                        // PDF/A does not allow transparency
                        image.Smask = false; 
                    }

                    Rotation_Amount rotation = imgLf.Rotation;
                    image.SetAbsolutePosition(0, 0);
                    float iTextSharpScalePercentForX = 100;
                    float iTextSharpScalePercentForY = 100;
                    // Scaling to 72 dpi applies only when the horizontal resolution lies between
                    // 100 and 1200; outside that range, including a zero or unset DPI, the image
                    // keeps 100% and is placed one pixel per point. For example, a 300 dpi scan
                    // gets 72 / 300 * 100 = 24 percent, so a 2550 pixel wide page becomes 612
                    // points, which is 8.5 inches.
                    if ((image.DpiX >= 100) && (image.DpiX <= 1200))
                    {
                        if (image.DpiX > 72)
                        {
                            // DpiX is an int, so 72 is divided as a float lest the quotient
                            // truncate to zero; the result is a percentage for ScalePercent, not
                            // a factor.
                            iTextSharpScalePercentForX = (72f / image.DpiX) * 100;
                        }

                        if (image.DpiY > 72)
                        {
                            iTextSharpScalePercentForY = (72f / image.DpiY) * 100;
                        }
                    }
                    image.ScalePercent((float)(iTextSharpScalePercentForX), (float)(iTextSharpScalePercentForY));

                    if (doc == null)
                    {
                        // The first page written creates the PDF, so the opening page size comes
                        // from the first exported image rather than a fixed paper size.
                        doc = CreateDocument(new Rectangle(image.ScaledWidth, image.ScaledHeight), pdfStream, IsPDFAConformance(m_options.PdfConformance), out writer);
                    }
                    else
                    {
                        doc.SetPageSize(new Rectangle(image.ScaledWidth, image.ScaledHeight));
                        // SetPageSize must run before NewPage, because the new size only takes
                        // effect on the page that NewPage starts.
                        doc.NewPage();
                    }
                    // Annotations and redaction marks are only considered when the page has at
                    // least one annotation of any type.
                    if (lfPage.get_AnnotationCount(Annotation_Type.ANNOTATION_TYPE_ALL) > 0)
                    {
                        if (layersAnnotations && m_options.AnnotationOption == AnnotationOptions.PDFAnnotation &&
                            (lfPage.get_AnnotationCount(Annotation_Type.ANNOTATION_TYPE_GENERAL) > 0 ||
                             lfPage.get_AnnotationCount(Annotation_Type.ANNOTATION_TYPE_HYPERLINK) > 0)
                            )
                        {
                            Annotations annotations = new Annotations(lfPage, writer);
                            // m_options has already been dereferenced above, so this test is
                            // always true here.
                            if (m_options != null)
                            {
                                annotations.SetChecksumMismatchDelegate(m_options.checksumCallbackDelegate, m_options.checksumCallbackContext);
                            }
                            annotations.PDFAConformance = IsPDFAConformance(m_options.PdfConformance);
                            // LfCoordinates takes the scale as a factor rather than a percentage,
                            // so 24 percent is passed as 0.24 to map repository coordinates onto
                            // the scaled image.
                            annotations.WriteAnnotations(new LfCoordinates(image, rotation, iTextSharpScalePercentForX / 100, iTextSharpScalePercentForY / 100), rotation);
                        }
                        if (m_options.RedactionOption == RedactionOptions.Indicate)
                        {
                            var redactions = new Annotations(lfPage, writer);
                            if (m_options != null)
                            {
                                redactions.SetChecksumMismatchDelegate(m_options.checksumCallbackDelegate, m_options.checksumCallbackContext);
                            }
                            redactions.IndicateRedactions(new LfCoordinates(
                                image, rotation, iTextSharpScalePercentForX / 100, iTextSharpScalePercentForY / 100));
                        }
                    }
                    if ((m_options.Layers & DocumentLayers.Text) == DocumentLayers.Text)
                    {
                        if ((m_options.Layers & DocumentLayers.Image) == DocumentLayers.Image)
                        {
                            // When the image is drawn, the text is written invisibly over it so
                            // the page stays searchable; text-only output writes visible text
                            // instead.
                            m_lftext.WritePageTextHidden(lfPage, image, writer, (m_options.RedactionOption == RedactionOptions.Apply),
                                                    iTextSharpScalePercentForX, iTextSharpScalePercentForY);
                        }
                        else
                        {
                            // EmbeddedText has to be set before WritePageTextVisible, since PDF/A
                            // requires embedded fonts.
                            m_lftext.EmbeddedText = IsPDFAConformance(m_options.PdfConformance);
                            m_lftext.WritePageTextVisible(lfPage, image, writer, (m_options.RedactionOption == RedactionOptions.Apply),
                                                       iTextSharpScalePercentForX, iTextSharpScalePercentForY);
                        }                        
                    }
                    if ((m_options.Layers & DocumentLayers.Image) == DocumentLayers.Image)
                    {
                        // The image is added after the annotations and text are written, so adding
                        // it is the last step for the page.
                        doc.Add(image);
                    }
                }
                else if (!bCancel && lfPage != null && lfPage.TextSize > 0)
                {
                    Rectangle textPageRect = PageSize.Letter;
                    if (doc == null)
                    {
                        doc = CreateDocument(textPageRect, pdfStream, IsPDFAConformance(m_options.PdfConformance), out writer);
                    }
                    else
                    {
                        doc.SetPageSize(textPageRect);
                        // The margins are set only for the second and later text pages; the first
                        // document created here keeps the zero margins from CreateDocument.
                        doc.SetMargins(48, 48, 36, 36);
                        doc.NewPage();
                    }

                    WriteTextToPage(lfPage, textPageRect, doc, (m_options.RedactionOption == RedactionOptions.Apply), m_options.cBlackout, m_options.cWhiteout);
                }
                m_nPagesProcessed++;

                if (m_options.callbackDelegate != null)
                {
                    m_options.callbackDelegate(m_options.callbackContext, m_nPagesProcessed, m_nTotalPages, ref bCancel);
                }

                // On cancel the loop stops, and the later steps skip the blank page, the metadata
                // and the XMP, so a partial PDF is closed as it stands.
                if (bCancel)
                    break;
            }

            bool bAddedBlank = false;
            // When every page was skipped, a Letter page is still created so the stream holds a
            // valid PDF; on cancel with no pages, doc stays null and nothing is written to the
            // stream.
            if (doc == null && !bCancel)
            {
                // No pages were written, we need to create an empty document
                doc = CreateDocument(PageSize.Letter, pdfStream, IsPDFAConformance(m_options.PdfConformance), out writer);
                bAddedBlank = true;
            }

            if (m_options.MetadataOptions != MetaDataOptions.None && !bCancel)
            {
                // Write the metadata
                PdfXmpWriter xmp = new PdfXmpWriter(writer);
                xmp.WriteXmpData(lfDoc, m_options.MetadataOptions);
            }

            if (IsPDFAConformance(m_options.PdfConformance) && !bCancel)
            {
                // CreateXmpMetadata must come after the custom XMP data and before Close, because
                // PDF/A-1b requires XMP metadata in the catalog.
                writer.CreateXmpMetadata();
            }

            if (bAddedBlank && m_options.CreateBlankImageOnEmptyPDF == true && !bCancel)
            {
                // Add a blank white image so the empty document still has a page
                {
                    // An opened document with no content would have no pages, so a one pixel white
                    // image (one RGB pixel, 8 bits a component) gives the empty PDF a single page.
                    doc.Add(Image.GetInstance(1, 1, 3, 8, new byte[] { 255, 255, 255 }));
                }
            }
            if (doc != null)
            {
                doc.Close();
            }
        }

        /// <summary>
        /// Converts the PDF stream into a byte array, applying watermarks, encryption and signing as specified in the options
        /// </summary>
        /// <param name="pdfStream">The stream containing PDF just exported</param>
        /// <returns>A byte array of PDF data after 'post transformations'</returns>
        protected byte[] SecurePages(MemoryStream pdfStream)
        {
            bool bCancel = false;
            if (m_options.callbackDelegate != null)
            {
                m_options.callbackDelegate(m_options.callbackContext, m_nPagesProcessed, m_nTotalPages, ref bCancel);
            }

            // For some odd reason, I have to convert this to a string and then back to a MemoryStream or else
            // I get an invalid file at the end of the operation
            if (m_options.EncryptionOption != null && !bCancel)
            {
                // Copying into a fresh MemoryStream gives PdfReader a stream positioned at zero
                // over exactly the written bytes, since the stream left by writing is positioned
                // at its end.
                pdfStream = new MemoryStream(pdfStream.ToArray());
                var eo = m_options.EncryptionOption;
                MemoryStream newStream = new MemoryStream();
                // Encryption runs before signing, so the signature covers the encrypted file.
                PdfEncryptor.Encrypt(new PdfReader(pdfStream), newStream, true, eo.GetUserPassword(), eo.GetOwnerPassword(), (int)eo.GetPermissions());
                pdfStream = newStream;
            }

            // For some odd reason, I have to convert this to a string and then back to a MemoryStream or else
            // I get an invalid file at the end of the operation
            if (m_options.Signer != null && !bCancel)
            {
                // The signer reads from a fresh stream at position zero, for the same reason as
                // before encryption.
                pdfStream = new MemoryStream(pdfStream.ToArray());
                MemoryStream newStream = new MemoryStream();
                m_options.Signer.Sign(pdfStream, newStream);
                pdfStream = newStream;
            }
            return pdfStream.ToArray();
        }

        /// <summary>
        /// Exports the pages of the ILFDocument to a byte[] containing PDF
        /// </summary>
        /// <param name="doc">The LFS92 ILFDocument to export from</param>
        /// <returns>A byte array representing the document's pages rendered as PDF</returns>
        public byte[] ExportPages(ILFDocument doc)
        {
            MemoryStream pdfStream = new MemoryStream();
            // A missing parent folder is tolerated; m_parent then keeps its previous value, or
            // null, and is passed on as is when the image is fetched.
            try
            {
                m_parent = doc.ParentFolder;
            }
            catch { }
            ILFObject obj = doc as ILFObject;
            WritePagesToStream(obj, pdfStream);
            return SecurePages(pdfStream);
        }

        /// <summary>
        /// Exports the pages of the ILFDocumentVersion to a byte[] containing PDF
        /// </summary>
        /// <param name="version">The LFS92 ILFDocumentVersion to export from</param>
        /// <returns>A byte array representing the document's pages rendered as PDF</returns>
        public byte[] ExportVersionPages(ILFDocumentVersion version)
        {
            MemoryStream pdfStream = new MemoryStream();
            try
            {
                m_parent = ((ILFDocument)((ILFVersionControlInfo)((ILFVersionHistory)version.VersionHistory).VersionControlInfo).Document).ParentFolder;
            }
            catch { }
            ILFObject obj = version as ILFObject;
            WritePagesToStream(obj, pdfStream);
            return SecurePages(pdfStream);
        }

        /// <summary>
        /// Applies watermarks, encryption and signing to the PDF stream written to destFile
        /// </summary>
        /// <param name="obj">The LFS92 ILFObject for the document or document version</param>
        /// <param name="destFile">The path of the file to write the raw PDF data to before transforming</param>
        protected void SecurePagesToFile(ILFObject obj, string destFile)
        {
            // The raw PDF must be closed before it is reopened for encryption or signing, which is
            // what the using block ensures.
            using (Stream s = new FileStream(destFile, FileMode.Create))
            {
                WritePagesToStream(obj, s);
            }
            bool bCancel = false;
            if (m_options.callbackDelegate != null)
            {
                m_options.callbackDelegate(m_options.callbackContext, m_nPagesProcessed, m_nTotalPages, ref bCancel);
            }

            string tempFile = m_options.TempFile;
            // A temporary file is deleted afterwards only when this method created it; a
            // caller-supplied TempFile is left in place.
            bool bDeleteTempFile = String.IsNullOrEmpty(tempFile);
            if (bDeleteTempFile)
            {
                tempFile = Path.GetTempFileName();
            }

            try
            {
                if (m_options.EncryptionOption != null && !bCancel)
                {
                    using (FileStream originalFileStream = new FileStream(destFile, FileMode.Open))
                    {
                        var eo = m_options.EncryptionOption;
                        // OpenOrCreate does not truncate, so a longer existing TempFile would keep
                        // trailing bytes after the new output; GetTempFileName creates an empty
                        // file, so this applies only to a supplied path.
                        using (Stream outStream = new FileStream(tempFile, FileMode.OpenOrCreate))
                        {
                            PdfEncryptor.Encrypt(new PdfReader(originalFileStream), outStream,
                                                    true, eo.GetUserPassword(), eo.GetOwnerPassword(), (int)eo.GetPermissions());
                        }
                    }
                    // The transformed output replaces destFile, so signing that follows reads the
                    // encrypted file.
                    File.Copy(tempFile, destFile, true);
                }

                if (m_options.Signer != null && !bCancel)
                {
                    using (FileStream originalFileStream = new FileStream(destFile, FileMode.Open))
                    using (Stream outStream = new FileStream(tempFile, FileMode.OpenOrCreate))
                    {
                        m_options.Signer.Sign(originalFileStream, outStream);
                    }
                    File.Copy(tempFile, destFile, true);
                }
            }
            finally
            {
                try
                {
                    if (bDeleteTempFile)
                    {
                        File.Delete(tempFile);
                    }
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Exports the pages of the ILFDocument to a PDF file
        /// </summary>
        /// <param name="doc">The LFS92 ILFDocument to export</param>
        /// <param name="destFile">The destination path of the exported PDF file</param>
        public void ExportPagesToFile(ILFDocument doc, string destFile)
        {
            // The counters are reset so a cancel before WritePagesToStream reports zero progress
            // rather than figures from an earlier export.
            m_nPagesProcessed = 0; m_nTotalPages = 0;
            try
            {
                m_parent = doc.ParentFolder;
            }
            catch { }
            ILFObject obj = doc as ILFObject;
            SecurePagesToFile(obj, destFile);
        }

        /// <summary>
        /// Exports the pages of the ILFDocumentVersion to a PDF file
        /// </summary>
        /// <param name="version">The LFS92 ILFDocumentVersion to export</param>
        /// <param name="destFile">The destination path of the exported PDF file</param>
        public void ExportVersionPagesToFile(ILFDocumentVersion version, string destFile)
        {
            m_nPagesProcessed = 0; m_nTotalPages = 0;
            try
            {
                m_parent = ((ILFDocument)((ILFVersionControlInfo)((ILFVersionHistory)version.VersionHistory).VersionControlInfo).Document).ParentFolder;
            }
            catch { }
            ILFObject obj = version as ILFObject;
            SecurePagesToFile(obj, destFile);
        }

        /// <summary>
        /// Set the proper rotation on the image based on the repository rotation enum
        /// </summary>
        /// <param name="img">The image that will be rotated</param>
        /// <param name="rotation">The amount of rotation defined by the repository</param>
        static void SetImageRotation(Image img, Rotation_Amount rotation)
        {
            switch (rotation)
            {
                case Rotation_Amount.Rot_0:
                default:
                    img.RotationDegrees = 0;
                    break;
                case Rotation_Amount.Rot_90:
                    // The repository's rotation runs the other way from iTextSharp's
                    // counter-clockwise degrees, so 90 and 270 are swapped.
                    img.RotationDegrees = 270;
                    break;
                case Rotation_Amount.Rot_180:
                    img.RotationDegrees = 180;
                    break;
                case Rotation_Amount.Rot_270:
                    img.RotationDegrees = 90;
                    break;
            }
        }

        /// <summary>
        /// Returns whether the passed in conformance is PDF/A-1b
        /// </summary>
        /// <param name="conformances">The conformances enum value</param>
        /// <returns>Whether conformances is PDF/A-1b</returns>
        static bool IsPDFAConformance(PdfConformances conformances)
        {
            // Only PDF/A-1b counts as PDF/A here; every other value produces ordinary PDF 1.6
            // output.
            return conformances == PdfConformances.PDFA_1b;
        }

        /// <summary>
        /// This gets a page out of the ILFDocumentPages and returns the ILFPage along with an Image object corresponding to the 
        /// page contents
        /// </summary>
        /// <param name="docObject">The ILFDocument or ILFDocumentVersion object</param>
        /// <param name="pages">The ILFDocumentPages object</param>
        /// <param name="pageNum">The page number (1 based)</param>
        /// <param name="applyAnnotations">Indicates whether we should render the annotation overlays prior to extracting the image</param>
        /// <param name="page">Returns the ILFPage or null</param>
        /// <param name="lfImage">Returns the ILFImage or null</param>
        /// <returns>Returns the page image or null if there was an error</returns>
        internal Image GetPageImage(ILFObject docObject, ILFDocumentPages pages, int pageNum, bool applyAnnotations, out ILFPage page, out ILFImage lfImage)
        {
            byte[] pageData = null;
            COMDocExp exp = null;
            bool applyRedactions = m_options.RedactionOption == RedactionOptions.Apply;
            Image image = null;
            lfImage = null;
            page = null;

            ILFDocumentVersion lfDocVersion = docObject as ILFDocumentVersion;
            ILFDocument lfDoc = docObject as ILFDocument;
            bool bVersion = false;


            if (lfDocVersion != null)
            {
                bVersion = true;
            }

            try
            {
                // The behavior of the exporter depends on the line that
                // begins with ExportDocumentPageToFile
                // Image Link Access Rotation Border Size Portrait Redact Annotate
                // White /F /TB /R0 /SDefault /PPort /RY/AY

                exp = new COMDocExp();
                if (m_options != null)
                {
                    exp.SetChecksumMismatchDelegate(m_options.checksumCallbackDelegate, m_options.checksumCallbackContext);
                }
                if (m_options.Watermarks != null && m_options.Watermarks.Count > 0)
                {
                    exp.Watermarks = m_options.Watermarks;
                }

                page = pages[pageNum];
                lfImage = page.Image;

                // An empty page image returns null with page still set, so the caller can fall
                // back to the page text.
                if (lfImage.IsEmpty)
                {
                    return null;
                }
                // 1 bpp PNG is the default; Lossless asks for 24 bpp and PDF/A-1b overrides both,
                // since the last assignment wins.
                Document_Format format = Document_Format.DOCUMENT_FORMAT_TWO_COLOR_PNG;
                if (m_options.Lossless)
                {
                    format = Document_Format.DOCUMENT_FORMAT_PNG;
                }
                if (m_options.PdfConformance == PdfConformances.PDFA_1b)
                {
                    format = Document_Format.DOCUMENT_FORMAT_EMBED_FAVOR_PDFA;
                }
                if (bVersion)
                {
                    pageData = exp.GetVersionImageData(lfDocVersion, pages, m_parent, pageNum, applyRedactions, applyAnnotations, format, m_options.BitDepth);
                }
                else
                {
                    pageData = exp.GetImageData(lfDoc, pages, m_parent, pageNum, applyRedactions, applyAnnotations, format, m_options.BitDepth);
                }

                // try and create the image object for the iTextSharp library, if it cannot be created,
                // then we need to convert the output format to bitmap and try again
                try
                {
                    image = iTextSharp.text.Image.GetInstance(pageData);
                }
                catch (Exception)
                {
                    List<Document_Format> alternateFormats = new List<Document_Format>();
                    alternateFormats.Add(Document_Format.DOCUMENT_FORMAT_TWO_COLOR_PNG);
                    alternateFormats.Add(Document_Format.DOCUMENT_FORMAT_PNG);
                    alternateFormats.Add(Document_Format.DOCUMENT_FORMAT_JPEG);
                    alternateFormats.Add(Document_Format.DOCUMENT_FORMAT_GIF);
                    alternateFormats.Add(Document_Format.DOCUMENT_FORMAT_BMP);

                    // The fallback tries each format in turn, skipping the one that already
                    // failed, and keeps the first one iTextSharp can read; if all fail, image
                    // stays null and the page is treated as having no image.
                    for (int i = 0; i < alternateFormats.Count; ++i)
                    {
                        Document_Format f = alternateFormats[i];
                        if (f != format)
                        {
                            try
                            {
                                pageData = null;
                                if (bVersion)
                                {
                                    pageData = exp.GetVersionImageData(lfDocVersion, pages, m_parent, pageNum, applyRedactions, applyAnnotations, f, m_options.BitDepth);
                                }
                                else
                                {
                                    pageData = exp.GetImageData(lfDoc, pages, m_parent, pageNum, applyRedactions, applyAnnotations, f, m_options.BitDepth);
                                }
                                image = iTextSharp.text.Image.GetInstance(pageData);
                                break;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                exp.ReleaseComObject();
                exp = null;
                return image;
            }
            catch (Exception)
            {
                // When exp is null the failure happened before the COM exporter existed, so it is
                // rethrown rather than treated as a bad image.
                if (exp == null)
                {
                    throw;
                }

                // Technically, if pageData is NULL then the .gif file never got created and the png image is in error, therefore return NULL
                if (pageData == null)
                {
                    return null;
                }

                // Cancel if the call was cancelled
                bool bCancel = false;
                if (m_options.callbackDelegate != null)
                {
                    m_options.callbackDelegate(m_options.callbackContext, m_nPagesProcessed, m_nTotalPages, ref bCancel);
                }
                if (bCancel)
                {
                    return null;
                }
                // For COM related exceptions, we only need to perform the getting of the image data, the LFS object when used in conjunction with the PdfExporter, will do the rest
                // of the work (Which is the writing of the image to the PDF file).
                //
                // A side effect of this is if GetImageData fails with an exception (NOT returns false with an error message), the call will return
                // the file data of the PNG which is corrupt so we're dealing with an exception mainly.
                try
                {
                    // LF_GetImageData fails with DocObject, but works for Image link. Not clear if Image::GetInstance failure is due
                    // to some colours in PNG, some issue with File->.NET, or .NET->PDF
                    // In the case of (2), we can workaround by trying again with bmp, tifs. For now, lets try with Palette Colour.
                    Document_Format eColorType = Document_Format.DOCUMENT_FORMAT_GIF;
                    // A 1 bit image is retried as palette PNG; every other depth is retried as
                    // GIF.
                    if (lfImage.BitsPerPixel == 1)
                    {
                        eColorType = Document_Format.DOCUMENT_FORMAT_PNG;
                    }
                    if (bVersion)
                    {
                        pageData = exp.GetVersionImageData(lfDocVersion, pages, m_parent, pageNum, applyRedactions, applyAnnotations, eColorType, m_options.BitDepth);
                    }
                    else
                    {
                        pageData = exp.GetImageData(lfDoc, pages, m_parent, pageNum, applyRedactions, applyAnnotations, eColorType, m_options.BitDepth);
                    }
                    exp.ReleaseComObject();
                    exp = null;
                    // PngImage.GetImage decodes PNG only, so a GIF from the retry above would
                    // throw here, and the exception passes to the caller.
                    return PngImage.GetImage(pageData);
                }
                finally
                {
                    if (exp != null)
                    {
                        exp.ReleaseComObject();
                        exp = null;
                    }
                }
            }
        }

        /// <summary>
        /// Write out the text from the page to the document
        /// </summary>
        /// <param name="page">The page containing the text to write</param>
        /// <param name="pageSize">The page size of the page to write</param>
        /// <param name="document">The document we are going to write to</param>
        /// <param name="bApplyRedactions">Whether to redact the text</param>
        /// <param name="cBlackout">The chracter to use when redacting a character of text with a black background</param>
        /// <param name="cWhiteout">The chracter to use when redacting a character of text with a white background</param>
        internal void WriteTextToPage(ILFPage page, Rectangle pageSize, Document document, bool bApplyRedactions, char cBlackout, char cWhiteout)
        {
            if (page.TextSize == 0)
            {
                return;
            }

            ILFTextReadStream stream = ((ILFText)page.Text).ReadStream;
            string texts = ((ILFText)stream.Text).Text;
            if (bApplyRedactions)
            {
                // Annotation indexes are 1-based, up to and including the count.
                for (int i = 1; i <= page.get_AnnotationCount(Annotation_Type.ANNOTATION_TYPE_REDACTION); i++)
                {
                    var annotation = (ILFLinkedAnnotation)page.get_Annotation(Annotation_Type.ANNOTATION_TYPE_REDACTION, i);
                    int indStart = annotation.Start;
                    int indEnd = annotation.End;
                    // Start and End are inclusive character offsets; a redaction with End 0 or
                    // less, or a Start past the text, is ignored.
                    if (indEnd > 0 && indStart <= indEnd && indStart < texts.Length)
                    {
                        char cOverlay = cBlackout;
                        // A white redaction colour 0xFFFFFF uses the whiteout character; every
                        // other colour uses the blackout character.
                        if (annotation.Color == (uint)0xFFFFFF)
                        {
                            cOverlay = cWhiteout;
                        }

                        // A zero overlay character leaves the redacted text unchanged.
                        if (cOverlay != 0)
                        {
                            string overlay = new string(cOverlay, 1);
                            // Sometimes the end of the redaction will appear to go past the end of the available text due to
                            // zero length text artifacts such as form feeds, so limit the overwrite so it doesn't go past the end of 
                            // the written text.  
                            int end = indEnd < texts.Length ? indEnd : texts.Length - 1;
                            for (int ind = indStart; ind <= end; ++ind)
                            {
                                texts = texts.Remove(ind, 1);
                                texts = texts.Insert(ind, overlay);
                            }
                        }
                    }
                }
            }
            MultiColumnText mcol = null;
            Paragraph para = new Paragraph();
            para.Alignment = Element.ALIGN_LEFT;
            // .NET 2.0 may return 2 newline chars instead of one, so we force all variations into just '\n'
            texts = texts.Replace("\r\n", "\n").Replace('\r', '\n');
            string[] lines = texts.Split('\n');

            bool bCancel = false;
            int nLinesReported = 0;
            for (int i = 0; i < lines.Length; ++i)
            {
                var line = lines[i];
                if (mcol == null)
                {
                    mcol = new MultiColumnText();
                    // The single column sits 72 points, one inch, in from each side of the page.
                    mcol.AddSimpleColumn(72f, pageSize.Width - 72f);
                    mcol.RunDirection = PdfWriter.RUN_DIRECTION_LTR;
                }

                // An empty line ends the current paragraph
                if(string.IsNullOrEmpty(line))
                {
                    // The empty line is added to the paragraph as a bare line break before the
                    // paragraph is closed, which keeps the blank line in the output.
                    para.Add(GetPhase(line));
                    mcol.AddElement(para);
                    para = new Paragraph();
                    para.Alignment = Element.ALIGN_LEFT;
                }
                else
                {
                    para.Add(GetPhase(line));
                }

                // Progress is checked on line 0 and then every 100 lines; a cancel returns without
                // adding the column, so the page keeps only what was written before.
                if (m_options.callbackDelegate != null && nLinesReported % 100 == 0)
                {
                    m_options.callbackDelegate(m_options.callbackContext, m_nPagesProcessed, m_nTotalPages, ref bCancel);
                    if (bCancel)
                    {
                        return;
                    }
                }
                nLinesReported++;
            }
            // A trailing paragraph is added only when it holds content, so an empty one is never
            // added.
            if (para.Count > 0)
            {
                mcol.AddElement(para);
            }
            document.Add(mcol);
        }

        /// <summary>
        /// Generate a phrase of line delimited with a '\n' to the fonts selected in this PdfExporter class
        /// </summary>
        /// <param name="line">The line to be outputted, may be null</param>
        /// <returns>The phase with the best font fit</returns>
        private Phrase GetPhase(string line)
        {
            // Every phrase ends in a newline so each source line starts on its own line; a null
            // line becomes only a line break.
            string lineText = line == null ? "\n" : line + '\n';
            // FontSelector chooses for each character the first added font that contains it, so
            // the order in which fonts are added decides which font wins.
            return fonts.Process(lineText);
        }

        /// <summary>
        /// Configure the fonts to use with the specified text blocks
        /// </summary>
        private void SetPreferredFonts()
        {
            // The lock is taken on the type, not the instance, so exporters on different threads
            // do not register fonts and resource assemblies at the same time.
            Monitor.Enter(typeof(PdfExporter));
            try
            {
                SetPreferredFontsHelper();
            }
            finally
            {
                Monitor.Exit(typeof(PdfExporter));
            }
        }

        private void SetPreferredFontsHelper()
        {
            // The most common western fonts first
            fonts = new FontSelector();
            // The base 14 fonts cannot be embedded, which PDF/A requires, so they are not used for PDF/A
            bool pdfa = IsPDFAConformance(m_options.PdfConformance);
            // Custom TrueType fonts are embedded only for PDF/A; otherwise they are referenced
            // without embedding.
            bool embedCustomFonts = pdfa;
            if (!pdfa)
            {
                fonts.AddFont(new Font(BaseFont.CreateFont(BaseFont.HELVETICA, "", false), 10f));
                fonts.AddFont(new Font(BaseFont.CreateFont(BaseFont.COURIER, "", false), 10f));
                fonts.AddFont(new Font(BaseFont.CreateFont(BaseFont.SYMBOL, "", false), 10f));
                fonts.AddFont(new Font(BaseFont.CreateFont(BaseFont.TIMES_ROMAN, "", false), 10f));
                fonts.AddFont(new Font(BaseFont.CreateFont(BaseFont.ZAPFDINGBATS, "", false), 10f));

                // Asian fonts (their metrics are built into iTextSharp)
                // A failure to load any Asian font stops the rest of the Asian fonts from being
                // added, but the Western fonts remain.
                try
                {
                    // Chinese
                    fonts.AddFont(new Font(BaseFont.CreateFont("STSong-Light", "UniGB-UCS2-H", false), 10f));
                    // This font and encoding pair is identical to the one just added.
                    fonts.AddFont(new Font(BaseFont.CreateFont("STSong-Light", "UniGB-UCS2-H", false), 10f));
                    fonts.AddFont(new Font(BaseFont.CreateFont("MSung-Light", "UniCNS-UCS2-H", false), 10f));
                    // Japanese
                    fonts.AddFont(new Font(BaseFont.CreateFont("HeiseiKakuGo-W5", "UniJIS-UCS2-H", false), 10f));
                    fonts.AddFont(new Font(BaseFont.CreateFont("HeiseiKakuGo-W5", "UniJIS-UCS2-HW-H", false), 10f));
                    // Korean
                    fonts.AddFont(new Font(BaseFont.CreateFont("HYGoThic-Medium", "UniKS-UCS2-H", false), 10f));

                }
                catch (DocumentException)
                {
                    // Not much we can do here
                }
            }
            // The fonts folder is found as a sibling of the system folder, so "..\fonts" is
            // resolved from that folder.
            string windowsFolder =Environment.GetFolderPath(System.Environment.SpecialFolder.System);
            // Arial
            string location = Path.Combine(windowsFolder, "..\\fonts\\arial.ttf");
            if (File.Exists(location))
            {
                // Arial with CP1252 covers Western text; under PDF/A it is the first font added,
                // so it takes priority.
                fonts.AddFont(new Font(BaseFont.CreateFont(location, BaseFont.CP1252, embedCustomFonts), 10f));
            }
            
            if (pdfa)
            {
                // Unicode font Arial Unicode
                location = Path.Combine(windowsFolder, "..\\fonts\\arialuni.ttf");
                if (File.Exists(location))
                {
                    // Arial Unicode with Identity-H is used only for PDF/A, where it stands in for
                    // the Asian fonts that cannot be embedded; if the file is missing, characters
                    // outside the added fonts have no font.
                    fonts.AddFont(new Font(BaseFont.CreateFont(location, BaseFont.IDENTITY_H, embedCustomFonts), 10f));
                }
            }
        }

        /// <summary>
        /// Scale the Rectangle r by s
        /// </summary>
        /// <param name="r">The Rectangle to scale</param>
        /// <param name="s">The floating point scale factor to apply uniformly</param>
        /// <returns>A scaled Rectangle</returns>
        private static Rectangle Scale(Rectangle r, float s)
        {
            return Scale(r, s, s);
        }

        /// <summary>
        /// Scale the Rectangle r by xs and ys respectively
        /// </summary>
        /// <param name="r">The Rectangle to scale</param>
        /// <param name="xs">The floating pointer x-scale factor</param>
        /// <param name="ys">The floating point y-scale factor</param>
        /// <returns>A scaled Rectangle</returns>
        private static Rectangle Scale(Rectangle r, float xs, float ys)
        {
            // Every edge is multiplied by its factor, so the origin stays fixed; for example, with
            // factor 0.5 a rectangle from 0,0 to 612,792 becomes 0,0 to 306,396.
            return new Rectangle(xs * r.Left, ys * r.Bottom, xs * r.Right, ys * r.Top);
        }
        /// <summary>
        /// return the number of pages processed at exit for progress measure
        /// </summary>
        /// <returns>The number of pages processed.</returns>
        public int GetPagesProcessed()
        {
            return m_nPagesProcessed;
        }

        /// <summary>
        /// return the number of pages total originally for progress measure
        /// </summary>
        /// <returns>The number of pages in the document</returns>
        public int GetTotalPages()
        {
            return m_nTotalPages;
        }
    }
}

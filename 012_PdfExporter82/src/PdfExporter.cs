namespace PdfExporter82
{
    using System.Collections.Generic;
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using DocumentProcessor82;
    using iTextSharp.text;
    using iTextSharp.text.pdf;
    using iTextSharp.text.pdf.codec;
    using LFSO82Lib;

    /// <summary>
    /// Turns stored pages into a PDF one page at a time, writing to a stream, then optionally
    /// encrypts and signs the result in a second and third pass.
    /// </summary>
    [Guid("6489FCDC-6CB1-423E-A4CF-4C89F015A57E")]
    public class PdfExporter : IPdfExporter
    {
        private ExportOptions m_options;
        private FontSelector fonts;
        private LfText m_lftext = new LfText();

        private int m_nPagesProcessed;
        private int m_nTotalPages;

        #region Constructors

        /// <summary>
        /// Constructor that takes a set of export options
        /// </summary>
        /// <param name="options">Export options</param>
        public PdfExporter(IExportOptions options)
        {
            // SetOptions throws if neither the text nor the image layer is selected, so a bad
            // option set fails here rather than during export.
            SetOptions(options);
        }

        /// <summary>
        /// Parameterless constructor that sets the options to the default options
        /// </summary>
        public PdfExporter()
        {
            // Defaults export every layer, write field-data metadata, burn redactions into the
            // output and keep annotations as PDF annotations.
            m_options = new ExportOptions
            {
                Layers = DocumentLayers.All,
                MetadataOptions = MetaDataOptions.LfFieldData,
                RedactionOption = RedactionOptions.Apply,
                AnnotationOption = AnnotationOptions.PDFAnnotation
            };
        }

        #endregion

        #region IPdfExporter Members
        /// <summary>
        /// Sets the export options to be used
        /// </summary>
        /// <param name="options">Export options</param>
        /// <exception cref="ArgumentException">Thrown when options are not set to export something.</exception>
        public void SetOptions(IExportOptions options)
        {
            // The cast throws InvalidCastException for any IExportOptions that is not an
            // ExportOptions, because the exporter reads its public fields directly.
            m_options = (ExportOptions)options;
            // At least one of Text or Image must be set; annotations alone would give pages with
            // nothing on them.
            if ((m_options.Layers & (DocumentLayers.Text | DocumentLayers.Image)) == 0)
            {
                throw new System.ArgumentException("You must select either text or image", "options");
            }
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Returns an IEnumerable that contains the pages to export.
        /// </summary>
        /// <param name="pages">The pages in the document.</param>
        /// <returns></returns>
        IEnumerable<int> GetPagesToExport(ILFDocumentPages pages)
        {
            // An empty page list is treated like null, so every page is exported rather than none.
            if (m_options.PagesToExport != null && m_options.PagesToExport.Count > 0)
            {
                // Listed pages are yielded as given: order is kept, duplicates export twice, and
                // numbers are not range-checked here.
                foreach (int i in m_options.PagesToExport)
                {
                    yield return i;
                }
            }
            else
            {
                // Page numbers are 1-based, running from 1 to pages.Count inclusive.
                for (int i = 1; i <= pages.Count; i++)
                {
                    yield return i;
                }
            }
        }

        /// <summary>
        /// Creates the Document with zero margins so the page image can fill the whole page, and
        /// attaches the writer to the output stream.
        /// </summary>
        private static Document CreateDocument(Rectangle rect, Stream pdfStream, bool pdfa, out PdfWriter writer)
        {
            Document document = new Document(rect, 0, 0, 0, 0);
            writer = PdfWriter.GetInstance(document, pdfStream);
            if (pdfa)
            {
                // PDF/A conformance must be set on the writer before Open, since it governs how
                // the file is written from the first byte.
                writer.PDFXConformance = PdfWriter.PDFA1B;
            }
            else
            {
                writer.PdfVersion = PdfWriter.VERSION_1_6;
            }

            // The output intent below goes into the catalog, which is only available once the
            // document is open.
            document.Open();
            if (pdfa)
            {
                // add sRGB color profile
                var pdfDict = new PdfDictionary(PdfName.OUTPUTINTENT);
                // PDF/A-1b needs an output intent with an embedded ICC profile; sRGB is used as
                // the reference colour space.
                pdfDict.Put(PdfName.OUTPUTCONDITIONIDENTIFIER, new PdfString("sRGB IEC61966-2.1"));
                pdfDict.Put(PdfName.INFO, new PdfString("sRGB IEC61966-2.1"));
                pdfDict.Put(PdfName.S, PdfName.GTS_PDFA1);
                ICC_Profile sRGB = ICC_Profile.GetInstance(global::PdfExporter82.Properties.Resources.srgb);
                PdfICCBased pdfIData = new PdfICCBased(sRGB);
                // The alternate colour space entry is removed from the ICC stream so only the
                // profile itself is referenced.
                pdfIData.Remove(PdfName.ALTERNATE);
                pdfDict.Put(PdfName.DESTOUTPUTPROFILE, writer.AddToBody(pdfIData).IndirectReference);
                writer.ExtraCatalog.Put(PdfName.OUTPUTINTENTS, new PdfArray(pdfDict));
            }

            return document;
        }

        /// <summary>
        /// Writes every selected page to pdfStream and closes the document, which also ends the
        /// stream for iText; it does not encrypt or sign.
        /// </summary>
        protected void WritePagesToStream(ILFDocument doc, Stream pdfStream)
        {
            SetPreferredFonts();

            Document document = null;
            PdfWriter writer = null;

            ILFDocumentPages pages = doc.Pages;

            m_nPagesProcessed = 0;
            // The total is the document's page count even when only a subset of pages is exported,
            // so progress may never reach the total.
            m_nTotalPages = pages.Count;
            bool cancelled = false;

            bool hasAnnotationLayer = ((m_options.Layers & DocumentLayers.Annotations) == DocumentLayers.Annotations);
            // Annotations are burned into the page image only in render mode; in PDF annotation
            // mode they are written as PDF objects later.
            bool renderAnnotations = hasAnnotationLayer && m_options.AnnotationOption == AnnotationOptions.RenderAnnotation;
            foreach (int i in GetPagesToExport(pages))
            {
                ILFImage image = null;
                ILFPage page = null;

                // get the page
                Image img = GetPageImage(doc, pages, i, renderAnnotations, out page, out image);
                // Called before the page is written so the callback can cancel before any work is
                // done on this page.
                if (m_options.callbackDelegate != null)
                {
                    m_options.callbackDelegate(m_options.callbackContext, m_nPagesProcessed, m_nTotalPages, ref cancelled);
                }

                // A cancelled page is skipped but still counted below, and then the loop stops.
                if (!cancelled && img != null)
                {
                    if(IsPDFAConformance(m_options.PdfConformance))
                    {
                        // disable smask, alpha channel not currently supported for images in PDF/A
                        img.Smask = false;
                    }
                    // The rotation is read from the page's stored image; this assumes GetPageImage
                    // set it whenever it returned an image.
                    Rotation_Amount rotationAmount = image.Rotation;
                    img.SetAbsolutePosition(0, 0);

                    // create a new page using the same dimensions
                    double prevScale = 100;
                    double newScale = 100;
                    // Images above 72 dpi are scaled to PDF points. For example, 300 dpi gives 72
                    // / 300 * 100 = 24 percent, so 2550 pixels become 612 points (8.5 inches).
                    // Images at 72 dpi or below keep 100 percent.
                    if (img.DpiX > 72)
                    {
                        prevScale = 72.0 / img.DpiX * 100;
                    }
                    if (img.DpiY > 72)
                    {
                        newScale = 72.0 / img.DpiY * 100;
                    }
                    img.ScalePercent((float)prevScale, (float)newScale);

                    // The first page that has content creates the document at that page's size;
                    // later pages only change the size before NewPage.
                    if (document == null)
                    {
                        document = CreateDocument(new Rectangle(img.ScaledWidth, img.ScaledHeight), pdfStream, IsPDFAConformance(m_options.PdfConformance), out writer);
                    }
                    else
                    {
                        document.SetPageSize(new Rectangle(img.ScaledWidth, img.ScaledHeight));
                        document.NewPage();
                    }

                    // Annotations are written in PDF annotation mode; redaction boxes are written
                    // only when the page has at least one redaction annotation.
                    if (page.get_AnnotationCount(Annotation_Type.Redaction) > 0 || (hasAnnotationLayer == true && m_options.AnnotationOption == AnnotationOptions.PDFAnnotation))
                    {
                        // add links to the documents
                        if (hasAnnotationLayer == true && m_options.AnnotationOption == AnnotationOptions.PDFAnnotation)
                        {
                            // Writes the page's annotations as PDF annotations, with positions
                            // worked out from the image size and rotation.
                            var ann = new Annotations(page, writer);
                            ann.PDFAConformance = IsPDFAConformance(m_options.PdfConformance);
                            ann.WriteAnnotations(new LfCoordinates(img, rotationAmount), rotationAmount);
                        }

                        if (m_options.RedactionOption == RedactionOptions.Indicate && page.get_AnnotationCount(Annotation_Type.Redaction) > 0)
                        {
                            var ann = new Annotations(page, writer);
                            ann.IndicateRedactions(new LfCoordinates(img, rotationAmount));
                        }
                    }


                    // add the image to the pdfStream write the text as hidden 
                    if ((m_options.Layers & DocumentLayers.Text) == DocumentLayers.Text)
                    {
                        // Fonts are embedded only for PDF/A.
                        m_lftext.EmbeddedText = IsPDFAConformance(m_options.PdfConformance);

                        // hidden text can be added as a single text stream
                        // visible text needs to be added chunk by chunk to prevent
                        // overlaping text
                        if ((m_options.Layers & DocumentLayers.Image) == DocumentLayers.Image)
                        {
                            // When the image is present, the text goes behind it as invisible
                            // text, so the page can be searched without showing the text twice.
                            m_lftext.WritePageTextHidden(page, img, writer, m_options.RedactionOption == RedactionOptions.Apply);
                        }
                        else
                        {
                            m_lftext.WritePageTextVisible(page, img, writer, m_options.RedactionOption == RedactionOptions.Apply);
                        }

                    }

                    // The image is added after the annotations and text, and it covers the page
                    // from 0,0.
                    if ((m_options.Layers & DocumentLayers.Image) == DocumentLayers.Image)
                    {
                        document.Add(img);
                    }
                }
                else if (!cancelled && page != null && page.TextSize > 0)
                {
                    // if we got here, we didn't have an image, so just try to write the text
                    // Use the US letter page size for the text only file
                    // NOTE: This can be changed if desired
                    Rectangle pageSize = PageSize.LETTER;
                    // A page with text but no image is laid out on US Letter, with 72-point column
                    // margins set in WriteTextToPage.
                    if (document == null)
                    {
                        document = CreateDocument(pageSize, pdfStream, IsPDFAConformance(m_options.PdfConformance), out writer);
                    }
                    else
                    {
                        document.SetPageSize(pageSize);
                        document.SetMargins(48f, 48f, 36f, 36f);
                        document.NewPage();
                    }
                    WriteTextToPage(page, pageSize, document);
                }
                // Every page counts as processed, including pages that had neither image nor text.
                m_nPagesProcessed++;
                if (m_options.callbackDelegate != null)
                {
                    m_options.callbackDelegate(m_options.callbackContext, m_nPagesProcessed, m_nTotalPages, ref cancelled);
                }

                if (cancelled)
                {
                    break;
                }
            }

            bool blankDocCreated = false;

            // If no page produced content, one blank Letter page is made so the output is still a
            // valid PDF. A cancelled export creates nothing.
            if (document == null && !cancelled)
            {
                // Some documents are empty
                // We want to create at least one page so
                // the response is not just a blank PDF file
                document = CreateDocument(PageSize.LETTER, pdfStream, IsPDFAConformance(m_options.PdfConformance), out writer);
                blankDocCreated = true;
            }

            // write metadata to the pdf
            if (m_options.MetadataOptions != MetaDataOptions.None && !cancelled)
            {
                // The writer is non-null here, because a document exists whenever the export was
                // not cancelled.
                PdfXmpWriter pdfMetaDataWriter = new PdfXmpWriter(writer);
                pdfMetaDataWriter.WriteXmpData(doc, m_options.MetadataOptions);
            }
            if (IsPDFAConformance(m_options.PdfConformance) && !cancelled)
            {
                // PDF/A needs XMP metadata, so iText generates it from the document info.
                writer.CreateXmpMetadata();
            }

            // The 1x1 white image keeps an otherwise empty page from being dropped, which iText
            // would do for a page with no content.
            if (blankDocCreated && m_options.CreateBlankImageOnEmptyPDF && !cancelled)
            {
                // if the document is blank, Itextsharp doesn't create the indirect reference needed
                // for the PDF Header. So force it to add a single white pixel to make sure the header is added.
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(1, 1))
                {
                    document.Add(Image.GetInstance(bmp, Color.WHITE));
                }
            }

            // flush and write data to disk
            if (document != null)
            {
                // When cancelled before any page was written, the document is never opened or
                // closed, and the stream stays empty.
                document.Close();
            }
        }

        /// <summary>
        /// Returns the PDF bytes, run through optional encryption and then signing, each in memory.
        /// </summary>
        public byte[] ExportPages(ILFDocument doc)
        {
            MemoryStream outStream = new MemoryStream();
            WritePagesToStream(doc, outStream);
            bool cancelled = false;

            if (m_options.callbackDelegate != null)
            {
                // One more callback after writing gives the caller a last chance to skip
                // encryption and signing.
                m_options.callbackDelegate(m_options.callbackContext, m_nPagesProcessed, m_nTotalPages, ref cancelled);
            }
            if (m_options.EncryptionOption != null && !cancelled)
            {
                // Closing the document also closes the MemoryStream, so its bytes are copied into
                // a fresh readable stream with ToArray, which still works after closing.
                outStream = new MemoryStream(outStream.ToArray());
                IEncryptionOptions encOptions = m_options.EncryptionOption;
                MemoryStream encStream = new MemoryStream();
                // The true argument uses strong (128-bit) encryption. The permissions enum is
                // passed to iText as its raw int flags.
                PdfEncryptor.Encrypt(new PdfReader(outStream), encStream, true, encOptions.GetUserPassword(), encOptions.GetOwnerPassword(), (int)encOptions.GetPermissions());
                outStream = encStream;
            }
            if (m_options.Signer != null && !cancelled)
            {
                // Encryption runs before signing, so the signature covers the encrypted file;
                // swapping the order would break the signature.
                outStream = new MemoryStream(outStream.ToArray());
                MemoryStream signedStream = new MemoryStream();
                m_options.Signer.Sign(outStream, signedStream);
                outStream = signedStream;
            }
            return outStream.ToArray();
        }

        /// <summary>
        /// Writes the PDF to destFile, then encrypts and signs it in place through a temporary
        /// file.
        /// </summary>
        public void ExportPagesToFile(ILFDocument doc, string destFile)
        {
            m_nPagesProcessed = 0;
            // Zeroed here, and WritePagesToStream sets them again.
            m_nTotalPages = 0;

            using (Stream fileOutput = new FileStream(destFile, FileMode.Create))
            {
                WritePagesToStream(doc, fileOutput);
            }

            bool cancelled = false;
            if (m_options.callbackDelegate != null)
            {
                m_options.callbackDelegate(m_options.callbackContext, m_nPagesProcessed, m_nTotalPages, ref cancelled);
            }

            // encrypt and sign the PDF

            string tempFile = m_options.TempFile;
            // A temporary file is made and deleted only when the options give no TempFile; a
            // TempFile the caller supplies is left in place.
            bool MakeTemp = String.IsNullOrEmpty(tempFile);
            try
            {
                if (MakeTemp)
                {
                    tempFile = System.IO.Path.GetTempFileName();
                }
                if (m_options.EncryptionOption != null && !cancelled)
                {
                    // The source must be a separate file from the target, because PdfReader reads
                    // the source while the encrypted copy is written.
                    using (FileStream sourceStream = new FileStream(destFile, FileMode.Open))
                    {
                        IEncryptionOptions encOptions = m_options.EncryptionOption;
                        using (Stream encStream = new FileStream(tempFile, FileMode.Create))
                        {
                            PdfEncryptor.Encrypt(new PdfReader(sourceStream), encStream, true, encOptions.GetUserPassword(), encOptions.GetOwnerPassword(), (int)encOptions.GetPermissions());
                        }
                    }
                    // Copying the result back over destFile lets the signing step below read the
                    // encrypted file from the same path.
                    System.IO.File.Copy(tempFile, destFile, true);
                }

                if (m_options.Signer != null && !cancelled)
                {
                    using (FileStream sourceStream = new FileStream(destFile, FileMode.Open))
                    {
                        using (Stream signedStream = new FileStream(tempFile, FileMode.Create))
                        {
                            m_options.Signer.Sign(sourceStream, signedStream);
                        }
                    }
                    System.IO.File.Copy(tempFile, destFile, true);
                }
            }
            finally
            {
                try
                {
                    if (MakeTemp)
                    {
                        // A failure to delete the temporary file is ignored so that it cannot hide
                        // the result or an earlier exception.
                        System.IO.File.Delete(tempFile);
                    }
                }
                catch (Exception) { }
            }
        }

        #endregion

        #region Private Methods


        /// <summary>
        /// Maps a stored rotation to an iText rotation. iText turns counter-clockwise, so 90 and
        /// 270 swap.
        /// </summary>
        private static void SetImageRotation(Image img, Rotation_Amount rotation)
        {
            switch (rotation)
            {
                case Rotation_Amount.Rotation_Amount_90:
                    img.RotationDegrees = 270;
                    break;
                case Rotation_Amount.Rotation_Amount_180:
                    img.RotationDegrees = 180;
                    break;
                case Rotation_Amount.Rotation_Amount_270:
                    img.RotationDegrees = 90;
                    break;
                default:
                    img.RotationDegrees = 0;
                    break;
            }
        }

        /// <summary>
        /// Only PDF/A-1b is treated as PDF/A.
        /// </summary>
        static bool IsPDFAConformance(PdfConformances conformances)
        {
            return conformances == PdfConformances.PDFA_1b;
        }

        /// <summary>
        /// Gets a page image as an iText Image, falling back through other formats when the first
        /// cannot be decoded. Returns null for an empty image, on cancel, or when no data came
        /// back.
        /// </summary>
        internal Image GetPageImage(ILFDocument doc, ILFDocumentPages pages, int pageNum, bool applyAnnotations, out ILFPage page, out ILFImage lfImage)
        {
            byte[] buf = null;

            COMDocExp docExp = null;

            bool apply = m_options.RedactionOption == RedactionOptions.Apply;
            lfImage = null;
            Image img = null;
            page = null;

            try
            {
                docExp = new COMDocExp();
                if (m_options.Watermarks != null && m_options.Watermarks.Count > 0)
                {
                    docExp.Watermarks = m_options.Watermarks;
                }
                page = pages[pageNum];
                lfImage = page.Image;
                if (lfImage.IsEmpty)
                {
                    return null;
                }

                // TIFF G4 is the default, PNG is used when lossless is requested, and PDF/A
                // overrides both.
                Document_Format format = Document_Format.kFormat_TIFFG4;
                if (m_options.Lossless)
                {
                    format = Document_Format.kFormat_PNG;
                }

                if (m_options.PdfConformance == PdfConformances.PDFA_1b)
                {
                    format = Document_Format.kPDFA_TIFFG4;
                }

                buf = docExp.GetImageData(doc, pages, pageNum, apply, applyAnnotations, format, m_options.BitDepth);
                try
                {
                    img = Image.GetInstance(buf);
                }
                catch (Exception)
                {
                    // The order of formats tried matters, because the first one that decodes wins;
                    // the format already tried is skipped.
                    List<Document_Format> fmts = new List<Document_Format>();
                    fmts.Add(Document_Format.kFormat_TIFFG4);
                    fmts.Add(Document_Format.kFormat_PNG);
                    fmts.Add(Document_Format.kFormat_JPG);
                    fmts.Add(Document_Format.kFormat_BMP);
                    fmts.Add(Document_Format.kFormat_Unknown);
                    for (int i = 0; i < fmts.Count; i++)
                    {
                        Document_Format fmt = (Document_Format)fmts[i];
                        // Don't try to get the same image twice
                        if (fmt == format)
                        {
                            continue;
                        }
                        try
                        {
                            buf = null;
                            buf = docExp.GetImageData(doc, pages, pageNum, apply, applyAnnotations, fmt, m_options.BitDepth);
                            img = Image.GetInstance(buf);
                            break;
                        }
                        catch (Exception)
                        {
                            // Ignore the failure, the data might not be in this format.
                        }
                    }
                }

                // The COM object is released as soon as possible so its native resources are not
                // held until finalization.
                docExp.ReleaseComObject();
                docExp = null;

                return img;
            }
            catch (Exception)
            {
                // If the COM object could not be created, nothing can be retried, so the exception
                // is passed on.
                if (docExp == null)
                {
                    throw;
                }
                // If GetInstance above has failed, try to blow up the original data into a picture
                if (buf == null)
                {
                    // Empty Image
                    return null;
                }

                bool cancel = false;
                
                if (m_options.callbackDelegate != null)
                { 
                    m_options.callbackDelegate(m_options.callbackContext, m_nPagesProcessed, m_nTotalPages, ref cancel); 
                } 
                  
                if (cancel) 
                { 
                    return null; 
                } 

                try
                {
                    // Bitonal images are asked for as TIFF G4 and all others as JPG, then decoded
                    // with the PNG codec.
                    Document_Format forcedFormat = Document_Format.kFormat_JPG ;
                    if (lfImage.BitsPerPixel == 1)
                    {
                        forcedFormat = Document_Format.kFormat_TIFFG4;
                    }
                    buf = docExp.GetImageData(doc, pages, pageNum, apply, applyAnnotations, forcedFormat, m_options.BitDepth);
                    docExp.ReleaseComObject();
                    docExp = null;
                    return PngImage.GetImage(buf);
                }
                finally
                {
                    if (docExp != null)
                    {
                        docExp.ReleaseComObject();
                        docExp = null;
                    }
                }
            }
        }

        // * * * * * * *
        // Text Methods
        // * * * * * * *

        /// <summary>
        /// Writes a single page as text
        /// </summary>
        /// <param name="page">Page in the document</param>
        /// <param name="pageSize">Size of the page</param>
        /// <param name="document">Document to be written to</param>
        internal void WriteTextToPage(ILFPage page, Rectangle pageSize, Document document)
        {
            // A page with no text adds nothing; the caller has already moved to a new page.
            if (page.TextSize == 0)
            {
                return;
            }

            // Text based pages require special handling.
            // We want to output them using nice, classic
            // looking fonts (in the standard 14)... iText's
            // standard font mode works well for this. 
            //
            // So, we'll use a MultiColumnText object and a
            // single paragraph object. We'll build the document
            // a line at a time, adding a Phrase to the paragraph
            // as we encounter non-empty lines. Whenever we 
            // encounter a blank line, we add the current paragraph
            // to the MultiColumnText object and create a new 
            // paragraph object.
            // 
            // Finaly, we insert the MultiColumnText object into 
            // the document and use the MultiColumnText to take
            // care of layout out the paragraphs.

            ILFTextReadStream reader = page.Text.ReadStream;
            MultiColumnText document_text = null;
            Paragraph next_paragraph = new Paragraph();
            next_paragraph.Alignment = Element.ALIGN_LEFT;

            // Line endings are normalised: for example "a\r\nb\rc" becomes "a\nb\nc", which splits
            // into three lines.
            string text = reader.Text.Text;
            // Windows text is Carriage Return/Line Feed pairs, Unix is just line feed.
            // Convert pairs into line feeds to make things easy. Then convert all
            // remaining carriage returns into line feeds.
            text = text.Replace("\r\n", "\n").Replace('\r', '\n');
            // Line feeds unify the text lines - no Carriage Returns or Line Feed pairs
            string[] lines = text.Split('\n');
            bool cancel = false;
            int count = 0;
            foreach (string line in lines)
            {
                if (document_text == null)
                {
                    document_text = new MultiColumnText();
                    document_text.AddSimpleColumn(72, pageSize.Width - 72);
                    document_text.RunDirection = PdfWriter.RUN_DIRECTION_LTR;
                }

                // A blank line ends the current paragraph. Its newline phrase keeps the gap
                // between paragraphs visible.
                if ((line == null) || ((line.Length == 0)))
                {
                    // Add the paragraph to the MultiColumnText and
                    // create a new one.
                    next_paragraph.Add(GetPhase(line));
                    document_text.AddElement(next_paragraph);
                    next_paragraph = new Paragraph();
                    next_paragraph.Alignment = Element.ALIGN_LEFT;
                }
                else
                {
                    // Build up the paragraph
                    next_paragraph.Add(GetPhase(line));
                }
                // Checks for cancel on every 100th line, starting with the first line, to keep
                // callback overhead low on long text. A cancel drops this page's text.
                if (m_options.callbackDelegate != null && (count % 100 == 0))
                {
                    m_options.callbackDelegate(m_options.callbackContext, m_nPagesProcessed, m_nTotalPages, ref cancel);
                    if (cancel)
                    {
                        return;
                    }
                }
                count++;
            }

            // Adds the last paragraph when the text did not end with a blank line.
            if (next_paragraph.Count > 0)
            {
                document_text.AddElement(next_paragraph);
            }
            document.Add(document_text);
        }

        /// <summary>
        /// Returns a iText Phrase loaded with text. Takes into account encoding.
        /// </summary>
        /// <param name="line">The text to load into the phrase.</param>
        /// <returns></returns>
        private Phrase GetPhase(string line)
        {

            // Add a newline character at the end of the text so
            // it shows up within the multicolumnTextObject as a
            // newly added paragraph
            string resulting_line = line == null ? "\n" : line + "\n";

            // The selector picks, for each character, the first added font that has a glyph for
            // it, so the order fonts are added matters.
            return fonts.Process(resulting_line);
        }


        /// <summary>
        /// Select languages iText will display correctly
        /// </summary>
        private void SetPreferredFonts()
        {
            // A new selector is built for each export because PDF/A changes which fonts may be
            // used.
            fonts = new FontSelector();
            // The first font added is typically used as the default
            bool pdfa = IsPDFAConformance(m_options.PdfConformance);
            bool embed = pdfa;
            // Standard 14 and Asian CID fonts are not embedded, so they are left out for PDF/A,
            // which requires every font to be embedded.
            if (!pdfa)
            {
                // Add iText standard fonts
                fonts.AddFont(new Font(BaseFont.CreateFont("Helvetica", "", BaseFont.NOT_EMBEDDED), 10));
                fonts.AddFont(new Font(BaseFont.CreateFont("Courier", "", BaseFont.NOT_EMBEDDED), 10));
                fonts.AddFont(new Font(BaseFont.CreateFont("Symbol", "", BaseFont.NOT_EMBEDDED), 10));
                fonts.AddFont(new Font(BaseFont.CreateFont("Times-Roman", "", BaseFont.NOT_EMBEDDED), 10));
                fonts.AddFont(new Font(BaseFont.CreateFont("ZapfDingbats", "", BaseFont.NOT_EMBEDDED), 10));

                // iText Asian languages
                System.Reflection.Assembly itextAsianFile = System.Reflection.Assembly.Load("iTextAsian, Version=1.0.0.0, Culture=neutral, PublicKeyToken=8354ae6d2174ddca");
                // Makes the Asian font resources in the iTextAsian assembly visible to
                // BaseFont.CreateFont.
                BaseFont.AddToResourceSearch(itextAsianFile);
                // If one Asian font is missing, the Asian fonts after it in this block are not
                // added either.
                try
                {
                    fonts.AddFont(new Font(BaseFont.CreateFont("STSong-Light", "UniGB-UCS2-H", BaseFont.NOT_EMBEDDED), 10));   // Chinese (Simplified)
                    fonts.AddFont(new Font(BaseFont.CreateFont("STSong-Light", "UniGB-UCS2-H", BaseFont.NOT_EMBEDDED), 10));   // Chinese (Simplified, Singapore)
                    fonts.AddFont(new Font(BaseFont.CreateFont("MSung-Light", "UniCNS-UCS2-H", BaseFont.NOT_EMBEDDED), 10));   // Chinese (Traditional)
                    fonts.AddFont(new Font(BaseFont.CreateFont("HeiseiKakuGo-W5", "UniJIS-UCS2-H", BaseFont.NOT_EMBEDDED), 10)); // Japanese (Full-Width)
                    fonts.AddFont(new Font(BaseFont.CreateFont("HeiseiKakuGo-W5", "UniJIS-UCS2-HW-H", BaseFont.NOT_EMBEDDED), 10));  // Japanese (Half-Width)
                    fonts.AddFont(new Font(BaseFont.CreateFont("HYGoThic-Medium", "UniKS-UCS2-H", BaseFont.NOT_EMBEDDED), 10));   // Korean
                }
                catch (DocumentException)
                {
                    ; // Just ignore the font if it isn't found
                }
            }
            // Windows fonts
            String fntPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "..\\fonts\\arial.ttf");
            if (File.Exists(fntPath))
            {
                fonts.AddFont(new Font(BaseFont.CreateFont(fntPath, BaseFont.CP1252, embed), 10));
            }
            if (pdfa)
            {
                // For PDF/A, Arial Unicode with Identity-H encoding is the only font that covers
                // non-Latin text. Without it, such text has no glyphs.
                fntPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "..\\fonts\\arialuni.ttf");
                if (File.Exists(fntPath))
                {
                    fonts.AddFont(new Font(BaseFont.CreateFont(fntPath, BaseFont.IDENTITY_H, embed), 10));
                }
            }

        }
        #endregion

        private static Rectangle Scale(Rectangle r, float s)
        {
            return Scale(r, s, s);
        }

        private static Rectangle Scale(Rectangle r, float xs, float ys)
        {
            // Scales each edge of the rectangle about the origin, for example a scale of 2 turns
            // 0,0,10,20 into 0,0,20,40.
            return new Rectangle(xs * r.Left, ys * r.Bottom, xs * r.Right, ys * r.Top);
        }

        #region Properties        

        public int GetPagesProcessed()
        {
            return m_nPagesProcessed;
        }

        public int GetTotalPages()
        {
            return m_nTotalPages;
        }

        #endregion
    }
}

/*
 * Builds a PDF from a repository document's pages. Each page with image data is rendered by
 * ImageExporter into a TIFF, PNG or JPEG stream and placed as a full-page image. That image can be
 * overlaid with annotations and an invisible OCR text layer positioned from stored word locations;
 * pages with text but no image are typeset as flowing text instead. The caller sets Document,
 * Pages, Exporter and the other properties, then calls Export. Options should be assigned after
 * Document and IsEncrypted, because its PDF/A checks read both. SetPreferredFonts fills the shared
 * emFonts and fonts fields once per export, and the PDF/A flag decides which of them, and which
 * image formats, the later steps use.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Linq;
using iTextSharp.text;
using iTextSharp.text.xml.xmp;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.codec;

using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;
using Document = iTextSharp.text.Document;

namespace Obnevio.DocumentServices
{
    class PdfExporter
    {
        const int BUFFER_LENGTH = 64 * 1024;

        private PdfExportOptions options;
        /// <summary>
        /// Selector over EmbeddedFonts, built in SetPreferredFonts. Page text uses it only under
        /// PDF/A, but Annotate always receives it.
        /// </summary>
        private EmbeddedFontSelector emFonts;
        /// <summary>
        /// Non-embedded fallback chain of the standard fonts, optional Asian CID fonts and Arial.
        /// Text uses it when PDF/A is off.
        /// </summary>
        private iTextSharp.text.pdf.FontSelector fonts;
        /// <summary>
        /// Set only by the Options setter. It switches writer conformance, the OutputIntent, soft
        /// masks, PNG instead of TIFF for lossless pages, and embedded instead of system fonts.
        /// </summary>
        private bool isPdfAConformant = false;

        /// <summary>
        /// Sentinel for CompressionQuality. With -1, GetPdfPageImage writes every page losslessly
        /// (TIFF, or PNG under PDF/A), not just bilevel ones.
        /// </summary>
        public const int LosslessCompressionQuality = -1;

        /// <summary>
        /// Reaches ImageExporter only on the JPEG path, that is for pages deeper than 1 bit when
        /// the value is not LosslessCompressionQuality.
        /// </summary>
        public int CompressionQuality { get; set; }

        public DocumentExporter Exporter { get; set; }
        public IDocumentContents Document { get; set; }
        public PageSet Pages { get; set; }

        public PdfExportOptions Options
        {
            get
            {
                return options;
            }
            set
            {
                // Any set bit of a flag counts as on; Export repeats the same test for IncludeText
                // and IncludeElecDoc.
                options = value;
                isPdfAConformant = (((options & PdfExportOptions.PdfAConformance) == 0) ? false : true);
                bool includeElecDoc = (((options & PdfExportOptions.IncludeElecDoc) == 0) ? false : true);

                // PDF/A-1 forbids embedded files and encryption, so those combinations are
                // rejected here, before Export starts. Document is read only when IncludeElecDoc
                // is set, and a document whose electronic part is zero bytes passes because
                // nothing would be embedded.
                if (isPdfAConformant)
                {
                    if (includeElecDoc && (Document.GetStatistics().ElecDocumentSize != 0))
                    {
                        throw new ArgumentException("PDF/A restriction: embedded files are prohibited.");
                    }
                    if (IsEncrypted)
                    {
                        throw new ArgumentException("PDF/A restriction: encryption prohibited.");
                    }
                }
            }
        }
        public LfEmbeddedFontCollection EmbeddedFonts { get; set; }
        public bool IncludeAnnotations { get; set; }
        public bool BlackoutRedactions { get; set; }
        public String UserPassword { get; set; }
        public String OwnerPassword { get; set; }
        public bool IsEncrypted { get; set; }
        public PdfEncryption EncryptionAlgorithm { get; set; }
        public PdfPageSize PdfPageSize { get; set; }
        public char RedactionCharacter { get; set; }
        public System.Collections.Generic.IList<WatermarkSpecification> Watermarks { get; set; }
        /// <summary>
        /// Passed unchanged, together with Watermarks, to each PageImage built in GetPdfPageImage.
        /// </summary>
        public int WatermarkItensity { get; set; }

        /// <summary>
        /// Writes the whole PDF to outputStream. Writer settings (conformance, version, encryption)
        /// take effect only because they are applied before Open. The OutputIntent is added after
        /// Open, pages follow in PageSet order, and the attachment and XMP metadata come after the
        /// pages, with Close finalising the file. OnPageExported is raised after every page,
        /// including pages that produced nothing.
        /// </summary>
        public void Export(Stream outputStream)
        {
            //
            // Create PDF document manually

            PdfWriter pdfWriter = null;
            Document pdfDocument = null;

            // The initial size and the 48/36 pt margins matter only when a page does not reset
            // them, as with the blank-page fallback; image and text pages set both before each
            // NewPage.
            pdfDocument = new Document(GetPageSize(PdfPageSize), 48, 48, 36, 36);

            // set fonts to be embedded in the PDF if pdf/A compliance is requested
            SetPreferredFonts();

            pdfWriter = PdfWriter.GetInstance(pdfDocument, outputStream);

            // Closing the document then leaves outputStream open, so the caller keeps ownership of
            // it.
            pdfWriter.CloseStream = false;

            if (isPdfAConformant)
            {
                // PDF/A-1b governs the file format. Without it the file is written as PDF 1.6.
                pdfWriter.PdfxConformance = PdfWriter.PDFA1B;
            }
            else
            {
                pdfWriter.PdfVersion = PdfWriter.VERSION_1_6;
            }

            if (IsEncrypted)
            {
                // Any algorithm other than RC4_128Bit falls back to 40-bit standard encryption.
                // The permission bits come from GetPermission.
                pdfWriter.SetEncryption(EncryptionAlgorithm == PdfEncryption.RC4_128Bit ? PdfWriter.STANDARD_ENCRYPTION_128 : PdfWriter.STANDARD_ENCRYPTION_40, UserPassword, OwnerPassword, GetPermission(Options));
            }

            pdfDocument.Open();

            //
            // Add /OutputIntent to the catalog
            if (isPdfAConformant)
            {
                // PDF/A requires an output intent for colour. This one names sRGB in both
                // identifier fields and uses the GTS_PDFA1 subtype.
                PdfDictionary outputIntetion = new PdfDictionary(PdfName.Outputintent);
                PdfString sRGB = new PdfString("sRGB IEC61966-2.1");
                outputIntetion.Put(PdfName.Outputconditionidentifier, sRGB);
                outputIntetion.Put(PdfName.Info, sRGB);
                outputIntetion.Put(PdfName.S, PdfName.GtsPdfa1);

                // The ICC profile comes from the assembly resources. Alternate is removed from its
                // stream dictionary, and the stream is added to the body so the intent can point
                // to it by indirect reference.
                var icc = IccProfile.GetInstance(Obnevio.DocumentServices.Properties.Resources.srgb);
                var pdfIcc = new PdfIccBased(icc);
                pdfIcc.Remove(PdfName.Alternate);

                outputIntetion.Put(PdfName.Destoutputprofile, pdfWriter.AddToBody(pdfIcc).IndirectReference);

                pdfWriter.ExtraCatalog.Put(PdfName.Outputintents, new PdfArray(outputIntetion));
            }

            // Text is used two ways: as an invisible OCR layer over image pages, or as typeset
            // text for pages that have no image.
            bool includeText = (((Options & PdfExportOptions.IncludeText) == 0) ? false : true);
            // Tells the blank-page fallback whether anything was emitted.
            bool hasPage = false;
            // Counts every visited page, including pages that produced no output, so progress
            // reaches the PageSet total.
            int currentPage = 0;

            foreach (int pageNum in new PageSetEnumerator(Pages))
            {
                PageInfo pageInfo = Document.GetPageInfo(pageNum);

                // Null means the page has no image data or the image export wrote nothing. Such a
                // page is still emitted as text when includeText is on.
                Image pdfImage = GetPdfPageImage(pageInfo);
                if (pdfImage != null)
                {
                    float imageWidth = pdfImage.Width;
                    float imageHeight = pdfImage.Height;
                    int dpiWidth = pdfImage.DpiX;
                    int dpiHeight = pdfImage.DpiY;
                    // Vertical over horizontal DPI; it is 1 for square pixels and 0.5 for a
                    // 200x100 dpi fax image.
                    float imageRatio = (float)dpiHeight / (float)dpiWidth;

                    // Soft masks are transparency, which PDF/A-1 does not allow, so they are
                    // enabled only outside PDF/A.
                    pdfImage.Smask = (isPdfAConformant == false);
                    pdfImage.SetAbsolutePosition(0, 0);

                    iTextSharp.text.Rectangle pageSize = GetPageSize(PdfPageSize);
                    // Fit-to-paper percentage from pixel size; the axis along which pixels are
                    // smaller is then stretched by the DPI ratio. On Letter (612x792 pt), a
                    // 1700x1100 pixel image at 200x100 dpi gives min(0.36, 0.72)*100 = 36, and
                    // ScalePercent(36, 72) yields 612x792 pt.
                    float scale = Math.Min(pageSize.Width / imageWidth, pageSize.Height / imageHeight) * 100.0F;
                    if (imageRatio < 1)
                    {
                        pdfImage.ScalePercent(scale, scale / imageRatio);
                    }
                    else
                    {
                        pdfImage.ScalePercent(scale * imageRatio, scale);
                    }

                    // The page takes the scaled image's size, which can differ from the chosen
                    // paper size when the ratio is not 1. Size and zero margins must be set before
                    // NewPage, because iText applies them to the next page it starts.
                    pdfDocument.SetPageSize(new Rectangle(pdfImage.ScaledWidth, pdfImage.ScaledHeight));
                    pdfDocument.SetMargins(0, 0, 0, 0);
                    pdfDocument.NewPage();

                    if (IncludeAnnotations)
                    {
                        // LfCoordinates gets pixel size, scaled size, DPI ratio and rotation so
                        // PdfAnnotater can map annotation positions onto this page. Redactions are
                        // passed as included only when BlackoutRedactions is off.
                        LfCoordinates coords = new LfCoordinates(imageWidth, imageHeight, pdfImage.ScaledWidth, pdfImage.ScaledHeight, (float)dpiHeight / (float)dpiWidth, pageInfo.ImageRotationAngle);
                        Annotate(pageInfo, coords, pdfWriter, emFonts, !BlackoutRedactions);
                    }

                    if (includeText)
                    {
                        // Drawn on the writer's direct content for the page just started, with
                        // invisible glyphs placed over the image's words.
                        WritePageOcrText(pageInfo, pdfImage, pdfWriter);
                    }

                    pdfDocument.Add(pdfImage);

                    hasPage = true;
                }
                else if (includeText)
                {
                    // A text-only page uses the chosen paper size with normal margins, so the
                    // typeset text flows inside them.
                    pdfDocument.SetPageSize(GetPageSize(PdfPageSize));
                    pdfDocument.SetMargins(48, 48, 36, 36);
                    pdfDocument.NewPage();

                    WritePageText(pageInfo, pdfDocument);

                    hasPage = true;
                }

                ++currentPage;
                // The handler can set StopProcessing to end the loop; the pages written so far are
                // still closed into the file below.
                PageExportedEventArgs args = new PageExportedEventArgs(currentPage, Pages.GetTotalPageCount());
                Exporter.OnPageExported(args);
                if (args.StopProcessing)
                {
                    break;
                }
            }

            // When nothing was emitted and the option asks for it, one blank TIFF page is added so
            // the PDF is not empty. That page keeps the size set at construction.
            if (!hasPage && (Options & PdfExportOptions.CreateBlankImageOnEmptyPdf) == PdfExportOptions.CreateBlankImageOnEmptyPdf)
            {
                pdfDocument.NewPage();
                Image blankImage = TiffImage.GetTiffImage(new RandomAccessFileOrArray(DSUtil.GetBlankTiffImage()), 1);
                pdfDocument.Add(blankImage);
            }

            bool includeElecDoc = (((Options & PdfExportOptions.IncludeElecDoc) == 0) ? false : true);

            // process electronic document
            if (includeElecDoc && (Document.GetStatistics().ElecDocumentSize != 0))
            {
                // FileEmbedded reads from a path, so the electronic document is first written to a
                // temp file. The finally block removes that file whether or not embedding
                // succeeded.
                String elecDocPath = DSUtil.GetTempFile();
                try
                {
                    Exporter.ExportElecDoc(Document, elecDocPath);

                    // The attachment is named by the document's local name.
                    PdfFileSpecification fileStream = PdfFileSpecification.FileEmbedded(pdfWriter, elecDocPath, Document.GetLocalName(), null);
                    pdfWriter.AddFileAttachment(fileStream);
                }
                finally
                {
                    DSUtil.SafeDeleteFile(elecDocPath);
                }
            }

            if (pdfWriter != null)
            {
                // XMP metadata is needed for PDF/A but is created for every export, before Close
                // writes the file's end.
                pdfWriter.CreateXmpMetadata();
            }

            if (pdfDocument != null)
            {
                pdfDocument.Close();
            }
        }

        /// <summary>
        /// Sets emFonts from EmbeddedFonts, which is first replaced by the default collection when
        /// null, and builds fonts as an ordered fallback chain. FontSelector gives each character
        /// the first added font that has a glyph for it, so Helvetica wins for Latin text and later
        /// fonts cover only what earlier ones lack. All fonts are 10 pt and not embedded.
        /// </summary>
        private void SetPreferredFonts()
        {
            // fonts to render in PDF document
            if (EmbeddedFonts == null)
            {
                EmbeddedFonts = LfEmbeddedFontCollection.GetDefault();
            }

            emFonts = EmbeddedFonts.GetSelector();

            fonts = new FontSelector();

            // These fonts are guaranteed to exist on any platform.
            // See http://itextsharp.sourceforge.net/book/ch13.html
            fonts.AddFont(new iTextSharp.text.Font(BaseFont.CreateFont(BaseFont.HELVETICA, "", false), 10));
            fonts.AddFont(new iTextSharp.text.Font(BaseFont.CreateFont(BaseFont.COURIER, "", false), 10));
            fonts.AddFont(new iTextSharp.text.Font(BaseFont.CreateFont(BaseFont.SYMBOL, "", false), 10));
            fonts.AddFont(new iTextSharp.text.Font(BaseFont.CreateFont(BaseFont.TIMES_ROMAN, "", false), 10));
            fonts.AddFont(new iTextSharp.text.Font(BaseFont.CreateFont(BaseFont.ZAPFDINGBATS, "", false), 10));

            // Asian CID fonts are offered only when this assembly sits in the application's base
            // directory.
            String assemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iTextAsian.dll");

            if (File.Exists(assemblyPath))
            {
                // Registering the assembly lets BaseFont find the CJK fonts and encodings by name.
                // Each font is then tried separately, so one failure does not stop the others.
                BaseFont.AddToResourceSearch(assemblyPath);

                SafeAddFont("STSong-Light", "UniGB-UCS2-H", false, 10);
                SafeAddFont("MSung-Light", "UniCNS-UCS2-H", false, 10);
                SafeAddFont("HeiseiKakuGo-W5", "UniJIS-UCS2-H", false, 10);
                SafeAddFont("HeiseiKakuGo-W5", "UniJIS-UCS2-HW-H", false, 10);
                SafeAddFont("HYGoThic-Medium", "UniKS-UCS2-H", false, 10);
            }

            // Arial contains a wider range of characters.
            // Check Windows\fonts folder
            String windowsRoot = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // The System folder's parent plus fonts\arial.ttf is the Windows fonts folder.
            // Identity-H exposes all of Arial's glyphs rather than a single-byte code page.
            String unicodeFontPath = Path.Combine(windowsRoot, "..\\fonts\\arial.ttf");
            if (File.Exists(unicodeFontPath))
            {
                fonts.AddFont(new iTextSharp.text.Font(BaseFont.CreateFont(unicodeFontPath, BaseFont.IDENTITY_H, false), 10));
            }

        }

        /// <summary>
        /// Adds one font to fonts, or silently drops it when iText raises DocumentException, so a
        /// missing resource only removes that font from the chain. Other exception types still
        /// propagate.
        /// </summary>
        private void SafeAddFont(String name, String encoding, bool embedded, float size)
        {
            try
            {
                fonts.AddFont(new iTextSharp.text.Font(BaseFont.CreateFont(name, encoding, embedded), size));
            } catch(DocumentException)
            {
                // ignore
            }
        }

        /// <summary>
        /// Renders one page through ImageExporter into memory and wraps the result as an iText
        /// Image. Bilevel pages and lossless mode use TIFF, or PNG under PDF/A, and all other pages
        /// become JPEG at CompressionQuality. Returns null when the page has no image data or
        /// nothing was written.
        /// </summary>
        private Image GetPdfPageImage(PageInfo pageInfo)
        {
            if (pageInfo.ImageDataSize == 0)
            {
                return null;
            }

            ImageExporter imageExporter = new ImageExporter();
            imageExporter.Exporter = Exporter;
            imageExporter.IgnoreProgressReport = true;

            if (pageInfo.ImageDepth == 1 || CompressionQuality == LosslessCompressionQuality)
            {
                if (isPdfAConformant)
                {
                    imageExporter.PageFormat = DocumentPageFormat.Png;
                }
                else
                {
                    imageExporter.PageFormat = DocumentPageFormat.Tiff;
                }

                // Cast to int to make "bpp" and "depth" behave the same
                imageExporter.BitsPerPixel = (pageInfo.ImageDepth == 1) ? 1 : 0;
            }
            else
            {
                imageExporter.PageFormat = DocumentPageFormat.Jpeg;
                imageExporter.CompressionQuality = CompressionQuality;
            }

            // The page is the exporter's only source. Annotations are turned off here because
            // Annotate writes them separately; watermark and redaction settings are passed
            // through.
            imageExporter.Pages = new IImageSource[] { new PageImage(Document, pageInfo) { BlackoutRedactions = BlackoutRedactions, Exporter = Exporter, IncludeAnnotations = false, Watermarks = Watermarks, WatermarkItensity = WatermarkItensity } };

            // The stored image size only sets the initial capacity; the stream grows if the
            // exported image is larger.
            using (MemoryStream imgStream = new MemoryStream(pageInfo.ImageDataSize))
            {
                imageExporter.ExportImages(imgStream);

                if (imgStream.Length == 0)
                {
                    // this may happen if CreateBlankImageOnBadImage is set.
                    return null;
                }

                // Rewind before reading, since ExportImages leaves the position at the end.
                imgStream.Seek(0, SeekOrigin.Begin);

                // TIFF output is read as its first page through TiffImage; PNG and JPEG go through
                // Image.GetInstance.
                if (imageExporter.PageFormat == DocumentPageFormat.Tiff || imageExporter.PageFormat == DocumentPageFormat.TiffFlate)
                {
                    return iTextSharp.text.pdf.codec.TiffImage.GetTiffImage(new RandomAccessFileOrArray(imgStream), 1);
                }

                return iTextSharp.text.Image.GetInstance(imgStream);
            }
        }

        /// <summary>
        /// Maps the enum to a size in points, at 72 per inch. Sizes without an iText constant are
        /// given literally: Quarto 648x792 is 9x11 inches and Statement 396x612 is 5.5x8.5 inches.
        /// Unknown values fall back to Letter.
        /// </summary>
        private static iTextSharp.text.Rectangle GetPageSize(PdfPageSize pageSize)
        {
            switch (pageSize)
            {
                case PdfPageSize.Letter:
                    return PageSize.Letter;
                case PdfPageSize.Legal:
                    return PageSize.Legal;
                case PdfPageSize.Ledger:
                    return PageSize.Ledger;
                case PdfPageSize.Tabloid:
                    return PageSize.Tabloid;
                case PdfPageSize.Halfletter:
                    return PageSize.Halfletter;
                case PdfPageSize.Folio:
                    return PageSize.Flsa;
                case PdfPageSize.Executive:
                    return PageSize.Executive;
                case PdfPageSize.Quarto:
                    return new iTextSharp.text.Rectangle(648.0F, 792.0F);
                case PdfPageSize.USStdFanfold:
                    return new iTextSharp.text.Rectangle(792.0F, 1071.0F);
                case PdfPageSize.SuperB:
                    return new iTextSharp.text.Rectangle(936.0F, 1368.0F);
                case PdfPageSize.USGovtLetter:
                    return new iTextSharp.text.Rectangle(576.0F, 756.0F);

                case PdfPageSize.A0:
                    return PageSize.A0;
                case PdfPageSize.A1:
                    return PageSize.A1;
                case PdfPageSize.A2:
                    return PageSize.A2;
                case PdfPageSize.A3:
                    return PageSize.A3;
                case PdfPageSize.A4:
                    return PageSize.A4;
                case PdfPageSize.A5:
                    return PageSize.A5;
                case PdfPageSize.A6:
                    return PageSize.A6;
                case PdfPageSize.A7:
                    return PageSize.A7;
                case PdfPageSize.A8:
                    return PageSize.A8;
                case PdfPageSize.A9:
                    return PageSize.A9;
                case PdfPageSize.A10:
                    return PageSize.A10;

                case PdfPageSize.B0:
                    return PageSize.B0;
                case PdfPageSize.B1:
                    return PageSize.B1;
                case PdfPageSize.B2:
                    return PageSize.B2;
                case PdfPageSize.B3:
                    return PageSize.B3;
                case PdfPageSize.B4:
                    return PageSize.B4;
                case PdfPageSize.B5:
                    return PageSize.B5;
                case PdfPageSize.B6:
                    return PageSize.B6;
                case PdfPageSize.B7:
                    return PageSize.B7;
                case PdfPageSize.B8:
                    return PageSize.B8;
                case PdfPageSize.B9:
                    return PageSize.B9;
                case PdfPageSize.B10:
                    return PageSize.B10;

                case PdfPageSize.ArchA:
                    return PageSize.ArchA;
                case PdfPageSize.ArchB:
                    return PageSize.ArchB;
                case PdfPageSize.ArchC:
                    return PageSize.ArchC;
                case PdfPageSize.ArchD:
                    return PageSize.ArchD;
                case PdfPageSize.ArchE:
                    return PageSize.ArchE;
                case PdfPageSize.ArchE1:
                    return new iTextSharp.text.Rectangle(2160.0F, 3024.0F);
                case PdfPageSize.JisB4:
                    return new iTextSharp.text.Rectangle(729.0F, 1032.0F);
                case PdfPageSize.JisB5:
                    return new iTextSharp.text.Rectangle(516.0F, 729.9F);
                case PdfPageSize.JisB6:
                    return new iTextSharp.text.Rectangle(363.0F, 516.0F);
                case PdfPageSize.F4:
                    return new iTextSharp.text.Rectangle(595.0F, 935.0F);
                case PdfPageSize.Statement:
                    return new iTextSharp.text.Rectangle(396.0F, 612.0F);

                default:
                    return PageSize.Letter;
            }

        }

        private static readonly Regex reDocWithExt = new Regex(@".\.[A-Za-z0-9]{1,4}$", RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Typesets a text-only page. Lines are optionally redacted and grouped into
        /// MultiColumnText blocks, and a new block starts whenever a line's run direction differs
        /// from the current one. That way left-to-right and right-to-left runs each get a column
        /// with the matching direction. Blank lines end the current paragraph, and a page without
        /// text data writes nothing.
        /// </summary>
        private void WritePageText(PageInfo pageInfo, Document pdfDocument)
        {
            if (pageInfo.TextDataSize == 0)
            {
                return;
            }

            List<RedactedRange> redactedRanges = null;
            if (BlackoutRedactions)
            {
                // get redaction positions
                var annotationList = pageInfo.GetAnnotations().ToList();
                Exporter.FilterOutAnnotation(annotationList);
                redactedRanges = TextExporter.GetRedactedPositions(annotationList);
            }
            // Offset of the current line within the page text, used to match redacted ranges. Each
            // line counts its length plus 2 for the terminator, so after "ab" the line "cde"
            // covers offsets 4 to 6.
            int numCharsSoFar = 0;

            using (StreamReader textStream = pageInfo.ReadTextPagePart())
            {
                MultiColumnText mc = null;
                Paragraph column = new Paragraph { Alignment = Element.ALIGN_LEFT };

                // Equals neither run direction constant, so the first line always opens a block;
                // GetRunDirection treats it as a right-to-left default.
                int direction = -1;

                while (!textStream.EndOfStream)
                {
                    string line = textStream.ReadLine();

                    // Taken before redaction, so offsets follow the original line lengths even if
                    // the redacted line is a different length.
                    int updatedCharCount = line.Length + 2;
                    if (BlackoutRedactions && redactedRanges.Count > 0 && line.Length > 0)
                    {
                        line = TextExporter.GetRedactedString(redactedRanges, line, numCharsSoFar, numCharsSoFar + line.Length - 1, RedactionCharacter);
                    }
                    numCharsSoFar += updatedCharCount;

                    int runDirection = GetRunDirection(line, direction);
                    // A direction change adds the finished block to the document. RTL columns are
                    // inset 72 pt and LTR columns 48 pt from each edge of the paper width, so on
                    // Letter (612 pt) LTR spans 48 to 564 and RTL spans 72 to 540.
                    if (direction != runDirection)
                    {
                        if (mc != null)
                        {
                            pdfDocument.Add(mc);
                        }

                        mc = new MultiColumnText();
                        if (runDirection == PdfWriter.RUN_DIRECTION_RTL)
                        {
                            mc.AddSimpleColumn(72.0F, GetPageSize(PdfPageSize).Width - 72.0F);
                        }
                        else
                        {
                            mc.AddSimpleColumn(48.0F, GetPageSize(PdfPageSize).Width - 48.0F);
                        }
                        mc.RunDirection = runDirection;

                        direction = runDirection;
                    }

                    // An empty line adds a bare newline and closes the paragraph into the current
                    // block. Other lines accumulate in the open paragraph.
                    if (string.IsNullOrEmpty(line))
                    {
                        column.Add(GetPhase(line));
                        mc.AddElement(column);
                        column = new Paragraph { Alignment = Element.ALIGN_LEFT };
                    }
                    else
                    {
                        column.Add(GetPhase(line));
                    }
                }

                // Lines after the last blank line are still open in column; they are added here
                // with the current block.
                if (column.Count > 0)
                {
                    mc.AddElement(column);
                    pdfDocument.Add(mc);
                }
            }

        }

        /// <summary>
        /// Turns a line into a Phrase with a trailing newline; a null line yields just the newline.
        /// Under PDF/A, which requires every font to be embedded, the embedded selector is used,
        /// and the system chain otherwise.
        /// </summary>
        private Phrase GetPhase(string line)
        {
            String str = (line == null) ? "\n" : line + "\n";
            if (!isPdfAConformant)
            {
                return fonts.Process(str);
            }

            return emFonts.ProcessEmbedded(str);
        }

        /// <summary>
        /// Writes the page's annotations after Exporter filters them. They are sorted by ascending
        /// ZOrder, with ties ordered by DSUtil's left-top position value. Each type goes to its own
        /// PdfAnnotater overload: bitmap and stamp also receive the page rotation, and highlight
        /// the coordinates and writer. Types not listed in the switch are skipped.
        /// </summary>
        private void Annotate(PageInfo pageInfo, LfCoordinates coords, PdfWriter pdfWriter, EmbeddedFontSelector fonts, bool includeRedacted)
        {
            PdfAnnotater annotater = new PdfAnnotater(coords, pdfWriter, fonts, includeRedacted);
            annotater.Exporter = Exporter;
            var annotationList = pageInfo.GetAnnotations().ToList();
            Exporter.FilterOutAnnotation(annotationList);
            annotationList.Sort(
                delegate(AnnotationBase ann1, AnnotationBase ann2)
                {
                    if (ann1.ZOrder == ann2.ZOrder)
                    {
                        return DSUtil.GetAnnotationLeftTopPosition(ann1) - DSUtil.GetAnnotationLeftTopPosition(ann2);
                    }
                    return ann1.ZOrder - ann2.ZOrder;
                }
            );

            foreach (AnnotationBase annotation in annotationList)
            {
                switch (annotation.AnnotationType)
                {
                    case AnnotationType.Attachment:
                        annotater.WriteAnnotation((AttachmentAnnotation)annotation);
                        break;
                    case AnnotationType.Bitmap:
                        annotater.WriteAnnotation((BitmapAnnotation)annotation, pageInfo.ImageRotationAngle);
                        break;
                    case AnnotationType.Callout:
                        annotater.WriteAnnotation((CalloutAnnotation)annotation);
                        break;
                    case AnnotationType.Highlight:
                        annotater.WriteAnnotation((HighlightAnnotation)annotation, coords, pdfWriter);
                        break;
                    case AnnotationType.Line:
                        annotater.WriteAnnotation((LineAnnotation)annotation);
                        break;
                    case AnnotationType.Note:
                        annotater.WriteAnnotation((NoteAnnotation)annotation);
                        break;
                    case AnnotationType.Polyline:
                        annotater.WriteAnnotation((PolylineAnnotation)annotation);
                        break;
                    case AnnotationType.Rectangle:
                        annotater.WriteAnnotation((RectangleAnnotation)annotation);
                        break;
                    case AnnotationType.Redaction:
                        // Skipped when BlackoutRedactions is on, because Export passes its inverse
                        // as includeRedacted.
                        if (includeRedacted)
                        {
                            annotater.WriteAnnotation((RedactionAnnotation)annotation);
                        }
                        break;
                    case AnnotationType.Stamp:
                        annotater.WriteAnnotation((StampAnnotation)annotation, pageInfo.ImageRotationAngle);
                        break;
                    case AnnotationType.Strikeout:
                        annotater.WriteAnnotation((StrikeoutAnnotation)annotation);
                        break;
                    case AnnotationType.TextBox:
                        annotater.WriteAnnotation((TextBoxAnnotation)annotation);
                        break;
                    case AnnotationType.Underline:
                        annotater.WriteAnnotation((UnderlineAnnotation)annotation);
                        break;
                    case AnnotationType.FreeHand:
                        annotater.WriteAnnotation((FreeHandAnnotation)annotation);
                        break;
                }
            }

        }

        /// <summary>
        /// Converts between iText's run direction ints and WPF FlowDirection. The previous
        /// direction is the default handed to DSUtil.GetTextDirection, and any defDirection other
        /// than LTR, including -1, is passed as RightToLeft. Any result other than LeftToRight
        /// becomes RTL.
        /// </summary>
        private static int GetRunDirection(string line, int defDirection)
        {
            FlowDirection textDirection = (defDirection == PdfWriter.RUN_DIRECTION_LTR) ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            textDirection = DSUtil.GetTextDirection(line, textDirection);
            if (textDirection != FlowDirection.LeftToRight)
            {
                return PdfWriter.RUN_DIRECTION_RTL;
            }

            return PdfWriter.RUN_DIRECTION_LTR;
        }

        /// <summary>
        /// Lays an invisible text layer over an image page so its words can be found and selected.
        /// Word rectangles from the Locations part are reoriented by ProcessLocations and converted
        /// from pixels to points. The n-th word of the text is then drawn in the n-th rectangle,
        /// stretched horizontally to fill it. Pages missing text or locations get no layer.
        /// </summary>
        private void WritePageOcrText(PageInfo pageInfo, Image pageImage, PdfWriter pdfWriter)
        {
            if (pageInfo.TextDataSize == 0 || pageInfo.LocationsDataSize == 0)
            {
                return;
            }

            List<RedactedRange> redactedRanges = null;
            if (BlackoutRedactions)
            {
                // get redaction positions
                var annotationList = pageInfo.GetAnnotations().ToList();
                Exporter.FilterOutAnnotation(annotationList);
                redactedRanges = TextExporter.GetRedactedPositions(annotationList);
            }

            LfRectangle[] locations;

            using (var pageLocations = pageInfo.ReadPagePart(PagePart.Locations))
            using (WordLocationsReader reader = new WordLocationsReader(pageLocations))
            {
                // The rectangle count is the stream length divided by 8, so anything shorter than
                // 8 bytes holds no rectangle.
                if (pageLocations.Length < 8)
                {
                    // no words
                    return;
                }

                locations = new LfRectangle[pageLocations.Length / 8];
                reader.Read(locations, 0, locations.Length);
            }

            ProcessLocations(locations, pageInfo);

            // Pixels to points is 72 / DPI: at 300 dpi one pixel is 0.24 pt, so a 100-pixel-wide
            // word spans 24 pt.
            float scaleX = 72.0F / pageImage.DpiX;
            float scaleY = 72.0F / pageImage.DpiY;

            PdfContentByte pdfContentByte = pdfWriter.DirectContent;
            // EndText sits in finally so the text object stays closed even if a word throws. The
            // invisible mode keeps glyphs out of sight but extractable.
            pdfContentByte.BeginText();
            try
            {
                // no-op fill color
                pdfContentByte.SetTextRenderingMode(PdfContentByte.TEXT_RENDER_MODE_INVISIBLE);

                using (StreamReader textReader = pageInfo.ReadTextPagePart())
                using (WordsReader wordsReader = new WordsReader(textReader))
                {
                    int locationsCount;
                    PageTextWord pageWord = default(PageTextWord);
                    // Words and rectangles are paired by index, and the loop stops at whichever
                    // runs out first, so words beyond the last rectangle are not drawn.
                    for (locationsCount = 0; (!wordsReader.EndOfStream) && (locationsCount < locations.Length); ++locationsCount)
                    {
                        if (!wordsReader.Read(out pageWord))
                        {
                            break;
                        }

                        if (pageWord != null && !string.IsNullOrEmpty(pageWord.Text))
                        {
                            var lfPhrase = isPdfAConformant ? emFonts.ProcessEmbedded(pageWord.Text) : fonts.Process(pageWord.Text);
                            Font providedFont;
                            // An empty phrase means no selector font covered the word, so Arial
                            // Unicode from the Windows fonts folder is used, embedded under PDF/A.
                            if (lfPhrase.Chunks.Count == 0)
                            {
                                providedFont = GetDefaultFont(isPdfAConformant);
                                lfPhrase.Add(new Chunk(pageWord.Text, providedFont));
                            }
                            else
                            {
                                providedFont = ((Chunk)lfPhrase.Chunks[0]).Font;
                            }
                            Debug.Assert(providedFont.BaseFont != null || providedFont.GetCalculatedBaseFont(true) != null);
                            // Uses the font's own BaseFont when set, otherwise the one iText
                            // calculates for it.
                            BaseFont baseFont = providedFont.BaseFont ?? providedFont.GetCalculatedBaseFont(true);

                            var wordRect = new iTextSharp.text.Rectangle(locations[locationsCount].Left * scaleX, locations[locationsCount].Top * scaleY, locations[locationsCount].Right * scaleX, locations[locationsCount].Bottom * scaleY);
                            // The cast truncates, so a 9.8 pt tall word is set at 9 pt.
                            int wordHeight = Math.Max((int)wordRect.Height, 1);    // if the fonts size is 0 then Adobe can't select the text

                            pdfContentByte.SetFontAndSize(baseFont, wordHeight);

                            // GetWidth is in thousandths of the font size, so this is the word's
                            // natural width in thousandths of a point at wordRect.Height.
                            float wordWidth = baseFont.GetWidth(pageWord.Text) * wordRect.Height;

                            // iText's Bottom of wordRect is the word's top in image space, so
                            // subtracting the height and that value from the page height gives its
                            // lower edge in PDF's bottom-up space. With a 792 pt page, a word top
                            // of 100 pt and a height of 10 pt, the baseline is at 682 pt.
                            pdfContentByte.SetTextMatrix(wordRect.Left, pdfWriter.PageSize.Height - wordRect.Height - wordRect.Bottom);

                            // Percentage that stretches the natural width to the rectangle. A word
                            // of 500 units at 10 pt is 5 pt wide, so a 20 pt rectangle gives
                            // 20*100/5000 = 0.4, which becomes 400 after the factor of 1000.
                            float textWidthScale = ((wordRect.Width) * 100) / wordWidth;
                            pdfContentByte.SetHorizontalScaling(1000 * textWidthScale);

                            if (BlackoutRedactions && redactedRanges.Count > 0)
                            {
                                // Redaction runs after measuring, so the replacement text is
                                // scaled by the original word's width.
                                pageWord.Text = TextExporter.GetRedactedString(redactedRanges, pageWord.Text, pageWord.StartPosition, pageWord.EndPosition, RedactionCharacter);
                            }
                            // The filtered trailing delimiter keeps words apart in extracted text.
                            pdfContentByte.ShowText(pageWord.Text + FilterDelimiters(pageWord.TrailingDelimiter));
                        }
                    }
                }
            }
            finally
            {
                pdfContentByte.EndText();
            }
        }

        /// <summary>
        /// Fallback for words that no selector font can render: Arial Unicode from the Windows
        /// fonts folder, embedded only when asked. The 12 pt size does not matter in
        /// WritePageOcrText, which sets the size itself.
        /// </summary>
        static private Font GetDefaultFont(bool embedded)
        {
            string windowsRoot = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string unicodeFontPath = Path.Combine(windowsRoot, "..\\fonts\\arialuni.ttf");
            BaseFont baseFont = BaseFont.CreateFont(unicodeFontPath, BaseFont.IDENTITY_H, embedded);
            return new Font(baseFont, 12f);
        }

        /// <summary>
        /// Starts with no permissions and grants each one whose Restrict flag is clear. Degraded
        /// printing is also granted whenever full printing is allowed, so RestrictDegradedPrinting
        /// only takes effect together with RestrictPrinting. For example, options with only
        /// RestrictCopying set yield every permission except AllowCopy.
        /// </summary>
        static private int GetPermission(PdfExportOptions options)
        {
            int perm = 0;

            if ((options & PdfExportOptions.RestrictCopying) == 0)
            {
                perm |= PdfWriter.AllowCopy;
            }

            if ((options & PdfExportOptions.RestrictDegradedPrinting) == 0)
            {
                perm |= PdfWriter.ALLOW_DEGRADED_PRINTING;
            }

            if ((options & PdfExportOptions.RestrictDocumentAssembly) == 0)
            {
                perm |= PdfWriter.ALLOW_ASSEMBLY;
            }

            if ((options & PdfExportOptions.RestrictFillIn) == 0)
            {
                perm |= PdfWriter.ALLOW_FILL_IN;
            }

            if ((options & PdfExportOptions.RestrictModifyAnnotations) == 0)
            {
                perm |= PdfWriter.ALLOW_MODIFY_ANNOTATIONS;
            }

            if ((options & PdfExportOptions.RestrictModifyContents) == 0)
            {
                perm |= PdfWriter.ALLOW_MODIFY_CONTENTS;
            }

            if ((options & PdfExportOptions.RestrictPrinting) == 0)
            {
                perm |= PdfWriter.ALLOW_PRINTING | PdfWriter.ALLOW_DEGRADED_PRINTING;
            }

            if ((options & PdfExportOptions.RestrictScreenReaders) == 0)
            {
                perm |= PdfWriter.ALLOW_SCREENREADERS;
            }
            
            return perm;
        }

        /// <summary>
        /// The image location coodinates are the coordinates of the original image. This
        /// function will orient the locations by the page's orientation so that the
        /// the coordinates can then be easily used on a screen.
        /// </summary>
        private static void ProcessLocations(LfRectangle[] locations, PageInfo page)
        {
            var imageSize = new LfSize(page.ImageWidth, page.ImageHeight);

            // adjust Y values for scaling -- assume X is constant and Y is adjusted
            float yScale = 1.0F;
            // When the resolutions differ and neither is zero, Y and Height are scaled by Y dpi
            // over X dpi and truncated to int. At 200x100 dpi, yScale is 0.5, so Y 400 and Height
            // 40 become 200 and 20.
            if ((page.ImageXResolution != page.ImageYResolution) && page.ImageXResolution != 0 && page.ImageYResolution != 0)
            {
                yScale = (float)page.ImageYResolution / (float)page.ImageXResolution;
            }

            for (int i = 0; i < locations.Length; ++i)
            {
                locations[i].Y = (int)(yScale * locations[i].Y);
                locations[i].Height = (int)(yScale * locations[i].Height);

                // adjust for rotation
                switch (page.ImageRotation)
                {
                    // Quarter turn clockwise: new Y is the old X, new X is the image height minus
                    // the old bottom, and width and height swap. With image height 1000, a word at
                    // X 100, Y 200, 50 wide and 20 high (bottom 220) becomes X 780, Y 100, 20 wide
                    // and 50 high.
                    case PageRotation.Clockwise:
                        {
                            int temp = locations[i].Bottom;
                            locations[i].Y = locations[i].X;
                            locations[i].X = imageSize.Height - temp;
                            temp = locations[i].Width;
                            locations[i].Width = locations[i].Height;
                            locations[i].Height = temp;
                        }
                        break;
                    case PageRotation.UpsideDown:
                        {
                            // Half turn: both axes are mirrored against the image size, and width
                            // and height are unchanged.
                            locations[i].X = imageSize.Width - locations[i].Right;
                            locations[i].Y = imageSize.Height - locations[i].Bottom;
                        }
                        break;
                    case PageRotation.Counterclockwise:
                        {
                            // Quarter turn counterclockwise: new X is the old Y, new Y is the
                            // image width minus the old right edge, and width and height swap.
                            int temp = locations[i].Right;
                            locations[i].X = locations[i].Y;
                            locations[i].Y = imageSize.Width - temp;
                            temp = locations[i].Width;
                            locations[i].Width = locations[i].Height;
                            locations[i].Height = temp;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Make sure the delimiter is safe to use.
        /// No control characters, do not use space in case the delimiter is all spaces.
        /// </summary>
        /// <param name="delimiter"></param>
        /// <returns></returns>
        private static String FilterDelimiters(String delimiter)
        {
            // Copies characters up to the first control or non-space whitespace character, and
            // returns empty when only spaces were copied. ", \r\n" gives ", ", "  " gives "", and
            // "\tx" gives "" because the tab stops copying at once.
            StringBuilder delim = new StringBuilder();
            bool hasGoodChar = false;
            foreach (char c in delimiter)
            {
                if ((Char.IsWhiteSpace(c) && c != ' ') || Char.IsControl(c)) // XML valid characters (#x20 | #x9 | #xD | #xA)            
                {
                    break;
                }
                if (c != ' ')
                {
                    hasGoodChar = true;
                }
                delim.Append(c);
            }
            if (!hasGoodChar)
            {
                return "";
            }

            return delim.ToString();
        }
    }
}

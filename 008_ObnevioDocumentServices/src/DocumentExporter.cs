using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Obnevio.DocumentServices.Properties;
using Obnevio.Imaging;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// Exports documents, document pages and other document contents, and document attachments.
    /// </summary>
    public class DocumentExporter : MarshalByRefObject
    {
        // const variables
        private const uint LOCALE_USER_DEFAULT = 1024;

        // 16MB
        private const int MEMORY_LIMIT = (16 * 1024 * 1024);

        private static readonly Regex badFileNames = new Regex("^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\..*)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex badFileChars = new Regex(@"[?:\\/*""<>|]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private char replaceChar = 'X';

        private DocumentPageFormat format;

        private int bpp;

        private int rotationAngle;

        private int scaleFactor;

        /// <summary>
        /// Constructor.
        /// </summary>
        public DocumentExporter()
        {
            format = DocumentPageFormat.Tiff;
            TextEncoding = Encoding.UTF8;
            // 10000 means 100%, one hundredth of a percent per unit, the same scale the
            // ScaleFactor setter checks.
            scaleFactor = 10000;
            // The default PDF page size follows the user's Windows locale when the exporter is
            // constructed.
            PdfPageSize = GetDefaultPageSize();
        }

        /// <summary>
        /// Event when an error condition occurs while exporting a document.
        /// </summary>
        public event ChecksumMismatchEventHandler ChecksumMismatched
        {
            // Adds a handler without locking: it retries the CompareExchange until no concurrent
            // add or remove has replaced the delegate between the read and the swap.
            add
            {
                ChecksumMismatchEventHandler handler = checksumMismatched;
                ChecksumMismatchEventHandler prev;
                do
                {
                    prev = handler;
                    ChecksumMismatchEventHandler next = (ChecksumMismatchEventHandler)Delegate.Combine(prev, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref checksumMismatched, next, prev);
                } while (handler != prev);
            }

            // Removes a handler with the same lock-free retry loop as add.
            remove
            {
                ChecksumMismatchEventHandler handler = checksumMismatched;
                ChecksumMismatchEventHandler prev;
                do
                {
                    prev = handler;
                    ChecksumMismatchEventHandler next = (ChecksumMismatchEventHandler)Delegate.Remove(prev, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref checksumMismatched, next, prev);
                } while (handler != prev);
            }
        }

        private ChecksumMismatchEventHandler checksumMismatched;

        /// <summary>
        /// Event when a page is exported.
        /// </summary>
        public event PageExportedEventHandler PageExported
        {
            // Adds a handler with the same lock-free retry loop as ChecksumMismatched.
            add
            {
                PageExportedEventHandler handler = pageExported;
                PageExportedEventHandler prev;
                do
                {
                    prev = handler;
                    PageExportedEventHandler next = (PageExportedEventHandler)Delegate.Combine(prev, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref pageExported, next, prev);
                } while (handler != prev);
            }

            remove
            {
                PageExportedEventHandler handler = pageExported;
                PageExportedEventHandler prev;
                do
                {
                    prev = handler;
                    PageExportedEventHandler next = (PageExportedEventHandler)Delegate.Remove(prev, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref pageExported, next, prev);
                } while (handler != prev);
            }
        }

        private PageExportedEventHandler pageExported;

        /// <summary>
        /// Transforms a string into a valid file name.
        /// <para>The invalid characters '? : \ / * "' &lt; '&gt;' will be replaced by '_'.
        /// In addition, the keywords 'CON', 'PRN', 'AUX', 'NUL', 'COM1', 'COM2' ... 'COM9',
        /// 'LPT1', 'LPT2' ... 'LPT9' will be prefixed with an underscore.</para>
        /// </summary>
        /// <param name="input">String representation of the input.</param>
        /// <remarks>A new String containing the transformed input.</remarks>
        public static string MapStringToFileName(string input)
        {
            return MapStringToFileName(input, '_');
        }

        /// <summary>
        /// Transforms a string into a valid file name.
        /// <para>The invalid characters '? : \ / * "' &lt; '&gt;' will be replaced by '<paramref name="replacement"/>'.
        /// In addition, the keywords 'CON', 'PRN', 'AUX', 'NUL', 'COM1', 'COM2' ... 'COM9',
        /// 'LPT1', 'LPT2' ... 'LPT9' will be prefixed with the replacement character.</para>
        /// </summary>
        /// <param name="input">String representation of the input.</param>
        /// <param name="replacement">Replacement character for all invalid characters.</param>
        /// <remarks>A new String containing the transformed input.</remarks>
        public static string MapStringToFileName(string input, char replacement)
        {
            if (input == null)
            {
                throw new System.ArgumentNullException("input");
            }
            // A reserved device name, with or without an extension, is prefixed rather than
            // replaced. For example "con.txt" with '_' becomes "_con.txt". The match ignores case.
            if (badFileNames.IsMatch(input))
            {
                input = replacement + input;
            }
            // Replaces each character in ? : \ / * " < > | with the replacement character. For
            // example "a/b:c" becomes "a_b_c".
            return badFileChars.Replace(input, replacement.ToString());
        }

        /// <summary>
        /// Gets or sets the format for exporting document page.
        /// <para>The default value is <see cref="Obnevio.DocumentServices.DocumentPageFormat.Tiff"/>.</para>
        /// </summary>
        public DocumentPageFormat PageFormat
        {
            get
            {
                return format;
            }
            set
            {
                format = value;
                // Changing the format keeps a previously set bit depth only when the new format
                // supports it. Otherwise the bit depth falls back to 0, which means the original
                // depth, and no exception is thrown. For example, 32 bpp followed by PageFormat =
                // Jpeg resets BitsPerPixel to 0.
                if (bpp != 0)
                {
                    bool invalid = false;
                    switch (format)
                    {
                        case DocumentPageFormat.Jpeg:
                        case DocumentPageFormat.TiffJpeg:
                            invalid = bpp != 8 && bpp != 24;
                            break;
                        case DocumentPageFormat.JpegXR:
                            invalid = bpp != 8 && bpp != 24 && bpp != 32;
                            break;
                        // Unlike the BitsPerPixel setter, this check accepts any depth up to 8, so
                        // a stored 1, 4 or 8 is kept when switching to Gif.
                        case DocumentPageFormat.Gif:
                            invalid = bpp > 8;
                            break;
                        case DocumentPageFormat.Tiff:
                        case DocumentPageFormat.Pcx:
                            invalid = bpp != 1 && bpp != 8 && bpp != 24;
                            break;
                        case DocumentPageFormat.Png:
                        case DocumentPageFormat.Bmp:
                            invalid = bpp != 1 && bpp != 4 && bpp != 8 && bpp != 24 && bpp != 32;
                            break;
                        default:
                            invalid = bpp != 1 && bpp != 8 && bpp != 24 && bpp != 32;
                            break;
                    }
                    if (invalid)
                    {
                        bpp = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the number of bits per pixel of the exported pages.
        /// <para> This property applies only to exporting images and PDF documents.
        /// Has no effect when exporting electronic documents and document pages in other formats.
        /// Set this property to zero to export documents and pages in their original bit depth.</para>
        /// <para> If the <see cref="PageFormat"/> has already been set, then exception will be thrown if the value is out of range.</para>
        /// <para> To check whether the format supports multiple bit-depths, check whether the value of this properties is
        /// non-zero. If the value is zero, then the format only supports one bit-depth. </para>
        /// <list type="table">
        /// <item>
        /// <term><see cref="Obnevio.DocumentServices.DocumentPageFormat.CalsTiff"/></term>
        /// <description>1 bit per pixel</description>
        /// </item>
        /// <item>
        /// <term><see cref="Obnevio.DocumentServices.DocumentPageFormat.Png"/></term>
        /// <description>1, 4, 8, 24, 32 bits per pixel</description>
        /// </item>
        /// <item>
        /// <term><see cref="Obnevio.DocumentServices.DocumentPageFormat.Bmp"/></term>
        /// <description>1, 4, 8, 24, 32 bits per pixel</description>
        /// </item>
        /// <item>
        /// <term><see cref="Obnevio.DocumentServices.DocumentPageFormat.Tiff"/></term>
        /// <description>1, 8, 24 bits per pixel</description>
        /// </item>
        /// <item>
        /// <term><see cref="Obnevio.DocumentServices.DocumentPageFormat.TiffJpeg"/></term>
        /// <description>8, 24 bits per pixel</description>
        /// </item>
        /// <item>
        /// <term><see cref="Obnevio.DocumentServices.DocumentPageFormat.Jpeg"/></term>
        /// <description>8, 24 bits per pixel</description>
        /// </item>
        /// <item>
        /// <term><see cref="Obnevio.DocumentServices.DocumentPageFormat.JpegXR"/></term>
        /// <description>8, 24, 32 bits per pixel</description>
        /// </item>
        /// <item>
        /// <term><see cref="Obnevio.DocumentServices.DocumentPageFormat.Pcx"/></term>
        /// <description>1, 8, 24 bits per pixel</description>
        /// </item>
        /// <item>
        /// <term><see cref="Obnevio.DocumentServices.DocumentPageFormat.Gif"/></term>
        /// <description>1, 4, 8 bits per pixel</description>
        /// </item>
        /// <item>
        /// <term><see cref="Obnevio.DocumentServices.DocumentPageFormat.Text"/></term>
        /// <description>Not image. Bit depth setting has no effect.</description>
        /// </item>
        /// </list>
        /// </summary>
        public int BitsPerPixel
        {
            get
            {
                return bpp;
            }
            set
            {
                // Zero always succeeds, whatever the format, and selects the original bit depth.
                if (value == 0)
                {
                    bpp = 0;
                    return;
                }
                bool valid;
                // The check uses the current PageFormat. To set a depth the current format does
                // not support, set PageFormat first.
                switch (PageFormat)
                {
                    case DocumentPageFormat.Jpeg:
                    case DocumentPageFormat.TiffJpeg:
                        valid = value == 8 || value == 24;
                        break;
                    case DocumentPageFormat.JpegXR:
                        valid = value == 8 || value == 24 || value == 32;
                        break;
                    case DocumentPageFormat.Pcx:
                        valid = value == 1 || value == 8 || value == 24;
                        break;
                    case DocumentPageFormat.Gif:
                        valid = value == 1 || value == 4 || value == 8;
                        break;
                    case DocumentPageFormat.Png:
                    case DocumentPageFormat.Bmp:
                        valid = value == 1 || value == 4 || value == 8 || value == 24 || value == 32;
                        break;
                    // Tiff, CalsTiff and any other format not listed also accept 32 here, even
                    // though the PageFormat setter clears 32 for Tiff and Pcx.
                    default:
                        valid = value == 1 || value == 8 || value == 24 || value == 32;
                        break;
                }
                if (!valid)
                {
                    throw new ArgumentOutOfRangeException("value", "The BitsPerPixel value is out of range.");
                }
                bpp = value;
            }
        }

        /// <summary>
        /// Gets or sets the compression quality for encoding JPEG, JPEGXR, and TIFF/JPEG image types.
        /// <para>The value must be in the range 0 and 100. Higher values indicate better image quality, while
        /// lower values produce smaller image. The default value is 100.</para>
        /// <para>This property has no effect when the export format is not 
        /// <see cref="Obnevio.DocumentServices.DocumentPageFormat.JpegXR"/>, <see cref="Obnevio.DocumentServices.DocumentPageFormat.Jpeg"/> or
        /// <see cref="Obnevio.DocumentServices.DocumentPageFormat.TiffJpeg"/>.</para>
        /// </summary>
        public int CompressionQuality
        {
            get
            {
                return compressionQuality;
            }
            set
            {
                if (value < 0 || value > 100)
                {
                    throw new System.ArgumentOutOfRangeException("value", "The CompressionLevel property must be in the range 0-100.");
                }
                compressionQuality = value;
            }
        }

        /// <summary>
        /// Gets or sets the page size for PDF document that Obnevio creates when exporting document as PDF.
        /// </summary>
        public PdfPageSize PdfPageSize { get; set; }

        /// <summary>
        /// Gets or sets the character encoding used for exporting documents as text document.
        /// <para>The default value is UTF8 encoding.</para>
        /// </summary>
        public Encoding TextEncoding { get; set; }

        /// <summary>
        /// Gets or sets whether to include page annotations from text, image, and electronic documents.
        /// <para>This parameter does not apply to PDF format.</para>
        /// </summary>
        public bool IncludeAnnotations { get; set; }

        /// <summary>
        /// Gets or sets the annotation types to be filtered out during annotation merge.
        /// <para>If <see cref="IncludeAnnotations"/> is <c>false</c>, then this property has no meaning.</para>
        /// </summary>
        public AnnotationType[] ExcludedAnnotationTypes
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether to blackout the redaction annotations.
        /// <para>This parameter does not apply to PDF format.</para>
        /// </summary>
        public bool BlackoutRedactions { get; set; }

        /// <summary>
        /// Gets or sets the replace character for redactions when redaction are not being blacked out.
        /// <para>This characters replaces each non-whitespace character in the redacted region.</para>
        /// <para>The default value is 'X'.</para>
        /// </summary>
        public char RedactionCharacter
        {
            get
            {
                return replaceChar;
            }
            set
            {
                replaceChar = value;
            }
        }

        /// <summary>
        /// Gets or sets the crop region expressed in percentages of the page size.
        /// <para>This property is ignored when the value is null.</para>
        /// </summary>
        public LfRectangle CropRectangle
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the rotation angle of the exported page in 1/100 degrees.
        /// </summary>
        public int RotationAngle
        {
            get
            {
                return rotationAngle;
            }
            set
            {
                // The angle is in hundredths of a degree, so 9000 means 90° and 35999 means
                // 359.99°.
                if (value < 0 || value > 35999)
                {
                    throw new System.ArgumentOutOfRangeException("value", "RotationAngle must be between 0 and 35999.");
                }
                rotationAngle = value;
            }
        }

        /// <summary>
        /// Gets or sets the scale factor of the exported page.
        /// <para>Valid scale values are in the range 100-160000, which correspond to percentages of 1% to 1600%. If this
        /// property is set to zero, scale is ignored. The default value is 10000, which represents 100% scale.</para>
        /// </summary>
        public int ScaleFactor
        {
            get
            {
                return scaleFactor;
            }
            set
            {
                // 100 means 1% and 160000 means 1600%. Zero is rejected here, although the
                // documentation describes it as ignoring scale.
                if (value < 100 || value > 160000)
                {
                    throw new System.ArgumentOutOfRangeException("value", "ScaleFactor must be between 100 and 160000.");
                }
                scaleFactor = value;
            }
        }

        private List<WatermarkSpecification> watermarks = new List<WatermarkSpecification>();

        /// <summary>
        /// Gets or sets the specifications for watermarking the exported pages or documents.
        /// <para>The watermarks will only be exported when exporting to PDF.</para>
        /// </summary>
        public IList<WatermarkSpecification> Watermarks
        {
            get
            {
                return watermarks;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                // Assigning a different list stores a copy, so later changes to the caller's list
                // have no effect. Assigning the list returned by the getter leaves it unchanged.
                if (value != watermarks)
                {
                    watermarks = new List<WatermarkSpecification>(value);
                }
            }
        }

        private int watermarkIntensity = 20;

        /// <summary>
        /// Gets or sets the intensity or opaqueness between 0% and 100% of the watermark
        /// to be applied when exporting to PDF. Default is 20.
        /// </summary>
        public int WatermarkItensity
        {
            get
            {
                return watermarkIntensity;
            }
            set
            {
                if (value < 0 || value > 100)
                {
                    throw new System.ArgumentOutOfRangeException("value", "WatermarkIntensity must be between 0 and 100");
                }
                watermarkIntensity = value;
            }
        }

        /// <summary>
        /// Gets or sets the sender passed to event.
        /// <para>This object is intended to be a UI object. It will be the
        /// sender object of every <see cref="ChecksumMismatched"/> and <see cref="PageExported"/> events.</para>
        /// </summary>
        public object EventSender
        {
            get
            {
                // Never returns null. Whenever no sender has been set, the exporter itself is
                // used.
                return sender ?? this;
            }
            set
            {
                // Assigning null resets the sender to this exporter.
                sender = value == null ? this : value;
            }
        }

        private int compressionQuality = 100;

        private object sender = null;

        #region Thumbnail Export

        /// <summary>
        /// Exports a thumbnail from a document at the specified path.
        /// </summary>
        /// <param name="document">The source document.</param>
        /// <param name="pageNumber">The page number for the thumbnail to export.</param>
        /// <param name="outputPath">File path where the page will be exported.</param>
        public void ExportThumbnail(IDocumentContents document, int pageNumber, string outputPath)
        {
            if (outputPath == null)
            {
                throw new ArgumentNullException("outputPath");
            }
            // The upper bound is checked against Int32.MaxValue - 1, not the document's page
            // count, so an out-of-range page number is only caught later, if at all.
            if (pageNumber < 1 || pageNumber > System.Int32.MaxValue - 1)
            {
                throw new ArgumentOutOfRangeException("pageNumber");
            }
            ExportThumbnails(document, new PageSet(new int[] { pageNumber }), outputPath);
        }

        /// <summary>
        /// Exports a thumbnail from a document to the specified output stream.
        /// </summary>
        /// <param name="document">The source document.</param>
        /// <param name="pageNumber">The page number for the thumbnail to export.</param>
        /// <param name="outputStream">The destination stream to write to.</param>
        public void ExportThumbnail(IDocumentContents document, int pageNumber, Stream outputStream)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }
            if (pageNumber < 1 || pageNumber > System.Int32.MaxValue - 1)
            {
                throw new ArgumentOutOfRangeException("pageNumber");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            ExportThumbnails(document, new PageSet(new int[] { pageNumber }), outputStream);
        }

        /// <summary>
        /// Exports thumbnails from a document at the specified path.
        /// </summary>
        /// <param name="document">The source document.</param>
        /// <param name="pages">The page sequence defining the pages to export.</param>
        /// <param name="outputPath">File path where the page will be exported.</param>
        public void ExportThumbnails(IDocumentContents document, PageSet pages, string outputPath)
        {
            if (outputPath == null)
            {
                throw new ArgumentNullException("outputPath");
            }
            if (pages == null)
            {
                throw new ArgumentNullException("pages");
            }
            // An empty PageSet is rejected before the output file is created, so no empty file is
            // left behind.
            if (pages.GetTotalPageCount() == 0)
            {
                throw new System.ArgumentException("PageSet does not contain any page.", "pages");
            }
            // FileMode.Create truncates any existing file at outputPath.
            using (System.IO.FileStream fs = System.IO.File.Open(outputPath, FileMode.Create, FileAccess.ReadWrite))
            {
                ExportThumbnails(document, pages, fs);
            }
        }

        /// <summary>
        /// Exports thumbnails from a document to the specified output stream.
        /// </summary>
        /// <param name="document">The source document.</param>
        /// <param name="pages">The page sequence defining the pages to export.</param>
        /// <param name="outputStream">The destination stream to write to.</param>
        public void ExportThumbnails(IDocumentContents document, PageSet pages, Stream outputStream)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }
            if (pages == null)
            {
                throw new ArgumentNullException("pages");
            }
            if (pages.GetTotalPageCount() == 0)
            {
                throw new System.ArgumentException("PageSet does not contain any page.", "pages");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            List<IImageSource> thumbPages = new List<IImageSource>();
            // Thumbnails are read in the order the PageSet enumerates them, and each becomes one
            // page of the output.
            ThumbnailReader thumbnailReader = document.GetThumbnails(pages);
            foreach (Thumbnail thumb in thumbnailReader)
            {
                thumbPages.Add(new ThumbnailImage(thumb));
            }

            ImageExporter writer = new ImageExporter();
            writer.Exporter = this;
            writer.BitsPerPixel = BitsPerPixel;
            writer.CompressionQuality = CompressionQuality;
            writer.PageFormat = PageFormat;
            writer.RotationAngle = RotationAngle;
            writer.ScaleFactor = ScaleFactor;
            writer.Pages = thumbPages.ToArray();
            writer.ExportImages(outputStream);
        }

        #endregion

        #region Document Export

        /// <summary>
        /// Exports document pages at the specified path.
        /// </summary>
        /// <param name="document">The source document.</param>
        /// <param name="pages">The page sequence defining the pages to export.</param>
        /// <param name="outputPath">File path where the page will be exported.</param>
        public void ExportPages(IDocumentContents document, PageSet pages, string outputPath)
        {
            if (outputPath == null)
            {
                throw new ArgumentNullException("outputPath");
            }
            using (System.IO.FileStream fs = System.IO.File.Open(outputPath, FileMode.Create, FileAccess.ReadWrite))
            {
                ExportPages(document, pages, fs);
            }
        }

        /// <summary>
        /// Exports document pages to the specified output stream.
        /// </summary>
        /// <param name="document">The source document.</param>
        /// <param name="pages">The page sequence defining the pages to export.</param>
        /// <param name="outputStream">The destination stream to write to.</param>
        public void ExportPages(IDocumentContents document, PageSet pages, Stream outputStream)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }
            if (pages == null)
            {
                throw new ArgumentNullException("pages");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }

            // if text export, write text and return
            if (PageFormat == DocumentPageFormat.Text)
            {
                TextExporter textExporter = new TextExporter();
                textExporter.Exporter = this;
                textExporter.BlackoutRedactions = BlackoutRedactions;
                textExporter.RedactionCharacter = RedactionCharacter;
                textExporter.TextEncoding = TextEncoding;
                textExporter.ExportText(document, pages, outputStream);

                return;
            }

            // setup source images
            List<PageImage> imageSource = new List<PageImage>();
            // The reader is disposed before export, so each PageImage must keep only the PageInfo
            // it was given, not the reader.
            using (PageInfoReader pir = document.GetPageInfos(pages))
            {
                foreach (PageInfo pi in pir)
                {
                    imageSource.Add(new PageImage(document, pi)
                    {
                        BlackoutRedactions = BlackoutRedactions,
                        CropRectangle = CropRectangle,
                        Exporter = this,
                        IncludeAnnotations = IncludeAnnotations,
                        WatermarkItensity = WatermarkItensity,
                        Watermarks = watermarks
                    });
                }
            }

            ImageExporter writer = new ImageExporter();
            writer.Exporter = this;
            writer.BitsPerPixel = BitsPerPixel;
            writer.CompressionQuality = CompressionQuality;
            writer.PageFormat = PageFormat;
            writer.RotationAngle = RotationAngle;
            writer.Pages = imageSource.ToArray();
            writer.ScaleFactor = ScaleFactor;
            writer.ExportImages(outputStream);
        }

        /// <summary>
        /// Exports a document page to the specified output path.
        /// </summary>
        /// <param name="document">The source document.</param>
        /// <param name="pageNumber">The page number for the thumbnail to export.</param>
        /// <param name="outputPath">File path where the page will be exported.</param>
        public void ExportPage(IDocumentContents document, int pageNumber, string outputPath)
        {
            if (outputPath == null)
            {
                throw new ArgumentNullException("outputPath");
            }
            ExportPages(document, new PageSet(new int[] { pageNumber }), outputPath);
        }

        /// <summary>
        /// Exports a document page to the specified output stream.
        /// </summary>
        /// <param name="document">The source document.</param>
        /// <param name="pageNumber">The page number for the thumbnail to export.</param>
        /// <param name="outputStream">The destination stream to write to.</param>
        public void ExportPage(IDocumentContents document, int pageNumber, Stream outputStream)
        {
            if (document == null)
            {
                throw new System.ArgumentNullException("document");
            }
            // Unlike the path overload, this overload checks the page number against the
            // document's actual page count.
            if (pageNumber < 1 || pageNumber > document.GetStatistics().PageCount)
            {
                throw new System.ArgumentOutOfRangeException("pageNumber", "Invalid page number.");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            ExportPages(document, new PageSet(new int[] { pageNumber }), outputStream);
        }

        /// <summary>
        /// Exports an electronic document at the specified path.
        /// </summary>
        /// <param name="document">The source document.</param>
        /// <param name="outputPath">File path where the page will be exported.</param>
        public void ExportElecDoc(IDocumentContents document, string outputPath)
        {
            if (outputPath == null)
            {
                throw new ArgumentNullException("outputPath");
            }

            string ignored;
            // The edoc stream is closed inside GetBufferStream, and Close is called again here
            // before the checksum is read. IsTriggerChecksumMismatch throws if the stream is still
            // open.
            using (ObnevioReadStream source = document.ReadEdoc(out ignored))
            {
                // Because outputPath is non-null, GetBufferStream writes straight to this file.
                // Disposing the buffer flushes and keeps the file, which is the exported result.
                using (Stream bufferStream = GetBufferStream(source, document.GetStatistics().ElecDocumentSize, ref outputPath))
                {
                    source.Close();
                    if (IsTriggerChecksumMismatch(source))
                    {
                        ChecksumMismatchEventArgs args = new ChecksumMismatchEventArgs();
                        args.Algorithm = source.ChecksumAlgorithm;
                        args.ComputedChecksum = source.ComputedChecksum;
                        args.Source = document;
                        args.StoredChecksum = source.StoredChecksum;
                        OnChecksumMismatch(bufferStream, args);
                    }
                }
            }
        }

        /// <summary>
        /// Exports an electronic document to the specified output stream.
        /// </summary>
        /// <param name="document">The source document.</param>
        /// <param name="outputStream">The destination stream to write to.</param>
        public void ExportElecDoc(IDocumentContents document, Stream outputStream)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }

            Stream stream = null;
            string path = null;
            try
            {
                // With a mismatch handler attached, the content goes through a temp file first so
                // its checksum can be checked, and the event can stop the export, before any byte
                // reaches outputStream. Without a handler it is copied straight from the
                // repository.
                if (checksumMismatched != null)
                {
                    // read checksum on electronic document
                    path = DSUtil.GetTempFile();
                    // Uses the path overload, which writes the whole document to the temp file and
                    // raises ChecksumMismatched if needed. If it throws, the finally block still
                    // deletes the temp file.
                    ExportElecDoc(document, path);
                    stream = File.Open(path, FileMode.Open, FileAccess.Read);
                }
                else
                {
                    string ignored;
                    stream = document.ReadEdoc(out ignored);
                }
                byte[] buffer = new byte[DSUtil.BUFFER_SIZE];
                int read;
                while (true)
                {
                    read = stream.Read(buffer, 0, buffer.Length);
                    if (read == 0)
                    {
                        break;
                    }
                    outputStream.Write(buffer, 0, read);
                }
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
                // path is only non-null on the temp-file branch. In every other case this call
                // receives null.
                DSUtil.SafeDeleteFile(path);
            }
        }

        /// <summary>
        /// Exports a document to the specified output path as a PDF file.
        /// <para>Images are always encoded with <see cref="Obnevio.DocumentServices.DocumentPageFormat.JpegXR"/> encoding in a PDF.</para>
        /// </summary>
        /// <param name="document">The source document.</param>
        /// <param name="pages">The page sequence defining the pages to export.</param>
        /// <param name="options">The PDF options.</param>
        /// <param name="outputPath">The output path. The document will be created if it does not already exist.</param>
        public void ExportPdf(IDocumentContents document, PageSet pages, PdfExportOptions options, string outputPath)
        {
            ExportPdf(document, pages, options, null, outputPath);
        }

        /// <summary>
        /// Exports a document to the specified output stream as a PDF file.
        /// <para>Images are always encoded with <see cref="Obnevio.DocumentServices.DocumentPageFormat.JpegXR"/> encoding in a PDF.</para>
        /// </summary>
        /// <param name="document">The source document.</param>
        /// <param name="pages">The page sequence defining the pages to export.</param>
        /// <param name="options">The PDF options.</param>
        /// <param name="outputStream">The destination stream to write to.</param>
        public void ExportPdf(IDocumentContents document, PageSet pages, PdfExportOptions options, Stream outputStream)
        {
            ExportPdf(document, pages, options, null, outputStream);
        }

        /// <summary>
        /// Exports a document to the specified output path as a PDF file.
        /// <para>Images are always encoded with <see cref="Obnevio.DocumentServices.DocumentPageFormat.JpegXR"/> encoding in a PDF.</para>
        /// </summary>
        /// <param name="document">The source document.</param>
        /// <param name="pages">The page sequence defining the pages to export.</param>
        /// <param name="options">The PDF options.</param>
        /// <param name="fonts">The embedded fonts.</param>
        /// <param name="outputPath">The output path. The document will be created if it does not already exist.</param>
        public void ExportPdf(IDocumentContents document, PageSet pages, PdfExportOptions options,
            LfEmbeddedFontCollection fonts, string outputPath)
        {
            if (outputPath == null)
            {
                throw new ArgumentNullException("outputPath");
            }
            using (FileStream fs = File.Open(outputPath, FileMode.Create, FileAccess.ReadWrite))
            {
                ExportPdf(document, pages, options, fonts, fs);
            }
        }

        /// <summary>
        /// Exports a document to the specified output stream as a PDF file.
        /// <para>Images are always encoded with <see cref="Obnevio.DocumentServices.DocumentPageFormat.JpegXR"/> encoding in a PDF.</para>
        /// </summary>
        /// <param name="document">The source document.</param>
        /// <param name="pages">The page sequence defining the pages to export.</param>
        /// <param name="options">The PDF options.</param>
        /// <param name="fonts">The embedded fonts.</param>
        /// <param name="outputStream">The destination stream to write to.</param>
        public void ExportPdf(IDocumentContents document, PageSet pages, PdfExportOptions options,
            LfEmbeddedFontCollection fonts, Stream outputStream)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }

            PdfExporter writer = new PdfExporter();
            writer.Exporter = this;
            writer.RedactionCharacter = RedactionCharacter;
            writer.Document = document;
            writer.Pages = pages;
            writer.Options = options;
            writer.IncludeAnnotations = IncludeAnnotations;
            writer.BlackoutRedactions = BlackoutRedactions;
            writer.PdfPageSize = PdfPageSize;
            writer.CompressionQuality = CompressionQuality;
            writer.Watermarks = Watermarks;
            writer.WatermarkItensity = WatermarkItensity;
            writer.EmbeddedFonts = fonts;
            writer.Export(outputStream);
        }

        /// <summary>
        /// Exports a document to the specified output path as an encrypted PDF file.
        /// <para>Images are always encoded with <see cref="Obnevio.DocumentServices.DocumentPageFormat.JpegXR"/> encoding in a PDF.</para>
        /// </summary>
        /// <param name="document">The source document.</param>
        /// <param name="pages">The page sequence defining the pages to export.</param>
        /// <param name="options">The PDF options.</param>
        /// <param name="password">The required password to open or operate on the PDF. Empty string instructs PDF reader to prompt user for a password when opening the PDF.</param>
        /// <param name="cryptAlg">The PDF cipher to use for encrypting the exported document.</param>
        /// <param name="outputPath">The output path. The document will be created if it does not already exist.</param>
        public void ExportEncryptedPdf(IDocumentContents document, PageSet pages, PdfExportOptions options,
            string password, PdfEncryption cryptAlg, string outputPath)
        {
            ExportEncryptedPdf(document, pages, options, null, password, password, cryptAlg, outputPath);
        }

        /// <summary>
        /// Exports a document to the specified output stream as an encrypted PDF file.
        /// <para>Images are always encoded with <see cref="Obnevio.DocumentServices.DocumentPageFormat.JpegXR"/> encoding in a PDF.</para>
        /// </summary>
        /// <param name="document">The source document.</param>
        /// <param name="pages">The page sequence defining the pages to export.</param>
        /// <param name="options">The PDF options.</param>
        /// <param name="password">The required password to open or operate on the PDF. Empty string instructs PDF reader to prompt user for a password when opening the PDF.</param>
        /// <param name="cryptAlg">The PDF cipher to use for encrypting the exported document.</param>
        /// <param name="outputStream">The destination stream to write to.</param>
        public void ExportEncryptedPdf(IDocumentContents document, PageSet pages, PdfExportOptions options,
            string password, PdfEncryption cryptAlg, Stream outputStream)
        {
            ExportEncryptedPdf(document, pages, options, null, password, password, cryptAlg, outputStream);
        }

        /// <summary>
        /// Exports a document to the specified output path as an encrypted PDF file.
        /// <para>Images are always encoded with <see cref="Obnevio.DocumentServices.DocumentPageFormat.JpegXR"/> encoding in a PDF.</para>
        /// </summary>
        /// <param name="document">The source document.</param>
        /// <param name="pages">The page sequence defining the pages to export.</param>
        /// <param name="options">The PDF options.</param>
        /// <param name="fonts">The embedded fonts.</param>
        /// <param name="userPassword">The required password to open or operate on the PDF. Empty string instructs PDF reader to prompt user for a password when opening the PDF.</param>
        /// <param name="ownerPassword">The required owner password to open or operate on the PDF. This string cannot be empty.</param>
        /// <param name="cryptAlg">The PDF cipher to use for encrypting the exported document.</param>
        /// <param name="outputPath">The output path. The document will be created if it does not already exist.</param>
        public void ExportEncryptedPdf(IDocumentContents document, PageSet pages, PdfExportOptions options,
            LfEmbeddedFontCollection fonts, string userPassword, string ownerPassword, PdfEncryption cryptAlg, string outputPath)
        {
            if (outputPath == null)
            {
                throw new ArgumentNullException("outputPath");
            }
            using (FileStream fs = File.Open(outputPath, FileMode.Create, FileAccess.ReadWrite))
            {
                ExportEncryptedPdf(document, pages, options, fonts, userPassword, ownerPassword, cryptAlg, fs);
            }
        }

        /// <summary>
        /// Exports a document to the specified output stream as an encrypted PDF file.
        /// <para>Images are always encoded with <see cref="Obnevio.DocumentServices.DocumentPageFormat.JpegXR"/> encoding in a PDF.</para>
        /// </summary>
        /// <param name="document">The source document.</param>
        /// <param name="pages">The page sequence defining the pages to export.</param>
        /// <param name="options">The PDF options.</param>
        /// <param name="fonts">The embedded fonts.</param>
        /// <param name="userPassword">The required password to open or operate on the PDF. Empty string instructs PDF reader to prompt user for a password when opening the PDF.</param>
        /// <param name="ownerPassword">The required owner password to open or operate on the PDF. This string cannot be empty.</param>
        /// <param name="cryptAlg">The PDF cipher to use for encrypting the exported document.</param>
        /// <param name="outputStream">The destination stream to write to.</param>
        public void ExportEncryptedPdf(IDocumentContents document, PageSet pages, PdfExportOptions options,
            LfEmbeddedFontCollection fonts, string userPassword, string ownerPassword, PdfEncryption cryptAlg, Stream outputStream)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }
            // Only the case where both passwords are null is rejected. One null password with the
            // other set is passed through unchanged.
            if (ownerPassword == null && userPassword == null)
            {
                throw new ArgumentNullException("userPassword");
            }
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }

            PdfExporter writer = new PdfExporter();
            writer.Exporter = this;
            writer.RedactionCharacter = RedactionCharacter;
            writer.Document = document;
            writer.Pages = pages;
            writer.Options = options;
            writer.EmbeddedFonts = fonts;
            writer.IncludeAnnotations = IncludeAnnotations;
            writer.BlackoutRedactions = BlackoutRedactions;
            writer.PdfPageSize = PdfPageSize;
            writer.UserPassword = userPassword;
            writer.OwnerPassword = ownerPassword;
            // Unlike ExportPdf, the format and bit depth are not passed on. The PDF writer handles
            // image encoding itself.
            writer.IsEncrypted = true;
            writer.EncryptionAlgorithm = cryptAlg;
            writer.CompressionQuality = CompressionQuality;
            writer.Watermarks = Watermarks;
            writer.WatermarkItensity = WatermarkItensity;
            writer.Export(outputStream);
        }

        #endregion Document Export

        #region Attachment Export

        internal void ExportAttachment(AttachmentAnnotation attachment, string outputPath)
        {
            using (ObnevioReadStream source = attachment.GetAttachmentReader())
            {
                // As with electronic documents, the buffer here is the output file at outputPath.
                using (Stream bufferStream = GetBufferStream(source, attachment.AttachmentLength, ref outputPath))
                {
                    source.Close();
                    if (IsTriggerChecksumMismatch(source))
                    {
                        ChecksumMismatchEventArgs args = new ChecksumMismatchEventArgs();
                        args.Algorithm = source.ChecksumAlgorithm;
                        args.ComputedChecksum = source.ComputedChecksum;
                        args.Source = attachment;
                        args.StoredChecksum = source.StoredChecksum;
                        OnChecksumMismatch(bufferStream, args);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Removes, in place, every annotation whose type is listed in ExcludedAnnotationTypes. A
        /// null list leaves allAnns unchanged.
        /// </summary>
        internal void FilterOutAnnotation(List<AnnotationBase> allAnns)
        {
            if (ExcludedAnnotationTypes == null)
            {
                return;
            }
            allAnns.RemoveAll(new System.Predicate<AnnotationBase>(IsAnnotationExcluded));
        }

        private bool IsAnnotationExcluded(AnnotationBase ann)
        {
            return Array.IndexOf(ExcludedAnnotationTypes, ann.AnnotationType) != -1;
        }

        /// <summary>
        /// Maps the Windows user-locale paper size code to a PdfPageSize. Letter is used for any
        /// unmapped code and when GetLocaleInfo fails, which it signals by returning 0.
        /// </summary>
        private static PdfPageSize GetDefaultPageSize()
        {
            PdfPageSize pageSize;
            StringBuilder sb = new StringBuilder(16);
            // The buffer holds 16 characters, which is enough for the short numeric code that
            // LOCALE_IPAPERSIZE returns.
            int length;
            try
            {
                length = GetLocaleInfo(LOCALE_USER_DEFAULT, (uint)LCTYPE.LOCALE_IPAPERSIZE, sb, 16);
            }
            catch (TypeLoadException)
            {
                // kernel32's GetLocaleInfo is Windows only (elsewhere the library or the entry
                // point is not found); that fails as a 0 return does.
                length = 0;
            }
            if (length > 0)
            {
                string val = sb.ToString();
                switch (val)
                {
                    case "1":
                    case "2":
                        pageSize = PdfPageSize.Letter;
                        break;

                    case "3":
                        pageSize = PdfPageSize.Tabloid;
                        break;

                    case "4":
                        pageSize = PdfPageSize.Ledger;
                        break;

                    case "5":
                        pageSize = PdfPageSize.Legal;
                        break;

                    case "6":
                        pageSize = PdfPageSize.Statement;
                        break;

                    case "7":
                        pageSize = PdfPageSize.Executive;
                        break;

                    case "8":
                        pageSize = PdfPageSize.A3;
                        break;

                    case "9":
                    case "10":
                        pageSize = PdfPageSize.A4;
                        break;

                    case "11":
                        pageSize = PdfPageSize.A5;
                        break;

                    case "12":
                        pageSize = PdfPageSize.JisB4;
                        break;

                    case "13":
                        pageSize = PdfPageSize.JisB5;
                        break;

                    case "14":
                        pageSize = PdfPageSize.Folio;
                        break;

                    case "15":
                        pageSize = PdfPageSize.Quarto;
                        break;

                    case "39":
                        pageSize = PdfPageSize.USStdFanfold;
                        break;

                    case "42":
                        pageSize = PdfPageSize.B4;
                        break;

                    case "70":
                        pageSize = PdfPageSize.A6;
                        break;

                    default:
                        pageSize = PdfPageSize.Letter;
                        break;
                }
            }
            else
            {
                pageSize = PdfPageSize.Letter;
            }
            return pageSize;
        }

        /// <summary>
        /// Reads a source stream and loads the data into the buffer stream.
        /// For documents 16MB and smaller it will use MemoryStream
        /// For documents larger than 16MB it will use a file on disk
        /// </summary>
        internal Stream ReadBufferImage(IImageSource page)
        {
            // A null path lets GetBufferStream choose between memory and a self-deleting temp file
            // according to ImageDataSize.
            string outputPath = null;
            Stream sourceStream = page.GetStream();
            ObnevioReadStream lrs = sourceStream as ObnevioReadStream;
            // The checksum is only computed when a mismatch handler is attached, so no hashing is
            // done when nobody listens.
            if (lrs != null && checksumMismatched != null)
            {
                lrs.ComputeChecksum = true;
            }

            Stream bufferStream = GetBufferStream(sourceStream, page.ImageDataSize, ref outputPath);
            sourceStream.Close();

            if (lrs != null && IsTriggerChecksumMismatch(lrs))
            {
                ChecksumMismatchEventArgs args = new ChecksumMismatchEventArgs();
                args.Algorithm = lrs.ChecksumAlgorithm;
                args.ComputedChecksum = lrs.ComputedChecksum;
                args.Source = page.Source;
                args.StoredChecksum = lrs.StoredChecksum;
                OnChecksumMismatch(bufferStream, args);
            }

            // The caller owns the returned buffer and must dispose it. A temp-file buffer deletes
            // its file when closed.
            return bufferStream;
        }

        /// <summary>
        /// Copies src into a seekable buffer and returns it rewound to position 0. A non-empty
        /// filePath is overwritten in place, and that file outlives the returned stream. Otherwise
        /// lengths above MEMORY_LIMIT, or zero or negative lengths, go to a new temp file that is
        /// deleted on close, and the chosen path is written back through filePath. Anything else
        /// goes to memory, and filePath is set to null. For example, a length of 20,000,000 uses a
        /// temp file, while 4,000,000 uses a MemoryStream sized to 4,000,000.
        /// </summary>
        private Stream GetBufferStream(Stream src, long length, ref string filePath)
        {
            Stream buffer;
            // ExportElecDoc and ExportAttachment pass the caller's output path here, so the buffer
            // written in this branch is the exported file itself and is never deleted on close.
            if (!String.IsNullOrEmpty(filePath))
            {
                // write to the existing temp file instead
                buffer = new System.IO.FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, DSUtil.BUFFER_SIZE, FileOptions.None);
            }
            else if (length > MEMORY_LIMIT || length <= 0)
            {
                filePath = DSUtil.GetTempFile();
                buffer = new System.IO.FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, DSUtil.BUFFER_SIZE, FileOptions.DeleteOnClose);
            }
            else
            {
                filePath = null;
                // The cast cannot overflow, because this branch only runs for lengths from 1 to
                // MEMORY_LIMIT.
                buffer = new MemoryStream((int)length);
            }
            byte[] internalBuffer = new byte[DSUtil.BUFFER_SIZE];
            int bytesRead = 0;
            while ((bytesRead = src.Read(internalBuffer, 0, internalBuffer.Length)) > 0)
            {
                buffer.Write(internalBuffer, 0, bytesRead);
            }
            // for ObnevioReadStream, we need to close here to get the checksum
            src.Close();
            // Callers read the buffer from the start, and OnChecksumMismatch may truncate it, so
            // it must be rewound before it is returned.
            buffer.Seek(0, SeekOrigin.Begin);

            return buffer;
        }

        /// <summary>
        /// Raises ChecksumMismatched with EventSender as the sender. When a handler sets
        /// StopProcessing, the buffered data is truncated to zero bytes before the exception is
        /// thrown. For a file export this leaves an empty file at the output path, not partial
        /// content.
        /// </summary>
        private void OnChecksumMismatch(Stream buffer, ChecksumMismatchEventArgs args)
        {
            if (checksumMismatched != null)
            {
                // The handler may set StopProcessing on args to end the export.
                checksumMismatched(EventSender, args);
                if (args.StopProcessing)
                {
                    buffer.SetLength(0);
                    throw new ObnevioRepositoryException(Resources.IDS_CHECKSUM_MISMATCH);
                }
            }
        }

        internal void OnPageExported(PageExportedEventArgs args)
        {
            if (pageExported != null)
            {
                pageExported(EventSender, args);
            }
        }

        /// <summary>
        /// Returns false whenever no ChecksumMismatched handler is attached, so checksums are only
        /// checked when a handler is present. A missing algorithm or a missing stored checksum
        /// counts as a mismatch. The comparison ignores case, so hex digests such as "AB12" and
        /// "ab12" match. The stream has to be closed first, because the computed checksum is only
        /// final after Close.
        /// </summary>
        private bool IsTriggerChecksumMismatch(ObnevioReadStream src)
        {
            if (checksumMismatched == null)
            {
                return false;
            }
            // Calling this before src is closed throws instead of comparing a checksum that is
            // still incomplete.
            if (!src.IsClosed)
            {
                throw new System.InvalidOperationException();
            }
            if (String.IsNullOrEmpty(src.ChecksumAlgorithm))
            {
                return true;
            }
            if (String.IsNullOrEmpty(src.StoredChecksum))
            {
                return true;
            }
            return !src.StoredChecksum.Equals(src.ComputedChecksum, StringComparison.InvariantCultureIgnoreCase);
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int GetLocaleInfo(uint Locale, uint LCType, [Out] StringBuilder lpLCData, int cchData);

        private enum LCTYPE : uint
        {
            LOCALE_IPAPERSIZE = 0x0000100A
        }

        /// <summary>
        /// Image format for the Imaging writer
        /// </summary>
        private struct LfImageFormat
        {
            /// <summary>
            /// Returns the codec for LfiWriter
            /// </summary>
            public LfiBitmapCodec Codec { get; set; }

            /// <summary>
            ///  Returns the format for LfiWriter
            /// </summary>
            public LfiContainerFormat Format { get; set; }
        }

        /// <summary>
        /// Delegate definition for the <see cref="Obnevio.DocumentServices.DocumentExporter.ChecksumMismatched"/> event.
        /// </summary>
        public delegate void ChecksumMismatchEventHandler(object sender, ChecksumMismatchEventArgs e);

        /// <summary>
        /// Delegate definition for the <see cref="Obnevio.DocumentServices.DocumentExporter.PageExported"/> event.
        /// </summary>
        public delegate void PageExportedEventHandler(object sender, PageExportedEventArgs e);
    }

    /// <summary>
    /// The enumerator of a PageSet.
    /// </summary>
    internal class PageSetEnumerator : System.Collections.Generic.IEnumerable<int>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<int>, IDisposable, System.Collections.IEnumerator
    {
        /// <summary>
        /// Walks a PageSet one page number at a time, expanding each PageRange from Start through
        /// End inclusive. For example the ranges 1–3 and 7 yield 1, 2, 3, 7.
        /// </summary>
        private System.Collections.Generic.IEnumerator<PageRange> iterator;
        private PageRange currentRange;
        private int currentPage;

        public PageSetEnumerator(PageSet pages)
        {
            iterator = pages.GetEnumerator();
            currentRange = null;
            currentPage = -1;
        }

        #region IEnumerable<int> Members

        /// <summary>
        /// Returns this instance, not a fresh enumerator, so only one pass is possible until Reset
        /// is called.
        /// </summary>
        public System.Collections.Generic.IEnumerator<int> GetEnumerator()
        {
            return this;
        }

        #endregion
        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this;
        }

        #endregion

        #region IEnumerator<int> Members

        /// <summary>
        /// Get the current page number.
        /// </summary>
        public int Current
        {
            get
            {
                // Reading Current before the first MoveNext, or after Reset, throws.
                if (currentRange == null)
                {
                    throw new InvalidOperationException();
                }
                return currentPage;
            }
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Nothing to do
        }
        #endregion

        #region IEnumerator Members

        object System.Collections.IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }

        /// <summary>
        /// Move to next page.
        /// </summary>
        public bool MoveNext()
        {
            // Advances within the current range until End, then moves to the next range's Start. A
            // range with End below Start still yields its Start once.
            if ((currentRange != null) && (currentPage < currentRange.End))
            {
                currentPage++;
                return true;
            }
            else if (iterator.MoveNext())
            {
                currentRange = iterator.Current;
                currentPage = currentRange.Start;
                return true;
            }
            return false;
        }

        public void Reset()
        {
            iterator.Reset();
            currentRange = null;
            currentPage = -1;
        }

        #endregion
    }
}

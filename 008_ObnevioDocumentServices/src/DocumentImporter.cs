using Obnevio.Imaging;
using Obnevio.RepositoryAccess;
using System;
using System.IO;
using System.Text;
using System.Windows.Media.Imaging;
using Stream = System.IO.Stream;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// An object that imports images, pdf, tiff, pgn and text into a document.
    /// </summary>
    public class DocumentImporter
    {
        /// <summary>
        /// Specifies the delegate method of the PageImportedEventHandler which will be called
        /// during the imorting process.
        /// </summary>
        public delegate void PageImportedEventHandler(object sender, PageImportedEventArgs e);

        /// <summary>
        /// -1 means append after the last existing page; any other value is a 1-based page number
        /// that must be between 1 and 2147483646.
        /// </summary>
        private int pagePosition = -1;
        private bool extractTextFromEdoc = false;
        private bool overwritePage;
        private int textLinesPerPage = 60;
        private int charsPerLine = 180;
        private DocumentImporterOcrOptions ocrOptions;
        /// <summary>
        /// Volatile because CancelImport may be called from another thread, such as a UI thread,
        /// while an import loop is running.
        /// </summary>
        private volatile bool canceling = false;
        private object sender;

        /// <summary>
        /// One args instance is reused for every event, so handlers must not keep a reference to it
        /// and expect its PageNumber to stay the same.
        /// </summary>
        private PageImportedEventArgs eventArgs;

        /// <summary>
        /// Gets or sets a System.Object that represents the sender for all events raised
        /// during the import.
        /// </summary>
        public object EventSender
        {
            get
            {
                // Events are never raised with a null sender; the importer itself stands in when
                // none is set.
                return sender ?? this;
            }
            set
            {
                sender = value == null ? this : value;
            }
        }

        /// <summary>
        /// Cancels the current import.
        /// </summary>
        public void CancelImport()
        {
            canceling = true;
        }

        /// <summary>
        /// Gets or sets a System.Boolean value indicating whether the pages imported by
        /// this DocumentImporter object should be overwitten.
        /// </summary>
        /// <seealso cref="DocumentImporter.PagePosition"/>
        public bool OverwritePages
        {
            get { return overwritePage; }
            set { overwritePage = value; }
        }

        /// <summary>
        ///  Gets or sets a System.Int32 value that specifies the number of characters
        ///  imported text files will have per electronic documnet line.
        /// </summary>
        public int CharactersPerLine
        {
            get { return charsPerLine; }
            set { charsPerLine = value; }
        }

        /// <summary>
        /// Gets or sets a System.Boolean value indicating whether OCR proccessing will
        /// run on the imported images. The default is false.
        /// </summary>
        /// <seealso cref="DocumentImporter.OcrOptions"/>
        public bool OcrImages
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the DocumentImporterOcrOptions used during image OCR processing.
        /// </summary>
        /// <seealso cref="DocumentImporter.OcrImages"/>
        public DocumentImporterOcrOptions OcrOptions
        {
            get
            {
                if (ocrOptions == null)
                {
                    ocrOptions = new DocumentImporterOcrOptions();
                }
                return ocrOptions;
            }
        }

        /// <summary>
        /// Gets or sets the Document object to import into.
        /// </summary>
        public DocumentInfo Document { get; set; }

        /// <summary>
        /// Gets or sets a System.Boolean value indicating whether to extract text from an
        /// edoc as it is being imported. The default is false.
        /// </summary>
        /// <seealso cref="DocumentImporter.OverwritePages"/>
        public bool ExtractTextFromEdoc
        {
            get { return extractTextFromEdoc; }
            set { extractTextFromEdoc = value; }
        }

        /// <summary>
        /// Gets or sets the initial page number of the imported document where the first
        /// imported page will be positioned. A value of -1 indicates that the last page
        /// will be imported.
        /// </summary>
        /// <remarks>
        /// This value gets incremented after each imported page. If the value is -1 then this
        /// value will always be -1.
        /// </remarks>
        public int PagePosition
        {
            get
            {
                return pagePosition;
            }
            set
            {
                if (value != -1)
                {
                    // The upper bound is one below Int32.MaxValue, which leaves room for a page
                    // number one past the given position.
                    if ((value < 1) || (value > 2147483646))
                    {
                        throw new ArgumentOutOfRangeException("value");
                    }
                }
                pagePosition = value;
            }
        }

        /// <summary>
        /// Sets a System.Int32 value representing the the number of text lines imported per
        /// electronic document page.
        /// </summary>
        public int TextLinesPerPage
        {
            get { return textLinesPerPage; }
            set
            {
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                textLinesPerPage = value;
            }
        }

        /// <summary>
        /// Occurs before a n image is about to be imported to this document. Register with this
        /// event to get notified when an image is about to be imported.
        /// </summary>
        public event DocumentImporter.PageImportedEventHandler ImportingPageEvent;
        /// <summary>
        /// Occurs before a n image is about to be ocr'd. Register with this
        /// event to get notified when an image is about to be ocr'd.
        /// </summary>
        public event DocumentImporter.PageImportedEventHandler OcringPageEvent;
        /// <summary>
        /// Occurs when an error occurs during Ocr. Register with this
        /// event to get notified when an Ocr error has encountered.
        /// </summary>
        public event DocumentImporter.PageImportedEventHandler OcrPageFailedEvent;
        /// <summary>
        /// Occurs when an image has been Ocr. Register with this
        /// event to get notified when an image is done being Ocr.
        /// </summary>
        public event DocumentImporter.PageImportedEventHandler OcredPageEvent;
        /// <summary>
        /// Occurs when an image has been imported. Register with this
        /// event to get notified when an image is done being imported.
        /// </summary>
        public event DocumentImporter.PageImportedEventHandler ImportedPageEvent;

        /// <summary>
        /// Imports an edoc file into a document. View the overridden methods for details.
        /// </summary>
        /// <param name="contentType">The contentType of the edoc</param>
        /// <param name="edocPath">File path to an edoc</param>
        /// <exception cref="InvalidOperationException"> Throws if the document already contains an edoc.</exception> 
        /// <remarks>
        /// For non-Pdf/Pgn documents, this method is equivalent to using FileImporter class. 
        /// Calling this method on an existing edoc will delete the original edoc and all 
        /// existing renditions (if any) and replace it with a new edoc and renditions.
        /// </remarks>
        /// <seealso cref="FileImporter"/>
        /// <exception cref="FileNotFoundException"> Throws if the path is not found.</exception> 
        public void ImportEdoc(string contentType, string edocPath)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                throw new ArgumentException("contentType cannot be null or the empty string", "contentType");
            }
            if (edocPath == null)
            {
                throw new ArgumentNullException("edocPath");
            }
            using (Stream edocStream = File.OpenRead(edocPath))
            {
                ImportEdoc(edocStream, edocPath, contentType, File.GetLastWriteTimeUtc(edocPath));
            }
        }

        /// <summary>
        /// Imports an edoc stream into a document. View the overridden methods for details.
        /// </summary>
        /// <param name="contentType">The content type of the edoc.</param>
        /// <param name="edocStream">Stream of the edoc.</param>
        /// <exception cref="InvalidOperationException"> Throws if the document already contains an edoc.</exception> 
        /// <remarks>
        /// This method is equivalent to using FileImporter class. View the remarks 
        /// at the class level for details.
        /// </remarks>
        /// <seealso cref="FileImporter"/>
        public void ImportEdoc(string contentType, Stream edocStream)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                throw new ArgumentException("contentType cannot be null or the empty string", "contentType");
            }
            if (edocStream == null)
            {
                throw new ArgumentNullException("edocStream");
            }
            ImportEdoc(edocStream, null, contentType, DateTime.MinValue);
        }

        /// <summary>
        /// Imports a stream of images into a document. View the overridden methods for details.
        /// </summary>
        /// <param name="imageStream">Stream of the images</param>
        /// <returns>A System.Int32 value specifying the number of pages imported.</returns>
        /// <remarks>
        /// Calling this method will import all the pages in an image. Use the overloaded
        /// method to specify a range of pages to import.
        /// </remarks>
        public int ImportImages(Stream imageStream)
        {
            if (imageStream == null)
            {
                throw new ArgumentNullException("imageStream");
            }
            return InternalImportImages(imageStream, null);
        }

        /// <summary>
        /// Imports a file of images into a document.
        /// </summary>
        /// <param name="imagePath">Path to the images</param>
        /// <returns>A System.Int32 value specifying the number of pages imported.</returns>
        /// <remarks>
        /// See the remarks for the overloaded ImportImages(System.String, PageRange) method.
        /// </remarks>
        public int ImportImages(string imagePath)
        {
            if (imagePath == null)
            {
                throw new ArgumentNullException("imagePath");
            }
            return InternalImportImages(imagePath, null);
        }

        /// <summary>
        /// Imports a range of a stream of images into a document.
        /// </summary>
        /// <param name="imageStream">The stream of the image.</param>
        /// <param name="pagesToImport">A PageRange object that specifies the range of pages to import.</param>
        /// <returns>A System.Int32 value specifying the number of pages imported.</returns>
        /// <remarks>
        /// When importing a range, the first page is always page 1, not the desired range
        /// start. Setting start and end of the range will import only a subset of the
        /// images in an image file.
        /// The pageRange .Start and .End are 1 based.
        /// If range.Start is less than 1, it will automatically be defaulted to 1, and if range.End
        /// is greater or equal to the number of pages in the image, it will automatically be
        /// defaulted to the number of pages in the image.
        /// </remarks>
        public int ImportImages(Stream imageStream, PageRange pagesToImport)
        {
            if (imageStream == null)
            {
                throw new ArgumentNullException("imageStream");
            }
            if (pagesToImport == null)
            {
                throw new ArgumentNullException("pagesToImport");
            }
            return InternalImportImages(imageStream, pagesToImport);
        }

        /// <summary>
        /// Imports a range of a file of images into a document. 
        /// </summary>
        /// <param name="imagePath">Path to the images</param>
        /// <param name="pagesToImport">A PageRange object that specifies the range of pages to import.</param>
        /// <returns>A System.Int32 value specifying the number of pages imported.</returns>
        /// <remarks>
        /// When importing a range, the first page is always page 1, not the desired range
        /// start. Setting start and end of the range will import only a subset of the 
        /// images in an image file.
        /// The pageRange .Start and .End are 1 based.
        /// If range.Start is less than 1, it will automatically be defaulted to 1, and if range.End
        /// is greater or equal to the number of pages in the image, it will automatically be
        /// defaulted to the number of pages in the image.
        /// </remarks>
        public int ImportImages(string imagePath, PageRange pagesToImport)
        {
            if (imagePath == null)
            {
                throw new ArgumentNullException("imagePath");
            }
            if (pagesToImport == null)
            {
                throw new ArgumentNullException("pagesToImport");
            }
            return InternalImportImages(imagePath, pagesToImport);
        }

        /// <summary>
        /// Imports text from a file into a document.
        /// </summary>
        /// <param name="textPath">Path to the text file</param>
        /// <returns>A System.Int32 value specifying the number of pages imported.</returns>
        /// <remarks>See the remarks for the overloaded ImportText(Stream) method for details.</remarks>
        public int ImportText(string textPath)
        {
            if (string.IsNullOrEmpty(textPath))
            {
                throw new ArgumentException("TextPath cannot be null or empty.");
            }
            using (Stream stream = File.OpenRead(textPath))
            {
                return ImportText(stream);
            }
        }

        /// <summary>
        /// Imports text from a file into a document using the specified encoding.
        /// </summary>
        /// <param name="textPath">Path to the text file</param>
        /// <param name="encoding">Type of encoding used for the text (ASCII, Unicode, etc.)</param>
        /// <returns>A System.Int32 value specifying the number of pages imported.</returns>
        /// <remarks>See the remarks for the overloaded ImportText(Stream) method for details.</remarks>
        public int ImportText(string textPath, Encoding encoding)
        {
            if (string.IsNullOrEmpty(textPath))
            {
                throw new ArgumentException("Path cannot be empty.", "textPath");
            }
            if (encoding == null)
            {
                throw new ArgumentNullException("encoding");
            }
            using (Stream stream = File.OpenRead(textPath))
            {
                return ImportText(stream, encoding);
            }
        }

        /// <summary>
        /// Imports text from a stream into a document. View the overridden methods for details.
        /// </summary>
        /// <param name="textStream">Stream of the text.</param>
        /// <remarks>
        /// This method will attempt to detect the encoding of the text stream by evaluating
        /// the BOM. If it can't detect the encoding, encofing will default to Unicode. Use
        /// the overloaded method to specify an encoding.
        /// </remarks>
        /// <returns>A System.Int32 value specifying the number of pages imported.</returns>
        public int ImportText(Stream textStream)
        {
            if (textStream == null)
            {
                throw new ArgumentNullException("textStream");
            }
            // DetectBOM reads from the stream, so the reader below starts at the position where
            // detection left it.
            Encoding encoding = DSUtil.DetectBOM(textStream);
            return ImportText(textStream, encoding);
        }

        /// <summary>
        /// Imports text from a stream into a document using the specified encoding.
        /// </summary>
        /// <param name="textStream">Stream of the text</param>
        /// <param name="encoding">A System.Text.Encoding specifying the encoding.</param>        
        /// <returns>A System.Int32 value specifying the number of pages imported.</returns>
        public int ImportText(Stream textStream, Encoding encoding)
        {
            if (textStream == null)
            {
                throw new ArgumentNullException("textStream");
            }
            if (encoding == null)
            {
                throw new ArgumentNullException("encoding");
            }
            // Disposing the reader also closes the caller's stream, so the stream cannot be reused
            // after the import.
            using (StreamReader reader = new StreamReader(textStream, encoding))
            {
                TextPaging paging = new ImporterTextPaging(this, reader);
                paging.CharactersPerLine = CharactersPerLine;
                paging.TextLinesPerPage = TextLinesPerPage;
                return paging.Process();
            }
        }

        /// <summary>
        /// Reading the flag also clears it, so one CancelImport stops only the import that sees it
        /// and the next import starts uncancelled.
        /// </summary>
        private bool IsCanceling()
        {
            if (canceling)
            {
                canceling = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when a handler was attached and a cancel was requested. Cancelling
        /// with no handlers attached is only seen at the next event that does have a handler.
        /// </summary>
        private bool TriggerPageImportedEvent(PageImportedEventHandler handler, PageImportedEventArgs args)
        {
            if (handler != null)
            {
                handler(EventSender, args);

                if (IsCanceling())
                    return true;
            }
            return false;
        }

        internal bool TriggerImportedEvent(int pageNumber)
        {
            return TriggerPageImportedEvent(ImportedPageEvent, GetEventArgs(pageNumber));
        }

        internal bool TriggerImportingEvent(int pageNumber)
        {
            return TriggerPageImportedEvent(ImportingPageEvent, GetEventArgs(pageNumber));
        }

        /// <summary>
        /// Pads the document with blank pages when pageNumber is beyond the end. For example, with
        /// 3 pages and pageNumber 6, pages 4 and 5 are appended first, so page 6 is the next one
        /// added.
        /// </summary>
        internal PageInfo GetDestPage(int pageNumber)
        {
            if (pageNumber > Document.PageCount + 1)
            {
                int padding = pageNumber - Document.PageCount - 1;
                for (int i = 0; i < padding; i++)
                {
                    Document.AppendPage();
                }
            }

            // In insert mode existing pages shift down. In overwrite mode the page already at that
            // number is reused and only extended when pageNumber is past the end.
            if (!OverwritePages)
            {
                return Document.InsertPage(pageNumber);
            }
            else
            {
                if (pageNumber > Document.PageCount)
                {
                    return Document.AppendPage();
                }
                else
                {
                    return Document.GetPageInfo(pageNumber);
                }
            }
        }

        internal PageImportedEventArgs GetEventArgs(int pageNumber)
        {
            if (eventArgs == null)
            {
                eventArgs = new PageImportedEventArgs(pageNumber);
            }
            eventArgs.PageNumber = pageNumber;
            return eventArgs;
        }

        /// <summary>
        /// Returns the number of pages written. A page counts as written even when a cancel comes
        /// right after it is written, from the OCR or imported events.
        /// </summary>
        private int InternalImportImages(Stream imageStream, PageRange pagesToImport)
        {
            int start = 0;
            int end = 0;
            int pageNumber;

            if (PagePosition == -1)
                pageNumber = Document.PageCount + 1;
            else
                pageNumber = PagePosition;

            LfiBitmapDecoder decoder = new LfiBitmapDecoder(imageStream, BitmapCreateOptions.None);
            int pageCount = decoder.Frames.Count;
            if (pageCount == 0)
            {
                return 0;
            }

            // The range is clamped to the decoder's frames. For example, a range of 0 to 10 on a
            // 4-frame file imports frames 1 to 4. A reversed range skips the loop but still
            // returns end - start + 1, which can be zero or negative.
            start = Math.Max(pagesToImport == null ? 1 : pagesToImport.Start, 1);
            end = Math.Min(pagesToImport == null ? pageCount : pagesToImport.End, pageCount);

            for (int index = start; index <= end; index++, pageNumber++)
            {
                if (TriggerPageImportedEvent(ImportingPageEvent, GetEventArgs(pageNumber)))
                {
                    // Cancelling at the importing event means the current page was not written, so
                    // it is not counted.
                    return (index - start);
                }

                string rawImage = DSUtil.GetTempFile();
                FileStream rawImageStream = null;
                try
                {
                    // The temp file stays open for reading while the converter writes to it. The
                    // length read after conversion is the size of the page part.
                    rawImageStream = new FileStream(rawImage, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 1, FileOptions.None);

                    // Frames the server cannot store are re-encoded: bi-tonal frames as TIFF and
                    // all others as JPEG, using the plain file container.
                    if (!IsServerCompatible(decoder, index - 1))
                    {
                        if (decoder.Frames[index - 1].Format.BitsPerPixel == 1)
                        {
                            decoder.Frames[index - 1].Codec = LfiBitmapCodec.Tiff;
                        }
                        else
                        {
                            decoder.Frames[index - 1].Codec = LfiBitmapCodec.Jpeg;
                        }
                        LfiImageConverter converter = new LfiImageConverter();
                        converter.ConvertFile(imageStream, index - 1, rawImageStream,
                            LfiContainerFormat.FileFormat, decoder.Frames[index - 1].Codec);
                    }
                    else
                    {
                        LfiImageConverter converter = new LfiImageConverter();
                        converter.ConvertFile(imageStream, index - 1, rawImageStream, decoder.ContainerFormat, decoder.Frames[index - 1].Codec);
                    }

                    PageInfo page = GetDestPage(pageNumber);
                    WriteRawImage(rawImageStream, (int)rawImageStream.Length, page);
                    // The stream must be closed before OCR, which opens the temp file by its path.
                    rawImageStream.Close();

                    if (OcrImages && OcrImage(rawImage, page))
                    {
                        return ((index - start) + 1);
                    }
                }
                finally
                {
                    // The delete runs before the imported event. In the path-based version the
                    // event fires inside the try block instead, so the delete happens after it.
                    if (rawImageStream != null)
                    {
                        rawImageStream.Close();
                    }
                    File.Delete(rawImage);
                }

                if (TriggerPageImportedEvent(ImportedPageEvent, GetEventArgs(pageNumber)))
                {
                    return ((index - start) + 1);
                }
            }
            return ((end - start) + 1);
        }

        private int InternalImportImages(string imagePath, PageRange pagesToImport)
        {
            int start = 0;
            int end = 0;
            int pageNumber;

            if (PagePosition == -1)
                pageNumber = Document.PageCount + 1;
            else
                pageNumber = PagePosition;

            // The path is turned into a file URI by string concatenation, so it is expected to be
            // an absolute local path.
            Uri source = new Uri("file:///" + imagePath);
            LfiBitmapDecoder decoder = new LfiBitmapDecoder(source, BitmapCreateOptions.None);
            int pageCount = decoder.Frames.Count;
            if (pageCount == 0)
            {
                return 0;
            }

            start = Math.Max(pagesToImport == null ? 1 : pagesToImport.Start, 1);
            end = Math.Min(pagesToImport == null ? pageCount : pagesToImport.End, pageCount);

            for (int index = start; index <= end; index++, pageNumber++)
            {
                if (TriggerPageImportedEvent(ImportingPageEvent, GetEventArgs(pageNumber)))
                {
                    return (index - start);
                }

                string rawImage = DSUtil.GetTempFile();
                try
                {
                    if (!IsServerCompatible(decoder, index - 1))
                    {
                        if (decoder.Frames[index - 1].Format.BitsPerPixel == 1)
                        {
                            decoder.Frames[index - 1].Codec = LfiBitmapCodec.Tiff;
                        }
                        else
                        {
                            decoder.Frames[index - 1].Codec = LfiBitmapCodec.Jpeg;
                        }

                        LfiImageConverter converter = new LfiImageConverter();
                        converter.ConvertFile(imagePath, index - 1, rawImage, LfiContainerFormat.FileFormat, decoder.Frames[index - 1].Codec);
                    }
                    else
                    {
                        LfiImageConverter converter = new LfiImageConverter();
                        converter.ConvertFile(imagePath, index - 1, rawImage, decoder.ContainerFormat, decoder.Frames[index - 1].Codec);
                    }

                    PageInfo page = GetDestPage(pageNumber);
                    WriteRawImage(rawImage, page);

                    if (OcrImages && OcrImage(rawImage, page))
                    {
                        return (((index - start) + 1));
                    }
                    if (TriggerPageImportedEvent(ImportedPageEvent, GetEventArgs(pageNumber)))
                    {
                        return ((index - start) + 1);
                    }
                }
                finally
                {
                    DSUtil.SafeDeleteFile(rawImage);
                }
            }
            return ((end - start) + 1);
        }

        /// <summary>
        /// Only JPEG2000 inside a PDF container qualifies. For a plain file, JPEG qualifies when
        /// the frame is not bi-tonal, and TIFF qualifies only when it is bi-tonal.
        /// </summary>
        private static bool IsServerCompatible(LfiBitmapDecoder decoder, int index)
        {
            if ((index < 0) || (index > decoder.Frames.Count))
            {
                return false;
            }

            switch (decoder.ContainerFormat)
            {
                case LfiContainerFormat.Pdf:
                    return (decoder.Frames[index].Codec == LfiBitmapCodec.Jpeg2000);
                case LfiContainerFormat.FileFormat:
                    switch (decoder.Frames[index].Codec)
                    {
                        case LfiBitmapCodec.Jpeg2000:
                            return true;
                        case LfiBitmapCodec.Jpeg:
                            return (decoder.Frames[index].Format.BitsPerPixel != 1); // not bi-tonal
                        case LfiBitmapCodec.Tiff:
                            return (decoder.Frames[index].Format.BitsPerPixel == 1); // bi-tonal
                        default: return false;
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns true when the caller should stop the import. Any exception from the engine,
        /// including one thrown by the OcringPageEvent handler, is reported as OcrPageFailedEvent
        /// instead of being thrown, so an OCR failure never stops the import by itself.
        /// </summary>
        private bool OcrImage(string image, PageInfo page)
        {
            if (image == null)
            {
                return false;
            }
            try
            {
                if (TriggerPageImportedEvent(OcringPageEvent, GetEventArgs(page.PageNumber)))
                {
                    return true;
                }
                using (OcrEngine engine = OcrEngine.LoadEngine())
                {
                    engine.AutoOrient = OcrOptions.AutoOrient;
                    engine.Decolumnize = OcrOptions.Decolumnize;
                    engine.OptimizationMode = OcrOptions.OptimizationMode;
                    if (OcrOptions.Language != null)
                    {
                        engine.Language = OcrOptions.Language;
                    }
                    engine.ProcessImage(image, Document, page);
                    return TriggerPageImportedEvent(OcredPageEvent, GetEventArgs(page.PageNumber));
                }
            }
            catch
            {
                return TriggerPageImportedEvent(OcrPageFailedEvent, GetEventArgs(page.PageNumber));
            }
        }

        private static void WriteRawImage(string imagePath, PageInfo page)
        {
            using (FileStream rawImage = File.OpenRead(imagePath))
            {
                WriteRawImage(rawImage, (int)rawImage.Length, page);
            }
        }

        /// <summary>
        /// The size is fixed before the copy. It comes from the stream length, narrowed to int, and
        /// is given to WritePagePart before any bytes are written.
        /// </summary>
        private static void WriteRawImage(Stream imageStream, int size, PageInfo page)
        {
            imageStream.Seek(0, SeekOrigin.Begin);
            using (Stream part = page.WritePagePart(PagePart.Image, size))
            {
                byte[] buffer = new byte[128 * 1024];
                int readBytes = 0;
                while ((readBytes = imageStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    part.Write(buffer, 0, readBytes);
                }
            }
        }

        /// <summary>
        /// A null path or a MinValue timestamp, as the stream overload passes, leaves the
        /// document's extension and timestamp unchanged. Save is called only when one of them
        /// changed.
        /// </summary>
        private void ImportEdoc(Stream stream, string path, string contentType, DateTime lastModified)
        {
            bool documentModified = false;

            if (lastModified != DateTime.MinValue)
            {
                Document.ElecDocumentLastModifiedUtc = lastModified;
                documentModified = true;
            }
            if (!string.IsNullOrEmpty(path))
            {
                string extension = System.IO.Path.GetExtension(path);
                if (!string.IsNullOrEmpty(extension))
                {
                    string trimed = extension.TrimStart(new char[] { '.' });
                    Document.Extension = trimed;
                    documentModified = true;
                }
            }
            if (documentModified)
            {
                Document.Save();
            }

            if (ExtractTextFromEdoc)
            {
                // The temp copy keeps the original extension, which may be how the extractor
                // recognises the file type.
                string randomName = System.IO.Path.GetRandomFileName();
                if (!string.IsNullOrEmpty(path))
                {
                    randomName += System.IO.Path.GetExtension(path);
                }
                string urPath = System.IO.Path.Combine(DSUtil.GetTempPath(), randomName);
                try
                {
                    // The edoc is written from the stream's current position to its end. Each
                    // buffer goes both to the repository and to the local temp copy that the
                    // extractor reads.
                    using (Stream localStream = new FileStream(urPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 128 * 1024, FileOptions.None))
                    using (Stream edocStream = Document.WriteEdoc(contentType, stream.Length - stream.Position))
                    {
                        byte[] buffer = new byte[128 * 1024];
                        while (true)
                        {
                            int count = stream.Read(buffer, 0, buffer.Length);
                            if (count == 0)
                            {
                                break;
                            }
                            localStream.Write(buffer, 0, count);
                            edocStream.Write(buffer, 0, count);
                        }
                    }
                    using (TextExtractor extractor = TextExtractor.LoadExtractor())
                    {
                        // While extraction runs, extracted pages overwrite from page 1. The
                        // caller's position and overwrite settings are restored afterwards even if
                        // the extractor throws.
                        int savedPagePosition = pagePosition;
                        bool savedOverwritePage = overwritePage;
                        try
                        {
                            pagePosition = 1;
                            overwritePage = true;
                            extractor.Run(urPath, this);
                        }
                        finally
                        {
                            pagePosition = savedPagePosition;
                            overwritePage = savedOverwritePage;
                        }
                    }
                }
                finally
                {
                    DSUtil.SafeDeleteFile(urPath);
                }
                return;
            }
            using (Stream edocStream = Document.WriteEdoc(contentType, stream.Length - stream.Position))
            {
                byte[] buffer = new byte[128 * 1024];
                while (true)
                {
                    int count = stream.Read(buffer, 0, buffer.Length);
                    if (count == 0)
                    {
                        break;
                    }
                    edocStream.Write(buffer, 0, count);
                }
            }
        }
    }
}

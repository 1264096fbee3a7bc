using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Text;
using System.Runtime.InteropServices;

using Obnevio.RepositoryAccess;

namespace Obnevio.DocumentServices {

    /// <summary>
    /// Extracts text from EDOC.
    /// An object of this type is scoped and there is not possibility to recycle it and reaquire another one.
    /// </summary>
    [SecurityCritical()]
    public sealed class TextExtractor : MarshalByRefObject, IDisposable {

        private static readonly Guid CLSID_TextProvider_Win32 = new Guid(0x2064bd8b, 0x9f26, 0x4a65, 0x90, 0x54, 0xe2, 0x92, 0x84, 0x13, 0x3f, 0x89);
        private static readonly Guid CLSID_TextProvider_x64 = new Guid(0xcac5551a, 0xab27, 0x4138, 0xbf, 0x62, 0xa1, 0xf8, 0xfe, 0xc2, 0x69, 0xc2);
        private const string DEFAULT_FILTER_USER_PROGID = "TextProvider.FilterUser.1";
        private IFilterUser32 textProvider32;
        private IFilterUser64 textProvider64;

        /// <summary>
        /// This event is raisen when a page is about to be imported into Obnevio.
        /// </summary>
        public event DocumentImporter.PageImportedEventHandler ImportingPageEvent;
        /// <summary>
        /// Returns a value indicating whether a text extractor can be aquired by calling LoadExtractor.
        /// </summary>
        /// <returns>True if a test extractor is available, otherwise False.</returns>
        public static bool IsExtractorAvailable() {
            // A registered ProgID alone reports availability, even though LoadExtractor only
            // creates objects by CLSID, so this can be true while LoadExtractor returns null.
            if (Type.GetTypeFromProgID(DEFAULT_FILTER_USER_PROGID) != null) {
                return true;
            }
            return Type.GetTypeFromCLSID(CLSID_TextProvider_Win32) != null || Type.GetTypeFromCLSID(CLSID_TextProvider_x64) != null;
        }

        /// <summary>
        /// Creates an ExtractText object.
        /// If it fails, it will return null.
        /// </summary>
        /// <returns>The TextExtractor or null.</returns>
        public static TextExtractor LoadExtractor() {
            IFilterUser32 tp32 = null;
            IFilterUser64 tp64 = null;
            // Each bitness is created separately so that a COMException from one still lets the
            // other be used; a null result means neither could be created.
            try {
                Type cls = Type.GetTypeFromCLSID(CLSID_TextProvider_Win32);
                if (cls != null) {
                    tp32 = (IFilterUser32)Activator.CreateInstance(cls);
                }
            } catch (COMException) {
                tp32 = null;
            }
            try {
                Type cls64 = Type.GetTypeFromCLSID(CLSID_TextProvider_x64);
                if (cls64 != null) {
                    tp64 = (IFilterUser64)Activator.CreateInstance(cls64);
                }
            } catch (COMException) {
                tp64 = null;
            }
            if (tp32 != null || tp64 != null)
                return new TextExtractor(tp32, tp64);
            else
                return null;
        }

        private TextExtractor(IFilterUser32 tp32, IFilterUser64 tp64) {
            textProvider32 = tp32;
            textProvider64 = tp64;
        }

        private int pagePosition = 1;
        /// <summary>
        /// Determines the position where the imported text pages will be placed when OverwriteText is true.
        /// Value 1 means they are placed at the beginning, and -1 means they are placed at the end, otherwise a number indicating the actual position.
        /// </summary>
        /// <value>The position where the imported text pages will placed when OverwriteText is true.  The default is 1.</value>
        /// <exception cref="ArgumentOutOfRangeException">If specified number is not 1, -1 or positive.</exception>
        /// <seealso cref="OverwriteText"/>
        public int PagePosition {
            get { return pagePosition; }
            set {
                // -1 is the only non-positive value accepted; it means "at the end".
                if (value != -1) {
                    // Int32.MaxValue is refused, so PagePosition plus a page count is less likely
                    // to overflow when used in Run.
                    if (value < 1 || value >= Int32.MaxValue)
                        throw new ArgumentOutOfRangeException("value");
                }
                pagePosition = value;
            }
        }

        private bool overwritePage = true;
        /// <summary>
        /// Determines whether the text extractor should overwrite existing pages.
        /// If true, the extracted text will overwrite existing pages in the document starting at the PagePosition.
        /// Otherwise, the text will be imported into the document and will not overwrite them.
        /// </summary>
        /// <seealso cref="PagePosition"/>
        public bool OverwriteText {
            get { return overwritePage; }
            set { overwritePage = value; }
        }

        private Int32 textLinesPerPage = 60;
        /// <summary>
        /// The number of text lines per page.
        /// When importing extracted text into Obnevio, each page will be inserted with the specified number of text lines.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">If property is not positive.</exception>
        public Int32 TextLinesPerPage {
            get { return textLinesPerPage; }
            set {
                if (value < 1)
                    throw new ArgumentOutOfRangeException("value");
                textLinesPerPage = value;
            }
        }

        private Int32 charsPerLine = 180;
        /// <summary>
        /// When importing extracted text into Obnevio, each imported page will be wrapped at CharactersPerLine characters.
        /// Value -1 means that the importer will decide based on the page width. 
        /// </summary>
        public Int32 CharactersPerLine {
            get { return charsPerLine; }
            set { charsPerLine = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the text extractor has been closed.
        /// </summary>
        /// <value><b>True</b> if the text extractor has been closed; otherwise, <b>false</b>.</value>
        public bool IsClosed {
            // Close sets both providers to null, so this becomes true after Close; it is also true
            // if neither provider was created.
            get { return textProvider32 == null && textProvider64 == null; }
        }

        private ReadOnlyCollection<FileType> supportedTypes;
        /// <summary>
        /// Returns a list of file types (as extensions) currently supported by the registered image filters.
        /// The extensions may include the '.'.
        /// </summary>
        /// <returns>A list of supported extensions.</returns>
        public ReadOnlyCollection<FileType> GetSupportedExtensions() {
            // The list is built once and cached, so filters registered after the first call are
            // not picked up by this instance.
            if (supportedTypes == null) {
                String aa = null;
                String ax = null;
                if (textProvider32 != null)
                    textProvider32.CanExtractList(out aa);
                if (textProvider64 != null)
                    textProvider64.CanExtractList(out ax);

                List<FileType> list = new List<FileType>();
                ExtractFileType(aa, list);
                ExtractFileType(ax, list);
                list.Sort();
                supportedTypes = list.AsReadOnly();
            }
            return supportedTypes;
        }

        /// <summary>
        /// Indicates whether the specified file type is supported
        /// </summary>
        /// <returns>True if the file type (as extension, it may includes the '.' character) is supported.</returns>
        public bool IsExtensionSupported(String extension) {
            if (String.IsNullOrEmpty(extension))
                return false;

            String ext;
            // Providers are asked with a leading dot, so "pdf" and ".pdf" give the same answer.
            if (!extension.StartsWith(".")) {
                ext = "." + extension;
            } else {
                ext = extension;
            }
            if (textProvider64 != null) {
                if (textProvider64.CanExtractText(ext))
                    return true;
            }
            if (textProvider32 != null) {
                if (textProvider32.CanExtractText(ext))
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Extracts text from a <see cref="DocumentInfo"/>'s EDOC and inserts it as pages.
        /// The pages are added at the end of the document.
        /// </summary>
        /// <param name="document">The document to extract text from</param>
        /// <returns>True if the document could be converted to a new document, False otherwise.</returns>
        /// <exception cref="ObnevioException">If extraction of text fails.</exception>
        public bool ExtractFrom(DocumentInfo document) {
            if (IsClosed)
                throw new InvalidOperationException("Text extractor has been closed.");
            if (document == null)
                throw new ArgumentNullException("document");
            if (document.IsNew)
                throw new InvalidOperationException("New objects don't support this operation.");
            if (document.Session == null)
                throw new NoConnectionException();

            // The temporary copy is deleted in finally whether extraction succeeds, returns false
            // or throws; the delete helper is also called when the path is null.
            String localEdoc = null;
            try {
                localEdoc = DownloadEDoc(document);
                // A null path means the document has no extension, an unsupported one, or no
                // electronic document content.
                if (String.IsNullOrEmpty(localEdoc) || !File.Exists(localEdoc))
                    return false;
                DocumentImporter importer = new DocumentImporter();
                importer.Document = document;
                importer.OverwritePages = this.OverwriteText;
                importer.PagePosition = this.PagePosition;
                importer.TextLinesPerPage = TextLinesPerPage;
                importer.CharactersPerLine = CharactersPerLine;
                // The caller's handlers are copied at this point; handlers added to this extractor
                // later do not reach this importer.
                importer.ImportingPageEvent += ImportingPageEvent;
                importer.EventSender = this;
                return Run(localEdoc, importer);
            } finally {
                DSUtil.SafeDeleteFile(localEdoc);
            }
        }


        /// <summary>
        /// Close the text extractor object.
        /// Calling Dispose has the same effect.
        /// </summary>
        public void Close() {
            // Each COM object is released and the field cleared, so calling Close or Dispose twice
            // does nothing more.
            if (textProvider32 != null) {
                Marshal.ReleaseComObject(textProvider32);
                textProvider32 = null;
            }

            if (textProvider64 != null) {
                Marshal.ReleaseComObject(textProvider64);
                textProvider64 = null;
            }
        }
        #region Support Methods

        /// <summary>
        /// Do its best to extract text pages from EDOC.
        /// </summary>
        /// <param name="localEdoc">The local edoc</param>
        /// <param name="importer">The DocumentImporter object to use.</param>
        /// <returns>True if extraction succeeded, false otherwise.</returns>
        internal bool Run(String localEdoc, DocumentImporter importer) {
            String textFile = null;
            try {
                // The text file is deleted in finally even when the provider or the importer
                // throws.
                textFile = DSUtil.GetTempFile();
                bool results = Run(localEdoc, textFile);
                if (results) {
                    // The provider writes the text file as UTF-16, so the importer reads it with
                    // Encoding.Unicode.
                    int pagesImported = importer.ImportText(textFile, Encoding.Unicode);
                    Int32 lastPageToBeDeleted;
                    DocumentInfo document = importer.Document;
                    // The page count must be refreshed after the import, because the deletion
                    // range below is computed from it.
                    document.Refresh(false);
                    // When pages were appended, or placed at the end (-1), the start is set past
                    // the last page so nothing is deleted. Otherwise old pages after the newly
                    // written range are removed, e.g. position 3 with 4 pages imported deletes
                    // from page 7 to the end.
                    if (importer.OverwritePages == false || importer.PagePosition == -1) {
                        lastPageToBeDeleted = document.PageCount + 1;
                    } else {
                        lastPageToBeDeleted = importer.PagePosition + pagesImported;
                    }
                    // If the imported text reached or passed the old last page, the start exceeds
                    // PageCount and no PageRange is built.
                    if (lastPageToBeDeleted <= document.PageCount)
                        document.DeletePages(new PageRange(lastPageToBeDeleted, document.PageCount));
                }
                return results;
            } finally {
                DSUtil.SafeDeleteFile(textFile);
            }
        }

        /// <summary>
        /// Do its best to extract text pages from EDOC.
        /// </summary>
        /// <param name="localEdoc">The local edoc</param>
        /// <param name="textPath">The local text page file</param>
        /// <returns>True if extraction succeeded, false otherwise.</returns>
        internal bool Run(String localEdoc, String textPath) {
            String extension = Path.GetExtension(localEdoc);
            // The 64-bit provider is tried before the 32-bit one, and each is called twice; ||
            // stops at the first call that returns true, so a later call runs only when every
            // earlier one returned false or threw a COMException.
            return ExtractTextFromTP64(extension, localEdoc, textPath) || ExtractTextFromTP64(extension, localEdoc, textPath) ||
                ExtractTextFromTP32(extension, localEdoc, textPath) || ExtractTextFromTP32(extension, localEdoc, textPath);
        }

        /// <summary>
        /// Extract text using the TextProvider 32-bit COM component.
        /// </summary>
        private bool ExtractTextFromTP32(String extension, String srcFile, String destFile) {
            if (textProvider32 == null)
                return false;
            // Without an extension the provider cannot be asked which filter applies, so the file
            // is treated as not extractable.
            if (String.IsNullOrEmpty(extension))
                return false;
            // Only COMException is turned into false; any other exception from the provider
            // reaches the caller.
            try {
                if (textProvider32.CanExtractText(extension))
                    return textProvider32.ExtractPagesFromFile(srcFile, destFile);
            } catch (COMException) {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Extract text using the TextProvider 64-bit COM component.
        /// </summary>
        private bool ExtractTextFromTP64(String extension, String srcFile, String destFile) {
            if (textProvider64 == null)
                return false;
            if (String.IsNullOrEmpty(extension))
                return false;
            try {
                if (textProvider64.CanExtractText(extension))
                    return textProvider64.ExtractPagesFromFile(srcFile, destFile);
            } catch (COMException) {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Extract file types from a file type list.
        /// </summary>
        private void ExtractFileType(String extensionList, List<FileType> list) {
            if (String.IsNullOrEmpty(extensionList))
                return;
            // Each entry is read as up to two whitespace-separated tokens, an extension and an
            // optional MIME type; the scan stops at the second whitespace it meets, so "a x b y"
            // yields (a, x) and (b, y).
            for (int i = 0; i < extensionList.Length; ++i) {
                if (char.IsWhiteSpace(extensionList[i])) continue;
                int j = i + 1;
                bool onceSeenWhiteSpace = false;
                while (j < extensionList.Length) {
                    if (char.IsWhiteSpace(extensionList[j])) {
                        if (onceSeenWhiteSpace) break;
                        onceSeenWhiteSpace = true;
                    }
                    j++;
                }
                // Only a space is used as separator here, although the scan above stops on any
                // whitespace character.
                String[] parts = extensionList.Substring(i, j - i).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0) {
                    FileType type = new FileType { Extension = parts[0], MimeType = parts.Length > 1 ? parts[1] : null };
                    // Duplicates across the 32-bit and 64-bit lists are dropped using FileType's
                    // equality.
                    if (!list.Contains(type)) {
                        list.Add(type);
                    }
                }
                // Setting i to j, then ++i in the loop, skips the whitespace that ended this
                // entry.
                i = j;
            }
        }

        /// <summary>
        /// Save the temporary document information into a local file
        /// </summary>
        private String DownloadEDoc(DocumentInfo document) {
            // The document is refreshed first so the extension and size checks use current values.
            document.Refresh(false);
            if (String.IsNullOrEmpty(document.Extension))
                return null;
            if (!IsExtensionSupported(document.Extension))
                return null;
            // An empty or missing electronic document is treated as nothing to extract rather than
            // an error.
            if (document.ElecDocumentSize <= 0)
                return null;
            // The content is copied in 128 KB chunks so a large document is never held in memory
            // whole.
            byte[] buffer = new byte[128 * 1024];
            String mimeType;
            String tempDoc;
            using (Stream stream = Document.ReadEdoc(document.Id, out mimeType, document.Session)) {
                // The temporary name keeps the document's extension because Run picks the filter
                // from the file extension.
                tempDoc = Path.Combine(DSUtil.GetTempPath(), Path.GetRandomFileName() + "." + document.Extension);
                using (FileStream output = File.Create(tempDoc)) {
                    while (true) {
                        int n = stream.Read(buffer, 0, buffer.Length);
                        if (n == 0) break;
                        output.Write(buffer, 0, n);
                    }
                }
            }
            return tempDoc;
        }

        /// <summary>
        /// Explicit implementation, so callers see Close as the public way to release the
        /// providers.
        /// </summary>
        void IDisposable.Dispose() {
            Close();
        }
        #endregion
    }

}

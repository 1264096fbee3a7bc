/*
 * Declares the public, GUID-tagged contract of the PDF exporter: option enums and flag sets, the
 * encryption, export-options and exporter interfaces, and the progress and checksum-mismatch
 * callback delegates. An IExportOptions instance collects layers, pages, redaction, watermarks and
 * callbacks. IPdfExporter.SetOptions accepts that instance, and its Export methods return a byte
 * array or write destFile. XmpDate converts between DateTime and text.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

using PdfExporter92.Util;

using iTextSharp.text;
using iTextSharp.text.xml;
using iTextSharp.text.pdf;

using LFSO92Lib;
using DocumentProcessor92;

namespace PdfExporter92
{
    [Guid("613FED32-0CBC-4E9B-87D1-6F3F93E8405A")]
    public enum AnnotationOptions
    {
        PDFAnnotation,
        RenderAnnotation,
    }

    [Guid("A6D88480-9F5D-45E6-BDB8-1A51FABEE59F")]
    public enum PdfConformances
    {
        None,
        PDFA_1b,
    }

    [Guid("51FD938A-01E1-4c1b-9844-18776D6B721F")]
    public enum ChecksumItemType
    {
        Image,
        Attachment,
    }

    [Guid("38D5EBAC-0EB7-4ECC-A6E8-44A6A2E45869")]
    [Flags]
    public enum DocumentLayers
    {
        None = 0,
        Text = 1 << 0,
        Image = 1 << 1,
        Annotations = 1 << 2,

        /// <summary>
        /// All has every bit set (~0 is -1), so it contains each flag above, and a test such as
        /// (layers &amp; DocumentLayers.Image) != 0 holds for it.
        /// </summary>
        All = ~0
    }

    [Guid("BD02B39D-6D5E-4A6E-AD08-D10FEF4843E7")]
    [Flags]
    public enum MetaDataOptions
    {
        None = 0,
        DublinCore = 1 << 0,
        LfFieldData = 1 << 1,

        All = ~0
    }


    [Guid("FA66C011-83BF-4FC6-8C19-533C7FCE7A61")]
    public enum RedactionOptions
    {
        Apply,
        Indicate,
        Omit,
    }

    [Guid("0732D1A2-12EA-434a-887C-0127213E7415")]
    public interface IEncryptionOptions
    {
        PdfPermissions GetPermissions();
        void SetPermissions(PdfPermissions perm);

        string GetUserPassword();
        void SetUserPassword(string userpw);

        string GetOwnerPassword();
        void SetOwnerPassword(string ownerpw);
    }

    [ComVisible(true)]
    [Guid("55C5721D-19B7-48e5-A881-1F68950F0956")]
    public interface IPdfPageExportDelegateHelper
    {
        /// <summary>
        /// Turns a raw function pointer from an unmanaged caller into a managed delegate of the
        /// matching callback type.
        /// </summary>
        PdfPageExportDelegate ExportCallbackWrapper(IntPtr funcPtr_in);
        ChecksumMismatchDelegate ChecksumMismatchWrapper(IntPtr funcPtr_in);
    }

    [Guid("FC7967C5-E4C7-4e43-B4BA-D87CB7862468")]
    public interface IExportOptions
    {
        void SetEncryptionOptions(IEncryptionOptions encryptOptions);
        void SetRedactionOption(RedactionOptions redactOptions);
        void SetLayers(DocumentLayers Layers);
        void SetPagesToExport(int[] Pages);
        void SetSigner(PdfSigner Signer);
        void SetMetadataOptions(MetaDataOptions metaOptions);
        void SetBitDepth(int depth);
        void SetLossless(bool isLossless);
        void SetTempFile(string tempFile);
        void SetTextBlackoutCharacters(char cBlackout, char cWhiteout);
        void AddWatermark(IWatermarkSpecification tag);
        void ClearWatermarks();
        void SetAnnotationOptions(AnnotationOptions annOptions);
        void SetPdfConformance(PdfConformances conformances);
        void SetPdfPageExportDelegate(PdfPageExportDelegate callbackDelegate, IntPtr pContext);
        void SetChecksumMismatchDelegate(ChecksumMismatchDelegate callbackDelegate, IntPtr pContext);
    }

    [Guid("4335F55F-CE78-4837-9BB0-D7069BCD3896")]
    public interface IPdfExporter
    {
        byte[] ExportPages(ILFDocument doc);
        byte[] ExportVersionPages(ILFDocumentVersion version);
        void ExportPagesToFile(ILFDocument doc, string destFile);
        void ExportVersionPagesToFile(ILFDocumentVersion version, string destFile);
        void SetOptions(IExportOptions options);
    }
    
    [Guid("18D3B15B-04E5-441F-848D-75662A41DC2E")]
    [Flags]
    public enum PdfPermissions
    {
        None                  = 0x0000,
        AllowAssembly         = 0x0400,
        AllowCopy             = 0x0010,
        AllowDegradedPrinting = 0x0004,
        AllowFillIn           = 0x0100,
        AllowModifyAnnotations= 0x0020,
        AllowModifyContents   = 0x0008,
        /// <summary>
        /// AllowPrinting is 0x0800 plus the 0x0004 bit of AllowDegradedPrinting, so granting it
        /// also grants degraded printing.
        /// </summary>
        AllowPrinting         = 0x0804,
        AllowScreenReaders    = 0x0200,
        /// <summary>
        /// -4 is every bit set except the two lowest (0xFFFFFFFC), which the PDF permission word
        /// keeps at zero, so it covers each flag above.
        /// </summary>
        All = -4,
    }

    /// <summary>
    /// bCancel is passed by reference, so a value the callee assigns is visible to the caller once
    /// the call returns; 3 of 12 pages gives 25% progress.
    /// </summary>
    public delegate void PdfPageExportDelegate(IntPtr pContext, int pagesProcessed, int totalPages, ref bool bCancel);
    
    public delegate void ChecksumMismatchDelegate(IntPtr pContext, ChecksumItemType item, ref bool bCancel);


    internal static class XmpDate
    {
        public static DateTime Parse(string s)
        {
            return DateTime.Parse(s);
        }

        public static string Format(DateTime dt)
        {
            // The "s" pattern yields the culture-invariant yyyy-MM-ddTHH:mm:ss form, with no
            // fractional seconds or time-zone offset.
            return dt.ToString("s");
        }
    }
}

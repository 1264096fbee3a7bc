/*
 * COM interface of setters for export settings; callbacks are registered as a delegate plus an
 * opaque context pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace PdfExporter83
{
    [GuidAttribute("697B1BC1-98BA-4894-AA01-DC85490A1405")]
    public interface IExportOptions
    {
        void SetEncryptionOptions(IEncryptionOptions encryptOptions);
        void SetRedactionOption(RedactionOptions redactOptions);
        void SetLayers(DocumentLayers Layers);
        /// <summary>
        /// Only the int[] form of SetPagesToExport is on this interface, so callers through it pass
        /// page numbers as an array.
        /// </summary>
        void SetPagesToExport(int[] Pages);
        void SetSigner(PdfSigner Signer);
        void SetMetadataOptions(MetaDataOptions metaOptions);
        void SetBitDepth(int depth);
        void SetLossless(bool isLossless);
        void SetTempFile(string tempFile);
        void SetTextBlackoutCharacters(char cBlackout, char cWhiteout);
        void AddWatermark(DocumentProcessor83.IWatermarkSpecification tag);
        void ClearWatermarks();
        void SetAnnotationOptions(AnnotationOptions annOptions);
        void SetPdfConformance(PdfConformances conformances);

        /// <summary>
        /// Each callback is stored together with the pointer given here.
        /// </summary>
        void SetPdfPageExportDelegate(PdfPageExportDelegate callbackDelegate, IntPtr pContext);
        void SetChecksumMismatchDelegate(ChecksumMismatchDelegate callbackDelegate, IntPtr pContext);
    }
}

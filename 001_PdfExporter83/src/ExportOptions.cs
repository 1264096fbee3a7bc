/*
 * Gathers the settings an export run reads: layers, encryption, redaction, annotation mode,
 * metadata, conformance, page list, signer, image depth, temp file, watermarks, blackout
 * characters and two native callbacks with their context pointers. Callers either set the public
 * fields directly or go through the IExportOptions setters, which write the same fields.
 * Watermarks and the page list are created on first use, and SetPdfConformance also switches on
 * Lossless for PDF/A-1b.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using DocumentProcessor83;

namespace PdfExporter83
{
    [Guid("F7573381-509E-4eee-B4BD-3B3B8D44D64D")]
    public class ExportOptions : IExportOptions
    {
        public DocumentLayers Layers = DocumentLayers.All;
        public IEncryptionOptions EncryptionOption = null;
        public RedactionOptions RedactionOption = RedactionOptions.Apply;
        public AnnotationOptions AnnotationOption = AnnotationOptions.PDFAnnotation;
        public MetaDataOptions MetadataOptions = MetaDataOptions.All;
        public PdfConformances PdfConformance = PdfConformances.None;
        public List<int> PagesToExport = null;  //All
        public PdfSigner Signer = null;
        public int BitDepth = -1; //for color
        public bool Lossless = false;
        public string TempFile = null;
        public List<IWatermarkSpecification> Watermarks = null;
        /// <summary>
        /// Default characters for blacked-out and whited-out text, changed together by
        /// SetTextBlackoutCharacters.
        /// </summary>
        public char cBlackout = 'X';
        public char cWhiteout = ' ';

        public bool CreateBlankImageOnEmptyPDF = false;

        //callback function to notify calling application after writer has written page
        public PdfPageExportDelegate callbackDelegate = null;
        /// <summary>
        /// Stored unchanged beside callbackDelegate and set with it; IntPtr.Zero when no context
        /// was given.
        /// </summary>
        public IntPtr callbackContext = IntPtr.Zero;

        public ChecksumMismatchDelegate checksumCallbackDelegate = null;
        public IntPtr checksumCallbackContext = IntPtr.Zero;

        /// <summary>
        /// Takes the concrete EncryptionOptions class, while SetEncryptionOptions accepts any
        /// IEncryptionOptions; a null enc leaves EncryptionOption null and the other fields keep
        /// their initializer defaults.
        /// </summary>
        public ExportOptions(EncryptionOptions enc, RedactionOptions redactionOption)
            : base()
        {
            this.EncryptionOption = enc;
            this.RedactionOption = redactionOption;
        }

        public ExportOptions(EncryptionOptions enc, RedactionOptions redactionOption,
            AnnotationOptions annOption)
            : base()
        {
            this.EncryptionOption = enc;
            this.RedactionOption = redactionOption;
            this.AnnotationOption = annOption;
        }

        public ExportOptions()
            : base()
        {
        }

        #region IExportOptions Members

        /// <summary>
        /// Lossless is only ever switched on here, never off, so choosing None after PDFA_1b leaves
        /// it true until SetLossless(false).
        /// </summary>
        public void SetPdfConformance(PdfConformances conformance)
        {
            this.PdfConformance = conformance;

            if(conformance == PdfConformances.PDFA_1b)
            { // For PDF/A-1b, lossless export needed for fonts and bitonal images
                this.Lossless = true;
            }
        }

        public void SetEncryptionOptions(IEncryptionOptions encryptOptions)
        {
            this.EncryptionOption = encryptOptions;
        }

        public void SetRedactionOption(RedactionOptions redactOptions)
        {
            this.RedactionOption = redactOptions;
        }

        public void SetLayers(DocumentLayers docLayers)
        {
            this.Layers = docLayers;
        }

        /// <summary>
        /// Stores the caller's list itself, not a copy, so later changes to either are shared,
        /// including the clear and refill done by the array overload.
        /// </summary>
        public void SetPagesToExport(List<int> Pages)
        {
            this.PagesToExport = Pages;
        }

        public void SetSigner(PdfSigner pdfSigner)
        {
            this.Signer = pdfSigner;
        }

        public void SetMetadataOptions(MetaDataOptions metaOptions)
        {
            this.MetadataOptions = metaOptions;
        }

        public void SetBitDepth(int depth)
        {
            this.BitDepth = depth;
        }

        public void SetLossless(bool isLossless)
        {
            this.Lossless = isLossless;
        }

        public void SetTempFile(string tempFile)
        {
            this.TempFile = tempFile;
        }

        public void SetTextBlackoutCharacters(char _cBlackout, char _cWhiteout)
        {
            this.cBlackout = _cBlackout;
            this.cWhiteout = _cWhiteout;
        }

        public void SetAnnotationOptions(AnnotationOptions annOptions)
        {
            this.AnnotationOption = annOptions;
        }

        /// <summary>
        /// Creates the list on the first call; entries keep call order, and a null wm is stored
        /// like any other.
        /// </summary>
        public void AddWatermark(IWatermarkSpecification wm)
        {
            if (this.Watermarks == null)
            {
                this.Watermarks = new List<IWatermarkSpecification>();
            }

            this.Watermarks.Add(wm);
        }

        /// <summary>
        /// A null list stays null; an existing one is emptied in place.
        /// </summary>
        public void ClearWatermarks()
        {
            if (this.Watermarks != null)
            {
                this.Watermarks.Clear();
            }
        }

        /// <summary>
        /// Reuses the held list, so a list passed earlier to the List overload is cleared and
        /// refilled as well. If Pages is null, the list has already been emptied when GetLowerBound
        /// throws.
        /// </summary>
        public void SetPagesToExport(int[] Pages)
        {
            if (this.PagesToExport == null)
            {
                this.PagesToExport = new List<int>();
            }
            else
            {
                this.PagesToExport.Clear();
            }

            // For a zero-based array the upper bound is Length - 1 and inclusive, so Insert at i
            // on the emptied list appends in order: {4, 2, 9} gives [4, 2, 9]. An empty array has
            // upper bound -1, so the loop is skipped and the list stays empty, not null.
            int ceil = Pages.GetLowerBound(0);
            int length = Pages.GetUpperBound(0);
            for (int i = ceil; i <= length; i++)
            {
                this.PagesToExport.Insert(i, Pages[i]);
            }
        }

        public void SetPdfPageExportDelegate(PdfPageExportDelegate callbackDelegate, IntPtr pContext)
        {
            this.callbackDelegate = callbackDelegate;
            this.callbackContext = pContext;
        }

        public void SetChecksumMismatchDelegate(ChecksumMismatchDelegate checksumCallbackDelegate, IntPtr pContext)
        {
            this.checksumCallbackDelegate = checksumCallbackDelegate;
            this.checksumCallbackContext = pContext;
        }

        #endregion
    }
}

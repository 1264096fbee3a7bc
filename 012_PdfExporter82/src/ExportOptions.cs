namespace PdfExporter82
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using DocumentProcessor82;
    using iTextSharp.text;
    using iTextSharp.text.pdf;
    using LFSO82Lib;

    [Guid("8169DC28-F69A-494E-82BB-927BFA0421C2")]
    public class ExportOptions : IExportOptions
    {
        /// <summary>
        /// The defaults include all layers and all metadata; PdfExporter() uses different defaults
        /// of its own.
        /// </summary>
        public DocumentLayers Layers = DocumentLayers.All;
        public IEncryptionOptions EncryptionOption;
        public MetaDataOptions MetadataOptions = MetaDataOptions.All;
        /// <summary>
        /// A bit depth of -1 means the source depth is kept.
        /// </summary>
        public int BitDepth = -1;
        public RedactionOptions RedactionOption;
        public AnnotationOptions AnnotationOption;
        public PdfConformances PdfConformance;
        public List<int> PagesToExport;
        public PdfSigner Signer;
        public bool Lossless;
        public String TempFile;
        public List<IWatermarkSpecification> Watermarks;
        public bool CreateBlankImageOnEmptyPDF;
        /// <summary>
        /// The callback is called with the context, pages done, total pages and a ref cancel flag;
        /// setting the flag stops the export.
        /// </summary>
        public PdfPageExportDelegate callbackDelegate;
        public IntPtr callbackContext;

        /// <summary>
        /// Constructs an ExportOptions object with the specified encryption and redaction options.
        /// </summary>
        /// <param name="enc">An IEncryptionOptions object.</param>
        /// <param name="redactionOption">Redaction options to use. Please note that DocumentExport does not apply redactions. \
        /// LFDocument has this functionality via the ILFDocument::ApplyRedactions method.</param>
        public ExportOptions(EncryptionOptions enc, RedactionOptions redactionOption)
        {
            this.EncryptionOption = enc;
            this.RedactionOption = redactionOption;
        }

        /// <summary>
        /// Constructs an ExportOptions object with the specified encryption, redaction, and annotation options.
        /// </summary>
        /// <param name="enc">An IEncryptionOptions object.</param>
        /// <param name="redactionOption">Redaction options to use. Please note that DocumentExport does not apply redactions. \
        /// LFDocument has this functionality via the ILFDocument::ApplyRedactions method.</param>
        /// <param name="annOption">Annotation options to use. Please note that DocumentExport does not apply Annotations. \
        /// LFDocument has this functionality via the ILFDocument::ApplyAnnotations method.</param>
        public ExportOptions(EncryptionOptions enc, RedactionOptions redactionOption, AnnotationOptions annOption)
        {
            this.EncryptionOption = enc;
            this.RedactionOption = redactionOption;
            this.AnnotationOption = annOption;
        }

        /// <summary>
        /// Constructs an ExportOptions object with the default options. Defaults are DocumentLayers.All, 
        /// MetaDataOptions.All, and the source bit depth.
        /// </summary>
        public ExportOptions()
        {
        }

        public void SetPdfConformance(PdfConformances conformance)
        {
            this.PdfConformance = conformance;

            if(conformance == PdfConformances.PDFA_1b)
            {
                // PDF/A forces lossless output, but the PDF/A format choice in GetPageImage
                // overrides Lossless anyway. A later SetLossless(false) can clear it.
                this.Lossless = true;
                
            }
        }

        /// <summary>
        /// Sets the encryption options to be used.
        /// </summary>
        /// <param name="encryptOptions">An IEncryptionOptions containing the export permissions.</param>
        public void SetEncryptionOptions(IEncryptionOptions encryptOptions)
        {
            this.EncryptionOption = encryptOptions;
        }

        /// <summary>
        /// Sets the redaction options to be used.
        /// </summary>
        /// <param name="redactOptions">Redaction options to use. Please note that DocumentExport does not apply redactions. \
        /// LFDocument has this functionality via the ILFDocument::ApplyRedactions method.</param>
        public void SetRedactionOption(RedactionOptions redactOptions)
        {
            this.RedactionOption = redactOptions;
        }

        /// <summary>
        /// Sets the layers to be exported.
        /// If neither image or text layers are selected, an ArgumentException will be thrown
        /// when the export takes place.
        /// </summary>
        /// <param name="docLayers">Document layers to export.</param>
        public void SetLayers(DocumentLayers docLayers)
        {
            this.Layers = docLayers;
        }

        /// <summary>
        /// Sets the page numbers to export. All pages are exported if this
        /// method is not used.
        /// </summary>
        /// <param name="Pages">List of page numbers to export, or null if all pages should be exported.</param>
        public void SetPagesToExport(List<int> Pages)
        {
            this.PagesToExport = Pages;
        }

        /// <summary>
        /// Specifies a PdfSigner object to sign the output document with. If not \
        /// specified, the output will not be digitally signed.
        /// </summary>
        /// <param name="pdfSigner">Object implementing the PdfSigner interface.</param>
        public void SetSigner(PdfSigner pdfSigner)
        {
            this.Signer = pdfSigner;
        }

        /// <summary>
        /// Sets the document MetaData options to be used.
        /// </summary>
        /// <param name="metaOptions"></param>
        public void SetMetadataOptions(MetaDataOptions metaOptions)
        {
            this.MetadataOptions = metaOptions;
        }

        /// <summary>
        /// Specifies the image bit depth to export (output). If this method is \
        /// not called, or -1 is passed, the image is exported using the source color depth.
        /// </summary>
        /// <param name="depth">Depth of image to export: -1 (source depth), 1(2 Colors/Monochrome),
        ///  or 24 (millions of colors).</param>
        public void SetBitDepth(int depth)
        {
            this.BitDepth = depth;
        }

        /// <summary>
        /// Specifies whether images within the PDF are stored without lossy compression.
        /// </summary>
        /// <param name="isLossless">true to store images losslessly.</param>
        public void SetLossless(bool isLossless)
        {
            this.Lossless = isLossless;
        }

        /// <summary>
        /// Sets the temporary path to use instead of writing to temp for signing and/or encryption (optional)
        /// </summary>
        /// <param name="tempFile">Path to write temporary pdf exports</param>
        public void SetTempFile(String tempFile)
        {
            this.TempFile = tempFile;
        }

        public void SetAnnotationOptions(AnnotationOptions annOptions)
        {
            this.AnnotationOption = annOptions;
        }

        public void AddWatermark(IWatermarkSpecification wm)
        {
            if (this.Watermarks == null)
            {
                this.Watermarks = new List<IWatermarkSpecification>();
            }
            this.Watermarks.Add(wm);
        }

        public void ClearWatermarks()
        {
            if (this.Watermarks != null)
            {
                this.Watermarks.Clear();
            }
        }

        /// <summary>
        /// Replaces the page list with a copy of the array; a null array throws.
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

            // Reads the array's own bounds, for COM arrays that may not start at 0.
            int l = Pages.GetLowerBound(0);
            int h = Pages.GetUpperBound(0);
            for (int i = l; i <= h; i++)
            {
                // Insert at i only works when the lower bound is 0. A nonzero lower bound throws,
                // because the list starts empty.
                this.PagesToExport.Insert(i, Pages[i]);
            }
        }


        public void SetPdfPageExportDelegate(PdfPageExportDelegate callbackDelegate, IntPtr pContext)
        {
            this.callbackDelegate = callbackDelegate;
            this.callbackContext = pContext;
        }
    }
}

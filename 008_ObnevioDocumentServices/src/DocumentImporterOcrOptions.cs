/*
 * Groups the OCR settings used during document import, with Balanced as the default optimization
 * mode, and defines event arguments that carry a single page number.
 */
using System;
using Obnevio.RepositoryAccess;
using System.Xml.Xsl;
using Obnevio.DocumentServices.ZipLib.Tar;
using System.Xml.XPath;
using Obnevio.RepositoryAccess.Common;

namespace Obnevio.DocumentServices
{
    [Serializable]
    public class DocumentImporterOcrOptions
    {
        public bool AutoOrient { get; set; }
        public bool Decolumnize { get; set; }
        public OcrOptimizationMode OptimizationMode { get; set; }
        public string Language { get; set; }

        public DocumentImporterOcrOptions()
        {
            // Only the mode gets a non-default value here; both flags stay false and Language
            // stays null.
            this.OptimizationMode = OcrOptimizationMode.Balanced;
        }
    }

    [Serializable]
    public class PageImportedEventArgs : EventArgs
    {
        public int PageNumber { get; internal set; }

        public PageImportedEventArgs(int pageNumber)
        {
            this.PageNumber = pageNumber;
        }
    }
}

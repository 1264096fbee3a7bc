using System;
using Obnevio.RepositoryAccess;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// Represents the event args for ocr progress.
    /// </summary>
    [Serializable]
    public class OcrPageEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the document being OCRed. 
        /// </summary>
        public DocumentInfo Document
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the page number.
        /// </summary>
        public int PageNumber
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OcrPageEventArgs"/> class.
        /// </summary>
        /// <param name="info">The doc info.</param>
        /// <param name="pageNumber">The page number.</param>
        public OcrPageEventArgs(DocumentInfo info, int pageNumber)
        {
            this.Document = info;
            this.PageNumber = pageNumber;
        }
    }
}

using System;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents a word on a page of text in a document.
    /// </summary>
    /// <remarks>
    /// <note type="caller">Using Obnevio Repository Access, you can
    /// dynamically construct a document object in memory.  Use the
    /// <see cref="Document.AddPage(string, string, bool, PageTextWord[], int, int)"/> method to create a
    /// page of text comprised of PageTextWord objects.</note>
    /// </remarks>
    [Serializable]
    public sealed class PageTextWord
    {
        private string text;
        private string trailingDelimiter;
        private int startPos;
        private int endPos;

        /// <summary>
        /// Gets or sets the text containing the word.
        /// </summary>
        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        /// <summary>
        /// Gets or sets the delimiter following the word.
        /// </summary>
        public string TrailingDelimiter
        {
            get { return trailingDelimiter; }
            set { trailingDelimiter = value; }
        }

        /// <summary>
        /// Gets the index of the beginning of the word.
        /// </summary>
        public int StartPosition
        {
            // This is set only by the constructor. Text can change later, but the positions then
            // stay as they were.
            get { return startPos; }
        }

        /// <summary>
        /// Gets the ending index of the word.
        /// </summary>
        public int EndPosition
        {
            get { return endPos; }
        }

        /// <summary>
        /// Constructs a PageTextWord object containing the specified word and trailing
        /// delimiter, and the position within the containing text block.
        /// </summary>
        public PageTextWord(string wordText, string trailingDelimiter, int startPosition, int endPosition)
        {
            // Both strings are required, and an empty string is accepted.
            if (wordText == null)
                throw new ArgumentNullException("wordText");
            if (trailingDelimiter == null)
                throw new ArgumentNullException("trailingDelimiter");
            this.text = wordText;
            this.trailingDelimiter = trailingDelimiter;
            // The positions are stored as given. There is no check that they are non-negative or
            // that the start precedes the end.
            this.startPos = startPosition;
            this.endPos = endPosition;
        }
    }
}

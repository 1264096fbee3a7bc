using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Obnevio.RepositoryAccess;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// Splits text into pages. A page ends at a form feed (as TextExporter and the text
    /// extractors write them between pages) or after TextLinesPerPage lines; a line longer than
    /// CharactersPerLine is wrapped, at the last space that fits if there is one. Each line of a
    /// page ends with CRLF.
    /// </summary>
    internal abstract class TextPaging
    {
        private TextReader source;
        private StringBuilder page = new StringBuilder();
        private int pageLines;
        private int pagesWritten;
        private bool filled;
        private bool stopped;

        protected TextPaging(TextReader source)
        {
            this.source = source;
            CharactersPerLine = 180;
            TextLinesPerPage = 60;
        }

        /// <summary>
        /// The length lines are wrapped at; zero or less (the importer's -1) wraps nothing.
        /// </summary>
        public int CharactersPerLine { get; set; }

        public int TextLinesPerPage { get; set; }

        /// <summary>
        /// Pages the whole text and returns the number of pages written.
        /// </summary>
        public virtual int Process()
        {
            string line;
            while (!stopped && (line = source.ReadLine()) != null)
            {
                string[] parts = line.Split('\f');
                for (int i = 0; i < parts.Length && !stopped; i++)
                {
                    // Beside a form feed an empty part is no line: "a\f" is the page "a".
                    if (parts.Length == 1 || parts[i].Length != 0)
                    {
                        AddLine(parts[i]);
                    }
                    // A form feed right after a page that filled up ends no further page.
                    if (i < parts.Length - 1 && !stopped)
                    {
                        if (pageLines > 0 || !filled)
                        {
                            EndPage();
                        }
                        filled = false;
                    }
                }
            }
            if (!stopped && pageLines > 0)
            {
                EndPage();
            }
            return pagesWritten;
        }

        private void AddLine(string line)
        {
            int start = 0;
            do
            {
                int length = line.Length - start;
                if (CharactersPerLine > 0 && length > CharactersPerLine)
                {
                    int space = line.LastIndexOf(' ', start + CharactersPerLine - 1, CharactersPerLine);
                    length = space > start ? space - start + 1 : CharactersPerLine;
                }
                page.Append(line, start, length).Append("\r\n");
                start += length;
                filled = ++pageLines >= TextLinesPerPage;
                if (filled)
                {
                    EndPage();
                }
            }
            while (start < line.Length && !stopped);
        }

        private void EndPage()
        {
            if (WritePage(page.ToString()))
            {
                pagesWritten++;
            }
            page.Length = 0;
            pageLines = 0;
        }

        /// <summary>
        /// Writes one page of text; returns whether it was written.
        /// </summary>
        protected abstract bool WritePage(string text);

        /// <summary>
        /// Ends the paging after the current page.
        /// </summary>
        protected void Stop()
        {
            stopped = true;
        }
    }

    /// <summary>
    /// Writes the pages into the importer's document, from its PagePosition on, raising its
    /// importing and imported events.
    /// </summary>
    internal class ImporterTextPaging : TextPaging
    {
        private DocumentImporter importer;
        private int pageNumber;

        public ImporterTextPaging(DocumentImporter importer, TextReader source)
            : base(source)
        {
            this.importer = importer;
            pageNumber = importer.PagePosition == -1 ? importer.Document.PageCount + 1 : importer.PagePosition;
        }

        protected override bool WritePage(string text)
        {
            // As for images: a cancel at the importing event leaves the page unwritten.
            if (importer.TriggerImportingEvent(pageNumber))
            {
                Stop();
                return false;
            }
            PageInfo page = importer.GetDestPage(pageNumber);
            page.WriteTextPagePart(text);
            if (importer.TriggerImportedEvent(pageNumber))
            {
                Stop();
            }
            pageNumber++;
            return true;
        }
    }

    /// <summary>
    /// Writes the pages one after another into one text file (UTF-16, no byte order mark, as the
    /// briefcase's page texts are) and records each page's byte range in it.
    /// </summary>
    internal class ImportEngineTextPaging : TextPaging
    {
        private static readonly Encoding PageEncoding = new UnicodeEncoding(false, false);

        private string destinationPath;
        private Stream destination;
        private List<StreamRange> pages = new List<StreamRange>();

        public ImportEngineTextPaging(string destinationPath, TextReader source)
            : base(source)
        {
            this.destinationPath = destinationPath;
        }

        public override int Process()
        {
            using (destination = File.Create(destinationPath))
            {
                return base.Process();
            }
        }

        /// <summary>
        /// The byte ranges of the pages: Start is the first byte, End the byte after the last.
        /// </summary>
        public IList<StreamRange> GetPages()
        {
            return pages;
        }

        protected override bool WritePage(string text)
        {
            byte[] bytes = PageEncoding.GetBytes(text);
            long start = destination.Position;
            destination.Write(bytes, 0, bytes.Length);
            pages.Add(new StreamRange(start, destination.Position));
            return true;
        }
    }
}

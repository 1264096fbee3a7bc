/*
 * Writes the text parts of the selected pages to a stream in the chosen encoding, ending each line
 * with CRLF and separating pages with a form feed. When blackout is on, characters covered by
 * redaction annotations are replaced before writing, using character offsets counted across the
 * page. After each page the owning exporter is notified and may stop the export.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using Obnevio.RepositoryAccess;

namespace Obnevio.DocumentServices
{
    class TextExporter
    {
        public DocumentExporter Exporter { get; set; }
        public Encoding TextEncoding
        {
            get { return encoding; }
            set { this.encoding = value; }
        }
        public bool BlackoutRedactions { get; set; }
        public char RedactionCharacter
        {
            get { return replaceChar; }
            set { this.replaceChar = value; }
        }

        /// <summary>
        /// Defaults are UTF-16 little-endian text (Encoding.Unicode) and 'X' as the replacement
        /// character.
        /// </summary>
        Encoding encoding = Encoding.Unicode;
        char replaceChar = 'X';

        internal void ExportText(IDocumentContents document, PageSet pages, Stream outputStream)
        {
            if (this.TextEncoding == null)
                throw new System.InvalidOperationException("No valid text encoding was specified.");

            const string lineBreak = "\r\n";
            const string pageBreak = "\f";

            int pagesExported = 0;

            // Disposing the StreamWriter also closes outputStream.
            using (StreamWriter textWriter = new StreamWriter(outputStream, this.TextEncoding))
            {
                foreach (int currentPage in new PageSetEnumerator(pages))
                {
                    PageInfo pageInfo = document.GetPageInfo(currentPage);

                    List<RedactedRange> redactedRanges = null;
                    if (BlackoutRedactions)
                    {
                        List<AnnotationBase> annotations = pageInfo.GetAnnotations().ToList<AnnotationBase>();
                        Exporter.FilterOutAnnotation(annotations);
                        redactedRanges = GetRedactedPositions(annotations);
                    }

                    using (TextReader textReader = pageInfo.ReadTextPagePart())
                    {

                        //No page break before the first page
                        if (pagesExported > 0)
                            textWriter.Write(pageBreak);

                        int currentPosition = 0;
                        while (true)
                        {
                            string textline = textReader.ReadLine();

                            if (textline == null)
                                break;

                            // Offsets advance by the line length plus 2 for CRLF, whatever line
                            // ending the stored text used. For example, a first line "abc" spans
                            // positions 0-2 and the next line starts at 5.
                            int textCount = textline.Length + lineBreak.Length;

                            if (BlackoutRedactions && redactedRanges.Count > 0 && textline.Length > 0)
                            {
                                // The end position is inclusive, hence the -1; empty lines are
                                // written unchanged.
                                textline = GetRedactedString(redactedRanges, textline, currentPosition, currentPosition + textline.Length - 1, this.RedactionCharacter);
                            }

                            currentPosition += textCount;

                            textWriter.Write(textline + lineBreak);
                        }

                        pagesExported++;

                        // Raised after the page is written, with the running count and the total
                        // page count; setting StopProcessing ends the export after this page.
                        PageExportedEventArgs exportedEventArgs = new PageExportedEventArgs(pagesExported, pages.GetTotalPageCount());
                        Exporter.OnPageExported(exportedEventArgs);

                        if (exportedEventArgs.StopProcessing)
                            break;
                    }

                }
            }
        }

        /// <summary>
        /// Collects TextStart and TextEnd from redaction annotations only; GetRedactedString treats
        /// both ends as inclusive.
        /// </summary>
        internal static List<RedactedRange> GetRedactedPositions(List<AnnotationBase> annotations)
        {
            List<RedactedRange> result = new List<RedactedRange>(8);

            foreach (AnnotationBase annotation in annotations)
            {
                if (annotation.AnnotationType == AnnotationType.Redaction)
                {
                    RedactionAnnotation redactionAnnotation = (RedactionAnnotation)annotation;
                    result.Add(new RedactedRange { Start = redactionAnnotation.TextStart, End = redactionAnnotation.TextEnd });
                }
            }

            return result;
        }

        internal static string GetRedactedString(List<RedactedRange> total, string original, int startPos, int endPos, char replacedChar)
        {
            string content = original;
            int start, length;

            foreach (RedactedRange range in total)
            {
                // Ranges overlapping the line are clipped to it and masked. For example, the line
                // "Hello World" at positions 10-20 with range 14-16 gives start 4 and length 3,
                // producing "HellXXXorld".
                if (range.Start <= endPos && range.End >= startPos)
                {
                    //Get the start position of the string base on original document
                    start = Math.Max(range.Start, startPos) - startPos;
                    length = Math.Min(range.End, endPos) - startPos - start + 1;
                    content = content.Remove(start, length).Insert(start, new string(replacedChar, length));
                }
            }

            return content;
        }
    }
}

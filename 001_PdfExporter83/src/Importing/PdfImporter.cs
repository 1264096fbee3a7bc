/*
 * Turns a PDF stream into a new ILFDocument: XMP metadata supplies the name and field values, and
 * each PDF page must hold exactly one bitmap. For every page that bitmap is appended through a
 * temporary file, the text runs become words with pixel rectangles, and the annotations are added,
 * each stage followed by an Update. The document is disposed in a finally block whether or not the
 * import succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;

using iTextSharp.text.pdf;
using iTextSharp.text;

using LFSO83Lib;

namespace PdfExporter83.Importing
{
    public class PdfImporter
    {
        private LFFolder m_targetFolder;
        private LFVolume m_targetVolume;

        private ComDocImp m_importer = new ComDocImp();

        public PdfImporter(LFFolder targetFolder, LFVolume targetVolume)
        {
            m_targetFolder = targetFolder;
            m_targetVolume = targetVolume;
        }

        public void ImportToLf(Stream pdfData)
        {
            PdfReader reader = new PdfReader(pdfData);            
            string docName;
            List<FieldValueNode> lfFields = PdfXmpReader.ReadLfXmp(reader, out docName);
            // When ReadLfXmp yields no name, the document is still created, as "untitled".
            if (docName == null)
            {
                docName = "untitled";
            }

            ILFDocument doc = CreateDocument(docName);

            try
            {
                ILFFieldData fieldData = doc.FieldData;

                foreach (FieldValueNode node in lfFields)
                {
                    fieldData.set_Field(node.FieldName, node.FieldValue);
                }

                PdfDictionary rootDict = reader.Catalog;
                PdfDictionary pagesDict = (PdfDictionary)PdfReader.GetPdfObject(rootDict.Get(PdfName.PAGES));
                PdfArray kids = (PdfArray)pagesDict.Get(PdfName.KIDS);
                for (int pageCounter = 0; pageCounter < reader.NumberOfPages; pageCounter++)
                {
                    // The reader resolves the full page tree, including nested nodes.
                    PdfDictionary page = reader.GetPageN(pageCounter + 1);
                    List<MemoryStream> imageStreams = ContentParser.ExtractBitmapStreams(page);
                    // A page with no image or with several aborts the import with a message such
                    // as "2 images on the page"; pages already appended are not removed here.
                    if (imageStreams.Count != 1)
                    {
                        throw new Exception(imageStreams.Count + " images on the page");
                    }

                    MemoryStream imageStream = imageStreams[0];
                    byte[] imageBytes = imageStream.ToArray();

                    ILFPage newPage = WriteImageToNewPage(doc, imageBytes);
                    // The same bytes are parsed again so that text and annotation placement can
                    // use the image's height and DPI.
                    Image pageImg = Image.GetInstance(imageBytes);
                    ImportText(newPage, reader, page, pageImg);
                    newPage.Update();
                    ImportAnnotations(newPage, page, pageImg);
                    newPage.Update();
                }
            }
            finally
            {
                doc.Dispose();
            }
        }

        /// <summary>
        /// Relies on AppendImage having just added the page at the end, and on the indexer
        /// returning the last page at Count.
        /// </summary>
        private static ILFPage GetLastPage(ILFDocument doc)
        {
            ILFDocumentPages pages = doc.Pages;
            return pages[pages.Count];
        }

        private void ImportText(ILFPage page, PdfReader reader, PdfDictionary pageDict, Image pageImg)
        {
            ILFText pageText = page.Text;
            ILFWordLocations wordLoc = page.WordLocations;

            // Words and rectangles are appended in the same order, so the i-th word pairs with the
            // i-th location.
            foreach (ShownText text in ContentParser.ExtractText(reader, pageDict))
            {
                LFWord word = new LFWordClass();
                word.Text = text.Text + " ";
                pageText.AppendWord(word);

                // PDF positions are in points, 72 per inch, so each value is scaled by dpi / 72 to
                // get pixels.
                int dpi = pageImg.DpiX;
                if (dpi <= 0)
                {
                    dpi = 300; // assumed standard
                }
                LFRectangle rect = new LFRectangleClass();
                // The y-axis is flipped because PDF y grows upward from the bottom while image
                // rows grow downward. Example at 300 dpi on a 3300-pixel-high image, text at x 72,
                // y 720, size 12: Bottom = 3300 - 3000 = 300, Left = 300, Top = 300 - 50 = 250;
                // each edge is clamped at 0.
                rect.Bottom = Math.Max(((int)pageImg.Height) - (int)(text.Y * dpi / 72f), 0);
                rect.Left = Math.Max((int)(text.X * dpi / 72f), 0);
                rect.Top = Math.Max(rect.Bottom - (int)(text.FontSize * dpi / 72f), 0);
                rect.Right = Math.Max(rect.Left, 0);
                wordLoc.AppendLocation(rect);
            }

            pageText.Update();
            wordLoc.Update();
        }

        private static void ImportAnnotations(ILFPage page, PdfDictionary pageDict, Image pageImage)
        {
            // GetPdfObject resolves an indirect reference; a page with no Annots entry gives null,
            // and nothing is added.
            PdfArray annots = (PdfArray)PdfReader.GetPdfObject(pageDict.Get(PdfName.ANNOTS));
            AnnotationReader annotReader = new AnnotationReader();
            if (annots != null)
            {
                annotReader.AddAnnotationsToPage(annots.ArrayList, page, pageDict, pageImage);
                page.Update();
            }
        }

        private ILFPage WriteImageToNewPage(ILFDocument doc, byte[] imageData)
        {
            // GetTempFileName creates an empty file that OpenOrCreate then opens; the finally
            // block deletes it whether or not AppendImage succeeds.
            string tempfile = Path.GetTempFileName();
            try
            {
                using (FileStream tempwriter = new FileStream(tempfile, FileMode.OpenOrCreate))
                {
                    tempwriter.Write(imageData, 0, imageData.Length);
                    tempwriter.Flush();
                }
                // The using block has closed the file before AppendImage reads it by path.
                m_importer.AppendImage(doc, tempfile);
                return GetLastPage(doc);
            }
            finally
            {
                File.Delete(tempfile);
            }
        }

        private ILFDocument CreateDocument(string docName)
        {
            ILFDocument doc = new LFDocumentClass();
            doc.Create(docName, m_targetFolder, m_targetVolume, true);
            return doc;
        }
    }
}

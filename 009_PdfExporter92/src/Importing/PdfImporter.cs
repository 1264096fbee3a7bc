using System;
using System.Linq;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.xml;

namespace PdfExporter92.Importing
{
    // A PdfImporter is not reusable.  New instances must be created for new documents.
    public class PdfImporter
    {
        private LFSO92Lib.LFFolder m_targetFolder;
        private LFSO92Lib.LFVolume m_targetVolume;

        // Appends image files to Obnevio documents
        private ComDocImp m_importer = new ComDocImp();

        public PdfImporter(LFSO92Lib.LFFolder targetFolder, LFSO92Lib.LFVolume targetVolume)
        {
            this.m_targetFolder = targetFolder;
            this.m_targetVolume = targetVolume;
        }

        // Do the work of the importer
        public void ImportToLf(Stream pdfData)
        {
            // Read in the pdf and extract the template fields
            var reader = new PdfReader(pdfData);
            string LfDocName;
            var pdfFields = PdfXmpReader.ReadLfXmp(reader, out LfDocName);
            if (LfDocName == null)
            {
                LfDocName = "untitled";
            }
            
            // Open the document creation context
            var doc = CreateDocument(LfDocName);
            // The try ensures the document context is disposed even when a page throws part way
            // through.
            try
            {
                // Set template fields for each PDF profile metadata entry
                var fields = doc.FieldData;
                foreach (var node in pdfFields)
                {
                    fields.set_Field(node.FieldName, node.FieldValue);
                }

                // Get the actual page images contained in the PDF
                var catalogDict = reader.Catalog;
                var pagesDict = (PdfDictionary)PdfReader.GetPdfObject(catalogDict.Get(PdfName.Pages));
                var kidArray = (PdfArray)pagesDict.Get(PdfName.Kids);
                // The loop counts from zero while GetPageN counts pages from one.
                for (int howManyPages = 0; howManyPages < reader.NumberOfPages; howManyPages++)
                {
                    var pageDict = reader.GetPageN(howManyPages + 1);
                    var streams = ContentParser.ExtractBitmapStreams(pageDict);
                    // Each page must draw exactly one image; any other count stops the import.
                    if (streams.Count != 1)
                    {
                        throw new Exception(streams.Count + " images on the page");
                    }
                    var stream = streams[0];
                    var imgData = stream.ToArray();

                    // Create a page in Obnevio having the image's properties
                    var page = WriteImageToNewPage(doc, imgData);

                    // Check the PDF content stream to learn the text size
                    // on the page so that the words in the PDF can be imported
                    // into Obnevio.  That way, the text will be selectable
                    // and searchable in the Obnevio client.
                    // Also, import the PDF annotations on the page.
                    var img = iTextSharp.text.Image.GetInstance(imgData);
                    // Text is imported and saved before annotations, and the page is updated after
                    // each step.
                    ImportText(page, reader, pageDict, (Image)img);
                    page.Update();
                    ImportAnnotations(page, pageDict, (Image)img);
                    page.Update();
                }
            }
            finally
            {
                // Close the Obnevio document creation context
                doc.Dispose();
            }
        }

        /// <summary>
        /// Indexing with Count picks the last page, so this collection counts from one.
        /// </summary>
        private static LFSO92Lib.ILFPage GetLastPage(LFSO92Lib.ILFDocument doc)
        {
            var array = doc.Pages;
            return array[array.Count];
        }

        // Import text from the pdf into the Obnevio page
        // This allows searching and selecting the text in the Obnevio client
        private void ImportText(LFSO92Lib.ILFPage page, PdfReader reader, PdfDictionary pageDict, Image pageImg)
        {
            var text = page.Text;
            var locations = page.WordLocations;
            foreach (var word in ContentParser.ExtractText(reader, pageDict))
            {
                // The obnevio word
                LFSO92Lib.LFWord lfWord = new LFSO92Lib.LFWordClass();
                // The trailing space keeps appended words apart in the page text.
                lfWord.Text = word.Text + " ";
                text.AppendWord(lfWord);

                // Where the obnevio word should be located
                var xres = pageImg.DpiX;
                // A DPI of 300 is assumed when the image reports none.
                if (xres <= 0)
                    xres = 300;
                LFSO92Lib.LFRectangle rect = new LFSO92Lib.LFRectangleClass();
                // Points (1/72 inch) become pixels and Y is flipped, as PDF counts from the
                // bottom. At 300 DPI, Y 720 is 3000 px up; on a 3300 px page Bottom is 300. DpiX
                // is used for both axes.
                rect.Bottom = Math.Max((int)pageImg.Height - (int)(word.Y * xres / 72), 0);
                rect.Left = Math.Max((int)(word.X * xres / 72), 0);
                // A 12 pt font at 300 DPI gives a box 50 px tall; results are clamped at 0.
                rect.Top = Math.Max(rect.Bottom - (int)(word.FontSize * xres / 72), 0);
                // Right equals Left, so each word box has zero width.
                rect.Right = Math.Max(rect.Left, 0);
                locations.AppendLocation(rect);
            }
            text.Update();
            locations.Update();
        }

        // Import the pdf annotations into the Obnevio page
        private static void ImportAnnotations(LFSO92Lib.ILFPage page, PdfDictionary pageDict, Image pageImage)
        {
            var annotationArray = (PdfArray)PdfReader.GetPdfObject(pageDict.Get(PdfName.Annots));
            var handler = new AnnotationReader();
            if (annotationArray != null)
            {
                handler.AddAnnotationsToPage(annotationArray.ArrayList, page, pageDict, pageImage);
                page.Update();
            }
        }

        // Write an image into a new Obnevio page
        private LFSO92Lib.ILFPage WriteImageToNewPage(LFSO92Lib.ILFDocument doc, byte[] imageData)
        {
            // GetTempFileName already creates an empty file, which is why the stream opens with
            // OpenOrCreate.
            string fileName = Path.GetTempFileName();
            try
            {
                // The using block closes the file before AppendImage reads it.
                using (FileStream tiff = new FileStream(fileName, FileMode.OpenOrCreate))
                {
                    tiff.Write(imageData, 0, imageData.Length);
                    tiff.Flush();
                }
                m_importer.AppendImage(doc, fileName);
                return GetLastPage(doc);
            }
            finally
            {
                // The temporary file is deleted even when appending fails.
                File.Delete(fileName);
            }
        }

        // Create a Obnevio document
        // Return the document creation object--NOTE: It must be disposed after
        // the auto-fields get set
        private LFSO92Lib.ILFDocument CreateDocument(string docName)
        {
            // The caller owns the returned document and must dispose it once the fields are set.
            LFSO92Lib.ILFDocument newDoc = new LFSO92Lib.LFDocumentClass();
            newDoc.Create(docName, m_targetFolder, m_targetVolume, true);
            return newDoc;
        }
    }
}

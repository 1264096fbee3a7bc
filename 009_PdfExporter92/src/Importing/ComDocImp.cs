/*
 * Appends image files as new pages to an LF document through one importer. Each call sets the
 * target document and append mode before importing, so one instance can serve several documents.
 */
using System;
using System.Collections.Generic;

using iTextSharp.text.pdf;

using LFSO92Lib;
using DocumentProcessor92;

namespace PdfExporter92.Importing
{
    class ComDocImp
    {
        private DocumentImporter m_importer = new DocumentImporterClass();

        public void AppendImages(ILFDocument doc, List<String> imageFiles)
        {
            m_importer.Document = doc;
            m_importer.PageAction = Import_Page_Action.IMPORT_PAGE_ACTION_APPEND;

            // Files are imported in list order; an empty list imports nothing but still retargets
            // the importer.
            foreach (String file in imageFiles)
            {
                m_importer.ImportImagesFromFile(file);
            }
        }

        internal void AppendImage(ILFDocument doc, string tempfile)
        {
            m_importer.Document = doc;
            m_importer.PageAction = Import_Page_Action.IMPORT_PAGE_ACTION_APPEND;
            m_importer.ImportImagesFromFile(tempfile);
        }
    }
}

/*
 * Appends image files to a repository document as new pages through one COM importer held for the
 * object's lifetime. Each call first points the importer at the document and sets append mode,
 * then imports the files in list order.
 */
using System;
using System.Collections.Generic;
using DocumentProcessor82;
using LFSO82Lib;

namespace PdfExporter82.Importing
{
    class ComDocImp
    {
        private DocumentImporter m_importer = new DocumentImporterClass();

        public void AppendImages(ILFDocument doc, List<String> imageFiles)
        {
            m_importer.Document = doc;
            m_importer.PageAction = Import_Page_Action.IMPORT_PAGE_APPEND;
            foreach (string name in imageFiles)
                m_importer.ImportImagesFromFile(name);            
        }

        internal void AppendImage(ILFDocument doc, string tempfile)
        {
            m_importer.Document = doc;
            m_importer.PageAction = Import_Page_Action.IMPORT_PAGE_APPEND;
            m_importer.ImportImagesFromFile(tempfile);
        }
    }
}

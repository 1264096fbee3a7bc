/*
 * Appends image pages to repository documents through one importer per instance. Each call points
 * the importer at the given document and sets append mode, so one instance can serve several
 * documents in turn. It then imports the image files in list order.
 */
using System.Collections.Generic;
using LFSO91Lib;
using DocumentProcessor91;

namespace PdfExporter91.Importing
{	
class ComDocImp
{
	
    public void AppendImages(ILFDocument doc, List<string> imageFiles)
	{		
        ((IDocumentImporter)m_importer).Document = doc;
        ((IDocumentImporter)m_importer).PageAction = Import_Page_Action.Import_Page_Action_Append;
        foreach (string imageFile in imageFiles)
            ((IDocumentImporter)m_importer).ImportImagesFromFile(imageFile);
    }
    internal void AppendImage(ILFDocument doc, string tempfile)
    {
        ((IDocumentImporter)m_importer).Document = doc;
        ((IDocumentImporter)m_importer).PageAction = Import_Page_Action.Import_Page_Action_Append;
        ((IDocumentImporter)m_importer).ImportImagesFromFile(tempfile);
    }

    private DocumentImporter m_importer = new DocumentImporterClass();
}
}

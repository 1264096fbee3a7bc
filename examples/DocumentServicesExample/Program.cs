// Example of 008 ObnevioDocumentServices: logs in to a repository server, imports a text file into
// a new document as its pages and as its electronic document, exports the pages back as text and
// prints them, and writes the folder with its document into a new volume on disk, printing the
// files written.
// Usage: DocumentServicesExample <server[:port]> <repository> <user> <password> <file.txt> <volume directory>
// (the stand-in server stubs/RepositoryServer serves one).
using System;
using System.IO;
using System.Text;
using Obnevio.DocumentServices;
using Obnevio.RepositoryAccess;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 6)
        {
            Console.Error.WriteLine("usage: DocumentServicesExample <server[:port]> <repository> <user> <password> <file.txt> <volume directory>");
            return 1;
        }
        string file = args[4];
        string volumeDir = Path.GetFullPath(args[5]).TrimEnd(Path.DirectorySeparatorChar);
        if (!File.Exists(file))
        {
            Console.Error.WriteLine("No such file: " + file);
            return 1;
        }

        Session session;
        try
        {
            session = Session.Create(args[0], args[1], args[2], args[3]);
        }
        catch (ObnevioRepositoryException e)
        {
            Console.Error.WriteLine("Log in failed: " + e.Message);
            return 1;
        }

        FolderInfo folder = Folder.GetFolderInfo(Folder.Create(Folder.GetRootFolder(session), "Example", EntryNameOption.AutoRename, session), session);
        int documentId = Document.Create(folder, Path.GetFileNameWithoutExtension(file), EntryNameOption.AutoRename, session);
        DocumentImporter importer = new DocumentImporter { Document = Document.GetDocumentInfo(documentId, session) };
        int pageCount = importer.ImportText(file, Encoding.UTF8);
        importer.ImportEdoc("text/plain", file);
        DocumentInfo document = Document.GetDocumentInfo(documentId, session);
        Console.WriteLine("Imported {0} as {1}: {2} pages, electronic document {3} ({4})",
            file, document.Path, pageCount, document.MimeType, document.Extension);

        DocumentExporter exporter = new DocumentExporter { PageFormat = DocumentPageFormat.Text, TextEncoding = new UTF8Encoding(false) };
        MemoryStream text = new MemoryStream();
        exporter.ExportPages(document, new PageSet("1-" + pageCount), text);
        string[] pages = Encoding.UTF8.GetString(text.ToArray()).Split('\f');
        for (int page = 0; page < pages.Length; page++)
        {
            Console.WriteLine("Page {0}:", page + 1);
            Console.Write(pages[page]);
        }

        // The electronic document and each page's text go straight from the repository into the
        // store files the volume names; page text is kept there as UTF-16 without a byte order mark.
        VolumeMaker volume = new VolumeMaker(volumeDir, "Example");
        volume.StartEntries();
        volume.StartFolder(new CommonEntryProperties { Name = folder.Name });
        volume.StartDocument(new CommonEntryProperties { Name = document.Name });
        exporter.ExportElecDoc(document, volume.AddElecDocument(new ElecDocumentAttributes { MimeType = document.MimeType, Extension = document.Extension }));
        exporter.TextEncoding = new UnicodeEncoding(false, false);
        for (int page = 1; page <= pageCount; page++)
        {
            volume.StartPage(new PageAttributes { HasText = true });
            exporter.ExportPage(document, page, volume.AddPagePart(PagePart.Text));
            volume.EndPage();
        }
        volume.EndDocument();
        volume.EndFolder();
        volume.EndEntries();
        Console.WriteLine("Volume {0} in {1}:", volume.VolumeName, volumeDir);
        string[] written = Directory.GetFiles(volumeDir, "*", SearchOption.AllDirectories);
        Array.Sort(written, StringComparer.Ordinal);
        foreach (string path in written)
        {
            Console.WriteLine("  {0} ({1} bytes)", path.Substring(volumeDir.Length + 1), new FileInfo(path).Length);
        }

        session.LogOut();
        return 0;
    }
}

// Example of 004 ObnevioRepositoryAccess: logs in to a repository server, creates a folder and a
// document in it with a field value and an electronic document, lists the folder, searches, and
// logs out, printing what comes back.
// Usage: RepositoryAccessExample <server[:port]> <repository> <user> <password>
// (the stand-in server stubs/RepositoryServer serves one; the search query is in its language).
using System;
using System.IO;
using System.Text;
using Obnevio.RepositoryAccess;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 4)
        {
            Console.Error.WriteLine("usage: RepositoryAccessExample <server[:port]> <repository> <user> <password>");
            return 1;
        }

        // Only a failed log in is caught here, and it becomes exit code 1. Exceptions from later
        // steps are not caught in Main.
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
        Console.WriteLine("Logged in as {0} (session {1}) to {2}", session.UserName, session.Id, session.ServerVersion);

        FolderInfo root = Folder.GetRootFolder(session);
        int folderId = Folder.Create(root, "Example", EntryNameOption.AutoRename, session);
        // The folder is read back by its id, so the Path and Id printed come from the repository
        // rather than the name asked for.
        FolderInfo folder = Folder.GetFolderInfo(folderId, session);
        Console.WriteLine("Created folder {0} (id {1})", folder.Path, folder.Id);

        // A DuplicateObjectException is taken to mean the field already exists, so the example
        // carries on and uses it.
        try
        {
            Field.Create(new FieldInfo(FieldType.String) { Name = "Subject" }, false, session);
            Console.WriteLine("Created field Subject");
        }
        catch (DuplicateObjectException)
        {
            Console.WriteLine("Field Subject exists already");
        }

        int documentId = Document.Create(folder, "Greeting.txt", EntryNameOption.None, session);
        DocumentInfo document = Document.GetDocumentInfo(documentId, session);
        FieldValueCollection values = new FieldValueCollection();
        values.Add("Subject", "Hello from the example");
        // The value is set on the DocumentInfo and written with Save. The Subject printed below is
        // read back by id through Entry.GetFieldValue.
        document.SetFieldValues(values);
        document.Save();
        byte[] content = Encoding.UTF8.GetBytes("Hello, repository!");
        // WriteEdoc is given the byte count, not the string length: "Hello, repository!" is 18
        // UTF-8 bytes. Disposing the stream ends the write before ReadEdoc reads it back.
        using (Stream edoc = document.WriteEdoc("text/plain", content.Length))
        {
            edoc.Write(content, 0, content.Length);
        }
        string contentType;
        using (StreamReader edoc = new StreamReader(Document.ReadEdoc(documentId, out contentType, session)))
        {
            Console.WriteLine("Created document {0} (id {1}): Subject = \"{2}\", {3} \"{4}\"",
                document.Path, documentId, Entry.GetFieldValue(documentId, "Subject", session), contentType, edoc.ReadToEnd());
        }

        // The columns added here are the keys GetDatum reads by below.
        EntryListingSettings listingSettings = new EntryListingSettings();
        listingSettings.AddColumn(SystemColumn.Name);
        listingSettings.AddColumn(SystemColumn.ElecFileSize);
        listingSettings.AddColumn("Subject");
        FolderListing listing = folder.OpenFolderListing(listingSettings);
        Console.WriteLine("Listing of {0}: {1} entries", folder.Path, listing.RowCount);
        // Listing rows are numbered from 1 up to and including RowCount.
        for (int row = 1; row <= listing.RowCount; row++)
        {
            Console.WriteLine("  {0} {1}, {2} bytes, Subject = \"{3}\"", listing.GetDatum(row, SystemColumn.EntryType),
                listing.GetDatum(row, SystemColumn.Name), listing.GetDatum(row, SystemColumn.ElecFileSize), listing.GetDatum(row, "Subject"));
        }

        // The query joins a folder scope and a field match with &. The trailing * asks for Subject
        // values that begin with hello.
        string query = "in:" + folder.Path + " & field:Subject=hello*";
        using (Search search = new Search(session, query))
        {
            // Run comes before GetResultListing, and the using block disposes the search before
            // the session logs out.
            search.Run();
            SearchListingSettings searchSettings = new SearchListingSettings();
            searchSettings.AddColumn(SystemColumn.Name);
            SearchResultListing hits = search.GetResultListing(searchSettings);
            Console.WriteLine("Search \"{0}\": {1} hits", query, hits.RowCount);
            for (int row = 1; row <= hits.RowCount; row++)
            {
                Console.WriteLine("  {0} (id {1})", hits.GetDatum(row, SystemColumn.Name), hits.GetDatum(row, SystemColumn.Id));
            }
        }

        // Reached only when every step above succeeded, so the exit code is 0 only after a full
        // run.
        session.LogOut();
        Console.WriteLine("Logged out");
        return 0;
    }
}

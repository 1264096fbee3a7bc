/*
 * Exercises the general client jobs: login, browsing by id and path, folder listings, creating,
 * moving and deleting entries, templates and field values, readers, electronic documents and
 * pages, search, and the error cases. The private Start overload registers an admin and a clerk
 * account. The private LogIn starts a server with a fifteen-minute timeout only when the test has
 * not started one, and stores the admin session in the inherited field. Tests that need another
 * timeout therefore call Start before LogIn. Most tests create the entries they check and then
 * read them back through a second lookup.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Obnevio.RepositoryAccess;
using Xunit;

/// <summary>
/// The core jobs of the repository client, run from Session against the stand-in repository
/// server (stubs/RepositoryServer), which each test starts on a free port of 127.0.0.1.
/// </summary>
public class RepositoryAccessTests : RepositoryServerTest
{
    /// <summary>
    /// The second account lets a test act as another user, as the reader test does with the clerk.
    /// </summary>
    private void Start(TimeSpan sessionTimeout)
    {
        Start(sessionTimeout, "admin:secret", "clerk:s3cret");
    }

    /// <summary>
    /// Each call logs in afresh and replaces the stored session, so a second call (as in the upload
    /// test) yields a separate admin session.
    /// </summary>
    private Session LogIn()
    {
        // A server that a test already started keeps its own timeout; only a test that started
        // none gets the fifteen-minute default.
        if (server == null)
        {
            Start(TimeSpan.FromMinutes(15));
        }
        session = LogIn("admin", "secret");
        return session;
    }

    [Fact]
    public void SessionLogsInReadsItsUserLocaleAndServerVersionAndLogsOut()
    {
        Session s = LogIn();

        Assert.True(s.IsAuthenticated);
        Assert.Equal("admin", s.UserName);
        Assert.StartsWith("S-1-9-", s.UserIdentity.Value);
        Assert.Contains("8.3.0", s.ServerVersion);
        // The numeric version 830 matches the "8.3.0" found in the version string.
        Assert.Equal(830, s.ServerVersionNumber);
        Assert.NotNull(s.GetSessionLocale().ObnevioLocale);

        s.LogOut();
        Assert.False(s.IsAuthenticated);
    }

    [Fact]
    public void BrowsesEntriesByIdAndPathTheRootAndAFolderListing()
    {
        Session s = LogIn();
        FolderInfo root = Folder.GetRootFolder(s);
        // The documents are created as b then a, so the listing's order by name is visible in the
        // rows below.
        int folderId = Folder.Create(root, "Letters", EntryNameOption.None, s);
        Document.Create(Folder.GetFolderInfo(folderId, s), "b.txt", EntryNameOption.None, s);
        int docId = Document.Create(Folder.GetFolderInfo(folderId, s), "a.txt", EntryNameOption.None, s);

        Assert.Equal(1, root.Id);
        Assert.Equal("\\", root.Path);
        EntryInfo byId = Entry.GetEntryInfo(docId, s);
        Assert.Equal("\\Letters\\a.txt", byId.Path);
        Assert.Equal(EntryType.Document, byId.EntryType);
        Assert.Equal("admin", byId.Creator);
        Assert.Equal(docId, Entry.GetEntryInfo("\\Letters\\a.txt", s).Id);

        EntryListingSettings settings = new EntryListingSettings();
        settings.AddColumn(SystemColumn.Name);
        settings.AddColumn(SystemColumn.CreationDate);
        FolderListing listing = Folder.GetFolderInfo(folderId, s).OpenFolderListing(settings, 1);
        Assert.Equal(2, listing.RowCount);
        // Rows are numbered from 1 and come back sorted by name, so a.txt is first although it was
        // created second.
        Assert.Equal("a.txt", listing.GetDatum(1, SystemColumn.Name));
        Assert.Equal("b.txt", listing.GetDatum(2, SystemColumn.Name));
        // EntryType and ParentId were not added as columns, yet the listing still returns them.
        Assert.Equal(EntryType.Document, listing.GetDatum(2, SystemColumn.EntryType));
        Assert.Equal(folderId, listing.GetDatum(1, SystemColumn.ParentId));
        Assert.NotEqual("", listing.GetDatumAsString(1, SystemColumn.CreationDate));
    }

    [Fact]
    public void CreatesRenamesCopiesMovesAndDeletesFoldersAndDocuments()
    {
        Session s = LogIn();
        FolderInfo root = Folder.GetRootFolder(s);
        int inbox = Folder.Create(root, "Inbox", EntryNameOption.None, s);
        // Creating by a full path with a null parent places the folder at the root.
        int archive = Folder.Create("\\Archive", null, EntryNameOption.None, s);
        // The Scans folder was never created explicitly; creating the document by path creates it
        // under Inbox.
        int docId = Document.Create("\\Inbox\\Scans\\report.txt", null, EntryNameOption.None, s);

        EntryInfo doc = Entry.GetEntryInfo(docId, s);
        doc.RenameTo("summary.txt");
        Assert.Equal("\\Inbox\\Scans\\summary.txt", Entry.GetEntryInfo(docId, s).Path);

        // Copy takes the whole subtree, so the document inside Scans appears under the copy as
        // well.
        int copyId = Entry.Copy("\\Inbox", "\\Archive\\Inbox copy", s);
        Assert.Equal("\\Archive\\Inbox copy\\Scans\\summary.txt", Entry.GetEntryInfo("\\Archive\\Inbox copy\\Scans\\summary.txt", s).Path);

        // Move returns the entry's new path.
        Assert.Equal("\\Archive\\Scans", Entry.Move(Entry.GetEntryInfo("\\Inbox\\Scans", s).Id, "\\Archive\\Scans", s));
        Assert.Equal("\\Archive\\Scans\\summary.txt", Entry.GetEntryInfo(docId, s).Path);

        Entry.Delete(copyId, s);
        Assert.Throws<ObjectNotFoundException>(() => Entry.GetEntryInfo("\\Archive\\Inbox copy\\Scans\\summary.txt", s));
        EntryInfo folder = Entry.GetEntryInfo(inbox, s);
        // Delete only marks the entry, and Save carries the deletion out.
        folder.Delete();
        folder.Save();
        Assert.Throws<ObjectNotFoundException>(() => Entry.GetEntryInfo(inbox, s));
        // The document was moved to Archive\Scans before Inbox was deleted, so it survives, and
        // its grandparent is Archive.
        Assert.Equal(archive, Entry.GetEntryInfo(docId, s).GetParentFolder().GetParentFolder().Id);
    }

    [Fact]
    public void ReadsTemplatesAndFieldsAssignsATemplateAndWritesAndReadsFieldValues()
    {
        Session s = LogIn();
        // The fields must exist before the template can name them through AddField.
        Field.Create(new FieldInfo(FieldType.Number) { Name = "Amount" }, false, s);
        Field.Create(new FieldInfo(FieldType.String) { Name = "Vendor", Length = 40 }, false, s);
        TemplateInfo template = new TemplateInfo(s) { Name = "Invoice" };
        template.AddField("Amount");
        template.AddField("Vendor");
        Template.Create(template, false, s);
        int docId = Document.Create("\\inv-1", null, EntryNameOption.None, s);

        TemplateInfoReader templates = Template.EnumAll(s);
        Assert.True(templates.Read());
        Assert.Equal("Invoice", templates.Item.Name);
        // The template keeps its fields in the order they were added.
        Assert.Equal(new[] { "Amount", "Vendor" }, templates.Item.Fields.Select(f => f.Name));
        FieldInfo amount = Field.GetInfo("Amount", s);
        Assert.Equal(FieldType.Number, amount.FieldType);
        Assert.Equal(new[] { "Invoice" }, amount.GetContainingTemplates().Select(t => t.Name));

        DocumentInfo doc = Document.GetDocumentInfo(docId, s);
        FieldValueCollection values = new FieldValueCollection();
        values.Add("Amount", 12.5m);
        values.Add("Vendor", "ACME \\ Sons");
        // SetTemplate assigns the template together with its values, and nothing is stored until
        // Save.
        doc.SetTemplate("Invoice", values);
        doc.Save();

        Assert.Equal("Invoice", Entry.GetEntryInfo(docId, s).TemplateName);
        FieldValueCollection read = Entry.GetFieldValues(docId, s);
        Assert.Equal(12.5m, read["Amount"]);
        Assert.Equal("ACME \\ Sons", read["Vendor"]);
    }

    [Fact]
    public void ReadersWhoseResetTheServerRefusesSayTheyAreNotRunningOnReadAndClose()
    {
        Session s = LogIn();
        Session clerk = LogIn("clerk", "s3cret");
        TemplateInfoReader templates = Template.EnumAll(clerk);
        EntryLinkTypeInfoReader linkTypes = EntryLinkType.EnumAll(clerk);
        // The admin ends the clerk's session while both readers are still open.
        Repository.TerminateSession(clerk.Id, s);

        // Reset under the terminated session is refused with error 9067. After that, Read throws
        // InvalidOperationException because the reader is not running, yet Close still succeeds.
        Assert.Equal(9067, Assert.Throws<AccessDeniedException>(() => templates.Reset()).ErrorCode);
        Assert.Throws<InvalidOperationException>(() => templates.Read());
        templates.Close();
        Assert.True(templates.IsClosed);
        Assert.Equal(9067, Assert.Throws<AccessDeniedException>(() => linkTypes.Reset()).ErrorCode);
        Assert.Throws<InvalidOperationException>(() => linkTypes.Read());
        linkTypes.Close();
        Assert.True(linkTypes.IsClosed);
    }

    [Fact]
    public void UploadsAnEmptyElectronicDocumentAndReportsARefusedOrShortUpload()
    {
        Session s = LogIn();
        int docId = Document.Create("\\empty", null, EntryNameOption.None, s);
        // With a declared length of 0, closing the stream at once completes an empty upload, and
        // the MIME type is still stored.
        Document.GetDocumentInfo(docId, s).WriteEdoc("text/plain", 0).Close();
        Assert.Equal("text/plain", Document.GetDocumentInfo(docId, s).MimeType);

        DocumentInfo locked = Document.GetDocumentInfo(docId, s);
        locked.Lock(LockType.Exclusive);
        // A second admin session tries to write while the first holds an exclusive lock, and the
        // refusal only surfaces when the stream is closed.
        Stream refused = Document.GetDocumentInfo(docId, LogIn()).WriteEdoc("text/plain", 0);
        Assert.Throws<LockedObjectException>(() => refused.Close());
        // The lock is released so that the short-upload check below can write.
        locked.Unlock();

        // Nine bytes are declared but only three are written, so Close throws IOException.
        Stream shortStream = Document.GetDocumentInfo(docId, s).WriteEdoc("text/plain", 9);
        shortStream.Write(new byte[] { 1, 2, 3 }, 0, 3);
        Assert.Throws<IOException>(() => shortStream.Close());
    }

    [Fact]
    public void WritesAndReadsAnElectronicDocumentAndInsertsReadsAndDeletesPagesAndParts()
    {
        Session s = LogIn();
        int docId = Document.Create("\\scan", null, EntryNameOption.None, s);
        DocumentInfo doc = Document.GetDocumentInfo(docId, s);
        WriteEdoc(doc, "electronic content");
        string contentType;
        using (ObnevioReadStream stream = Document.ReadEdoc(docId, out contentType, s))
        {
            Assert.Equal("text/plain", contentType);
            Assert.Equal("electronic content", new StreamReader(stream).ReadToEnd());
        }

        PageInfo last = doc.AppendPage();
        last.WriteTextPagePart("second page");
        byte[] image = { 0xFF, 0xFF, 0xFF, 0xFF, 1, 2, 3, 4 };
        using (Stream stream = last.WritePagePart(PagePart.Image, image.Length))
        {
            stream.Write(image, 0, image.Length);
        }
        // Inserting at position 1 puts the new page first, which moves the appended page to
        // position 2.
        doc.InsertPage(1).WriteTextPagePart("first page");

        // The page count is read after a refresh because the pages were added through other calls.
        doc.Refresh(false);
        Assert.Equal(2, doc.PageCount);
        PageInfo second = doc.GetPageInfo(2);
        Assert.Equal(image.Length, second.ImageDataSize);
        using (StreamReader text = Document.ReadTextPagePart(docId, 1, s))
        {
            Assert.Equal("first page", text.ReadToEnd());
        }
        using (ObnevioReadStream stream = Document.ReadPagePart(docId, 2, PagePart.Image, s))
        {
            MemoryStream read = new MemoryStream();
            stream.CopyTo(read);
            Assert.Equal(image, read.ToArray());
        }

        second.ClearPagePart(PagePart.Image);
        Assert.Equal(0, Document.GetPageInfo(docId, 2, s).ImageDataSize);
        // Deleting page 1 renumbers the remaining page to 1, so it now returns the second page's
        // text.
        doc.DeletePage(1);
        doc.Refresh(false);
        Assert.Equal(1, doc.PageCount);
        using (StreamReader text = Document.ReadTextPagePart(docId, 1, s))
        {
            Assert.Equal("second page", text.ReadToEnd());
        }
    }

    [Fact]
    public void RunsASearchReadsItsResultListingAndEndsIt()
    {
        Session s = LogIn();
        Field.Create(new FieldInfo(FieldType.String) { Name = "Vendor" }, false, s);
        // inv-2 is created before inv-1, so the name order of the results comes from the sort
        // column, not from creation order.
        foreach (string name in new[] { "inv-2", "inv-1", "memo" })
        {
            DocumentInfo doc = Document.GetDocumentInfo(Document.Create("\\" + name, null, EntryNameOption.None, s), s);
            FieldValueCollection values = new FieldValueCollection();
            values.Add("Vendor", name == "memo" ? "Other" : "ACME");
            doc.SetFieldValues(values);
            doc.Save();
        }

        // The lowercase "acme" still matches the stored "ACME", while "memo" is excluded by the
        // name pattern and by its vendor.
        Search search = new Search(s, "name:inv-* & field:Vendor=acme");
        search.Run();
        Assert.Equal(SearchStatus.Done, search.Status);
        SearchListingSettings settings = new SearchListingSettings();
        settings.AddColumn(SystemColumn.Name);
        settings.AddColumn("Vendor");
        settings.SetSortColumn(SystemColumn.Name);
        SearchResultListing results = search.GetResultListing(settings, 10);
        Assert.Equal(2, results.RowCount);
        Assert.Equal("inv-1", results.GetDatum(1, SystemColumn.Name));
        Assert.Equal("ACME", results.GetDatum(2, "Vendor"));
        Assert.Equal(2, search.GetHitCount());

        search.Close();
        // Close clears the search Id to Guid.Empty.
        Assert.Equal(Guid.Empty, search.Id);
        // A query that cannot be parsed fails when Run is called, not when the Search is
        // constructed.
        Assert.Throws<ObnevioRepositoryException>(() => new Search(s, "nonsense").Run());
    }

    [Fact]
    public void AWrongPasswordIsRefused()
    {
        Start(TimeSpan.FromMinutes(15));
        Session s = new Session();

        // A wrong password raises AccessDeniedException with error 9010 and leaves the session
        // unauthenticated.
        AccessDeniedException e = Assert.Throws<AccessDeniedException>(() => s.LogIn("admin", "wrong", Registration));
        Assert.Equal(9010, e.ErrorCode);
        Assert.False(s.IsAuthenticated);
        Assert.Throws<AccessDeniedException>(() => Session.Create(Registration, "nobody", "secret"));
    }

    [Fact]
    public void AMissingEntryIsNotFound()
    {
        Session s = LogIn();

        Assert.Equal(9001, Assert.Throws<ObjectNotFoundException>(() => Entry.GetEntryInfo(4242, s)).ErrorCode);
        Assert.Throws<ObjectNotFoundException>(() => Folder.GetFolderInfo("\\No such folder", s));
        // Creating under a parent path that does not exist is refused with
        // ObjectNotFoundException.
        Assert.Throws<ObjectNotFoundException>(() => Folder.Create("\\No such folder\\child", null, EntryNameOption.None, s));
    }

    [Fact]
    public void ATakenNameIsAConflictUnlessRenamedOrOverwritten()
    {
        Session s = LogIn();
        FolderInfo root = Folder.GetRootFolder(s);
        Folder.Create(root, "Reports", EntryNameOption.None, s);
        int docId = Document.Create("\\draft", null, EntryNameOption.None, s);

        // Names are compared without regard to case, so "reports" clashes with "Reports" and is
        // refused with error 9002.
        Assert.Equal(9002, Assert.Throws<DuplicateObjectException>(() => Folder.Create(root, "reports", EntryNameOption.None, s)).ErrorCode);
        Assert.Throws<DuplicateObjectException>(() => Entry.Move(docId, "\\Reports", s));
        // AutoRename adds " (2)" to the taken name instead of failing.
        int renamed = Folder.Create(root, "Reports", EntryNameOption.AutoRename, s);
        Assert.Equal("\\Reports (2)", Entry.GetEntryInfo(renamed, s).Path);
        // Overwrite replaces the folder at that path with the moved document.
        Entry.Move(docId, "\\Reports", EntryNameOption.Overwrite, s);
        Assert.Equal(EntryType.Document, Entry.GetEntryInfo("\\Reports", s).EntryType);
    }

    [Fact]
    public void AnExpiredSessionLogsInAgainAndAClosedOneRefusesWork()
    {
        // A one-second timeout lets the session expire during the sleep below.
        Start(TimeSpan.FromSeconds(1));
        Session s = LogIn();
        int firstId = s.Id;

        Thread.Sleep(1500);
        // The call after expiry still succeeds, and the changed session Id shows that the client
        // logged in again.
        Assert.Equal(1, Folder.GetRootFolder(s).Id);
        Assert.NotEqual(firstId, s.Id);

        s.LogOut();
        // Once the session has logged out, it does not log in again, and calls raise
        // NoConnectionException.
        Assert.Throws<NoConnectionException>(() => Folder.GetRootFolder(s));
    }
}

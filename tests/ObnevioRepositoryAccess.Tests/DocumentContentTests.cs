/*
 * Exercises what a document holds besides its main electronic document. Each test builds documents
 * as admin, writes content through streams, then reads it back through the Document, Annotation
 * and RecycleBin calls. DocumentWithPages creates one text page per string, and PageTexts reads
 * every page's text back in page order, so page operations are checked as lists of texts. A clerk
 * session is logged in where a test needs a second user, whether to check rights, to see who
 * changed a note, or to see who deleted what.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using Obnevio.RepositoryAccess;
using Xunit;

/// <summary>
/// A document's content beyond its electronic document and pages: alternate electronic documents,
/// thumbnails, copying and moving pages, the Read right on content, a note's history, and deleted
/// pages and electronic documents in the recycle bin, run from Session against the stand-in
/// repository server.
/// </summary>
public class DocumentContentTests : RepositoryServerTest
{
    private readonly Session admin;

    public DocumentContentTests()
    {
        Start(TimeSpan.FromMinutes(15), "admin:secret", "clerk:s3cret");
        admin = LogIn("admin", "secret");
    }

    /// <summary>
    /// Closes the stream after writing. Callers pass the UTF-8 byte count as the length, for
    /// example 9 for "main text" and 15 for "recognized text".
    /// </summary>
    private static void Write(Stream stream, string text)
    {
        using (stream)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }
    }

    private static List<AlternateEdoc> ReadAll(AlternateEdocReader reader)
    {
        List<AlternateEdoc> all = new List<AlternateEdoc>();
        while (reader.Read())
        {
            all.Add(reader.Item);
        }
        reader.Close();
        return all;
    }

    /// <summary>
    /// A document whose pages hold the given texts.
    /// </summary>
    private DocumentInfo DocumentWithPages(string path, params string[] texts)
    {
        // Page n holds texts[n-1]. The refresh lets callers read the new page count.
        DocumentInfo doc = Document.GetDocumentInfo(Document.Create(path, null, EntryNameOption.None, admin), admin);
        foreach (string text in texts)
        {
            doc.AppendPage().WriteTextPagePart(text);
        }
        doc.Refresh(false);
        return doc;
    }

    private string[] PageTexts(DocumentInfo doc)
    {
        doc.Refresh(false);
        return Enumerable.Range(1, doc.PageCount).Select(n => Document.ReadTextPagePart(doc.Id, n, admin).ReadToEnd()).ToArray();
    }

    [Fact]
    public void KeepsAlternateEdocsBesideTheMainOneAndAsTheyWereInAVersion()
    {
        DocumentInfo doc = Document.GetDocumentInfo(Document.Create("\\report", null, EntryNameOption.None, admin), admin);
        Write(doc.WriteEdoc("text/plain", 9), "main text");
        AlternateEdoc ocr = doc.CreateAlternateEdoc("ocr.txt");
        // Creating an alternate edoc already stores it, so it is not new. scan.pdf gets no content
        // and is listed as empty.
        Assert.False(ocr.IsNew);
        Write(ocr.WriteContent("text/plain", 15), "recognized text");
        doc.CreateAlternateEdoc("scan.pdf");

        List<AlternateEdoc> listed = ReadAll(doc.GetAlternateEdocs());
        Assert.Equal(new[] { "ocr.txt", "scan.pdf" }, listed.Select(a => a.Name).ToArray());
        Assert.Equal(15, listed[0].FileSize);
        Assert.Equal("text/plain", listed[0].MimeType);
        Assert.True(listed[1].IsEmpty);
        Assert.Equal("recognized text", ReadAll(Document.GetAlternateEdoc(doc.Id, "ocr.txt", admin).ReadContent()));
        string contentType;
        Assert.Equal("main text", ReadAll(Document.ReadEdoc(doc.Id, out contentType, admin)));

        // After version control starts, deleting both alternate edocs empties the current list,
        // but the first version keeps both, read-only and with their content.
        doc.PutUnderVersionControl();
        doc.DeleteAlternateEdoc("scan.pdf");
        AlternateEdoc again = doc.GetAlternateEdoc("ocr.txt");
        // Delete then Save on a fetched object removes it like DeleteAlternateEdoc does. The ocr
        // object loaded earlier then fails to refresh.
        again.Delete();
        again.Save();
#pragma warning disable 618
        Assert.Empty(ReadAll(doc.GetAlternateEdocReader()));
#pragma warning restore 618
        Assert.Throws<ObjectNotFoundException>(() => ocr.Refresh(false));
        Assert.Equal("main text", ReadAll(Document.ReadEdoc(doc.Id, out contentType, admin)));

        DocumentVersion first = doc.GetVersionHistory()[0];
        Assert.Equal(new[] { "ocr.txt", "scan.pdf" }, ReadAll(first.GetAlternateEdocs()).Select(a => a.Name).ToArray());
        AlternateEdoc kept = first.GetAlternateEdoc("ocr.txt");
        Assert.Equal(15, kept.FileSize);
        Assert.True(kept.IsReadOnly);
        Assert.Equal("recognized text", ReadAll(kept.ReadContent()));
    }

    [Fact]
    public void ReadsThePagesStoredThumbnails()
    {
        DocumentInfo doc = DocumentWithPages("\\scan", "one", "two", "three");
        // The reader leaves each stored thumbnail's first 16 bytes out of Data, so page 1 reads
        // back as 1, 2, 3 and page 3 as 9. Page 2 has no thumbnail and is skipped.
        byte[] first = new byte[16].Concat(new byte[] { 1, 2, 3 }).ToArray();
        byte[] third = new byte[16].Concat(new byte[] { 9 }).ToArray();
        using (Stream stream = doc.GetPageInfo(1).WritePagePart(PagePart.Thumbnail, first.Length))
        {
            stream.Write(first, 0, first.Length);
        }
        using (Stream stream = doc.GetPageInfo(3).WritePagePart(PagePart.Thumbnail, third.Length))
        {
            stream.Write(third, 0, third.Length);
        }

        List<Thumbnail> thumbnails = new List<Thumbnail>();
        using (ThumbnailReader reader = doc.GetThumbnails(new PageRange(1, 3)))
        {
            while (reader.Read())
            {
                thumbnails.Add(reader.Item);
            }
        }
        Assert.Equal(new[] { doc.GetPageInfo(1).PageId, doc.GetPageInfo(3).PageId }, thumbnails.Select(t => t.PageId).ToArray());
        Assert.All(thumbnails, t => Assert.Equal(doc.Id, t.DocumentId));
        Assert.Equal(new byte[] { 1, 2, 3 }, thumbnails[0].Data);
        Assert.Equal(new byte[] { 9 }, thumbnails[1].Data);
    }

    [Fact]
    public void ReadsAPagesTextAsWords()
    {
        DocumentInfo doc = DocumentWithPages("\\letter", "Dear reader");
        List<PageTextWord> words = new List<PageTextWord>();
        // Positions are zero-based and inclusive: in "Dear reader", "Dear" spans 0 to 3 with a
        // space after it, and "reader" spans 5 to 10.
        using (WordsReader reader = Document.ReadTextPagePartAsWords(doc.Id, 1, admin))
        {
            PageTextWord word;
            while (reader.Read(out word))
            {
                words.Add(word);
            }
        }
        // The last word ends at the end of the text, with nothing after it.
        Assert.Equal(new[] { "Dear| |0|3", "reader||5|10" }, words.Select(w => w.Text + "|" + w.TrailingDelimiter + "|" + w.StartPosition + "|" + w.EndPosition).ToArray());
    }

    [Fact]
    public void CopiesAndMovesPagesBetweenAndWithinDocuments()
    {
        DocumentInfo source = DocumentWithPages("\\source", "a", "b", "c");
        DocumentInfo target = DocumentWithPages("\\target", "x");
        new NoteAnnotation(source.Id, source.GetPageInfo(1).PageId, admin) { Text = "on a" }.Save();

        // The last argument is the page number the first copied page takes: inserting a and b at 2
        // turns x into x, a, b. The note on a travels with the page, and with a whole-document
        // copy as well.
        source.CopyPagesTo(new PageRange(1, 2), target, 2);
        Assert.Equal(new[] { "x", "a", "b" }, PageTexts(target));
        Assert.Equal("on a", ((NoteAnnotation)Annotation.GetForPage(target.Id, target.GetPageInfo(2).PageId, admin).Single()).Text);
        Assert.Equal("on a", ((NoteAnnotation)Annotation.GetForDocument(source.CopyTo("\\source copy"), admin).Single()).Text);
        // With false, the page is copied without its annotations, giving a, x, a, b. Copying
        // leaves the source as it was.
        source.CopyPagesTo(new PageRange(1, 1), target, 1, false);
        Assert.Empty(Annotation.GetForPage(target.Id, target.GetPageInfo(1).PageId, admin));
        Assert.Equal(new[] { "a", "b", "c" }, PageTexts(source));

        // Position 5 in the four-page target is one past its end, so c is appended to give a, x,
        // a, b, c.
        source.MovePagesTo(new PageRange(3, 3), target, 5);
        Assert.Equal(new[] { "a", "b" }, PageTexts(source));
        // Within one document, positions count the pages before the move: 6 is past the fifth
        // page, so a and x go to the end. Moving pages 1 and 2 to position 2 targets the moved
        // range itself and is refused.
        target.MovePagesTo(new PageRange(1, 2), target, 6);
        Assert.Equal(new[] { "a", "b", "c", "a", "x" }, PageTexts(target));
        Assert.Throws<ObnevioRepositoryException>(() => target.MovePagesTo(new PageRange(1, 2), target, 2));
    }

    [Fact]
    public void RefusesContentToAUserWithoutTheReadRight()
    {
        // Without the Read right, the clerk is refused every kind of content, even when copying
        // into a document the clerk created.
        DocumentInfo doc = DocumentWithPages("\\payroll", "salaries");
        Write(doc.WriteEdoc("text/plain", 6), "secret");
        Write(doc.CreateAlternateEdoc("copy.txt").WriteContent("text/plain", 4), "copy");
        Session clerk = LogIn("clerk", "s3cret");
        string contentType;
        Assert.Throws<AccessDeniedException>(() => Document.ReadEdoc(doc.Id, out contentType, clerk));
        Assert.Throws<AccessDeniedException>(() => Document.ReadTextPagePart(doc.Id, 1, clerk));
        Assert.Throws<AccessDeniedException>(() => Document.GetAlternateEdoc(doc.Id, "copy.txt", clerk).ReadContent());
        DocumentInfo clerks = Document.GetDocumentInfo(Document.Create("\\clerks", null, EntryNameOption.None, clerk), clerk);
        Assert.Throws<AccessDeniedException>(() => Document.GetDocumentInfo(doc.Id, clerk).CopyPagesTo(new PageRange(1, 1), clerks, 1));

        EntrySecurity security = doc.GetAccessControl();
        // Browse plus Read on this one document is enough to read all three kinds of content.
        security.AddAccessRule(new EntryAccessRule(new AccountReference("clerk", admin), EntryRights.Browse | EntryRights.Read,
            InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
        doc.SetAccessControl(security);
        doc.Save();
        Assert.Equal("secret", ReadAll(Document.ReadEdoc(doc.Id, out contentType, clerk)));
        Assert.Equal("salaries", Document.ReadTextPagePart(doc.Id, 1, clerk).ReadToEnd());
        Assert.Equal("copy", ReadAll(Document.GetAlternateEdoc(doc.Id, "copy.txt", clerk).ReadContent()));
    }

    [Fact]
    public void KeepsTheHistoryOfANoteThatAsksForIt()
    {
        DocumentInfo doc = DocumentWithPages("\\memo", "text");
        long pageId = doc.GetPageInfo(1).PageId;
        // Only a note with KeepHistory records its saved texts, each with the user who saved it,
        // in order.
        NoteAnnotation kept = new NoteAnnotation(doc.Id, pageId, admin) { Text = "first", KeepHistory = true };
        kept.Save();
        NoteAnnotation plain = new NoteAnnotation(doc.Id, pageId, admin) { Text = "plain" };
        plain.Save();
        Session clerk = LogIn("clerk", "s3cret");
        NoteAnnotation clerksCopy = (NoteAnnotation)Annotation.GetForPage(doc.Id, pageId, clerk).First(a => a.ItemId == kept.ItemId);
        clerksCopy.Text = "second";
        clerksCopy.Save();

        IList<NoteHistoryRecord> history = kept.GetHistory();
        Assert.Equal(new[] { "first", "second" }, history.Select(h => h.Text).ToArray());
        Assert.Equal(new[] { admin.UserIdentity, clerk.UserIdentity }, history.Select(h => h.User).ToArray());
        Assert.Empty(plain.GetHistory());
    }

    [Fact]
    public void RestoresAndPurgesDeletedPagesAndEdocsAndListsWhoDeletedThem()
    {
        DocumentInfo doc = DocumentWithPages("\\Inbox\\letter", "p1", "p2", "p3");
        DateTime written = new DateTime(2020, 3, 31, 17, 0, 0, DateTimeKind.Utc);
        // The time is saved before the edoc is written, and the document reports it again after
        // the edoc is deleted and restored.
        doc.ElecDocumentLastModifiedUtc = written;
        doc.Save();
        Write(doc.WriteEdoc("text/plain", 4), "body");
        // Page 2 is deleted twice: admin removes p2, then the clerk removes p3, so both rows
        // record page 2.
        doc.DeletePage(2);
        Session clerk = LogIn("clerk", "s3cret");
        Document.GetDocumentInfo(doc.Id, clerk).DeletePage(2);
        doc.DeleteEdoc();

        // By deletion time the rows are p2, p3, then the edoc, whose row has size 4 and zero
        // pages.
        RecycleBinListing bin = RecycleBin.GetListing(RecycleBinColumn.DeletedDateTime, SortDirection.Ascending, admin);
        Assert.Equal(3, bin.RowCount);
        RecycleBinListingRow[] rows = bin.GetRowsData(1, 3);
        Assert.Equal(new[] { RecycleBinObjectType.DeletedPage, RecycleBinObjectType.DeletedPage, RecycleBinObjectType.DeletedEdoc },
            rows.Select(r => r.ObjectType).ToArray());
        Assert.All(rows, r => Assert.Equal("\\Inbox", r.ParentPath));
        Assert.Equal(new[] { 2, 2 }, rows.Take(2).Select(r => r.PageNumber).ToArray());
        Assert.Equal(4, rows[2].FileSize);
        Assert.Equal(new[] { 1, 1, 0 }, rows.Select(r => r.PageCount).ToArray());
        // Index 1 reaches the clerk's bin, so trustee indexes start at 0, while row numbers start
        // at 1.
        RecycleBinTrusteeCollection trustees = RecycleBin.GetTrustees(admin);
        Assert.Equal(new[] { admin.UserIdentity, clerk.UserIdentity }, trustees.ToArray());
        Assert.Equal("clerk", trustees.GetRecycleBin(1).GetRecycleBinRow(1).DeleterName);

        // p2 returns to page 2. The async restore puts p3 first and is complete after one refresh.
        rows[0].Restore();
        Assert.Equal(new[] { "p1", "p2" }, PageTexts(doc));
        LongOperation restore = rows[1].RestorePageAsync("\\Inbox\\letter", PageRestoreOption.Start);
        restore.Refresh();
        Assert.True(restore.IsCompleted);
        Assert.Equal(new[] { "p3", "p1", "p2" }, PageTexts(doc));
        rows[2].Restore();
        string contentType;
        Assert.Equal("body", ReadAll(Document.ReadEdoc(doc.Id, out contentType, admin)));
        Assert.Equal(written, Document.GetDocumentInfo(doc.Id, admin).ElecDocumentLastModifiedUtc);
        Assert.Throws<ObjectNotFoundException>(() => rows[0].Restore());

        // p3 is then the bin's only row. Target with page 2's id restores it before that page,
        // giving p1, p3, p2.
        doc.DeletePage(1);
        RecycleBin.GetListing(RecycleBinColumn.Name, SortDirection.Ascending, admin).GetRecycleBinRow(1)
            .RestorePage("\\Inbox\\letter", PageRestoreOption.Target, doc.GetPageInfo(2).PageId);
        Assert.Equal(new[] { "p1", "p3", "p2" }, PageTexts(doc));
        doc.DeletePage(2);
        // Purge returns true and empties the bin, and the page stays deleted.
        Assert.True(RecycleBin.GetListing(RecycleBinColumn.Name, SortDirection.Ascending, admin).GetRecycleBinRow(1).Purge());
        Assert.Equal(0, RecycleBin.GetListing(RecycleBinColumn.Name, SortDirection.Ascending, admin).RowCount);
        Assert.Equal(new[] { "p1", "p2" }, PageTexts(doc));
    }
}

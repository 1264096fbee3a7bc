/*
 * Tests the state attached to entries: check-in versions and labels, version groups, every
 * annotation kind and stamps, tags and their watermarks, session and persistent locks, user areas
 * and the recycle bin, entry links and shortcuts. Each test logs in admin through
 * RepositoryServerTest, and clerk where a second user is needed. It creates its own entries at
 * root paths, then reads the state back through separate lookups or listings to show it reached
 * the server. Results often come back by position, so the order in which entries, tags or
 * annotations are created matters to the asserts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;
using Xunit;

/// <summary>
/// Versions, annotations and stamps, tags, locks, the recycle bin and user areas, entry links and
/// shortcuts, run from Session against the stand-in repository server.
/// </summary>
public class EntryStateTests : RepositoryServerTest
{
    /// <summary>
    /// This class keeps its own admin session, set once in the constructor and used by every test.
    /// </summary>
    private readonly Session admin;

    public EntryStateTests()
    {
        Start(TimeSpan.FromMinutes(15), "admin:secret", "clerk:s3cret");
        admin = LogIn("admin", "secret");
    }

    [Fact]
    public void ChecksInADocumentLabelsAVersionAndReadsTheOlderVersionFromTheHistory()
    {
        int docId = Document.Create("\\contract", null, EntryNameOption.None, admin);
        DocumentInfo doc = Document.GetDocumentInfo(docId, admin);
        WriteEdoc(doc, "first draft");
        doc.AppendPage().WriteTextPagePart("page one");
        // Version control starts after the first edoc and page, so version 1 holds "first draft"
        // and one page.
        doc.PutUnderVersionControl();
        doc.CheckOut();
        WriteEdoc(doc, "second draft");
        doc.AppendPage();
        // The check-out and check-in around the new edoc and second page create version 2.
        doc.CheckIn();

        doc.Refresh(false);
        Assert.True(doc.IsUnderVersionControl);
        Assert.False(doc.IsCheckedOut);
        Assert.Equal(2, doc.CurrentVersion);
        VersionHistory history = doc.GetVersionHistory();
        // History is indexed from 0 and lists the versions in the order 1, 2.
        Assert.Equal(new[] { 1, 2 }, Enumerable.Range(0, history.Count).Select(i => history[i].Version).ToArray());
        DocumentVersion first = history[0];
        Assert.Equal("admin", first.Creator);
        first.AddLabel("signed", LabelConflictStrategy.Add);
        first.Comment = "as signed";
        // Save sends the label and comment, and Refresh reads them back so the asserts check the
        // stored values.
        first.Save();
        first.Refresh();
        Assert.Equal(new[] { "signed" }, first.Labels);
        Assert.Equal("as signed", first.Comment);
        // A version can also be found by label; "signed" resolves to version 1.
        DocumentVersion byLabel = new DocumentVersion(docId, "signed", admin);
        byLabel.Refresh();
        Assert.Equal(1, byLabel.Version);
        Assert.Equal(new[] { "signed" }, byLabel.Labels);
        Assert.Equal("as signed", byLabel.Comment);
        string contentType;
        Assert.Equal("first draft", ReadAll(first.ReadEdoc(out contentType)));
        Assert.Equal("text/plain", contentType);
        PageInfoReader pages = first.GetPageInfos();
        int count = 0;
        // The reader is stepped row by row and closed. Version 1 has one page even though the
        // document now has two.
        while (pages.Read())
        {
            count++;
        }
        pages.Close();
        Assert.Equal(1, count);
        // Reading the document itself returns the current version, "second draft".
        Assert.Equal("second draft", ReadAll(Document.ReadEdoc(docId, out contentType, admin)));

        // Neither version 3 nor the label "unsigned" exists, so Refresh on each lookup throws
        // ObjectNotFoundException.
        Assert.Throws<ObjectNotFoundException>(() => new DocumentVersion(docId, 3, admin).Refresh());
        Assert.Throws<ObjectNotFoundException>(() => new DocumentVersion(docId, "unsigned", admin).Refresh());
    }

    [Fact]
    public void GroupsDocumentsAsVersionsOfOneAnother()
    {
        int draft = Document.Create("\\report v1", null, EntryNameOption.None, admin);
        int final = Document.Create("\\report v2", null, EntryNameOption.None, admin);
        VersionGroup group = new VersionGroup(admin);
        group.SetDocumentVersion(draft, 1, "draft");
        group.SetDocumentVersion(final, 2, "final");
        // Version numbers and notes are chosen by the caller, and Save stores both documents in
        // one group.
        group.Save();

        VersionGroup read = Document.TryGetVersionGroup(final, admin);
        Assert.Equal(group.Id, read.Id);
        Assert.Equal(draft, read.GetEntryIdFromVersion(1));
        string note;
        Assert.Equal(2, read.GetVersionFromEntryId(final, out note));
        Assert.Equal("final", note);

        read.RemoveVersion(1);
        read.Save();
        // Removing version 1 and saving takes draft out of the group, so the lookup for it returns
        // null.
        Assert.Null(Document.TryGetVersionGroup(draft, admin));
        Assert.Equal(new[] { final }, Document.TryGetVersionGroup(final, admin).Versions.Select(v => v.EntryId).ToArray());

        // Removing the group's last version takes the document out of the group too.
        read = Document.TryGetVersionGroup(final, admin);
        read.RemoveVersion(2);
        read.Save();
        Assert.Null(Document.TryGetVersionGroup(final, admin));
    }

    [Fact]
    public void AddsReadsChangesMovesAndDeletesEachKindOfAnnotationAndUsesPersonalAndGlobalStamps()
    {
        byte[] approvedImage = { 1, 2, 3, 4, 5 };
        StampInfo approved = Stamp.Create(new StampInfo { Name = "Approved", ImageData = approvedImage }, false, admin);
        // Approved is created without IsPublic, so it is personal to admin. Paid is public, so
        // clerk sees no personal stamps and only Paid among the public ones.
        Stamp.Create(new StampInfo { Name = "Paid", IsPublic = true, ImageData = new byte[] { 9 } }, false, admin);
        Session clerk = LogIn("clerk", "s3cret");
        Assert.Equal(new[] { "Approved" }, Stamp.EnumPersonalStamps(admin).Select(st => st.Name).ToArray());
        Assert.Empty(Stamp.EnumPersonalStamps(clerk));
        Assert.Equal(new[] { "Paid" }, Stamp.EnumPublicStamps(clerk).Select(st => st.Name).ToArray());
        Assert.Equal(approvedImage, Stamp.GetInfo(approved.Id, admin).ImageData);

        int docId = Document.Create("\\scan", null, EntryNameOption.None, admin);
        DocumentInfo doc = Document.GetDocumentInfo(docId, admin);
        // Every annotation goes on the first page; the second page is the target of the move
        // below.
        long first = doc.AppendPage().PageId;
        PageInfo second = doc.AppendPage();
        LfRectangle area = new LfRectangle(10, 20, 30, 40);
        PolylineAnnotation polyline = new PolylineAnnotation(docId, first, admin);
        polyline.AddPoints(new[] { new LfPoint(1, 1), new LfPoint(5, 9) });
        FreeHandAnnotation freeHand = new FreeHandAnnotation(docId, first, admin);
        freeHand.AddPoints(new[] { new LfPoint(2, 2), new LfPoint(3, 4) });
        AttachmentAnnotation attachment = new AttachmentAnnotation(docId, first, admin) { FileName = "notes.txt", MimeType = "text/plain" };
        // The read-back asserts compare by position: indexes 0, 4, 9, 12 and 13 are the highlight,
        // note, polyline, stamp and attachment. Reordering this list breaks them.
        List<AnnotationBase> added = new List<AnnotationBase>
        {
            new HighlightAnnotation(docId, first, admin) { ImageRectangles = new[] { area }, Comment = "check" },
            new RedactionAnnotation(docId, first, admin) { ImageRectangles = new[] { area } },
            new StrikeoutAnnotation(docId, first, admin) { ImageRectangles = new[] { area } },
            new UnderlineAnnotation(docId, first, admin) { ImageRectangles = new[] { area } },
            new NoteAnnotation(docId, first, admin) { Text = "see me", IsPrivate = false },
            new TextBoxAnnotation(docId, first, admin) { Text = "box", Coordinates = area },
            new CalloutAnnotation(docId, first, admin) { Text = "call", FocusPosition = new LfPoint(1, 1) },
            new LineAnnotation(docId, first, admin) { BeginPosition = new LfPoint(1, 2), EndPosition = new LfPoint(3, 4) },
            new RectangleAnnotation(docId, first, admin) { Coordinates = area },
            polyline,
            freeHand,
            new BitmapAnnotation(docId, first, admin) { ImageData = new byte[] { 7, 7 }, Size = new LfSize(8, 8) },
            new StampAnnotation(doc, 1, approved),
            attachment,
        };
        // The 14 annotations are saved in list order, the same order GetForPage returns them in.
        added.ForEach(a => a.Save());
        // The attachment's content is written after it is saved, with a length of 5 for "hello".
        using (Stream file = attachment.GetAttachmentWriter("text/plain", 5))
        {
            file.Write(Encoding.UTF8.GetBytes("hello"), 0, 5);
        }

        List<AnnotationBase> read = Annotation.GetForPage(docId, first, admin).ToList();
        Assert.Equal(added.Select(a => a.AnnotationType), read.Select(a => a.AnnotationType));
        Assert.Equal(added.Select(a => a.ItemId), read.Select(a => a.ItemId));
        Assert.Equal(area, ((HighlightAnnotation)read[0]).ImageRectangles.Single());
        Assert.Equal("check", read[0].Comment);
        Assert.False(read[4].IsPrivate);
        Assert.Equal(new LfPoint(5, 9), ((PolylineAnnotation)read[9]).Points[1]);
        // The stamp annotation's bitmap is the image data of the Approved stamp.
        Assert.Equal(approvedImage, ((StampAnnotation)read[12]).Bitmap);
        Assert.Equal("hello", ReadAll(((AttachmentAnnotation)read[13]).GetAttachmentReader()));

        NoteAnnotation note = (NoteAnnotation)read[4];
        note.Text = "changed";
        note.Save();
        Assert.Equal(1, note.PageNumber);
        // After MoveAnnotationTo, both the object and the copy read from page two report page
        // number 2.
        note.MoveAnnotationTo(second);
        Assert.Equal(2, note.PageNumber);
        NoteAnnotation moved = (NoteAnnotation)Annotation.GetForPage(docId, second.PageId, admin).Single();
        Assert.Equal("changed", moved.Text);
        Assert.Equal(2, moved.PageNumber);
        read[0].Delete();
        // Delete followed by Save removes the highlight, leaving 13 of the 14. The moved note
        // still counts, because the count is taken over the whole document.
        read[0].Save();
        Assert.Equal(added.Count - 1, Annotation.GetForDocument(docId, admin).Count);

        // Setting a transparent fill again keeps it transparent.
        CalloutAnnotation callout = new CalloutAnnotation(docId, first, admin) { FillColor = LfColor.TRANSPARENT };
        TextBoxAnnotation textBox = new TextBoxAnnotation(docId, first, admin) { FillColor = LfColor.TRANSPARENT };
        RectangleAnnotation rectangle = new RectangleAnnotation(docId, first, admin) { FillColor = LfColor.TRANSPARENT };
        // The chained assignment sets each fill to TRANSPARENT a second time.
        callout.FillColor = textBox.FillColor = rectangle.FillColor = LfColor.TRANSPARENT;
        Assert.Equal(new[] { LfColor.TRANSPARENT, LfColor.TRANSPARENT, LfColor.TRANSPARENT }, new[] { callout.FillColor, textBox.FillColor, rectangle.FillColor });
    }

    [Fact]
    public void CreatesAssignsAndUnassignsTagsAndReadsTheirWatermarks()
    {
        TagInfo secret = Tag.Create(new TagInfo { Name = "Secret", Description = "Eyes only", IsSecure = true, WatermarkText = "SECRET", WatermarkTextSize = 24 }, false, admin);
        Tag.Create(new TagInfo { Name = "Draft" }, false, admin);
        // EnumAll lists the tags in creation order, Secret then Draft.
        Assert.Equal(new[] { "Secret", "Draft" }, Tag.EnumAll(admin).Select(t => t.Name).ToArray());
        TagInfo draft = Tag.GetInfo("Draft", admin);
        draft.Description = "Not final";
        draft.Save();
        Assert.Equal("Not final", Tag.GetInfo(draft.Id, admin).Description);

        int docId = Document.Create("\\memo", null, EntryNameOption.None, admin);
        DocumentInfo doc = Document.GetDocumentInfo(docId, admin);
        doc.AssignTag(secret, "classified");
        doc.AssignTag(draft, "");
        // Secret was assigned first, so it is the first tag returned.
        EntryTag assigned = doc.GetAssignedTags().First();
        Assert.Equal(secret.Id, assigned.TagId);
        Assert.Equal("classified", assigned.Comment);
        Assert.True(assigned.IsSecure);
        // Only Secret has a watermark, and the watermark carries the comment given at assignment.
        TagWatermark watermark = doc.GetTagWatermarks().Single();
        Assert.Equal("SECRET", watermark.WatermarkText);
        Assert.Equal(24, watermark.WatermarkTextSize);
        Assert.Equal("classified", watermark.Comment);

        doc.UnassignTag(secret.Id);
        Assert.Equal(new[] { draft.Id }, doc.GetAssignedTags().Select(t => t.TagId).ToArray());
        Assert.Throws<ObjectNotFoundException>(() => Tag.GetInfo("Unknown", admin));
        // Unassigning a tag that is no longer assigned throws ObjectNotFoundException.
        Assert.Throws<ObjectNotFoundException>(() => doc.UnassignTag(secret.Id));
    }

    [Fact]
    public void LocksAnEntryAgainstOtherSessionsAndListsAndReleasesPersistentLocks()
    {
        DocumentInfo doc = new DocumentInfo(admin);
        // The document is created through the instance, so doc is the admin-side object that takes
        // and releases the lock.
        doc.Create("\\ledger", null, EntryNameOption.None);
        int docId = doc.Id;
        Session clerk = LogIn("clerk", "s3cret");
        DocumentInfo clerksCopy = Document.GetDocumentInfo(docId, clerk);
        doc.Lock(LockType.Exclusive);
        Assert.True(doc.IsLocked);
        Assert.Throws<LockedObjectException>(() => clerksCopy.Lock(LockType.Exclusive));
        // An exclusive lock blocks clerk from locking or writing, while the holder's own write
        // below succeeds.
        Assert.Throws<LockedObjectException>(() => WriteEdoc(clerksCopy, "overwritten"));
        WriteEdoc(doc, "mine");
        doc.Unlock();
        // Once admin unlocks, clerk can take and release the same lock.
        clerksCopy.Lock(LockType.Exclusive);
        clerksCopy.Unlock();

        PersistentLock held = doc.LockPersistently("month end");
        // A refresh is needed before IsPersistentlyLocked shows the new lock.
        doc.Refresh(false);
        Assert.True(doc.IsPersistentlyLocked);
        Assert.Equal(held.LockToken, Document.GetPersistentLock(docId, admin).LockToken);
        EntryLockListing listing = EntryLockListing.GetListing(admin);
        Assert.Equal(1, listing.RowCount);
        // Listing rows are numbered from 1.
        EntryLockListingRow row = listing.GetRow(1);
        Assert.Equal("\\ledger", row.Path);
        Assert.Equal("month end", row.Comment);
        // A persistent lock still blocks clerk's write.
        Assert.Throws<LockedObjectException>(() => WriteEdoc(clerksCopy, "overwritten"));
        PersistentLock fromRow = listing.GetPersistentLockFromRow(1);
        fromRow.Delete();
        // Delete followed by Save releases the lock, so the listing empties and clerk's next write
        // succeeds.
        fromRow.Save();
        Assert.Equal(0, EntryLockListing.GetListing(admin).RowCount);
        WriteEdoc(clerksCopy, "theirs");
    }

    [Fact]
    public void RestoresAndPurgesDeletedEntriesAndKeepsEntriesInAUserArea()
    {
        int folderId = Folder.Create("\\Old", null, EntryNameOption.None, admin);
        int docId = Document.Create("\\Old\\minutes", null, EntryNameOption.None, admin);
        int otherId = Document.Create("\\agenda", null, EntryNameOption.None, admin);
        UserAreaInfo area = UserArea.Create(new UserAreaInfo { Name = "Favourites" }, admin);
        area.AddEntry(docId);
        area.AddEntry(otherId);
        area.Save();
        // Both saved entries appear in the listing.
        Assert.Equal(2, area.GetEntryListing(new EntryListingSettings()).RowCount);
        area.RemoveEntry(otherId);
        area.Save();
        Assert.Equal(1, area.GetEntryListing(new EntryListingSettings()).RowCount);
        UserAreaInfo emptied = UserArea.GetInfo(area.Id, admin);
        emptied.RemoveEntry(docId);
        // Update applies another object's entry set to the area by id, so the original area's
        // listing becomes empty.
        UserArea.Update(area.Id, emptied, admin);
        Assert.Equal(0, area.GetEntryListing(new EntryListingSettings()).RowCount);
        Assert.Equal(new[] { "Favourites" }, UserArea.EnumAll(admin).Select(a => a.Name).ToArray());

        Entry.Delete(docId, admin);
        Entry.Delete(otherId, admin);
        // Sorted by name ascending, agenda is row 1 and minutes is row 2.
        RecycleBinListing bin = RecycleBin.GetListing(RecycleBinColumn.Name, SortDirection.Ascending, admin);
        Assert.Equal(2, bin.RowCount);
        RecycleBinListingRow minutes = bin.GetRecycleBinRow(2);
        Assert.Equal("minutes", minutes.Name);
        // The row keeps the parent path \Old, and Restore puts minutes back there.
        Assert.Equal("\\Old", minutes.ParentPath);
        Assert.Equal("admin", minutes.DeleterName);
        Assert.Throws<ObjectNotFoundException>(() => Document.GetDocumentInfo(docId, admin));
        minutes.Restore();
        Assert.Equal("\\Old\\minutes", Document.GetDocumentInfo(docId, admin).Path);
        Assert.True(RecycleBin.PurgeEntry(otherId, admin));
        int draftId = Document.Create("\\draft", null, EntryNameOption.None, admin);
        // The Uuid is read before Delete because the recycle bin row is built from it below.
        Guid draftUuid = Entry.GetEntryInfo(draftId, admin).Uuid;
        Entry.Delete(draftId, admin);
        Assert.True(RecycleBinListingRow.ConstructRow(draftUuid, admin).Purge());
        Assert.Equal(0, RecycleBin.GetListing(RecycleBinColumn.Name, SortDirection.Ascending, admin).RowCount);
        // Deleting and purging the documents left the \Old folder in place with the same id.
        Assert.Equal(folderId, Folder.GetFolderInfo("\\Old", admin).Id);
    }

    [Fact]
    public void LinksEntriesAndMakesShortcuts()
    {
        EntryLinkTypeInfo supports = EntryLinkType.Create(new EntryLinkTypeInfo { SourceLabel = "Supports", TargetLabel = "Supported by", Description = "evidence" }, false, admin);
        Assert.Equal("Supported by", EntryLinkType.GetInfo(supports.Id, admin).TargetLabel);
        Assert.Equal(new[] { "Supports" }, EntryLinkType.EnumAll(admin).Select(t => t.SourceLabel).ToArray());
        int claimId = Document.Create("\\claim", null, EntryNameOption.None, admin);
        int receiptId = Document.Create("\\receipt", null, EntryNameOption.None, admin);
        EntryInfo claim = Entry.GetEntryInfo(claimId, admin);
        EntryInfo receipt = Entry.GetEntryInfo(receiptId, admin);
        // receipt is the source and claim the target, so GetEntryLinks on claim finds the link
        // with receipt as its source.
        EntryLinkInfo link = EntryLink.Create(receipt, claim, supports.Id, "paid in full", admin);
        link.Description = "paid in part";
        // Update sends the changed description, which the read-back shows as "paid in part".
        EntryLink.Update(link, admin);

        EntryLinkInfo read = EntryLink.GetEntryLinks(claimId, admin).Single();
        Assert.Equal(receiptId, read.SourceId);
        Assert.Equal(claimId, read.TargetId);
        Assert.Equal("\\receipt", read.SourcePath);
        Assert.Equal("paid in part", read.Description);
        EntryLink.Delete(read, admin);
        // After Delete, the link is also gone when looked up from the source side.
        Assert.Empty(EntryLink.GetEntryLinks(receiptId, admin));

        FolderInfo root = Folder.GetRootFolder(admin);
        int shortcutId = Shortcut.Create(root, "claim shortcut", claim, EntryNameOption.None, admin);
        ShortcutInfo shortcut = Shortcut.GetShortcutInfo(shortcutId, admin);
        Assert.Equal(claimId, shortcut.TargetId);
        Assert.Equal(EntryType.Document, shortcut.TargetType);
        // TargetType describes what the shortcut points to, while EntryType describes the shortcut
        // entry itself.
        Assert.Equal(EntryType.Shortcut, shortcut.EntryType);
    }
}

/*
 * Exercises sessions, accounts, entries, listings, statistics, copies and migration through xUnit
 * facts. The constructor calls Start with two user:password pairs and logs in as admin. Each fact
 * drives that admin session and, where rights matter, a separate clerk login. Facts create
 * folders, documents and shortcuts either by full path or through a parent folder's info. They
 * then read results back through fresh info objects, listings or statistics, so the assertions
 * check saved server state rather than the objects just edited.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Obnevio.RepositoryAccess;
using Xunit;

/// <summary>
/// Session variables, privileges and groups; shortcuts, listings, statistics, entry properties,
/// copies and migration of entries, run from Session against the stand-in repository server.
/// </summary>
public class EntryTests : RepositoryServerTest
{
    /// <summary>
    /// Logged in once per test instance. Facts that need another user's view log in separately, so
    /// this session's variables and privileges stay apart from the other user's.
    /// </summary>
    private readonly Session admin;

    /// <summary>
    /// Start runs first, and the credentials in its user:password pairs are the ones every later
    /// LogIn call passes.
    /// </summary>
    public EntryTests()
    {
        Start(TimeSpan.FromMinutes(15), "admin:secret", "clerk:s3cret");
        admin = LogIn("admin", "secret");
    }

    /// <summary>
    /// Listing rows are numbered from 1, so Range(1, RowCount) visits each row once; a 3-row
    /// listing yields rows 1, 2 and 3. The string cast only works when the listing settings include
    /// the Name column.
    /// </summary>
    private static List<string> Names(FolderListing listing)
    {
        return Enumerable.Range(1, listing.RowCount).Select(row => (string)listing.GetDatum(row, SystemColumn.Name)).ToList();
    }

    [Fact]
    public void SessionVariablesAreSetReadListedAndUnsetPerSession()
    {
        // Values of three types check that each comes back as the type it was set with. Setting
        // count again replaces 3 with 4 rather than adding a second variable, which the three-name
        // list confirms.
        DateTime due = new DateTime(2024, 5, 17, 8, 30, 0, DateTimeKind.Utc);
        admin.SetVariable("case", "A<7>");
        admin.SetVariable("count", 3);
        admin.SetVariable("due", due);
        admin.SetVariable("count", 4);

        Assert.Equal("A<7>", admin.GetVariable("case"));
        Assert.Equal(4, admin.GetVariable("count"));
        Assert.Equal(due, admin.GetVariable("due"));
        Assert.Equal(new[] { "case", "count", "due" }, admin.GetAllVariables().Select(v => v.Name).OrderBy(n => n).ToArray());
        // A fresh clerk session starts with no variables, so variables belong to the session that
        // set them.
        Assert.Empty(LogIn("clerk", "s3cret").GetAllVariables());
        admin.UnsetVariable("case");
        // Once a variable is unset, both reading it and unsetting it again throw
        // ObjectNotFoundException.
        Assert.Throws<ObjectNotFoundException>(() => admin.GetVariable("case"));
        Assert.Throws<ObjectNotFoundException>(() => admin.UnsetVariable("case"));
        admin.UnsetAllVariables();
        Assert.Empty(admin.GetAllVariables());
    }

    [Fact]
    public void ASessionHoldsItsUsersPrivilegesFeatureRightsAndGroups()
    {
        Assert.True(admin.HasAllPrivileges(Privileges.Trustee | Privileges.SetPrivileges | Privileges.FilterExpressions));
        // Logged in before the clerk's rights change, so it shows the defaults: no privileges, no
        // feature rights and no groups.
        Session before = LogIn("clerk", "s3cret");
        Assert.Equal(Privileges.None, before.Privileges);
        Assert.Equal(FeatureRights.None, before.FeatureRights);
        Assert.Empty(before.GetGroupIdentities());

        // Privileges and feature rights are written on the trustee info and stored by Save.
        TrusteeInfo clerk = Trustee.GetInfo("clerk", admin);
        clerk.Privileges = Privileges.ViewAudit;
        clerk.FeatureRights = FeatureRights.Export | FeatureRights.Print;
        clerk.Save();
        // Staff gets clerk as a member before Create. Everyone gets Staff afterwards through
        // AddMembersToGroup, so clerk belongs to Everyone only through Staff.
        GroupInfo staff = new GroupInfo { Name = "Staff" };
        staff.AddMember(new AccountReference("clerk", admin));
        Account.Create(staff, false, admin);
        Account.Create(new GroupInfo { Name = "Everyone" }, false, admin);
        Account.AddMembersToGroup("Everyone", new[] { "Staff" }, admin);

        // A login made after the changes picks up the saved rights. Its group identities include
        // both the direct group and the nested one, compared as sorted SID strings so their return
        // order does not matter.
        Session after = LogIn("clerk", "s3cret");
        Assert.Equal(Privileges.ViewAudit, after.Privileges);
        Assert.True(after.HasAllFeatureRights(FeatureRights.Export | FeatureRights.Print));
        Assert.False(after.HasAnyFeatureRights(FeatureRights.Delete));
        SecurityIdentifier[] groups = { Trustee.GetInfo("Staff", admin).Sid, Trustee.GetInfo("Everyone", admin).Sid };
        Assert.Equal(groups.OrderBy(g => g.Value), after.GetGroupIdentities().OrderBy(g => g.Value));
        // Clerk lacks the FilterExpressions privilege, so setting a filter expression on folder 1
        // throws.
        Assert.Throws<ObnevioRepositoryException>(() => Folder.GetFolderInfo(1, after).FilterExpression = "x");
    }

    [Fact]
    public void MakesAPathWhoseParentFolderComponentsCancelTheComponentBefore()
    {
        // Each .. removes the component before it. \a\b with ..\c drops b and adds c; x\..\y adds
        // then drops x; ..\..\x drops c then b; x\y\..\.. nets to nothing and leaves \a.
        Assert.Equal(@"\a\c", EntryPath.Make(@"\a\b", @"..\c"));
        Assert.Equal(@"\a\y", EntryPath.Make(@"\a", @"x\..\y"));
        Assert.Equal(@"\a\x", EntryPath.Make(@"\a\b\c", @"..\..\x"));
        Assert.Equal(@"\a", EntryPath.Make(@"\a", @"x\y\..\.."));
        // GetEntryName returns the last path component.
        Assert.Equal("c", EntryPath.GetEntryName(@"a\b\c"));
        FolderInfo cases = Folder.GetFolderInfo(Folder.Create(Folder.GetRootFolder(admin), "Cases", EntryNameOption.None, admin), admin);
        // A relative name containing .. passed to Document.Create is resolved the same way, so the
        // document lands directly in \Cases as c1.
        int docId = Document.Create(cases, @"old\..\c1", EntryNameOption.None, admin);
        Assert.Equal(@"\Cases\c1", Entry.GetEntryInfo(docId, admin).Path);
    }

    [Fact]
    public void AShortcutLeadsToItsTargetWhichListsItsShortcuts()
    {
        FolderInfo root = Folder.GetRootFolder(admin);
        int folderId = Folder.Create(root, "Cases", EntryNameOption.None, admin);
        FolderInfo cases = Folder.GetFolderInfo(folderId, admin);
        // Created by full path with a null parent, unlike the folder, which is created through its
        // parent's info.
        int claimId = Document.Create("\\Cases\\claim", null, EntryNameOption.None, admin);
        EntryInfo claim = Entry.GetEntryInfo(claimId, admin);
        int first = Shortcut.Create(cases, "to claim", claim, EntryNameOption.None, admin);
        int second = Shortcut.Create(root, "claim too", claim, EntryNameOption.None, admin);

        // GetShortcutTarget returns the target's entry info, not the shortcut's.
        EntryInfo target = Entry.GetShortcutTarget(first, admin);
        Assert.Equal(claimId, target.Id);
        Assert.Equal(EntryType.Document, target.EntryType);
        Assert.Equal("\\Cases\\claim", target.Path);
        // Shortcuts in two different folders are both listed on the target. The ids are sorted
        // because the order is not asserted.
        Assert.Equal(new[] { first, second }, claim.GetShortcuts().OrderBy(id => id).ToArray());
        // Cases contains a shortcut, but none points at it, so its own shortcut list is empty.
        Assert.Empty(cases.GetShortcuts());
    }

    [Fact]
    public void AListingLeavesOutOrFollowsShortcutsAndOmitsOldVersions()
    {
        int folderId = Folder.Create(Folder.GetRootFolder(admin), "Reports", EntryNameOption.None, admin);
        FolderInfo reports = Folder.GetFolderInfo(folderId, admin);
        int v1 = Document.Create("\\Reports\\report v1", null, EntryNameOption.None, admin);
        int v2 = Document.Create("\\Reports\\report v2", null, EntryNameOption.None, admin);
        Shortcut.Create(reports, "latest", Entry.GetEntryInfo(v2, admin), EntryNameOption.None, admin);
        // The version group ties v1 and v2 together as versions 1 and 2. After Save,
        // OmitOldVersions treats v1 as old.
        VersionGroup group = new VersionGroup(admin);
        group.SetDocumentVersion(v1, 1, "draft");
        group.SetDocumentVersion(v2, 2, "final");
        group.Save();

        EntryListingSettings settings = new EntryListingSettings();
        settings.AddColumn(SystemColumn.Name);
        // By default the shortcut is listed under its own name, giving latest, report v1, report
        // v2.
        Assert.Equal(new[] { "latest", "report v1", "report v2" }, Names(reports.OpenFolderListing(settings)));
        settings.FollowShortcuts = true;
        // FollowShortcuts lists the shortcut as its target, so report v2 appears twice.
        Assert.Equal(new[] { "report v1", "report v2", "report v2" }, Names(reports.OpenFolderListing(settings)));
        settings.IncludeShortcuts = false;
        // Leaving out shortcuts and old versions leaves only v2, the highest version in the group.
        settings.OmitOldVersions = true;
        Assert.Equal(new[] { "report v2" }, Names(reports.OpenFolderListing(settings)));

        // Level 2 is created before the document is classified at it. The last fact shows a level
        // that was never created being refused.
        new ClassificationLevelInfo(admin) { LevelNumber = 2, Name = "Internal" }.Save();
        DocumentInfo final = Document.GetDocumentInfo(v2, admin);
        final.ClassificationLevel = 2;
        final.Save();
        final.AppendPage();
        final.AppendPage();
        final.Sign(new DocumentSignatureInfo(v2, admin) { Certificate = TestCertificate(), Method = DocumentSignature.RSA_SHA256 });
        // EntryAccess lets the clerk's session save the comment, which makes clerk the last
        // modifier of v2.
        TrusteeInfo clerk = Trustee.GetInfo("clerk", admin);
        clerk.Privileges = Privileges.EntryAccess;
        clerk.Save();
        DocumentInfo checkedByClerk = Document.GetDocumentInfo(v2, LogIn("clerk", "s3cret"));
        checkedByClerk.Comment = "checked";
        checkedByClerk.Save();
        SystemColumn[] columns = { SystemColumn.VolumeId, SystemColumn.Version, SystemColumn.IsLatestVersion, SystemColumn.ModifierName,
            SystemColumn.ClassificationLevelName, SystemColumn.HighestPage, SystemColumn.DocSignatureCount };
        settings = new EntryListingSettings();
        settings.AddColumns(columns);
        FolderListing listing = reports.OpenFolderListing(settings);
        // Rows keep the order seen above, so row 2 is v1 and row 3 is v2. v1 has no level, pages
        // or signatures. v2 shows the Internal level name, two pages, one signature and clerk as
        // modifier.
        Assert.Equal(new object[] { 1, 1, false, "admin", null, 0, 0 }, columns.Select(c => listing.GetDatum(2, c)).ToArray());
        Assert.Equal(new object[] { 1, 2, true, "clerk", "Internal", 2, 1 }, columns.Select(c => listing.GetDatum(3, c)).ToArray());
    }

    [Fact]
    public void FoldersAndDocumentsTellTheirStatistics()
    {
        FolderInfo root = Folder.GetRootFolder(admin);
        int folderId = Folder.Create(root, "Files", EntryNameOption.None, admin);
        Folder.Create(Folder.GetFolderInfo(folderId, admin), "Old", EntryNameOption.None, admin);
        int docId = Document.Create("\\Files\\notes", null, EntryNameOption.None, admin);
        DocumentInfo doc = Document.GetDocumentInfo(docId, admin);
        // The text is 12 single-byte characters, which gives the 12-byte electronic size asserted
        // below.
        WriteEdoc(doc, "twelve bytes");
        foreach (string text in new[] { "one", "two", "three" })
        {
            doc.AppendPage().WriteTextPagePart(text);
        }
        Document.Create("\\Files\\Old\\memo", null, EntryNameOption.None, admin);
        Shortcut.Create(Folder.GetFolderInfo(folderId, admin), "notes link", doc, EntryNameOption.None, admin);

        DocumentStatistics docStats = Document.GetDocumentInfo(docId, admin).GetStatistics();
        Assert.Equal(3, docStats.PageCount);
        Assert.Equal(3, docStats.TextPageCount);
        Assert.Equal(0, docStats.ImagePageCount);
        Assert.Equal(12, docStats.ElecDocumentSize);
        // EntryDepth.One counts only direct children: notes, the Old subfolder and the shortcut,
        // but not memo inside Old.
        FolderStatistics children = Folder.GetFolderInfo(folderId, admin).GetStatistics(EntryDepth.One);
        Assert.Equal(1, children.DocumentCount);
        Assert.Equal(1, children.ChildFolderCount);
        Assert.Equal(1, children.ShortcutCount);
        // The text size of 22 comes from the three page texts one, two and three, 11 characters at
        // two bytes each.
        Assert.Equal(3, children.PageCount);
        // Page text travels as UTF-16.
        Assert.Equal(22, children.TextFileSize);
        Assert.Equal(12, children.ElectronicFileSize);
        // Folder.GetStatistics without a depth also counts memo under Old, giving 2 documents.
        Assert.Equal(2, Folder.GetStatistics(folderId, admin).DocumentCount);
        // The deleted page is reported as recycled, with a count of 1.
        doc.DeletePage(3);
        Assert.Equal(1, Document.GetDocumentInfo(docId, admin).GetStatistics().RecycledPageCount);
    }

    [Fact]
    public void EntryPropertiesAreSavedTogetherAndReadBack()
    {
        new ClassificationLevelInfo(admin) { LevelNumber = 2, Name = "Internal" }.Save();
        int folderId = Folder.Create(Folder.GetRootFolder(admin), "Ledger", EntryNameOption.None, admin);
        FolderInfo folder = Folder.GetFolderInfo(folderId, admin);
        // All four folder properties are set before a single Save, and a fresh info reads each of
        // them back.
        folder.ClassificationLevel = 2;
        folder.FilterExpression = "{[]:[Year]=2024}";
        folder.AutoVersionChildren = true;
        folder.Comment = "books";
        folder.Save();

        FolderInfo read = Folder.GetFolderInfo(folderId, admin);
        Assert.Equal(2, read.ClassificationLevel);
        Assert.Equal("{[]:[Year]=2024}", read.FilterExpression);
        // With an explicit filter saved, InheritFilter reads false.
        Assert.False(read.InheritFilter);
        Assert.True(read.AutoVersionChildren);
        Assert.Equal("books", read.Comment);

        int docId = Document.Create("\\Ledger\\march", null, EntryNameOption.None, admin);
        DocumentInfo doc = Document.GetDocumentInfo(docId, admin);
        SecurityIdentifier clerk = Trustee.GetInfo("clerk", admin).Sid;
        // Setting OwnerSid also changes the owner on the entry's access control. Owner then
        // reports the account name, clerk.
        doc.OwnerSid = clerk;
        doc.Comment = "to check";
        doc.Save();
        Assert.Equal("to check", Document.GetDocumentInfo(docId, admin).Comment);
        Assert.Equal(clerk, Entry.GetAccessControl(docId, admin).GetOwner(typeof(SecurityIdentifier)));
        Assert.Equal(clerk, Document.GetDocumentInfo(docId, admin).OwnerSid);
        Assert.Equal("clerk", Document.GetDocumentInfo(docId, admin).Owner);

        // A time given before the upload stays; a later upload sets its own.
        DateTime written = new DateTime(2020, 3, 31, 17, 0, 0, DateTimeKind.Utc);
        // The greater-than check only holds because the second upload stamps a newer time than the
        // fixed value saved here.
        doc.ElecDocumentLastModifiedUtc = written;
        doc.Save();
        WriteEdoc(doc, "march figures");
        Assert.Equal(written, Document.GetDocumentInfo(docId, admin).ElecDocumentLastModifiedUtc);
        WriteEdoc(doc, "april figures");
        Assert.True(Document.GetDocumentInfo(docId, admin).ElecDocumentLastModifiedUtc > written);

        // The document is put under version control before check-out. CheckedOutBy then reports
        // the admin session's user identity.
        doc.PutUnderVersionControl();
        doc.CheckOut();
        Assert.Equal(admin.UserIdentity, Document.GetDocumentInfo(docId, admin).CheckedOutBy);
    }

    [Fact]
    public void CopiesOntoAVolumeWithOptionsMigratesAndSuggestsAFreeName()
    {
        // Both paths of the Archive volume point at the temp folder, giving the copies and
        // migrations below a place to write.
        Volume.Create(new VolumeInfo(admin) { Name = "Archive", FixedPath = Path.GetTempPath(), RemovablePath = Path.GetTempPath() }, admin);
        FolderInfo root = Folder.GetRootFolder(admin);
        int folderId = Folder.Create(root, "Cases", EntryNameOption.None, admin);
        Folder.Create(Folder.GetFolderInfo(folderId, admin), "2024", EntryNameOption.None, admin);
        Document.Create("\\Cases\\claim", null, EntryNameOption.None, admin);
        FolderInfo cases = Folder.GetFolderInfo(folderId, admin);
        // The Browse rule for clerk is set on Cases only, with no inheritance flags.
        EntrySecurity security = cases.GetAccessControl();
        security.AddAccessRule(new EntryAccessRule(new AccountReference("clerk", admin), EntryRights.Browse, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
        cases.SetAccessControl(security);
        cases.Save();

        // FoldersOnly copies the folder tree without documents, so 2024 comes across but claim
        // does not. IncludeAcls carries the clerk rule, and the volume name places the copy on
        // Archive.
        int copyId = Entry.Copy("\\Cases", "\\Cases copy", "Archive", EntryNameOption.FoldersOnly | EntryNameOption.IncludeAcls, admin);
        int plainId;
        // CopyAsync returns the new id through out, and Refresh updates the operation's reported
        // type. With no options, the copy includes claim, stays on DEFAULT and has no explicit
        // rules.
        using (LongOperation operation = Entry.CopyAsync("\\Cases", "\\Plain copy", out plainId, admin))
        {
            operation.Refresh();
            Assert.Equal(OperationType.EntryCopy, operation.Type);
        }
        FolderInfo copy = Folder.GetFolderInfo(copyId, admin);
        Assert.Equal("Archive", copy.VolumeName);
        Assert.Equal("Archive", Entry.GetEntryInfo("\\Cases copy\\2024", admin).VolumeName);
        Assert.Throws<ObjectNotFoundException>(() => Entry.GetEntryInfo("\\Cases copy\\claim", admin));
        Assert.Equal("clerk", copy.GetAccessControl().GetAccessRules(true, false).Cast<EntryAccessRule>().Single().AccountReference.AccountName);
        Assert.Empty(Folder.GetFolderInfo(plainId, admin).GetAccessControl().GetAccessRules(true, false));
        Assert.Equal("DEFAULT", Entry.GetEntryInfo("\\Plain copy\\claim", admin).VolumeName);

        // Depth Zero migrates only the folder itself, leaving claim on DEFAULT. The asynchronous
        // migration with Infinite depth then moves both children.
        cases.MigrateTo("Archive", EntryDepth.Zero);
        Assert.Equal("Archive", Folder.GetFolderInfo(folderId, admin).VolumeName);
        Assert.Equal("DEFAULT", Entry.GetEntryInfo("\\Cases\\claim", admin).VolumeName);
        using (LongOperation operation = Entry.MigrateAsync("\\Cases", "Archive", EntryDepth.Infinite, admin))
        {
            operation.Refresh();
            Assert.True(operation.IsCompleted);
            Assert.Equal(OperationType.EntryMigrate, operation.Type);
        }
        Assert.Equal("Archive", Entry.GetEntryInfo("\\Cases\\2024", admin).VolumeName);
        Assert.Equal("Archive", Entry.GetEntryInfo("\\Cases\\claim", admin).VolumeName);

        // A name not in use comes back unchanged; a taken name gets the suffix (2).
        Assert.Equal("memo", cases.GetNameSuggestionForChild("memo"));
        Assert.Equal("claim (2)", cases.GetNameSuggestionForChild("claim"));
    }

    [Fact]
    public void RefusesAMissingTargetLevelVolumeOrDepth()
    {
        // Deleting the target leaves the shortcut in place, but looking up its target then throws.
        int claimId = Document.Create("\\claim", null, EntryNameOption.None, admin);
        int shortcutId = Shortcut.Create(Folder.GetRootFolder(admin), "to claim", Entry.GetEntryInfo(claimId, admin), EntryNameOption.None, admin);
        Entry.Delete(claimId, admin);
        Assert.Throws<ObjectNotFoundException>(() => Entry.GetShortcutTarget(shortcutId, admin));

        int folderId = Folder.Create(Folder.GetRootFolder(admin), "Cases", EntryNameOption.None, admin);
        FolderInfo folder = Folder.GetFolderInfo(folderId, admin);
        // Level 5 was never created, so Save throws MultiStatusException and the stored level
        // stays 0.
        folder.ClassificationLevel = 5;
        Assert.Throws<MultiStatusException>(() => folder.Save());
        Assert.Equal(0, Folder.GetFolderInfo(folderId, admin).ClassificationLevel);

        // An unknown volume name makes both Copy and Migrate throw with ErrorCode 9006. The failed
        // copy leaves no \Copy entry behind.
        Assert.Equal(9006, Assert.ThrowsAny<ObnevioRepositoryException>(() => Entry.Copy("\\Cases", "\\Copy", "Nowhere", EntryNameOption.None, admin)).ErrorCode);
        Assert.Throws<ObjectNotFoundException>(() => Entry.GetEntryInfo("\\Copy", admin));
        Assert.Equal(9006, Assert.ThrowsAny<ObnevioRepositoryException>(() => Entry.Migrate(folderId, "Nowhere", EntryDepth.Zero, admin)).ErrorCode);
        // Folder statistics refuse EntryDepth.Zero with an ArgumentException.
        Assert.Throws<ArgumentException>(() => Folder.GetFolderInfo(folderId, admin).GetStatistics(EntryDepth.Zero));
    }
}

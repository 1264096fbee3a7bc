/*
 * Runs server and repository administration calls and volume operations against a repository
 * server that each test gets afresh. The constructor starts the server with a 15-minute idle
 * logout and the users admin and clerk, then logs in as admin. xUnit builds a new instance for
 * every test, so no state carries between tests. Volumes, exports and the catalog live under a
 * scratch folder unique to the instance, which Dispose deletes after the base teardown. Most tests
 * change settings or content through one object, then read them back through a fresh object or a
 * static lookup to show they were stored.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Admin;
using Xunit;

/// <summary>
/// Server and repository administration (server information, repositories, named users and
/// devices, sessions, repository options, the search catalog, the database and the server's
/// machine, time zones, stop words, indexing) and volumes (create, list, change, roll over,
/// export, attach, checksums, statistics), run from Server and Session against the stand-in.
/// </summary>
public class AdministrationVolumeTests : RepositoryServerTest
{
    /// <summary>
    /// Unique per test instance; nothing creates it up front, so Dispose checks that it exists
    /// before deleting it.
    /// </summary>
    private readonly string scratch = Path.Combine(Path.GetTempPath(), "i14-" + Guid.NewGuid().ToString("N"));

    public AdministrationVolumeTests()
    {
        // The 15 minutes come back as IdleLogoutMinutes in the session test, and each user is
        // given as name and password joined by a colon.
        Start(TimeSpan.FromMinutes(15), "admin:secret", "clerk:s3cret");
        session = LogIn("admin", "secret");
    }

    /// <summary>
    /// The recursive delete removes every volume folder, export and catalog a test left under
    /// scratch.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        if (Directory.Exists(scratch))
        {
            Directory.Delete(scratch, true);
        }
    }

    [Fact]
    public void ServerTellsItsVersionRepositoriesAndNamedUsersAndDevices()
    {
        Server host = new Server("127.0.0.1", server.Port);
        // Refresh loads the server's details before Version is read.
        host.Refresh();

        Assert.StartsWith("RepositoryServer 8.3", host.Version);
        Assert.Equal(new[] { "Repository" }, host.GetRepositories().Select(r => r.Name).ToArray());
        Repository repository = host.GetRepository(new RepositoryRegistration("127.0.0.1", "Repository", server.Port, 443));
        Assert.NotEqual(Guid.Empty, repository.Uuid);
        NamedUserDatabase users = new NamedUserDatabase(host);
        users.Refresh();
        // Named users are read by index, in the order Start was given them.
        Assert.Equal(new[] { "admin", "clerk" }, Enumerable.Range(0, users.Count).Select(i => users[i].Name).ToArray());
        NamedUser clerk = new NamedUser();
        // GetNamedUser fills clerk through ref and returns true when the SID is found.
        Assert.True(host.GetNamedUser(users[1].Sid, ref clerk));
        Assert.Equal("clerk", clerk.Name);
        NamedDeviceDatabase devices = new NamedDeviceDatabase(host);
        Assert.Equal(1, devices.DeviceCount);
        // A device id read from the list looks the same device up again; an unknown id throws
        // ObjectNotFoundException.
        Assert.Equal(devices.GetNamedDeviceCollection().Single().DeviceId, host.GetNamedDevice(devices.GetNamedDeviceCollection().Single().DeviceId).DeviceId);
        Assert.Throws<ObjectNotFoundException>(() => host.GetNamedDevice("no-such-host"));
    }

    [Fact]
    public void SessionsAreListedAndEndedAndOptionsKept()
    {
        // A second session, so both users' sessions show up in the list.
        Session clerk = LogIn("clerk", "s3cret");
        SessionInfo[] sessions = Repository.EnumSessions(session).ToArray();
        int clerkId = sessions.Single(s => s.UserName == "clerk").SessionId;
        int adminId = sessions.Single(s => s.UserName == "admin").SessionId;

        Assert.Equal("Repository", sessions[0].RepositoryName);
        // Ending the admin's own session fails with error code 9049, while the clerk's can be
        // ended once; a second try returns false.
        Assert.Equal(9049, Assert.ThrowsAny<ObnevioRepositoryException>(() => Repository.TerminateSession(adminId, session)).ErrorCode);
        Assert.True(Repository.TerminateSession(clerkId, session));
        Assert.False(Repository.TerminateSession(clerkId, session));
        // The ended session can no longer be used, even to read the root folder.
        Assert.ThrowsAny<ObnevioRepositoryException>(() => Folder.GetRootFolder(clerk));

        RepositoryOptions options = new RepositoryOptions(session);
        Assert.Equal(15, options.IdleLogoutMinutes);
        options.IdleLogoutMinutes = 30;
        options.UseRecycleBin = true;
        // Save stores the changed properties, as the fresh RepositoryOptions and the "30" read
        // back below show; SetOption stores a single value at once.
        options.Save();
        RepositoryOptions.SetOption("WatermarkHeader", "Confidential", session);
        Assert.Equal("Confidential", RepositoryOptions.GetOption("WatermarkHeader", session));
        Assert.True(new RepositoryOptions(session).UseRecycleBin);
        Assert.Equal("30", RepositoryOptions.GetOption("IdleLogoutMinutes", session));
        // A name that is not an option throws rather than returning null.
        Assert.Throws<ObjectNotFoundException>(() => RepositoryOptions.GetOption("NoSuchOption", session));
    }

    [Fact]
    public void TheCatalogIsCreatedDetachedAndAttachedAgain()
    {
        string path = Path.Combine(scratch, "catalog");
        Catalog catalog = new Catalog(session) { Name = "Main", Path = path, Server = "127.0.0.1", Port = server.Port };
        // Create also attaches the new catalog.
        catalog.Create();

        Assert.True(catalog.IsAttached);
        Assert.Equal(CatalogConnectionState.Ready, catalog.GetConnectionInfo().State);
        string id = catalog.Id;
        catalog.Detach();
        // Refresh reloads the catalog so that IsAttached shows the detach.
        catalog.Refresh(false);
        Assert.False(catalog.IsAttached);
        // Attaching from a folder that holds no catalog throws; the folder the catalog was created
        // in works.
        Assert.Throws<ObjectNotFoundException>(() => catalog.Attach(scratch));
        catalog.Attach(path);
        Assert.True(catalog.IsAttached);
        // A fresh Catalog reads the same Id, so the catalog kept its identity through detach and
        // attach.
        Assert.Equal(id, new Catalog(session).Id);
    }

    [Fact]
    public void VolumesAreCreatedListedChangedAndRolledOver()
    {
        VolumeInfo logical = Volume.Create(new VolumeInfo(session) { Name = "Scans", FixedPath = scratch, RemovablePath = scratch, VolumeType = VolumeType.Logical }, session);
        // MaximumSize is set after creation and only stored by Save.
        logical.MaximumSize = 4096;
        logical.Save();
        // Each rollover of a logical volume adds a physical volume, so Scans0001 is followed by
        // Scans0002.
        Volume.Rollover(logical.Id, session);

        Assert.Equal(new[] { "DEFAULT", "Scans" }, Volume.EnumAll(VolumeReaderOptions.SourceOnly, session).Select(v => v.Name).ToArray());
        Assert.Equal(4096, Volume.GetInfo("Scans", session).MaximumSize);
        Assert.Equal(new[] { "Scans0001", "Scans0002" }, Volume.EnumPhysicalVolumes(logical.Id, session).Select(v => v.Name).ToArray());
        // A volume with no paths breaks a constraint and is not created.
        Assert.Throws<ConstraintViolationException>(() => Volume.Create(new VolumeInfo(session) { Name = "Bare" }, session));
        Assert.ThrowsAny<ObnevioRepositoryException>(() => Volume.Rollover(Volume.GetInfo("DEFAULT", session).Id, session));
        VolumeInfo secret = Volume.Create(new VolumeInfo(session) { Name = "Secret", FixedPath = scratch, RemovablePath = scratch }, session);
        secret.AddPassword("pw");
        secret.Save();
        // Adding a password and saving locks the volume. A wrong password fails with error code
        // 9277, and the right one unlocks it.
        Assert.True(Volume.GetInfo(secret.Id, session).IsLocked);
        Assert.Equal(9277, Assert.ThrowsAny<ObnevioRepositoryException>(() => Volume.Unlock(secret.Id, "bad", session)).ErrorCode);
        Volume.Unlock(secret.Id, "pw", session);
        Assert.False(Volume.GetInfo(secret.Id, session).IsLocked);
        Document.Create("\\scan", "Scans", EntryNameOption.None, session);
        // Once a document is stored on it, deleting the volume fails with error code 9022.
        Assert.Equal(9022, Assert.ThrowsAny<ObnevioRepositoryException>(() => Volume.Delete(logical.Id, session)).ErrorCode);
    }

    [Fact]
    public void AVolumeIsExportedAttachedAgainAndItsChecksumsVerified()
    {
        VolumeInfo volume = Volume.Create(new VolumeInfo(session) { Name = "Mail", FixedPath = scratch, RemovablePath = scratch }, session);
        int docId = Document.Create("\\Inbox\\letter", "Mail", EntryNameOption.None, session);
        WriteEdoc(Document.GetDocumentInfo(docId, session), "Dear reader");
        // A three-byte image on a new first page, so the export holds an image file as well as the
        // e-document.
        using (Stream stream = Document.GetDocumentInfo(docId, session).AppendPage().WritePagePart(PagePart.Image, 3))
        {
            stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
        }
        string exported = Path.Combine(scratch, "export");
        LongOperation export = Volume.Export(volume.Id, new VolumeExportSettings { Path = exported, CopyFiles = true, CompressFiles = true, EncryptFiles = true, Password = "pw" }, session);
        // Refresh updates the long operation's state before IsCompleted is read.
        export.Refresh();
        Assert.True(export.IsCompleted);
        export.Close();

        bool encrypted;
        // The export is recognised as encrypted; a wrong password fails, and scratch itself is not
        // an exported volume.
        Assert.True(Volume.ValidateExportedVolumePath(exported, out encrypted, session));
        Assert.True(encrypted);
        Assert.False(Volume.ValidateExportedVolumePassword(exported, "wrong", session));
        Assert.False(Volume.ValidateExportedVolumePath(scratch, out encrypted, session));
        Folder.Create("\\Restored", null, EntryNameOption.None, session);
        // The import path folder has to exist first, so \Restored is created above; the password
        // opens the encrypted export.
        LongOperation attach = Volume.Attach("Restored", new VolumeAttachSettings { ExternalPath = exported, ImportPath = "\\Restored", FixedPath = scratch, RemovablePath = scratch, Password = "pw" }, session);
        attach.Refresh();
        Assert.Equal(1, attach.StepsCompleted);
        string contentType;
        using (ObnevioReadStream stream = Document.ReadEdoc(Document.GetDocumentInfo("\\Restored\\Inbox\\letter", session).Id, out contentType, session))
        {
            Assert.Equal("Dear reader", new StreamReader(stream).ReadToEnd());
        }

        // After export and reattachment, the original volume's report counts one e-document, which
        // has no checksum recorded.
        VolumeChecksumReport report = new VolumeChecksumReport(volume.Id, 100, session);
        Assert.True(report.Refresh());
        Assert.Equal(1, report.ElectronicFilesChecked);
        Assert.Equal(docId, report.ElectronicFilesMissingChecksum.Single().EntryId);

        // Attached again after the page image's file took the e-document's place in the folder and
        // was lost: the e-document no longer gives the checksum recorded at export, the image has no data.
        File.Copy(Directory.GetFiles(exported, "*.img.0").Single(), Directory.GetFiles(exported, "*.edoc").Single(), true);
        File.Delete(Directory.GetFiles(exported, "*.img.0").Single());
        Folder.Create("\\Again", null, EntryNameOption.None, session);
        Volume.Attach("Again", new VolumeAttachSettings { ExternalPath = exported, ImportPath = "\\Again", FixedPath = scratch, RemovablePath = scratch, Password = "pw" }, session).Refresh();
        DocumentInfo again = Document.GetDocumentInfo("\\Again\\Inbox\\letter", session);
        DocumentChecksumReport damaged = again.VerifyChecksums();
        // The overwritten e-document no longer matches its checksum, and page 1's image has no
        // data.
        Assert.Equal(again.Id, damaged.ElectronicFileMismatches.Single().EntryId);
        Assert.Equal(1, damaged.ImageFilesMissingData.Single().PageNumber);
    }

    [Fact]
    public void TellsItsDatabaseAndTheMachinesDrivesFoldersAndFileTypes()
    {
        // The folders are made in reverse order, so the expected a, b order is not just their
        // creation order.
        Directory.CreateDirectory(Path.Combine(scratch, "b"));
        Directory.CreateDirectory(Path.Combine(scratch, "a"));
        DatabaseInfo database = Repository.GetDatabaseInfo(session);

        Assert.Equal("Repository", database.DatabaseName);
        // The database's data source is this machine's name.
        Assert.Equal(Environment.MachineName, database.DataSource);
        // The root "/" appears among the fixed drives.
        Assert.Contains(Repository.GetDriveLetters(Obnevio.RepositoryAccess.DriveType.Fixed, session), d => d.Key == "/" && d.Value == Obnevio.RepositoryAccess.DriveType.Fixed);
        Assert.Equal(new[] { "a", "b" }, Repository.GetDirectoryNames(scratch, session).ToArray());
        // A folder that does not exist throws rather than giving an empty list.
        Assert.Throws<ObjectNotFoundException>(() => Repository.GetDirectoryNames(Path.Combine(scratch, "none"), session));
        Assert.Contains("pdf", Repository.GetAllExtensions(session));
        Assert.Contains(Repository.GetAllIndexableFileTypes(session), t => t.Extension == "txt" && t.MimeType == "text/plain");
        // pdf is a known extension but not an indexable file type, while txt is indexable as
        // text/plain.
        Assert.DoesNotContain(Repository.GetAllIndexableFileTypes(session), t => t.Extension == "pdf");
    }

    [Fact]
    public void ListsTheTimeZonesOfATerritoryTheSessionLocaleAndAnOffset()
    {
        Assert.Contains("Europe/Berlin", Repository.GetAllTimeZones(session));
        // Sorted first because only membership counts here, not the order returned.
        Assert.Equal(new[] { "Europe/Berlin", "Europe/Busingen" }, Repository.GetTimeZonesInTerritory("DE", session).OrderBy(z => z).ToArray());
        Assert.Contains("America/New_York", Repository.GetTimeZonesOfSessionLocale(session));
        Assert.DoesNotContain("Europe/Berlin", Repository.GetTimeZonesOfSessionLocale(session));
        // The offset is in minutes: 330 is five and a half hours, which takes in Asia/Kolkata but
        // not Europe/Berlin.
        Assert.Contains("Asia/Kolkata", Repository.GetTimeZonesWithOffset(330, session));
        Assert.DoesNotContain("Europe/Berlin", Repository.GetTimeZonesWithOffset(330, session));
        // An unknown territory gives an empty list rather than an error.
        Assert.Empty(Repository.GetTimeZonesInTerritory("ZZ", session));
    }

    [Fact]
    public void StopwordsAreChangedPerLanguageAndResetToTheDefaults()
    {
        // The configuration read without a language is the English one, as the read for "en" after
        // Save shows.
        StopwordConfiguration english = Repository.GetStopwordConfiguration(session);
        int defaults = english.StopwordCount;
        Assert.Contains("the", english.Stopwords);
        english.ClearStopwords();
        english.AddStopwords(new[] { "foo", "bar" });
        english.Save();

        Assert.Equal(new[] { "bar", "foo" }, Repository.GetStopwordConfiguration("en", session).Stopwords.OrderBy(w => w).ToArray());
        Assert.Contains("und", Repository.GetStopwordConfiguration("de", session).Stopwords);
        // ResetToDefault brings back the default count and stores it without Save, since a fresh
        // read contains "the" again.
        english.ResetToDefault();
        Assert.Equal(defaults, english.StopwordCount);
        Assert.Contains("the", Repository.GetStopwordConfiguration(session).Stopwords);
    }

    [Fact]
    public void IndexingIsConfiguredQueuedPausedResumedAndCleared()
    {
        IndexConfiguration index = Repository.GetIndexConfiguration(session);
        index.WillAutoIndex = false;
        index.Save();
        Assert.False(new IndexConfiguration(session).WillAutoIndex);
        index.ResetToDefault();
        // ResetToDefault stores auto-indexing as on without a Save.
        Assert.True(new IndexConfiguration(session).WillAutoIndex);
        int first = Document.Create("\\first", null, EntryNameOption.None, session);
        int second = Document.Create("\\second", null, EntryNameOption.None, session);

        index.PauseIndexing();
        // While indexing is paused, an index request only queues the document.
        Document.GetDocumentInfo(first, session).Index();
        Assert.Equal(IndexingStatus.Paused, index.GetIndexingStatus());
        Assert.Equal(1, index.GetIndexQueueLength());
        // Reindex queues both documents; the first is not queued twice, so the length is 2.
        index.Reindex(IndexOption.Reindex);
        Assert.Equal(2, index.GetIndexQueueLength());
        index.ClearQueue();
        Assert.Equal(0, index.GetIndexQueueLength());
        // With the queue cleared, all of DEFAULT's documents are queued again, and resuming
        // indexes both.
        Volume.Index(Volume.GetInfo("DEFAULT", session).Id, IndexOption.IndexAll, session);
        index.ResumeIndexing();
        IndexingStatusReport report = index.GetIndexingStatusReport();
        Assert.Equal(IndexingStatus.Idle, report.Status);
        Assert.True(report.IsQueueEmpty);
        // Both documents count in the first slot of the recent counts, and the second was indexed
        // last.
        Assert.Equal(2, report.RecentDocumentIndexCounts[0]);
        Assert.Equal(second, report.LastIndexedEntry);
        index.Reindex(IndexOption.Reindex);
        // After the next pass, the test expects both documents in the slot at index 2.
        Assert.Equal(2, index.GetIndexingStatusReport().RecentDocumentIndexCounts[2]);
        Assert.True(Document.GetDocumentInfo(first, session).IsIndexed);
        index.MarkAllNotIndexed();
        // MarkAllNotIndexed clears the flag on the document indexed above.
        Assert.False(Document.GetDocumentInfo(first, session).IsIndexed);
        // A content change is indexed at once with auto-index on, and waits in the queue while paused.
        Document.GetDocumentInfo(first, session).AppendPage();
        Assert.True(Document.GetDocumentInfo(first, session).IsIndexed);
        index.PauseIndexing();
        Document.GetDocumentInfo(first, session).AppendPage();
        Assert.False(Document.GetDocumentInfo(first, session).IsIndexed);
        Assert.Equal(1, index.GetIndexQueueLength());
    }

    [Fact]
    public void VolumeStatisticsAreCountedFromItsDocumentsWhichAreVerifiedAndMarkedNotIndexed()
    {
        // With IsImageFixed off, page images go to the removable path while e-documents stay on
        // the fixed path.
        VolumeInfo volume = Volume.Create(new VolumeInfo(session) { Name = "Mail", FixedPath = scratch, RemovablePath = scratch, IsImageFixed = false }, session);
        int letter = Document.Create("\\letter", "Mail", EntryNameOption.None, session);
        // "Dear reader" is 11 UTF-8 bytes, which becomes LiveFixedFileSize.
        byte[] edoc = Encoding.UTF8.GetBytes("Dear reader");
        using (Stream stream = Document.GetDocumentInfo(letter, session).WriteEdoc("text/plain", edoc.Length))
        {
            stream.Write(edoc, 0, edoc.Length);
        }
        int note = Document.Create("\\note", "Mail", EntryNameOption.None, session);
        PageInfo page = Document.GetDocumentInfo(note, session).AppendPage();
        byte[] image = { 1, 2, 3 };
        using (Stream stream = page.WritePagePart(PagePart.Image, image.Length))
        {
            stream.Write(image, 0, image.Length);
        }
        // An attachment annotation whose file was never written.
        AttachmentAnnotation attachment = new AttachmentAnnotation(note, page.PageId, session) { FileName = "notes.txt", MimeType = "text/plain" };
        attachment.Save();
        // A document created and deleted at once counts in DocumentCount but not as live: 3
        // documents, 2 live.
        Entry.Delete(Document.Create("\\old", "Mail", EntryNameOption.None, session), session);
        volume.Index(IndexOption.IndexAll);

        VolumeStatistics statistics = volume.GetStatistics();
        Assert.Equal(3, statistics.DocumentCount);
        Assert.Equal(2, statistics.LiveDocumentCount);
        Assert.Equal(2, statistics.LiveIndexedDocumentCount);
        Assert.Equal(1, statistics.LivePageCount);
        Assert.Equal(1, statistics.LiveFixedFileCount);
        Assert.Equal(edoc.Length, statistics.LiveFixedFileSize);
        Assert.Equal(1, statistics.LiveRemovableFileCount);
        Assert.Equal(image.Length, statistics.RemovableSize);
        Assert.True(statistics.FreeDiskSpace > 0);
        // Only the document count is asked for, so fields left unread, such as LiveFixedFileSize,
        // hold -1.
        VolumeStatistics counted = Volume.GetVolumeStatistics("Mail", VolumeStatistics.Flags.DocumentCount, session);
        Assert.Equal(3, counted.DocumentCount);
        Assert.Equal(-1, counted.LiveFixedFileSize);
        volume.MarkAllNotIndexed();
        Assert.Equal(0, volume.GetStatistics().LiveIndexedDocumentCount);
        // The e-document written through WriteEdoc is checked but has no checksum recorded.
        DocumentChecksumReport report = Document.GetDocumentInfo(letter, session).VerifyChecksums();
        Assert.Equal(1, report.ElectronicFilesChecked);
        Assert.Equal(letter, report.ElectronicFilesMissingChecksum.Single().EntryId);
        DocumentChecksumReport noteReport = Document.GetDocumentInfo(note, session).VerifyChecksums();
        // The note's one image and one attachment are checked, and the attachment has no data
        // because its file was never written.
        Assert.Equal(new[] { 1, 1 }, new[] { noteReport.ImageFilesChecked, noteReport.AttachmentFilesChecked });
        Assert.Equal(attachment.ItemId, noteReport.AttachmentFilesMissingData.Single().ItemId);
    }

    [Fact]
    public void AVolumeNeverMadeOrDeletedIsNotFound()
    {
        VolumeInfo gone = Volume.Create(new VolumeInfo(session) { Name = "Gone", FixedPath = scratch, RemovablePath = scratch }, session);
        // After deletion the volume is not found by name or by id, the same as a name never
        // created.
        Volume.Delete(gone.Id, session);

        Assert.Throws<ObjectNotFoundException>(() => Volume.GetInfo("Gone", session));
        Assert.Throws<ObjectNotFoundException>(() => Volume.GetInfo("Never", session));
        Assert.Throws<ObjectNotFoundException>(() => Volume.GetInfo(gone.Id, session));
    }
}

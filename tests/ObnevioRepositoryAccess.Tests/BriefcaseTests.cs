/*
 * Runs briefcase round trips against the repository server that RepositoryServerTest starts. The
 * constructor builds \Bills\inv 1 with its template, field value, edoc and text page. The Export
 * helper writes a briefcase into a temporary folder created for each test instance. Each test then
 * inspects the file with BriefcaseReader, brings it back into a fresh folder with the Import
 * helper, or does both. AssertImported checks the four things every full import of \Bills must
 * carry. Options passed to Export run after \Bills is added as a recursive source, so a test can
 * replace the sources or only adjust settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Audit;
using Obnevio.RepositoryAccess.Common;
using Obnevio.RepositoryAccess.Records;
using Xunit;

/// <summary>
/// Briefcases: BriefcaseExporter has the stand-in server write one, BriefcaseReader opens, signs
/// and verifies it, BriefcaseImporter brings its entries back in (plain, encrypted and signed),
/// with what the export options let in.
/// </summary>
public class BriefcaseTests : RepositoryServerTest
{
    /// <summary>
    /// A new GUID for each test instance keeps briefcase files from different tests apart.
    /// ExportsTheDocumentsOfAVolume also uses this folder as the Archive volume's fixed and
    /// removable path.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "briefcases-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Id of \Bills. Every Export adds it as the default recursive source, and the annotations test
    /// makes its shortcut inside it.
    /// </summary>
    private readonly int billsId;

    /// <summary>
    /// \Bills\inv 1: template Invoice with Amount 12.5, an electronic document and a text page.
    /// </summary>
    public BriefcaseTests()
    {
        Directory.CreateDirectory(folder);
        // Two users are given as name:password pairs. admin becomes the shared session, and clerk
        // logs in only where an entry needs a different creator.
        Start(TimeSpan.FromMinutes(15), "admin:secret", "clerk:s3cret");
        // session is inherited from RepositoryServerTest, so every helper and test acts as admin
        // unless it logs in separately.
        session = LogIn("admin", "secret");
        // The Amount field must exist before the template can add it, and the template must exist
        // before the document can be set to it.
        Field.Create(new FieldInfo(FieldType.Number) { Name = "Amount" }, false, session);
        TemplateInfo template = new TemplateInfo(session) { Name = "Invoice" };
        template.AddField("Amount");
        Template.Create(template, false, session);
        billsId = Folder.Create(Folder.GetRootFolder(session), "Bills", EntryNameOption.None, session);
        // null goes where ExportsTheDocumentsOfAVolume passes a volume name ("Archive").
        DocumentInfo doc = Document.GetDocumentInfo(Document.Create("\\Bills\\inv 1", null, EntryNameOption.None, session), session);
        FieldValueCollection values = new FieldValueCollection();
        values.Add("Amount", 12.5m);
        doc.SetTemplate("Invoice", values);
        doc.Save();
        // "invoice text" and "page one" are the exact strings that AssertImported compares
        // against, so a change here needs a matching change there.
        WriteEdoc(doc, "invoice text");
        doc.AppendPage().WriteTextPagePart("page one");
    }

    public override void Dispose()
    {
        base.Dispose();
        // A recursive delete is needed because the briefcases and audit.log written by the tests
        // are left inside the folder.
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Returns the path of a briefcase named name in the temporary folder. \Bills is added before
    /// options runs, so a lambda can call ClearSources and add its own entries or volumes. An
    /// exception from options or Export propagates to the caller and skips Close.
    /// </summary>
    private string Export(string name, Action<BriefcaseExporter> options)
    {
        string path = Path.Combine(folder, name);
        BriefcaseExporter exporter = new BriefcaseExporter(session) { BriefcaseName = name };
        exporter.AddEntry(billsId, BriefcaseSourceOptions.RecurseFolders);
        options(exporter);
        exporter.Export(path);
        exporter.Close();
        return path;
    }

    /// <summary>
    /// Imports into a new folder; the importer's error, if any, is thrown.
    /// </summary>
    private FolderInfo Import(string path, string password)
    {
        // Each import gets a uniquely named folder under the root, so several imports in one test
        // don't clash. Paths can then be built as target.Path plus the exported path.
        int target = Folder.Create(Folder.GetRootFolder(session), "import " + Guid.NewGuid().ToString("N"), EntryNameOption.None, session);
        BriefcaseImporter importer = new BriefcaseImporter(Folder.GetFolderInfo(target, session), Volume.GetInfo("DEFAULT", session), session);
        // Tests pass null for briefcases exported without AddPassword.
        importer.Password = password;
        importer.Import(path);
        // The error is taken before Close and thrown after it, so the importer is closed before
        // the 9231 or 9112 assertions see the exception.
        Exception error = importer.GetLastException();
        importer.Close();
        if (error != null)
        {
            throw error;
        }
        return Folder.GetFolderInfo(target, session);
    }

    private void AssertImported(FolderInfo target)
    {
        // Exporting \Bills recursively keeps the Bills folder, so the copy lives at
        // target\Bills\inv 1.
        DocumentInfo doc = Document.GetDocumentInfo(target.Path + "\\Bills\\inv 1", session);
        Assert.Equal("Invoice", doc.TemplateName);
        Assert.Equal(12.5m, Entry.GetFieldValues(doc.Id, session)["Amount"]);
        string contentType;
        // The content type comes back through the out parameter and is not checked here.
        using (StreamReader edoc = new StreamReader(Document.ReadEdoc(doc.Id, out contentType, session)))
        {
            Assert.Equal("invoice text", edoc.ReadToEnd());
        }
        using (StreamReader text = Document.ReadTextPagePart(doc.Id, 1, session))
        {
            Assert.Equal("page one", text.ReadToEnd());
        }
    }

    /// <summary>
    /// A tag, an alternate edoc and an entry link are added before export, so the import must carry
    /// each of them.
    /// </summary>
    [Fact]
    public void ExportsAFolderToABriefcaseAndImportsItBack()
    {
        DocumentInfo doc = Document.GetDocumentInfo("\\Bills\\inv 1", session);
        TagInfo paid = Tag.Create(new TagInfo { Name = "Paid" }, false, session);
        doc.AssignTag(paid, "in full");
        // WriteContent is given the length 7 up front, which matches the 7 UTF-8 bytes of
        // "scanned".
        using (Stream scan = doc.CreateAlternateEdoc("scan.txt").WriteContent("text/plain", 7))
        {
            scan.Write(Encoding.UTF8.GetBytes("scanned"), 0, 7);
        }
        EntryLinkTypeInfo settles = EntryLinkType.Create(new EntryLinkTypeInfo { SourceLabel = "Settles", TargetLabel = "Settled by" }, false, session);
        // receipt is also under \Bills, so both ends of the link are inside the export.
        int receiptId = Document.Create("\\Bills\\receipt", null, EntryNameOption.None, session);
        EntryLink.Create(Entry.GetEntryInfo(receiptId, session), doc, settles.Id, "see it", session);
        // An empty lambda keeps the default options, with only \Bills as a recursive source.
        string path = Export("bills.bfc", e => { });

        FolderInfo target = Import(path, null);
        AssertImported(target);
        DocumentInfo imported = Document.GetDocumentInfo(target.Path + "\\Bills\\inv 1", session);
        EntryTag tag = imported.GetAssignedTags().Single();
        Assert.Equal(paid.Id, tag.TagId);
        Assert.Equal("in full", tag.Comment);
        AlternateEdoc alternate = imported.GetAlternateEdoc("scan.txt");
        Assert.Equal("text/plain", alternate.MimeType);
        Assert.Equal("scanned", ReadAll(alternate.ReadContent()));
        EntryLinkInfo link = EntryLink.GetEntryLinks(imported.Id, session).Single();
        // The link's source points at the imported receipt inside target, not at the original
        // \Bills\receipt.
        Assert.Equal(target.Path + "\\Bills\\receipt", link.SourcePath);
        // The link type and the tag (see paid.Id above) keep their original ids on the imported
        // entries.
        Assert.Equal(settles.Id, link.EntryLinkTypeId);
        Assert.Equal("see it", link.Description);
    }

    [Fact]
    public void ImportsAnEncryptedBriefcaseOnlyWithItsPassword()
    {
        string path = Export("secret.bfc", e => e.AddPassword("open sesame"));
        using (BriefcaseReader reader = new BriefcaseReader())
        {
            // The reader opens an encrypted file without a password and still reports IsEncrypted.
            reader.Open(path);
            Assert.True(reader.IsEncrypted);
        }

        // A wrong password makes Import throw with error code 9231. The right password then gives
        // a full import.
        Assert.Equal(9231, Assert.Throws<ObnevioRepositoryException>(() => Import(path, "wrong")).ErrorCode);
        AssertImported(Import(path, "open sesame"));
    }

    [Fact]
    public void CancelsAnImportWhoseUploadHasBegun()
    {
        string path = Export("bills.bfc", e => { });
        FolderInfo target = Folder.GetFolderInfo(Folder.Create(Folder.GetRootFolder(session), "cancelled", EntryNameOption.None, session), session);
        BriefcaseImporter importer = new BriefcaseImporter(target, Volume.GetInfo("DEFAULT", session), session);
        using (FileStream briefcase = File.OpenRead(path))
        {
            // Size, rewind and header as the importer asks; the header begins the upload.
            briefcase.Seek(importer.Import().SeekOffset, SeekOrigin.End);
            // FinishedSeek is called after each seek the importer asked for; here it follows the
            // seek relative to the end of the file.
            importer.FinishedSeek();
            // TellPosition is given the position reached by that seek, and it answers with an
            // offset from the beginning to seek to next.
            briefcase.Seek(importer.TellPosition(briefcase.Position).SeekOffset, SeekOrigin.Begin);
            // The second FinishedSeek returns DataRequested, which sizes the header buffer.
            byte[] header = new byte[importer.FinishedSeek().DataRequested];
            // WriteData gets the count actually read. A WriteData request in the answer shows the
            // importer still wants data, so the upload is in progress.
            Assert.Equal(BriefcaseRequestType.WriteData, importer.WriteData(header, briefcase.Read(header, 0, header.Length)).RequestType);
            // Cancelling in the middle of the upload sets Canceled. After Close, inv 1 is absent
            // from the target folder.
            importer.CancelImport();
        }
        Assert.True(importer.Canceled);
        importer.Close();
        Assert.Throws<ObjectNotFoundException>(() => Document.GetDocumentInfo(target.Path + "\\Bills\\inv 1", session));
    }

    [Fact]
    public void SignsAndVerifiesABriefcaseAndImportsTheSignedBriefcase()
    {
        // PrepareForClientSignature makes the briefcase ready for Sign, which appends the
        // signature to the file.
        string path = Export("signed.bfc", e => e.PrepareForClientSignature = true);
        using (BriefcaseReader reader = new BriefcaseReader())
        {
            reader.Open(path);
            Assert.True(reader.IsReadyForSigning);
            // Before any signature is added, the stored trailer hash already equals the hash
            // calculated over the contents.
            Assert.Equal(reader.TrailerHash, reader.CalculatedHash);
            reader.Sign(TestCertificate(), new BriefcaseSignature { Comments = "Checked" });
        }
        using (BriefcaseReader reader = new BriefcaseReader())
        {
            // A second reader reopens the file so that the signature is checked as it was written
            // to disk.
            reader.Open(path);
            Assert.Equal("Checked", Assert.Single(reader.TrailerSignatures).Comments);
            Assert.Equal(reader.CalculatedHash, reader.TrailerHash);
            Assert.True(reader.Verify(SignatureVerificationFlags.IgnoreKeyValidity));
        }

        // The signed file still imports in full.
        AssertImported(Import(path, null));
    }

    [Fact]
    public void RefusesAWronglySignedOrCorruptedBriefcase()
    {
        // A signature made for another briefcase does not verify.
        string signed = Export("signed.bfc", e => e.PrepareForClientSignature = true);
        // The length before signing marks where the bytes appended by Sign begin.
        long unsignedLength = new FileInfo(signed).Length;
        using (BriefcaseReader reader = new BriefcaseReader())
        {
            reader.Open(signed);
            reader.Sign(TestCertificate(), new BriefcaseSignature());
        }
        // Everything past the unsigned length is the signature block of signed.bfc.
        byte[] signature = File.ReadAllBytes(signed).Skip((int)unsignedLength).ToArray();
        string other = Export("other.bfc", e => e.PrepareForClientSignature = true);
        byte[] data = File.ReadAllBytes(other);
        // other.bfc plus that block carries a signature made over different contents, so Verify
        // returns false instead of throwing.
        File.WriteAllBytes(other, data.Concat(signature).ToArray());
        using (BriefcaseReader reader = new BriefcaseReader())
        {
            reader.Open(other);
            Assert.False(reader.Verify(SignatureVerificationFlags.IgnoreKeyValidity));
        }

        // The last byte of the archive changed: the server finds the hash trailer wrong.
        data[data.Length - 34] ^= 0xFF;
        // data holds other.bfc as exported, without the grafted signature, so the flipped byte is
        // the only difference.
        File.WriteAllBytes(other, data);
        // The import fails with error code 9112.
        Assert.Equal(9112, Assert.Throws<ObnevioRepositoryException>(() => Import(other, null)).ErrorCode);

        // A trailer of an unknown type.
        data[data.Length - 9] ^= 0xFF;
        // data still carries the earlier flip, so this file is damaged in two places.
        File.WriteAllBytes(other, data);
        using (BriefcaseReader reader = new BriefcaseReader())
        {
            reader.Open(other);
            // Open succeeds; the MalformedDataException appears only when TrailerHash is read.
            Assert.Throws<MalformedDataException>(() => reader.TrailerHash);
        }
    }

    [Fact]
    public void ExportsTheDocumentsOfAVolume()
    {
        VolumeInfo archive = Volume.Create(new VolumeInfo(session) { Name = "Archive", FixedPath = folder, RemovablePath = folder }, session);
        // old bill is stored on Archive, so it is what the volume export carries.
        Document.Create("\\Bills\\old bill", "Archive", EntryNameOption.None, session);
        // ClearSources drops \Bills, which leaves the volume as the only source.
        string path = Export("archive.bfc", e => { e.ClearSources(); e.AddVolume(archive); });

        FolderInfo target = Import(path, null);
        // The volume's document lands directly under target without its \Bills folder, and inv 1
        // is not carried at all.
        Assert.Equal("old bill", Document.GetDocumentInfo(target.Path + "\\old bill", session).Name);
        Assert.Throws<ObjectNotFoundException>(() => Document.GetDocumentInfo(target.Path + "\\Bills\\inv 1", session));
    }

    [Fact]
    public void ExportsABriefcaseSignedWithTheServersCertificate()
    {
        // server comes from RepositoryServerTest, and its signing certificate's thumbprint selects
        // the certificate the export signs with.
        string thumbprint = server.SigningCertificate.Thumbprint;
        // ServerSignatureComments ends up as the Comments of the single signature in the trailer.
        string path = Export("released.bfc", e => { e.AddServerSigningCertificate(thumbprint); e.ServerSignatureComments = "Released"; });
        using (BriefcaseReader reader = new BriefcaseReader())
        {
            reader.Open(path);
            BriefcaseSignature signature = Assert.Single(reader.TrailerSignatures);
            Assert.Equal("Released", signature.Comments);
            Assert.Equal(thumbprint, signature.Certificates[0].Thumbprint);
            // The signer recorded is the identity of the session that exported.
            Assert.Equal(session.UserIdentity, signature.Signer);
            Assert.True(reader.Verify(SignatureVerificationFlags.IgnoreKeyValidity));
        }

        AssertImported(Import(path, null));
    }

    [Fact]
    public void CarriesAnnotationsThumbnailsVersionsSignaturesShortcutsAndAuditDataAsAsked()
    {
        DocumentInfo doc = Document.GetDocumentInfo("\\Bills\\inv 1", session);
        new NoteAnnotation(doc.Id, doc.GetPageInfo(1).PageId, session) { Text = "paid" }.Save();
        // A 17-byte thumbnail is written so that page one has a thumbnail before export.
        using (Stream stream = doc.GetPageInfo(1).WritePagePart(PagePart.Thumbnail, 17))
        {
            stream.Write(new byte[17], 0, 17);
        }
        doc.PutUnderVersionControl();
        // Version control and an RSA-SHA256 signature are set up so the export can carry history
        // and signatures.
        doc.Sign(new DocumentSignatureInfo(doc.Id, session) { Certificate = TestCertificate(), Method = DocumentSignature.RSA_SHA256 });
        Shortcut.Create(Folder.GetFolderInfo(billsId, session), "to inv 1", doc, EntryNameOption.None, session);

        // Thumbnails, version history, document signatures and audit data are all switched on for
        // this export; the second export below leaves them at their defaults.
        FolderInfo all = Import(Export("all.bfc", e => { e.ExcludeThumbnails = false; e.IncludeVersionHistory = true; e.IncludeDocumentSignatures = true; e.IncludeAuditData = true; }), null);
        DocumentInfo copy = Document.GetDocumentInfo(all.Path + "\\Bills\\inv 1", session);
        Assert.Equal("paid", ((NoteAnnotation)Annotation.GetForDocument(copy.Id, session).Single()).Text);
        Assert.True(copy.GetPageInfo(1).HasThumbnail);
        // The history holds a single version on the imported copy.
        Assert.Equal(1, copy.GetVersionHistory().Count);
        Assert.Single(copy.GetSignatures());
        Assert.Equal(copy.Id, Entry.GetShortcutTarget(all.Path + "\\Bills\\to inv 1", session).Id);
        string log = Path.Combine(folder, "audit.log");
        // The audit log is limited to Entry events for the copy and saved to a file, because
        // AuditRecordReader reads from a path.
        using (Stream contents = Auditing.GetLogContents(new AuditLogOptions { AuditFilterMask = AuditClasses.Entry, EntryIds = new[] { copy.Id } }, session))
        using (FileStream file = File.Create(log))
        {
            contents.CopyTo(file);
        }
        using (AuditRecordReader reader = new AuditRecordReader(log))
        {
            AuditRecordHeader header;
            Assert.NotNull(reader.ReadAuditEvent(out header));
            // The first event read for the copy is CreateDocumentSignature.
            Assert.Equal(AuditEventType.CreateDocumentSignature, header.EventType);
        }

        // This export turns off annotations and shortcuts and leaves the other options at their
        // defaults. The asserts show that by default it carries no thumbnail, version control or
        // document signatures.
        FolderInfo none = Import(Export("none.bfc", e => { e.ExcludeAnnotations = true; e.ExcludeShortcuts = true; }), null);
        DocumentInfo bare = Document.GetDocumentInfo(none.Path + "\\Bills\\inv 1", session);
        Assert.Empty(Annotation.GetForDocument(bare.Id, session));
        Assert.False(bare.GetPageInfo(1).HasThumbnail);
        Assert.False(bare.IsUnderVersionControl);
        Assert.Empty(bare.GetSignatures());
        // The shortcut is not carried at all, so even GetEntryInfo fails.
        Assert.Throws<ObjectNotFoundException>(() => Entry.GetEntryInfo(none.Path + "\\Bills\\to inv 1", session));
    }

    [Fact]
    public void KeepsFolderPathsCreatorsAndRecordsDataRedactsTextAndLeavesUncompressedAsAsked()
    {
        // clerk creates memo so that its creator differs from the admin who exports and imports
        // it.
        Session clerk = LogIn("clerk", "s3cret");
        int memoId = Document.Create("\\Bills\\memo", null, EntryNameOption.None, clerk);
        clerk.LogOut();
        DocumentInfo doc = Document.GetDocumentInfo("\\Bills\\inv 1", session);
        // Text positions 5 to 7 of "page one" are redacted. The redacted import reads "page"
        // followed by four spaces, so zero-based characters 5, 6 and 7 are blanked along with the
        // space already at 4.
        new RedactionAnnotation(doc.Id, doc.GetPageInfo(1).PageId, session) { ImageRectangles = new[] { new LfRectangle(1, 2, 3, 4) }, TextStart = 5, TextEnd = 7 }.Save();
        int seriesId = Folder.CreateRecordSeries(Folder.GetRootFolder(session), "Contracts", "CON", EntryNameOption.None, session);
        Folder.Create(Folder.GetRecordSeriesInfo(seriesId, session), "Acme", EntryNameOption.None, session);
        RecordSeriesProperties properties = Folder.GetRecordSeriesInfo(seriesId, session).GetSeriesProperties();
        properties.DispositionAuthority = "Records act";
        // SaveCascading pushes the disposition authority down to Acme, where the kept import reads
        // it back.
        properties.SaveCascading();
        // inv 1 and memo are added one by one and the series recursively, after \Bills is cleared.
        Action<BriefcaseExporter> sources = e => { e.ClearSources(); e.AddEntry(doc.Id); e.AddEntry(memoId); e.AddEntry(seriesId, BriefcaseSourceOptions.RecurseFolders); };

        Func<string, string> pageText = path =>
        {
            using (StreamReader text = Document.ReadTextPagePart(Document.GetDocumentInfo(path, session).Id, 1, session))
            {
                return text.ReadToEnd();
            }
        };

        // The kept briefcase preserves folders, records data and redaction, and CompressionLevel 0
        // leaves it uncompressed.
        string keptPath = Export("kept.bfc", e => { sources(e); e.PreserveFolderStructure = true; e.ExcludeRecordsManagementData = false; e.RedactDocuments = true; e.CompressionLevel = 0; });
        FolderInfo kept = Import(keptPath, null);
        Assert.Equal("page    ", pageText(kept.Path + "\\Bills\\inv 1"));
        // User names are not excluded here, so the memo keeps clerk as its creator.
        Assert.Equal("clerk", Entry.GetEntryInfo(kept.Path + "\\Bills\\memo", session).Creator);
        Assert.Equal("Records act", Folder.GetFolderInfo(kept.Path + "\\Contracts\\Acme", session).GetRFProperties().DispositionAuthority);

        // The plain briefcase keeps the other defaults and only excludes user names.
        string plainPath = Export("plain.bfc", e => { sources(e); e.ExcludeUserNames = true; });
        FolderInfo plain = Import(plainPath, null);
        // Without PreserveFolderStructure, entries added one by one land directly under target,
        // and the text is not redacted.
        Assert.Equal("page one", pageText(plain.Path + "\\inv 1"));
        // With user names excluded, the memo's creator becomes admin, the session that did the
        // import.
        Assert.Equal("admin", Entry.GetEntryInfo(plain.Path + "\\memo", session).Creator);
        // Acme arrives but is not a record folder, because records management data stays out by
        // default.
        Assert.False(Folder.GetFolderInfo(plain.Path + "\\Contracts\\Acme", session).IsRecordFolder);
        // The uncompressed kept briefcase must be more than twice the size of the plain one.
        Assert.True(new FileInfo(keptPath).Length > 2 * new FileInfo(plainPath).Length);
    }

    [Fact]
    public void RefusesAnUnknownVolumeOrServerCertificate()
    {
        // Volume id 999 makes the export fail with error code 9006. ThrowsAny also accepts a type
        // derived from ObnevioRepositoryException.
        Assert.Equal(9006, Assert.ThrowsAny<ObnevioRepositoryException>(() => Export("none.bfc", e => e.AddVolume(999))).ErrorCode);
        // A thumbprint the server has no certificate for gives ObjectNotFoundException.
        Assert.Throws<ObjectNotFoundException>(() => Export("none.bfc", e => e.AddServerSigningCertificate("00112233")));
    }
}

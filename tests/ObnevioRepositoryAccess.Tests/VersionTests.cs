using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;
using Xunit;

/// <summary>
/// Versions of a document copied, page by page or whole, signed and compared, run from Session
/// against the stand-in repository server. Each test starts with "\contract" in two versions:
/// 1 with the e-doc "first draft", the alternate e-doc "scan.txt" "first scan", field Vendor ACME
/// and one page with text and a note; 2 with the e-doc "second draft", "scan.txt" rewritten as
/// "second scan", Vendor ACME Ltd and Status final, page one's text revised, its note changed and
/// a highlight added, and a second page.
/// </summary>
public class VersionTests : RepositoryServerTest
{
    private readonly int docId;
    private readonly long pageId;

    public VersionTests()
    {
        Start(TimeSpan.FromMinutes(15), "admin:secret");
        session = LogIn("admin", "secret");
        Field.Create(new FieldInfo(FieldType.String) { Name = "Vendor" }, false, session);
        Field.Create(new FieldInfo(FieldType.String) { Name = "Status" }, false, session);
        docId = Document.Create("\\contract", null, EntryNameOption.None, session);
        DocumentInfo doc = Document.GetDocumentInfo(docId, session);
        SetFields(doc, "Vendor", "ACME");
        WriteEdoc(doc, "first draft");
        AlternateEdoc scan = doc.CreateAlternateEdoc("scan.txt");
        WriteAlternateEdoc(scan, "first scan");
        PageInfo page = doc.AppendPage();
        pageId = page.PageId;
        page.WriteTextPagePart("page one");
        NoteAnnotation note = new NoteAnnotation(docId, pageId, session) { Text = "see me" };
        note.Save();
        doc.PutUnderVersionControl();

        doc.CheckOut();
        WriteEdoc(doc, "second draft");
        WriteAlternateEdoc(scan, "second scan");
        SetFields(doc, "Vendor", "ACME Ltd", "Status", "final");
        page.WriteTextPagePart("page one, revised");
        note.Text = "changed";
        note.Save();
        new HighlightAnnotation(docId, pageId, session) { ImageRectangles = new[] { new LfRectangle(1, 2, 3, 4) } }.Save();
        doc.AppendPage().WriteTextPagePart("page two");
        doc.CheckIn();
    }

    private static void WriteAlternateEdoc(AlternateEdoc alternate, string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        using (Stream stream = alternate.WriteContent("text/plain", data.Length))
        {
            stream.Write(data, 0, data.Length);
        }
    }

    private static void SetFields(DocumentInfo doc, params string[] pairs)
    {
        FieldValueCollection values = new FieldValueCollection();
        for (int i = 0; i < pairs.Length; i += 2)
        {
            values.Add(pairs[i], pairs[i + 1]);
        }
        doc.SetFieldValues(values);
        doc.Save();
    }

    private string PageText(int entryId, int page)
    {
        using (StreamReader text = Document.ReadTextPagePart(entryId, page, session))
        {
            return text.ReadToEnd();
        }
    }

    [Fact]
    public void CopiesAVersionToANewDocumentAndItsPagesIntoAnotherDocument()
    {
        DocumentVersion first = new DocumentVersion(docId, 1, session);
        DocumentVersion second = new DocumentVersion(docId, 2, session);
        int copyId = first.CopyTo(Folder.GetRootFolder(session), "contract v1", EntryNameOption.None);
        string contentType;
        using (StreamReader edoc = new StreamReader(Document.ReadEdoc(copyId, out contentType, session)))
        {
            Assert.Equal("first draft", edoc.ReadToEnd());
        }
        Assert.Equal("ACME", Document.GetDocumentInfo(copyId, session).GetFieldValue("Vendor"));
        Assert.Equal(1, Document.GetDocumentInfo(copyId, session).PageCount);
        Assert.Equal("page one", PageText(copyId, 1));
        Assert.Equal("see me", ((NoteAnnotation)Annotation.GetForDocument(copyId, session).Single()).Text);

        DocumentInfo binder = Document.GetDocumentInfo(Document.Create("\\binder", null, EntryNameOption.None, session), session);
        binder.AppendPage().WriteTextPagePart("cover");
        binder = Document.GetDocumentInfo(binder.Id, session);
        second.CopyPagesTo(new PageRange(1, 2), binder, 1, false);
        first.CopyPagesTo(new PageSet("1"), binder, 4);
        Assert.Equal(new[] { "page one, revised", "page two", "cover", "page one" }, Enumerable.Range(1, 4).Select(n => PageText(binder.Id, n)).ToArray());
        Assert.Equal("see me", ((NoteAnnotation)Annotation.GetForDocument(binder.Id, session).Single()).Text);

        // Page 2 is in the document but not in version 1; version 3 does not exist.
        Assert.Throws<ObjectNotFoundException>(() => first.CopyPagesTo(new PageRange(2, 2), binder, 1));
        Assert.Throws<ObjectNotFoundException>(() => new DocumentVersion(docId, 3, session).CopyTo(Folder.GetRootFolder(session), "v3", EntryNameOption.None));
    }

    [Fact]
    public void SignsAVersionOverItsOwnContent()
    {
        DocumentVersion first = new DocumentVersion(docId, 1, session);
        byte[] manifest = first.GetManifest();
        Assert.Equal(manifest, DocumentSignature.GetManifest(docId, 1, (IEnumerable<int>)null, session));
        Assert.NotEqual(manifest, Document.GetDocumentInfo(docId, session).GetManifest());

        DocumentSignatureInfo signature = new DocumentSignatureInfo(docId, 1, session) { Certificate = TestCertificate(), Method = DocumentSignature.RSA_SHA256 };
        first.Sign(signature);
        Assert.Equal(1, signature.Version);
        DocumentSignatureInfo listed = first.GetSignatures().Single();
        Assert.Equal(signature.Id, listed.Id);
        Assert.Equal(VerificationStatus.Success, listed.Verify(new SignatureVerificationOptions { VerificationFlags = SignatureVerificationFlags.IgnoreKeyValidity }));
        Assert.Equal(VerificationStatus.Invalid, listed.Verify(new SignatureVerificationOptions { VerificationFlags = SignatureVerificationFlags.IgnoreKeyValidity | SignatureVerificationFlags.VerifyCurrentVersion }));
        Assert.Empty(new DocumentVersion(docId, 2, session).GetSignatures());
        Assert.Throws<ObjectNotFoundException>(() => new DocumentVersion(docId, 3, session).GetManifest());
    }

    [Fact]
    public void ReportsTheDifferencesOfTwoVersionsForTheWholeDocumentAndForOnePage()
    {
        DocumentInfo doc = Document.GetDocumentInfo(docId, session);
        DocumentDifferenceReport report = doc.GetVersionDifferences(1, 2);
        Assert.Equal(new[] { 1, 0, 0, 1 }, new[] { report.PagesAdded, report.PagesDeleted, report.ImagePageChangedCount, report.TextPageChangedCount });
        Assert.True(report.EdocChanged);
        Assert.True(report.AlternateEdocsChanged);
        Assert.False(doc.GetVersionDifferences(2, 2).AlternateEdocsChanged);
        Assert.False(report.TemplateChanged);
        Assert.Equal(new[] { 1, 0, 1 }, new[] { report.FieldAddedCount, report.FieldDeletedCount, report.FieldChangedCount });
        Assert.Equal(new[] { 1, 0, 1 }, new[] { report.AnnotationAddedCount, report.AnnotationDeletedCount, report.AnnotationChangedCount });

        PageDifferenceReport page = report.GetPageDifference(1);
        Assert.True(page.TextChanged);
        Assert.False(page.ImageChanged);
        Assert.Equal(new[] { 1, 0, 1 }, new[] { page.AnnotationsAdded, page.AnnotationsDeleted, page.AnnotationsChanged });
        PageDifferenceReport back = doc.GetVersionDifferences(pageId, pageId, 2, 1);
        Assert.Equal(new[] { 0, 1, 1 }, new[] { back.AnnotationsAdded, back.AnnotationsDeleted, back.AnnotationsChanged });

        // Page 2 is not in version 1; version 3 does not exist.
        Assert.Throws<ObjectNotFoundException>(() => doc.GetVersionDifferences(2, 1, 2));
        Assert.Throws<ObjectNotFoundException>(() => doc.GetVersionDifferences(1, 3));
    }
}

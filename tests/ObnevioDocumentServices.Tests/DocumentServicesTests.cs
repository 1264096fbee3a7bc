using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using Obnevio.DocumentServices;
using Obnevio.RepositoryAccess;
using Xunit;

/// <summary>
/// Text import and export and the import engine's briefcase run against the stand-in repository
/// server (stubs/RepositoryServer) on 127.0.0.1; making a volume on disk and the import engine's
/// manifest check need no server.
/// </summary>
public class DocumentServicesTests : RepositoryServerTest
{
    const string ImportNs = "http://obnevio.com/namespaces/importengine";

    [Fact]
    public void TextImportedIntoPagesExportsBackPageByPage()
    {
        Start(TimeSpan.FromMinutes(15), "admin:secret");
        session = LogIn("admin", "secret");
        int docId = Document.Create("\\Notes", null, EntryNameOption.None, session);

        // A page ends at a form feed or after TextLinesPerPage lines; long lines wrap at a space.
        DocumentImporter importer = new DocumentImporter { Document = Document.GetDocumentInfo(docId, session), TextLinesPerPage = 2, CharactersPerLine = 12 };
        List<int> imported = new List<int>();
        importer.ImportedPageEvent += (sender, e) => imported.Add(e.PageNumber);
        byte[] text = Encoding.UTF8.GetBytes("one\r\ntwo\r\nthree\fthe second part\r\n\f");
        Assert.Equal(3, importer.ImportText(new MemoryStream(text), Encoding.UTF8));
        Assert.Equal(new[] { 1, 2, 3 }, imported);

        DocumentExporter exporter = new DocumentExporter { PageFormat = DocumentPageFormat.Text, TextEncoding = new UTF8Encoding(false) };
        MemoryStream output = new MemoryStream();
        exporter.ExportPages(Document.GetDocumentInfo(docId, session), new PageSet("1-3"), output);
        Assert.Equal("one\r\ntwo\r\n\fthree\r\n\fthe second \r\npart\r\n", Encoding.UTF8.GetString(output.ToArray()));

        // One page is checked against the document's page count.
        output = new MemoryStream();
        exporter.ExportPage(Document.GetDocumentInfo(docId, session), 3, output);
        Assert.Equal("the second \r\npart\r\n", Encoding.UTF8.GetString(output.ToArray()));

        // As PDF without options, no page text is written (it and page images are drawn through
        // WPF, which is not here), so the PDF is left without a page.
        IOException e = Assert.Throws<IOException>(() => exporter.ExportPdf(Document.GetDocumentInfo(docId, session), new PageSet("1-3"), PdfExportOptions.None, new MemoryStream()));
        Assert.Contains("no pages", e.Message);
    }

    [Fact]
    public void ElectronicDocumentImportKeepsTheFilesTimeAndExtension()
    {
        Start(TimeSpan.FromMinutes(15), "admin:secret");
        session = LogIn("admin", "secret");
        int docId = Document.Create("\\march", null, EntryNameOption.None, session);
        string file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "march figures");
            DateTime written = new DateTime(2020, 3, 31, 17, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(file, written);
            new DocumentImporter { Document = Document.GetDocumentInfo(docId, session) }.ImportEdoc("text/plain", file);

            DocumentInfo imported = Document.GetDocumentInfo(docId, session);
            Assert.Equal(written, imported.ElecDocumentLastModifiedUtc);
            Assert.Equal("tmp", imported.Extension);
            string contentType;
            using (StreamReader edoc = new StreamReader(Document.ReadEdoc(docId, out contentType, session)))
            {
                Assert.Equal("march figures", edoc.ReadToEnd());
            }
            Assert.Equal("text/plain", contentType);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void VolumeMakerWritesEntriesAndTheirStores()
    {
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string edoc = Path.GetTempFileName();
        string text = Path.GetTempFileName();
        File.WriteAllText(edoc, "%PDF-1.4 bill");
        File.WriteAllText(text, "INV-7 due", Encoding.UTF8);
        try
        {
            VolumeMaker volume = new VolumeMaker(root, "VOL1");
            volume.StartStamps();
            volume.AddStamp(new StampInfo { Name = "Paid", ImageData = new byte[] { 1, 2, 0xab } });
            volume.AddStamp(new StampInfo { Name = "Blank" });
            volume.EndStamps();
            volume.StartEntries();
            volume.StartFolder(new CommonEntryProperties { Name = "Bills" });
            Guid bill = volume.StartDocument(new CommonEntryProperties { Name = "Bill 1" }, "English");
            volume.AddElecDocument(new ElecDocumentAttributes { MimeType = "application/pdf", Extension = "pdf" }, edoc);
            volume.StartPage(new PageAttributes { HasText = true, Rotation = PageRotation.Clockwise });
            volume.AddPagePart(PagePart.Text, text);
            volume.EndPage();
            volume.EndDocument();
            volume.AddShortcut(new CommonEntryProperties { Name = "Latest bill" }, bill);
            volume.EndFolder();
            volume.EndEntries();

            foreach (string table in new[] { "vol.xml", "VOLUME.ID", "prop.xml", "tag.xml", "stamp.xml", "link.xml", "vergrp.xml" })
            {
                Assert.True(File.Exists(Path.Combine(root, table)), table);
            }
            XmlDocument toc = new XmlDocument();
            toc.Load(Path.Combine(root, "toc.xml"));
            XmlNamespaceManager ns = new XmlNamespaceManager(toc.NameTable);
            ns.AddNamespace("LF", "http://obnevio.com/namespaces/cr/");
            XmlElement doc = (XmlElement)toc.SelectSingleNode("/LF:toc/LF:folder[@name='Bills']/LF:doc[@name='Bill 1']", ns);
            Assert.Equal("English", doc.GetAttribute("language"));
            XmlElement edocNode = (XmlElement)doc.SelectSingleNode("LF:edoc", ns);
            Assert.Equal("1", edocNode.GetAttribute("storeid"));
            Assert.Equal("application/pdf", edocNode.GetAttribute("contenttype"));
            XmlElement page = (XmlElement)doc.SelectSingleNode("LF:pg", ns);
            Assert.Equal("1", page.GetAttribute("rotated"));
            Assert.Equal("1", page.GetAttribute("flipped"));
            Assert.Equal("1", page.GetAttribute("hastxt"));
            XmlElement shortcut = (XmlElement)toc.SelectSingleNode("/LF:toc/LF:folder/LF:shortcut[@name='Latest bill']", ns);
            Assert.Equal(XmlConvert.ToString(bill), shortcut.GetAttribute("linkto"));

            // The image data is written as hex after one "0x" prefix.
            string stamps = File.ReadAllText(Path.Combine(root, "stamp.xml"));
            Assert.Contains("stampName=\"Paid\" stampId=\"1\" stampOwner=\"NULL\" data=\"0x0102ab\"", stamps);
            Assert.Contains("stampName=\"Blank\" stampId=\"2\" stampOwner=\"NULL\" data=\"0x\"", stamps);

            // Stores go into the nested store folders: e00/00/00/ for edocs, 00/00/00/ for pages.
            Assert.Equal("%PDF-1.4 bill", File.ReadAllText(Path.Combine(root, "e00", "00", "00", "00000001")));
            Assert.Equal("INV-7 due", File.ReadAllText(Path.Combine(root, "00", "00", "00", "00000001.txt"), Encoding.Unicode));

            Assert.Throws<ArgumentException>(() => new VolumeMaker(root, "VOL2"));
        }
        finally
        {
            Directory.Delete(root, true);
            File.Delete(edoc);
            File.Delete(text);
        }
    }

    [Fact]
    public void VolumeMakerKeepsTemplatesAndCalloutText()
    {
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try
        {
            // A templates section with templates but no fields is not written over at the end.
            VolumeMaker volume = new VolumeMaker(root, "VOL1");
            volume.StartTemplatesAndFields();
            volume.AddTemplate(new TemplateInfo { Name = "Billing", Description = "" });
            volume.EndTemplatesAndFields();
            Assert.Throws<InvalidOperationException>(() => volume.StartTemplatesAndFields());
            volume.StartEntries();
            volume.StartDocument(new CommonEntryProperties { Name = "Bill 1" });
            volume.StartPage();
            volume.AddAnnotation(new CalloutAnnotation { Text = "call back" });
            volume.EndPage();
            volume.EndDocument();
            volume.EndEntries();

            XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("LF", "http://obnevio.com/namespaces/cr/");
            XmlDocument prop = new XmlDocument();
            prop.Load(Path.Combine(root, "prop.xml"));
            Assert.NotNull(prop.SelectSingleNode("/LF:props/LF:pset[@name='Billing']", ns));
            // The callout's text is in the volume's namespace, as a note's and a text box's are.
            XmlDocument toc = new XmlDocument();
            toc.Load(Path.Combine(root, "toc.xml"));
            Assert.Equal("call back", toc.SelectSingleNode("//LF:pg/LF:ann/LF:text", ns).InnerText);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    static Stream Manifest(string body)
    {
        return new MemoryStream(Encoding.UTF8.GetBytes("<import xmlns='" + ImportNs + "'>" + body + "</import>"));
    }

    [Fact]
    public void ImportEngineChecksTheManifestAgainstItsSchema()
    {
        ImportEngine engine = new ImportEngine(null);

        // Every error is collected before the one exception is thrown: here a page's ocr flag
        // that is no boolean, and a tag without is_secure.
        Assert.Throws<ImportEngineException>(() => engine.Process(Manifest(
            "<tags><tag name='Paid' /></tags>" +
            "<toc on_document_conflict='unique' on_folder_conflict='merge'>" +
            "<document name='Bill'><pages><page ocr='maybe' /></pages></document></toc>")));
        ICollection<ImportEngineException> errors = engine.GetAllLoggedExceptions();
        Assert.Equal(2, errors.Count);

        // A manifest using the sections the engine reads passes the schema; the engine then
        // turns to the repository, which needs a session.
        Exception e = Record.Exception(() => engine.Process(Manifest(
            "<fields><field name='Invoice' type='string' multivalued='false'><list /></field></fields>" +
            "<templates><template name='Billing'><fieldname>Invoice</fieldname></template></templates>" +
            "<tags><tag name='Paid' is_secure='false' watermark_text='PAID' watermark_x_position='center' /></tags>" +
            "<stamps><stamp name='Approved'><fileref ref='approved.bmp' /></stamp></stamps>" +
            "<toc on_document_conflict='unique' on_folder_conflict='merge'>" +
            "<folder name='Bills' id='f1'><childentries>" +
            "<document name='Bill 1' id='d1' template='Billing'>" +
            "<metadata><entrytags><entrytag name='Paid' /></entrytags>" +
            "<field_values><field_value name='Invoice'>INV-7</field_value></field_values></metadata>" +
            "<electronic_document content_type='application/pdf' extract_text='false'><fileref ref='bill.pdf' /></electronic_document>" +
            "<pages><filebase ref='scans' /><page ocr='true' ocrlanguage='English'>" +
            "<imagepart index='0' rotated='false'><fileref ref='bill.tif' /></imagepart>" +
            "<annotations><stickynote_annotation x_position='10' y_position='20'><text>call</text></stickynote_annotation>" +
            "<redaction_annotation start_position='0' end_position='4'><rects><rect x1='1' y1='2' x2='3' y2='4' /></rects></redaction_annotation>" +
            "</annotations></page></pages></document>" +
            "<shortcut name='Link' linkto='d1' /></childentries></folder></toc>" +
            "<briefcases><briefcase path='Old'><fileref ref='old.lfb' /></briefcase></briefcases>")));
        Assert.Equal("session", Assert.IsType<ArgumentNullException>(e).ParamName);
        Assert.Empty(engine.GetAllLoggedExceptions());
    }

    [Fact]
    public void ImportEngineBringsTheManifestsEntriesIntoTheRepository()
    {
        Start(TimeSpan.FromMinutes(15), "admin:secret");
        session = LogIn("admin", "secret");
        string text = Path.GetTempFileName();
        File.WriteAllText(text, "INV-7 due", Encoding.UTF8);
        try
        {
            // The engine writes the entries into a briefcase that 004's BriefcaseImporter streams
            // to the server.
            // Without a VolumeName the server picks the volume.
            ImportEngine engine = new ImportEngine(session);
            engine.Process(Manifest(
                "<fields><field name='Invoice' type='string' /></fields>" +
                "<toc on_document_conflict='unique' on_folder_conflict='merge'>" +
                "<folder name='Bills'><childentries><document name='Bill 1'>" +
                "<metadata><field_values><field_value name='Invoice'>INV-7</field_value></field_values></metadata>" +
                "<pages><page><textpart><fileref ref='" + text + "' /></textpart></page></pages>" +
                "</document></childentries></folder></toc>"));

            Assert.Empty(engine.GetAllLoggedExceptions());
            DocumentInfo doc = Document.GetDocumentInfo("\\Bills\\Bill 1", session);
            Assert.Equal("INV-7", Entry.GetFieldValues(doc.Id, session)["Invoice"]);
            using (StreamReader page = Document.ReadTextPagePart(doc.Id, 1, session))
            {
                Assert.Equal("INV-7 due", page.ReadToEnd());
            }
        }
        finally
        {
            File.Delete(text);
        }
    }

    [Fact]
    public void ImportEngineKeepsShortcutsToShortcutsAndPagesWhoseTextCannotBeRead()
    {
        Start(TimeSpan.FromMinutes(15), "admin:secret");
        session = LogIn("admin", "secret");
        string text = Path.GetTempFileName();
        File.WriteAllText(text, "INV-7 due", Encoding.UTF8);
        try
        {
            ImportEngine engine = new ImportEngine(session) { IgnoreErrorAndContinue = true };
            engine.Process(Manifest(
                "<toc on_document_conflict='unique' on_folder_conflict='merge'>" +
                "<folder name='Bills'><childentries><document name='Bill 1' id='d1'>" +
                "<pages><page><textpart encoding='no-such-encoding'><fileref ref='" + text + "' /></textpart>" +
                "<annotations><stickynote_annotation x_position='10' y_position='20'><text>call</text></stickynote_annotation></annotations>" +
                "</page></pages></document>" +
                "<shortcut name='Latest' id='s1' linkto='d1' /><shortcut name='Again' linkto='s1' />" +
                "</childentries></folder></toc>"));

            // Only the text is lost, with a warning; the page and its note stay.
            Assert.Single(engine.GetAllLoggedExceptions());
            Assert.Equal(1, Document.GetDocumentInfo("\\Bills\\Bill 1", session).PageCount);
            Assert.Equal(EntryType.Shortcut, Entry.GetEntryInfo("\\Bills\\Again", session).EntryType);
        }
        finally
        {
            File.Delete(text);
        }
    }

    [Fact]
    public void ImportEngineKeepsAnnotationsWithoutTheirOptionalStylesOrFile()
    {
        Start(TimeSpan.FromMinutes(15), "admin:secret");
        session = LogIn("admin", "secret");
        XmlDocument manifest = new XmlDocument();
        manifest.Load(Manifest("<toc on_document_conflict='unique' on_folder_conflict='merge'><document name='Bill 1'><pages><page>" +
            "<annotations><textbox_annotation><text>paid</text></textbox_annotation><callout_annotation><text>see</text></callout_annotation>" +
            "<line_annotation /><rectangle_annotation /><polyline_annotation /><attachment_annotation /></annotations>" +
            "</page></pages></document></toc>"));

        // The stand-in server cannot read back a briefcase's annotations, so the entries are
        // converted as the engine converts them, through the internal TableManager and EntryTable.
        Assembly services = typeof(ImportEngine).Assembly;
        object tables = Activator.CreateInstance(services.GetType("Obnevio.DocumentServices.TableManager", true), manifest, session);
        object entries = Activator.CreateInstance(services.GetType("Obnevio.DocumentServices.EntryTable", true), tables, "toc.xml");
        entries.GetType().GetMethod("Load").Invoke(entries, null);
        XmlNodeList anns = ((XmlDocument)entries.GetType().GetMethod("GetDocument").Invoke(entries, null)).GetElementsByTagName("ann", "http://obnevio.com/namespaces/cr/");

        Assert.Equal(new[] { "textbox", "callout", "line", "rectangle", "polyline", "attachment" }, anns.Cast<XmlElement>().Select(a => a.GetAttribute("type")));
        Assert.Equal("paid", anns[0].InnerText);
        Assert.Equal("see", anns[1].InnerText);
    }

    /// <summary>A stream read once from start to end, as a network stream is.</summary>
    class ForwardOnlyStream : MemoryStream
    {
        public ForwardOnlyStream(byte[] data) : base(data) { }
        public override bool CanSeek { get { return false; } }
        public override long Seek(long offset, SeekOrigin loc) { throw new NotSupportedException(); }
    }

    [Fact]
    public void ImportEngineImportsFromAForwardOnlyStreamInTheBackground()
    {
        Start(TimeSpan.FromMinutes(15), "admin:secret");
        session = LogIn("admin", "secret");
        ImportOperation operation = new ImportEngine(session).BeginProcess(new ForwardOnlyStream(Encoding.UTF8.GetBytes(
            "<import xmlns='" + ImportNs + "'><toc on_document_conflict='unique' on_folder_conflict='merge'>" +
            "<folder name='Bills' /></toc></import>")));
        DateTime end = DateTime.Now.AddMinutes(1);
        do
        {
            System.Threading.Thread.Sleep(50);
            operation.Refresh();
        }
        while (!operation.IsCompleted && DateTime.Now < end);

        Assert.Null(operation.FailureReason);
        Assert.False(operation.HasFailed);
        Assert.Equal(EntryType.Folder, Entry.GetEntryInfo("\\Bills", session).EntryType);

        // The same without the background thread.
        new ImportEngine(session).Process(new ForwardOnlyStream(Encoding.UTF8.GetBytes(
            "<import xmlns='" + ImportNs + "'><toc on_document_conflict='unique' on_folder_conflict='merge'>" +
            "<folder name='Notes' /></toc></import>")));
        Assert.Equal(EntryType.Folder, Entry.GetEntryInfo("\\Notes", session).EntryType);
    }
}

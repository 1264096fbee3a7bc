// Stand-in for the repository server's briefcase requests (/+LF/briefcase). XLFBEXPORT answers
// a briefcase (BriefcaseFile) of the entries, search results and volumes' documents the body
// names (with includeheirarchy below the folders above them), with their fields and templates,
// in the layout 008's import engine writes, holding what the body's options let in: electronic
// documents, page images, text and thumbnails, annotations (with a note's history and an
// attachment's file), shortcuts (includelinks), creators' names (includeusernames), version
// history, document signatures, records management data and the entries' audit events, and
// always their tags (tag.xml) and the links between them (link.xml); alternate electronic
// documents go with the electronic documents. With redactfiles the text a redaction covers is
// blanked; page images are not rendered here, so nothing is burnt into them. compressionlevel 0
// leaves the archive uncompressed. The briefcase is signed with the server's own certificate
// (SigningCertificate, made at first use) once per thumbprint of it the body names; XLFBIMPORT
// takes a briefcase (whole, or in chunks ending with an empty one when X-LF-LongOperation is
// "T"); XLFBIMPQUERY lists its fields and templates with the ones of the same name proposed as
// matches; XLFBEXECUTE imports its entries with all the briefcase holds of them into a folder as
// the body's mappings and conflict rules say, a tag and a link type matched by name (one not
// found here is left out). Each answers under a long operation (X-LF-OperationID) whose status
// /+LF/op/{id} serves.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    /// <summary>
    /// A briefcase being imported: the bytes received so far and, once complete, its files with
    /// its fields and templates (prop.xml), entries (toc.xml), tags (tag.xml) and link types
    /// (link.xml).
    /// </summary>
    internal sealed class BriefcaseImport
    {
        public VolumeOperation Operation;
        public MemoryStream Data = new MemoryStream();
        public string Password;
        public string Volume;
        public Dictionary<string, byte[]> Files;
        public XElement Props;
        public XElement Toc;
        public XElement Tags;
        public XElement LinkTypes;
    }

    /// <summary>
    /// A briefcase being written: the export's options, the fields and templates its entries use
    /// and its files, with the store ids given and the entries written so far.
    /// </summary>
    internal sealed class BriefcaseExport
    {
        public XElement Options;
        public List<FieldDef> Fields = new List<FieldDef>();
        public List<TemplateDef> Templates = new List<TemplateDef>();
        public Dictionary<Entry, XElement> Written = new Dictionary<Entry, XElement>();
        public List<KeyValuePair<string, byte[]>> Files = new List<KeyValuePair<string, byte[]>>();
        public int Edocs;
        public int Pages;
        public int Entries;

        /// <summary>
        /// Whether an option lets a part in: unless it is "F", or with asked only when it is "T".
        /// </summary>
        public bool Include(string option, bool asked = false)
        {
            string value = (string)Options.Element(Protocol.Cr + option);
            return asked ? value == "T" : value != "F";
        }
    }

    public sealed partial class RepositoryServer
    {
        private const int BriefcaseExportOperation = 7;
        private const int BriefcaseImportOperation = 8;
        private const int RedactionAnnotationType = 2;

        private readonly Dictionary<Guid, BriefcaseImport> briefcaseImports = new Dictionary<Guid, BriefcaseImport>();
        private RSA signingKey;
        private X509Certificate2 signingCertificate;

        /// <summary>
        /// The server's own certificate, which signs a briefcase whose export names its
        /// thumbprint; it and its key are made the first time they are needed.
        /// </summary>
        public X509Certificate2 SigningCertificate
        {
            get
            {
                lock (repository)
                {
                    if (signingCertificate == null)
                    {
                        signingKey = new RSACryptoServiceProvider(2048);
                        signingCertificate = BriefcaseFile.SelfSignedCertificate(signingKey, repository.Name + " repository server (stand-in)");
                    }
                    return signingCertificate;
                }
            }
        }

        private Response BriefcaseRequest(Request request, RepositorySession session)
        {
            switch (request.Method)
            {
                case "XLFBEXPORT":
                    return ExportBriefcase(request, session);
                case "XLFBIMPORT":
                    return ReceiveBriefcase(request, session);
                case "XLFBIMPQUERY":
                    return BriefcaseImportQuery(FindBriefcaseImport(request, session));
                case "XLFBEXECUTE":
                    return ExecuteBriefcaseImport(request, session, FindBriefcaseImport(request, session));
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " is not served on briefcases by this stand-in.");
        }

        private Response ExportBriefcase(Request request, RepositorySession session)
        {
            XNamespace cr = Protocol.Cr;
            XElement body = ParseBody(request);
            List<string> thumbprints = body.Elements(cr + "thumbprint").Select(t => t.Value).ToList();
            string unknown = thumbprints.FirstOrDefault(t => !string.Equals(t, SigningCertificate.Thumbprint, StringComparison.OrdinalIgnoreCase));
            if (unknown != null)
            {
                throw RepositoryError.NotFound("Certificate " + unknown);
            }
            // The sources with their depth: 0 the entry alone, 1 with its children, -1 all below.
            List<KeyValuePair<Entry, int>> sources = new List<KeyValuePair<Entry, int>>();
            foreach (XElement source in body.Descendants(cr + "entry"))
            {
                string uri = (string)source.Element(cr + "entryuri") ?? "";
                Entry entry = repository.FindEntry(ParseInt(uri.Substring(uri.LastIndexOf('/') + 1), "entry id"));
                sources.Add(new KeyValuePair<Entry, int>(entry, (string)source.Element(cr + "recursion") == "infinity" ? -1 : 1));
            }
            foreach (XElement source in body.Descendants(cr + "searchresult"))
            {
                SearchRun run = FindSearch((string)source.Element(cr + "searchopid"), session);
                int depth = (string)source.Element(cr + "recursion") == "infinity" ? -1 : 0;
                sources.AddRange(run.Hits.Select(hit => new KeyValuePair<Entry, int>(hit, depth)));
            }
            foreach (XElement source in body.Descendants(cr + "volume"))
            {
                string id = (string)source.Element(cr + "volumeid");
                VolumeDef volume = volumes.FirstOrDefault(v => v.Id.ToString(CultureInfo.InvariantCulture) == id) ?? throw new RepositoryError(404, VolumeNotFound, "Volume " + id + " not found");
                sources.AddRange(DocumentsOn(volume).Select(document => new KeyValuePair<Entry, int>(document, 0)));
            }

            BriefcaseExport export = new BriefcaseExport { Options = body };
            XElement toc = new XElement(cr + "toc", LfPrefix(), new XAttribute("version", "1.1"));
            foreach (KeyValuePair<Entry, int> source in sources)
            {
                XElement xml = BriefcaseEntry(source.Key, source.Value, export);
                if (xml != null)
                {
                    BriefcasePlace(source.Key, toc, export).Add(xml);
                }
            }
            // The links between written entries, each in its source's LF:entrylinks.
            List<LinkRecord> links = repository.Links.Where(l => export.Written.ContainsKey(l.Source) && export.Written.ContainsKey(l.Target)).ToList();
            foreach (LinkRecord link in links)
            {
                export.Written[link.Source].Element(cr + "entrylinks").Add(new XElement(cr + "el", new XAttribute("id", link.Type.Id),
                    new XAttribute("target", link.Target.Uuid), new XAttribute("notes", link.Comment)));
            }
            XElement props = new XElement(cr + "props", LfPrefix(), new XAttribute("version", "1.0"),
                export.Fields.Select(PropXml),
                export.Templates.Select(t => new XElement(cr + "pset", new XAttribute("name", t.Name), new XAttribute("description", t.Description),
                    t.Fields.Select(f => new XElement(cr + "prop", f.Name)))));
            export.Files.Add(new KeyValuePair<string, byte[]>("prop.xml", Encoding.UTF8.GetBytes(props.ToString(SaveOptions.DisableFormatting))));
            export.Files.Add(new KeyValuePair<string, byte[]>("toc.xml", Encoding.UTF8.GetBytes(toc.ToString(SaveOptions.DisableFormatting))));
            XElement tags = new XElement(cr + "tags", LfPrefix(), new XAttribute("version", "1.0"),
                repository.Tags.Where(t => export.Written.Keys.Any(e => e.Tags.ContainsKey(t.Id))).Select(t => new XElement(cr + "tag",
                new XAttribute("tag_id", t.Id), new XAttribute("tag_name", t.Name), new XAttribute("tag_descrip", t.Description), new XAttribute("is_secure", t.IsSecure ? "1" : "0"))));
            export.Files.Add(new KeyValuePair<string, byte[]>("tag.xml", Encoding.UTF8.GetBytes(tags.ToString(SaveOptions.DisableFormatting))));
            XElement linkTypes = new XElement(cr + "entrylinktypes", LfPrefix(), new XAttribute("version", "1.0"), links.Select(l => l.Type).Distinct().Select(t => new XElement(cr + "linktype",
                new XAttribute("id", t.Id), new XAttribute("desc", t.Description), new XAttribute("src", t.SourceLabel), new XAttribute("dest", t.TargetLabel))));
            export.Files.Add(new KeyValuePair<string, byte[]>("link.xml", Encoding.UTF8.GetBytes(linkTypes.ToString(SaveOptions.DisableFormatting))));
            XElement manifest = new XElement(cr + "manifest", LfPrefix(),
                new XElement(cr + "name", (string)body.Element(cr + "briefcasename") ?? ""),
                new XElement(cr + "version", (string)body.Element(cr + "exportversion") ?? ""),
                new XElement(cr + "description", (string)body.Element(cr + "commenttext") ?? ""),
                (string)body.Element(cr + "includesignature") == "T" || thumbprints.Count > 0 ? new XElement(cr + "LFSignedBriefcase") : null);
            byte[] briefcase = BriefcaseFile.Write(manifest, export.Files, body.Elements(cr + "passwd").Select(p => p.Value).ToList(), (int?)body.Element(cr + "compressionlevel") ?? 9);
            foreach (string thumbprint in thumbprints)
            {
                briefcase = BriefcaseFile.Sign(briefcase, SigningCertificate, signingKey, (string)body.Element(cr + "comment") ?? "",
                    Convert.FromBase64String((string)body.Element(cr + "signatureimage") ?? ""), (string)body.Element(cr + "signatureimagemime") ?? "", Protocol.SidBytes(session.User.Sid));
            }

            VolumeOperation operation = new VolumeOperation { Owner = session, Type = BriefcaseExportOperation, Steps = export.Entries };
            volumeOperations[operation.Id] = operation;
            return new Response(200).WithBody(briefcase, "application/octet-stream").With("X-LF-OperationID", operation.Id.ToString());
        }

        /// <summary>
        /// A field's definition as the field requests give it, without the numbers of this
        /// repository.
        /// </summary>
        private XElement BriefcaseField(FieldDef field, int briefcaseId)
        {
            XElement xml = FieldXml(field);
            xml.Elements().Where(e => e.Name == Protocol.Cr + "id" || e.Name == Protocol.Cr + "psetcount" || e.Name == Protocol.Cr + "entrycount").Remove();
            xml.Add(new XAttribute("briefcaseid", briefcaseId));
            return xml;
        }

        /// <summary>
        /// A field's definition as prop.xml holds it: its default under the attribute of its type.
        /// </summary>
        private static XElement PropXml(FieldDef field)
        {
            XNamespace cr = Protocol.Cr;
            return new XElement(cr + "prop", new XAttribute("name", field.Name), new XAttribute("type", field.Type),
                new XAttribute("len", field.Length), new XAttribute("flags", field.Flags), new XAttribute("condition", field.Constraint),
                new XAttribute("conditionerr", field.ConstraintError), new XAttribute("description", field.Description),
                new XAttribute(DefaultAttribute(field.Type), field.Default),
                field.Type == "L" ? new XElement(cr + "list", field.ListItems.Select(i => new XElement(cr + "v", i))) : null);
        }

        private static void ReadProp(FieldDef field, XElement prop)
        {
            field.Type = (string)prop.Attribute("type") ?? "S";
            field.Length = (int?)prop.Attribute("len") ?? 0;
            field.Flags = (int?)prop.Attribute("flags") ?? 0;
            field.Constraint = (string)prop.Attribute("condition") ?? "";
            field.ConstraintError = (string)prop.Attribute("conditionerr") ?? "";
            field.Description = (string)prop.Attribute("description") ?? "";
            field.Default = (string)prop.Attribute(DefaultAttribute(field.Type)) ?? "";
            field.ListItems = prop.Elements(Protocol.Cr + "list").Elements(Protocol.Cr + "v").Select(v => v.Value).ToList();
        }

        private static string DefaultAttribute(string type)
        {
            switch (type)
            {
                case "H":
                case "I":
                case "N":
                    return "defnum";
                case "D":
                case "A":
                    return "defdate";
                case "T":
                    return "deftime";
                case "B":
                    return "defblob";
            }
            return "defstr";
        }

        /// <summary>
        /// Where an exported entry goes in toc.xml: at its top, or with includeheirarchy below the
        /// folders above it (each written once, without the rest of what it holds).
        /// </summary>
        private XElement BriefcasePlace(Entry entry, XElement toc, BriefcaseExport export)
        {
            XElement place = toc;
            List<Entry> folders = new List<Entry>();
            for (Entry folder = entry.Parent; export.Include("includeheirarchy", true) && folder != null && folder.Parent != null; folder = folder.Parent)
            {
                folders.Insert(0, folder);
            }
            foreach (Entry folder in folders)
            {
                XElement xml = place.Elements().FirstOrDefault(e => (string)e.Attribute("id") == folder.Uuid.ToString());
                if (xml == null)
                {
                    place.Add(xml = BriefcaseEntry(folder, 0, export));
                }
                place = xml.Element(Protocol.Cr + "childentries") ?? new XElement(Protocol.Cr + "childentries");
                if (place.Parent == null)
                {
                    xml.Add(place);
                }
            }
            return place;
        }

        /// <summary>
        /// An entry (LF:folder, LF:doc or LF:shortcut linking to its target's id) with its content,
        /// its tags (LF:entrytags, each with its comment), the links from it (LF:entrylinks, filled
        /// once all entries are written), its creator's name (includeusernames), versions
        /// (includevhist), signatures (includedocsignatures), records data (includermdata) and
        /// audit events (includeauditdata), and its children down to the depth; null for a
        /// document when documents are left out and for a shortcut when shortcuts are
        /// (includelinks).
        /// </summary>
        private XElement BriefcaseEntry(Entry entry, int depth, BriefcaseExport export)
        {
            XNamespace cr = Protocol.Cr;
            if (entry.Kind == EntryKind.Shortcut ? !export.Include("includelinks") : entry.Kind == EntryKind.Document && !export.Include("includedocuments"))
            {
                return null;
            }
            export.Entries++;
            bool names = export.Include("includeusernames");
            XElement xml = BriefcaseContent(entry, export);
            xml.Add(names && entry.Creator != null ? new XAttribute("creator", entry.Creator.Name) : null,
                entry.Target == null ? null : new XAttribute("linkto", entry.Target.Uuid),
                new XElement(cr + "entrytags", entry.Tags.Select(t => new XElement(cr + "ta", new XAttribute("id", t.Key), new XAttribute("description", t.Value)))),
                new XElement(cr + "entrylinks"));
            export.Written[entry] = xml;
            if (entry.Versions != null && export.Include("includevhist", true))
            {
                xml.Add(new XElement(cr + "versions", entry.Versions.Select(v => new XElement(cr + "version", new XAttribute("number", v.Number),
                    new XAttribute("comment", v.Comment), new XAttribute("created", v.Created), new XAttribute("deleted", v.Deleted ? 1 : 0),
                    names && v.Creator != null ? new XAttribute("creator", v.Creator.Name) : null,
                    v.Labels.Select(l => new XElement(cr + "label", l)), BriefcaseContent(v.Content, export)))));
            }
            if (export.Include("includedocsignatures", true))
            {
                xml.Add(signatures.Where(s => s.Document == entry).Select(s => new XElement(cr + "documentsignature",
                    new XAttribute("time", s.Time), new XAttribute("targets", string.Join(",", s.Targets)), SignatureXml(s).Elements())));
            }
            RecordState state;
            if (export.Include("includermdata", true) && (recordStates.TryGetValue(entry.Id, out state) || entry.Kind == EntryKind.RecordSeries))
            {
                state = state ?? new RecordState();
                Func<string, DateTime?, XAttribute> date = (name, value) => value == null ? null : new XAttribute(name, value.Value);
                xml.Add(new XElement(cr + "rmdata", entry.Kind == EntryKind.RecordSeries ? new XAttribute("code", entry.Code) : null,
                    date("triggerdate", state.TriggerDate), date("cutoffdate", state.CutoffDate), date("dispositiondate", state.DispositionDate),
                    new XAttribute("reviewer", names ? state.Reviewer : ""),
                    state.Props.Select(p => new XElement(cr + "prop", new XAttribute("name", p.Key), p.Value)),
                    state.Events.Select(e => new XElement(cr + "event", new XAttribute("id", e.Key), e.Value)),
                    state.Transfers.Select(t => new XElement(cr + "transfer", new XAttribute("id", t.Key), t.Value))));
            }
            if (export.Include("includeauditdata", true))
            {
                xml.Add(archivedAuditLogs.Concat(new[] { currentAuditLog }).SelectMany(l => l.Records).Where(r => r.EntryId == entry.Id)
                    .Select(r => new XElement(cr + "auditevent", new XAttribute("type", (int)r.Type), new XAttribute("success", r.Success ? 1 : 0),
                        new XAttribute("time", r.Time), new XAttribute("session", r.SessionId), new XAttribute("user", names ? r.UserName : ""),
                        new XAttribute("sid", r.Sid), Convert.ToBase64String(r.Data))));
            }
            if (depth != 0 && entry.IsFolder)
            {
                xml.Add(new XElement(cr + "childentries", entry.Children.Select(c => BriefcaseEntry(c, depth - 1, export)).Where(c => c != null).ToList()));
            }
            return xml;
        }

        /// <summary>
        /// An entry's or version's content with its template, field values, electronic and
        /// alternate electronic documents and pages (by their ids) as far as the options let them
        /// in, their files added to the briefcase: the thumbnail parts with includethumbnails, the
        /// annotations (LF:annotations, each with its id, a note's history and an attachment's
        /// store id) unless includeannotations is "F", and the text of a page with redactfiles
        /// blanked where its redactions cover it.
        /// </summary>
        private XElement BriefcaseContent(Entry entry, BriefcaseExport export)
        {
            XNamespace cr = Protocol.Cr;
            XElement xml = new XElement(cr + (entry.Kind == EntryKind.Document ? "doc" : entry.Kind == EntryKind.Shortcut ? "shortcut" : "folder"),
                new XAttribute("name", entry.Name), new XAttribute("id", entry.Uuid), new XAttribute("comment", entry.Comment),
                new XAttribute("language", entry.Language), new XAttribute("pset", entry.Template == null ? "" : entry.Template.Name));
            if (entry.Template != null && !export.Templates.Contains(entry.Template))
            {
                export.Templates.Add(entry.Template);
                export.Fields.AddRange(entry.Template.Fields.Except(export.Fields));
            }
            XElement values = new XElement(cr + "propvals");
            foreach (KeyValuePair<string, List<string>> field in entry.Fields)
            {
                FieldDef def = repository.FindField(field.Key);
                if (def == null)
                {
                    continue;
                }
                if (!export.Fields.Contains(def))
                {
                    export.Fields.Add(def);
                }
                values.Add(field.Value.Select((v, i) => new XElement(cr + "pv", new XAttribute("name", def.Name), new XAttribute("pos", i), v)));
            }
            xml.Add(values);
            if (entry.Edoc != null && export.Include("includeelecfiles"))
            {
                int storeId = ++export.Edocs;
                xml.Add(new XElement(cr + "edoc", new XAttribute("contenttype", entry.EdocType), new XAttribute("ext", entry.Extension), new XAttribute("storeid", storeId)));
                export.Files.Add(new KeyValuePair<string, byte[]>(BriefcaseFile.EdocPath(storeId), entry.Edoc));
            }
            if (entry.AltEdocs.Count > 0 && export.Include("includeelecfiles"))
            {
                xml.Add(new XElement(cr + "altedocs", entry.AltEdocs.Values.Select(a =>
                {
                    export.Files.Add(new KeyValuePair<string, byte[]>(BriefcaseFile.EdocPath(++export.Edocs), a.Content));
                    return new XElement(cr + "altedoc", new XAttribute("contenttype", a.MimeType), new XAttribute("name", a.Name), new XAttribute("storeid", export.Edocs));
                })));
            }
            if (entry.Kind == EntryKind.Document)
            {
                XElement pages = new XElement(cr + "pages");
                foreach (Page page in entry.Pages)
                {
                    int storeId = ++export.Pages;
                    // The low two bits of the page flags are the rotation: rotated and flipped.
                    XElement pg = new XElement(cr + "pg", new XAttribute("rotated", (page.Flags >> 1) & 1), new XAttribute("flipped", page.Flags & 1),
                        new XAttribute("storeid", storeId), new XAttribute("id", page.Id), new XAttribute("language", page.Language));
                    foreach (KeyValuePair<string, byte[]> part in page.Parts)
                    {
                        if (part.Key == "img" ? export.Include("includeimages") : part.Key == "lft" ? export.Include("includethumbnails", true) : export.Include("includetext"))
                        {
                            export.Files.Add(new KeyValuePair<string, byte[]>(BriefcaseFile.PagePath(storeId) + "." + BriefcaseFile.PartExtensions[part.Key],
                                part.Key == "txt" && export.Include("redactfiles", true) ? Redacted(page, part.Value) : part.Value));
                        }
                    }
                    if (export.Include("includeannotations"))
                    {
                        pg.Add(new XElement(cr + "annotations", page.Annotations.Select(a =>
                        {
                            XElement ann = new XElement(a.Xml);
                            ann.SetAttributeValue("id", a.Id);
                            ann.Add(new XElement(cr + "history", a.History));
                            if (a.Attachment != null)
                            {
                                ann.SetAttributeValue("attach_storeid", ++export.Edocs);
                                export.Files.Add(new KeyValuePair<string, byte[]>(BriefcaseFile.EdocPath(export.Edocs), a.Attachment));
                            }
                            return ann;
                        })));
                    }
                    pages.Add(pg);
                }
                xml.Add(pages);
            }
            return xml;
        }

        /// <summary>
        /// A page's text (UTF-16) with the characters its redactions cover, from startpos to
        /// endpos, blanked.
        /// </summary>
        private static byte[] Redacted(Page page, byte[] text)
        {
            char[] chars = Encoding.Unicode.GetChars(text);
            foreach (XElement redaction in page.Annotations.Select(a => a.Xml).Where(x => (int?)x.Attribute("anntype") == RedactionAnnotationType))
            {
                for (int i = Math.Max((int?)redaction.Attribute("startpos") ?? 0, 0); i <= Math.Min((int?)redaction.Attribute("endpos") ?? -1, chars.Length - 1); i++)
                {
                    chars[i] = ' ';
                }
            }
            return Encoding.Unicode.GetBytes(chars);
        }

        private Response ReceiveBriefcase(Request request, RepositorySession session)
        {
            BriefcaseImport import;
            if (request.Header("X-LF-OperationID") == null)
            {
                import = new BriefcaseImport
                {
                    Operation = new VolumeOperation { Owner = session, Type = BriefcaseImportOperation },
                    Password = request.Header("X-LF-Password"),
                    Volume = request.Header("X-LF-Volume"),
                };
                volumeOperations[import.Operation.Id] = import.Operation;
                briefcaseImports[import.Operation.Id] = import;
            }
            else
            {
                import = FindBriefcaseImport(request, session);
            }
            import.Data.Write(request.Body, 0, request.Body.Length);
            // A streamed briefcase is complete with its empty last chunk.
            if (request.Header("X-LF-LongOperation") != "T" && (request.Header("X-LF-OperationID") == null || request.Body.Length == 0))
            {
                try
                {
                    import.Files = BriefcaseFile.Read(import.Data.ToArray(), import.Password);
                    import.Props = BriefcaseFile.Table(import.Files, "prop.xml");
                    import.Toc = BriefcaseFile.Table(import.Files, "toc.xml");
                    import.Tags = BriefcaseFile.Table(import.Files, "tag.xml");
                    import.LinkTypes = BriefcaseFile.Table(import.Files, "link.xml");
                }
                catch (RepositoryError)
                {
                    briefcaseImports.Remove(import.Operation.Id);
                    volumeOperations.Remove(import.Operation.Id);
                    throw;
                }
            }
            return new Response(200).With("X-LF-OperationID", import.Operation.Id.ToString());
        }

        private BriefcaseImport FindBriefcaseImport(Request request, RepositorySession session)
        {
            Guid id;
            BriefcaseImport import;
            if (!Guid.TryParse(request.Header("X-LF-OperationID") ?? "", out id) || !briefcaseImports.TryGetValue(id, out import)
                || import.Operation.Owner != session || !volumeOperations.ContainsKey(id))
            {
                throw RepositoryError.NotFound("Briefcase operation " + request.Header("X-LF-OperationID"));
            }
            return import;
        }

        /// <summary>
        /// The briefcase's fields (LF:prop) and templates (LF:pset) from prop.xml; the briefcase
        /// id of each is its place among its kind there, counted from 1.
        /// </summary>
        private static XElement BriefcaseProps(BriefcaseImport import)
        {
            if (import.Toc == null)
            {
                throw new RepositoryError(409, ErrorCode.InvalidOperation, "The briefcase has not been received in full.");
            }
            return import.Props;
        }

        private static bool IsBriefcaseEntry(XElement xml)
        {
            return xml.Name == Protocol.Cr + "folder" || xml.Name == Protocol.Cr + "doc" || xml.Name == Protocol.Cr + "shortcut";
        }

        /// <summary>
        /// The briefcase's fields and templates; one of the same name here is the default match.
        /// </summary>
        private Response BriefcaseImportQuery(BriefcaseImport import)
        {
            XNamespace cr = Protocol.Cr;
            XElement props = BriefcaseProps(import);
            List<string> fieldNames = props.Elements(cr + "prop").Select(p => (string)p.Attribute("name")).ToList();
            XElement properties = new XElement(cr + "properties");
            foreach (XElement field in props.Elements(cr + "prop"))
            {
                FieldDef read = new FieldDef { Name = (string)field.Attribute("name") };
                ReadProp(read, field);
                XElement prop = BriefcaseField(read, properties.Elements().Count() + 1);
                FieldDef existing = repository.FindField(read.Name);
                if (existing != null)
                {
                    prop.Add(new XElement(cr + "defaultmapping", new XAttribute("action", "match"), new XAttribute("realid", existing.Id)));
                }
                properties.Add(prop);
            }
            XElement templates = new XElement(cr + "psets");
            foreach (XElement template in props.Elements(cr + "pset"))
            {
                TemplateDef existing = repository.FindTemplate((string)template.Attribute("name"));
                templates.Add(new XElement(cr + "pset", new XAttribute("briefcaseid", templates.Elements().Count() + 1), template.Attribute("name"),
                    new XElement(cr + "properties", template.Elements(cr + "prop")
                        .Select(p => fieldNames.FindIndex(n => string.Equals(n, p.Value, StringComparison.OrdinalIgnoreCase))).Where(i => i >= 0)
                        .Select(i => new XElement(cr + "prop", new XAttribute("briefcaseid", i + 1)))),
                    existing == null ? null : new XElement(cr + "defaultmapping", new XAttribute("action", "match"), new XAttribute("realid", existing.Id))));
            }
            return Xml(200, new XElement(cr + "briefcaseinfo", LfPrefix(), properties, templates));
        }

        /// <summary>
        /// Imports the briefcase's entries into the importpath folder. A field or template maps to
        /// one here (match), a new one (createprop), nothing (ignoreprop, ignoreallfielddata) or
        /// leaves its entries out (ignoredoc); followpropset takes the field of that name. A name
        /// taken in the folder is met as onfoldconflict (Merge, Unique, Fail) and ondocconflict
        /// (Fail, Overwrite, Skip, Unique) say.
        /// </summary>
        private Response ExecuteBriefcaseImport(Request request, RepositorySession session, BriefcaseImport import)
        {
            XNamespace cr = Protocol.Cr;
            XElement props = BriefcaseProps(import);
            XElement body = ParseBody(request);
            string path = (string)body.Element(cr + "importpath") ?? "";
            Entry folder = repository.FindEntry(ParseInt(path.Substring(path.LastIndexOf('/') + 1), "folder id"));
            if (!folder.IsFolder)
            {
                throw new RepositoryError(409, ErrorCode.InvalidOperation, "The import goes into a folder.");
            }

            // Fields and templates by their names in the briefcase.
            Dictionary<string, FieldDef> fields = new Dictionary<string, FieldDef>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> leaveOut = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int id = 0;
            foreach (XElement field in props.Elements(cr + "prop"))
            {
                XElement mapping = Mapping(body, "propmap", ++id);
                string action = mapping == null ? "followpropset" : (string)mapping.Attribute("action");
                string name = (string)field.Attribute("name");
                switch (action)
                {
                    case "match":
                        int realId = ParseInt((string)mapping.Attribute("realid"), "field id");
                        fields[name] = repository.FieldDefs.FirstOrDefault(f => f.Id == realId) ?? throw new RepositoryError(404, ErrorCode.FieldNotFound, "No field " + realId.ToString(CultureInfo.InvariantCulture));
                        break;
                    case "createprop":
                        string newName = CheckObjectName((string)mapping.Attribute("realname") ?? name);
                        if (repository.FindField(newName) != null)
                        {
                            throw RepositoryError.NameConflict(newName);
                        }
                        FieldDef created = repository.AddField(newName);
                        ReadProp(created, field);
                        fields[name] = created;
                        break;
                    case "followpropset":
                        fields[name] = repository.FindField(name);
                        break;
                    case "ignoredoc":
                        leaveOut.Add("prop" + name);
                        break;
                }
            }
            Dictionary<string, TemplateDef> templates = new Dictionary<string, TemplateDef>(StringComparer.OrdinalIgnoreCase);
            id = 0;
            foreach (XElement template in props.Elements(cr + "pset"))
            {
                XElement mapping = Mapping(body, "propsetmap", ++id);
                string action = mapping == null ? "createprop" : (string)mapping.Attribute("action");
                string name = (string)template.Attribute("name");
                if (action == "match")
                {
                    int realId = ParseInt((string)mapping.Attribute("realid"), "template id");
                    templates[name] = repository.Templates.FirstOrDefault(t => t.Id == realId) ?? throw new RepositoryError(404, ErrorCode.TemplateNotFound, "No template " + realId.ToString(CultureInfo.InvariantCulture));
                }
                else if (action == "createprop")
                {
                    string newName = CheckObjectName((string)mapping?.Attribute("realname") ?? name);
                    if (repository.FindTemplate(newName) != null)
                    {
                        throw RepositoryError.NameConflict(newName);
                    }
                    TemplateDef created = repository.AddTemplate(newName);
                    created.Description = (string)template.Attribute("description") ?? "";
                    created.Fields.AddRange(template.Elements(cr + "prop").Select(p => fields.ContainsKey(p.Value) ? fields[p.Value] : null).Where(f => f != null).Distinct());
                    templates[name] = created;
                }
                else if (action == "ignoredoc")
                {
                    leaveOut.Add("pset" + name);
                }
            }

            BriefcaseTarget target = new BriefcaseTarget
            {
                Session = session,
                Volume = (string)body.Element(cr + "importvolume") ?? import.Volume,
                OnFolderConflict = (string)body.Element(cr + "onfoldconflict") ?? "M",
                OnDocumentConflict = (string)body.Element(cr + "ondocconflict") ?? "U",
                Fields = fields,
                Templates = templates,
                LeaveOut = leaveOut,
                Files = import.Files,
                // A tag and a link type by their ids in the briefcase: the one of the same name here.
                Tags = import.Tags.Elements(cr + "tag").Select(t => new { Id = (string)t.Attribute("tag_id"),
                    Tag = repository.Tags.FirstOrDefault(d => string.Equals(d.Name, (string)t.Attribute("tag_name"), StringComparison.OrdinalIgnoreCase)) })
                    .Where(t => t.Tag != null).ToDictionary(t => t.Id, t => t.Tag),
                LinkTypes = import.LinkTypes.Elements(cr + "linktype").Select(t => new { Id = (string)t.Attribute("id"),
                    Type = repository.LinkTypes.FirstOrDefault(d => string.Equals(d.SourceLabel, (string)t.Attribute("src"), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(d.TargetLabel, (string)t.Attribute("dest"), StringComparison.OrdinalIgnoreCase)) })
                    .Where(t => t.Type != null).ToDictionary(t => t.Id, t => t.Type),
            };
            foreach (XElement entry in import.Toc.Elements().Where(IsBriefcaseEntry))
            {
                ImportBriefcaseEntry(entry, folder, target);
            }
            // A shortcut points to the entry imported from its target, else to its target here;
            // one with neither is not kept.
            foreach (KeyValuePair<Entry, string> shortcut in target.Shortcuts)
            {
                Entry to;
                shortcut.Key.Target = target.Imported.TryGetValue(shortcut.Value, out to) ? to : repository.Entries.Values.FirstOrDefault(e => e.Uuid.ToString() == shortcut.Value);
                if (shortcut.Key.Target == null)
                {
                    repository.Delete(shortcut.Key);
                }
            }
            // A link is kept between the imported entries.
            foreach (KeyValuePair<Entry, XElement> link in target.Links)
            {
                Entry to;
                LinkTypeDef type;
                if (target.Imported.TryGetValue((string)link.Value.Attribute("target") ?? "", out to) && target.LinkTypes.TryGetValue((string)link.Value.Attribute("id") ?? "", out type))
                {
                    repository.Links.Add(new LinkRecord { Source = link.Key, Target = to, Type = type, Comment = (string)link.Value.Attribute("notes") ?? "" });
                }
            }
            import.Operation.Steps = target.Count;
            briefcaseImports.Remove(import.Operation.Id);
            return new Response(200);
        }

        private static XElement Mapping(XElement body, string map, int briefcaseId)
        {
            XElement maps = body.Element(Protocol.Cr + map);
            return maps == null ? null : maps.Elements(Protocol.Cr + "mapping").FirstOrDefault(m => (string)m.Attribute("briefcaseid") == briefcaseId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Where and how the entries of a briefcase are imported.
        /// </summary>
        private sealed class BriefcaseTarget
        {
            public RepositorySession Session;
            public string Volume;
            public string OnFolderConflict;
            public string OnDocumentConflict;
            public Dictionary<string, FieldDef> Fields;
            public Dictionary<string, TemplateDef> Templates;
            public HashSet<string> LeaveOut;
            public Dictionary<string, byte[]> Files;
            public Dictionary<string, TagDef> Tags;
            public Dictionary<string, LinkTypeDef> LinkTypes;
            public int Count;
            /// <summary>
            /// The entries imported by their ids in the briefcase, the shortcuts with their
            /// targets' ids and the links (LF:el) from the entries imported.
            /// </summary>
            public Dictionary<string, Entry> Imported = new Dictionary<string, Entry>();
            public Dictionary<Entry, string> Shortcuts = new Dictionary<Entry, string>();
            public List<KeyValuePair<Entry, XElement>> Links = new List<KeyValuePair<Entry, XElement>>();
        }

        /// <summary>
        /// Imports an entry, with what the briefcase holds of it: its creator (by name, else the
        /// importing user), content, versions, tags, links, signatures, records data and audit
        /// events, and what it holds.
        /// </summary>
        private void ImportBriefcaseEntry(XElement xml, Entry folder, BriefcaseTarget target)
        {
            XNamespace cr = Protocol.Cr;
            bool isFolder = xml.Name == cr + "folder";
            string pset = (string)xml.Attribute("pset") ?? "";
            List<XElement> values = xml.Elements(cr + "propvals").Elements(cr + "pv").ToList();
            if (target.LeaveOut.Contains("pset" + pset) || values.Any(v => target.LeaveOut.Contains("prop" + (string)v.Attribute("name"))))
            {
                return;
            }
            string name = (string)xml.Attribute("name");
            Repository.CheckName(name);
            Entry existing = folder.Child(name);
            Entry entry = null;
            if (existing != null)
            {
                string rule = isFolder ? target.OnFolderConflict : target.OnDocumentConflict;
                if (rule == "F")
                {
                    throw RepositoryError.NameConflict(name);
                }
                if (rule == "S")
                {
                    return;
                }
                if (isFolder && existing.IsFolder && rule == "M")
                {
                    entry = existing;
                }
                else if (rule == "O")
                {
                    repository.Delete(existing);
                }
                else
                {
                    name = Repository.FreeName(folder, name);
                }
            }
            if (entry == null)
            {
                entry = repository.NewEntry(folder, name, isFolder ? EntryKind.Folder : xml.Name == cr + "shortcut" ? EntryKind.Shortcut : EntryKind.Document, BriefcaseUser(xml, target));
                entry.Volume = string.IsNullOrEmpty(target.Volume) ? folder.Volume : target.Volume;
                // The document and its versions share page and annotation ids, as they did where
                // they were exported.
                Dictionary<string, long> ids = new Dictionary<string, long>();
                XElement versions = xml.Element(cr + "versions");
                if (versions != null)
                {
                    entry.Versions = versions.Elements(cr + "version").Select(v => new VersionRecord
                    {
                        Number = (int)v.Attribute("number"),
                        Comment = (string)v.Attribute("comment") ?? "",
                        Created = (DateTime)v.Attribute("created"),
                        Creator = BriefcaseUser(v, target),
                        Deleted = (string)v.Attribute("deleted") == "1",
                        Labels = v.Elements(cr + "label").Select(l => l.Value).ToList(),
                        Content = ReadBriefcaseContent(v.Element(cr + "doc"), entry.Snapshot(), target, ids),
                    }).ToList();
                }
                ReadBriefcaseContent(xml, entry, target, ids);
                foreach (XElement tag in xml.Elements(cr + "entrytags").Elements(cr + "ta").Where(t => target.Tags.ContainsKey((string)t.Attribute("id"))))
                {
                    entry.Tags[target.Tags[(string)tag.Attribute("id")].Id] = (string)tag.Attribute("description") ?? "";
                }
                target.Links.AddRange(xml.Elements(cr + "entrylinks").Elements(cr + "el").Select(l => new KeyValuePair<Entry, XElement>(entry, l)));
                Dictionary<string, int> signatureIds = new Dictionary<string, int>();
                foreach (XElement signature in xml.Elements(cr + "documentsignature"))
                {
                    signatures.Add(new DocumentSignatureRecord
                    {
                        Id = signatureIds[(string)signature.Element(cr + "id")] = nextSignatureId++,
                        Document = entry,
                        Version = (int)signature.Element(cr + "docversionnumber"),
                        SignerSid = (string)signature.Element(cr + "sid"),
                        Time = (DateTime)signature.Attribute("time"),
                        Targets = ((string)signature.Attribute("targets")).Split(',').Where(signatureIds.ContainsKey).Select(t => signatureIds[t]).ToList(),
                        Properties = signature.Elements().Where(e => SignatureProperties.Contains(e.Name.LocalName)).ToList(),
                    });
                }
                XElement records = xml.Element(cr + "rmdata");
                if (records != null)
                {
                    if (records.Attribute("code") != null)
                    {
                        entry.Kind = EntryKind.RecordSeries;
                        entry.Code = (string)records.Attribute("code");
                    }
                    RecordState state = RecordStateOf(entry);
                    state.TriggerDate = (DateTime?)records.Attribute("triggerdate");
                    state.CutoffDate = (DateTime?)records.Attribute("cutoffdate");
                    state.DispositionDate = (DateTime?)records.Attribute("dispositiondate");
                    state.Reviewer = (string)records.Attribute("reviewer") ?? "";
                    state.Props = records.Elements(cr + "prop").ToDictionary(p => (string)p.Attribute("name"), p => p.Value);
                    state.Events = new SortedDictionary<int, DateTime>(records.Elements(cr + "event").ToDictionary(e => (int)e.Attribute("id"), e => (DateTime)e));
                    state.Transfers = records.Elements(cr + "transfer").ToDictionary(t => (int)t.Attribute("id"), t => (DateTime)t);
                }
                currentAuditLog.Records.AddRange(xml.Elements(cr + "auditevent").Select(a => new AuditRecord
                {
                    Id = nextAuditEventId++,
                    Type = (AuditEvent)(int)a.Attribute("type"),
                    Success = (string)a.Attribute("success") == "1",
                    Time = (DateTime)a.Attribute("time"),
                    SessionId = (int)a.Attribute("session"),
                    UserName = (string)a.Attribute("user"),
                    Sid = (string)a.Attribute("sid"),
                    EntryId = entry.Id,
                    Data = Convert.FromBase64String(a.Value),
                }).ToList());
                if (entry.Kind == EntryKind.Shortcut)
                {
                    target.Shortcuts[entry] = (string)xml.Attribute("linkto");
                }
                target.Count++;
                Notify(target.Session, "CREATE", entry);
            }
            target.Imported[(string)xml.Attribute("id") ?? ""] = entry;
            foreach (XElement child in xml.Elements(cr + "childentries").Elements().Where(IsBriefcaseEntry))
            {
                ImportBriefcaseEntry(child, entry, target);
            }
        }

        /// <summary>
        /// The user an entry's or version's creator attribute names, else the importing user.
        /// </summary>
        private User BriefcaseUser(XElement xml, BriefcaseTarget target)
        {
            User user;
            return repository.Users.TryGetValue((string)xml.Attribute("creator") ?? "", out user) ? user : target.Session.User;
        }

        /// <summary>
        /// Reads an entry's or version's content into it: comment, language, template, field
        /// values, electronic and alternate electronic documents and pages with their annotations
        /// (an attachment's file from its store id).
        /// </summary>
        private Entry ReadBriefcaseContent(XElement xml, Entry entry, BriefcaseTarget target, Dictionary<string, long> ids)
        {
            XNamespace cr = Protocol.Cr;
            entry.Comment = (string)xml.Attribute("comment") ?? "";
            entry.Language = (string)xml.Attribute("language") ?? "";
            TemplateDef template;
            if (target.Templates.TryGetValue((string)xml.Attribute("pset") ?? "", out template))
            {
                SetTemplate(entry, template);
            }
            foreach (IGrouping<string, XElement> field in xml.Elements(cr + "propvals").Elements(cr + "pv").GroupBy(v => (string)v.Attribute("name"), StringComparer.OrdinalIgnoreCase))
            {
                FieldDef def;
                if (target.Fields.TryGetValue(field.Key, out def) && def != null)
                {
                    entry.Fields[def.Name] = field.OrderBy(v => (int?)v.Attribute("pos") ?? 0).Select(v => v.Value).ToList();
                }
            }
            XElement edoc = xml.Element(cr + "edoc");
            byte[] data;
            if (edoc != null && target.Files.TryGetValue(BriefcaseFile.EdocPath((int)edoc.Attribute("storeid")), out data))
            {
                entry.Edoc = data;
                entry.EdocType = (string)edoc.Attribute("contenttype") ?? "";
                entry.Extension = (string)edoc.Attribute("ext") ?? "";
                entry.EdocModified = DateTime.UtcNow;
            }
            foreach (XElement alt in xml.Elements(cr + "altedocs").Elements(cr + "altedoc"))
            {
                entry.AltEdocs[(string)alt.Attribute("name")] = new AlternateEdocRecord
                {
                    Name = (string)alt.Attribute("name"),
                    MimeType = (string)alt.Attribute("contenttype") ?? "",
                    Content = target.Files.TryGetValue(BriefcaseFile.EdocPath((int)alt.Attribute("storeid")), out data) ? data : new byte[0],
                };
            }
            foreach (XElement pg in xml.Elements(cr + "pages").Elements(cr + "pg"))
            {
                Page page = new Page { Id = ImportedId(ids, "pg", pg, () => repository.NewPage().Id) };
                page.Flags = ((string)pg.Attribute("rotated") == "1" ? 2 : 0) | ((string)pg.Attribute("flipped") == "1" ? 1 : 0);
                page.Language = (string)pg.Attribute("language") ?? "";
                string store = BriefcaseFile.PagePath((int)pg.Attribute("storeid"));
                foreach (KeyValuePair<string, string> part in BriefcaseFile.PartExtensions)
                {
                    if (target.Files.TryGetValue(store + "." + part.Value, out data))
                    {
                        page.Parts[part.Key] = data;
                    }
                }
                foreach (XElement ann in pg.Elements(cr + "annotations").Elements(cr + "ann"))
                {
                    XElement stored = new XElement(ann);
                    stored.Elements(cr + "history").Remove();
                    stored.SetAttributeValue("id", null);
                    stored.SetAttributeValue("attach_storeid", null);
                    int? attachment = (int?)ann.Attribute("attach_storeid");
                    page.Annotations.Add(new PageAnnotation
                    {
                        Id = (int)ImportedId(ids, "ann", ann, () => repository.NextAnnotationId++),
                        Xml = stored,
                        Attachment = attachment != null && target.Files.TryGetValue(BriefcaseFile.EdocPath(attachment.Value), out data) ? data : null,
                        History = ann.Elements(cr + "history").Elements().ToList(),
                    });
                }
                entry.Pages.Add(page);
            }
            return entry;
        }

        /// <summary>
        /// The id here of a page or annotation by its id in the briefcase: the same for the same
        /// id within one document and its versions, else (and without an id) a new one.
        /// </summary>
        private static long ImportedId(Dictionary<string, long> ids, string kind, XElement xml, Func<long> next)
        {
            string key = kind + (string)xml.Attribute("id");
            long id;
            if (xml.Attribute("id") == null || !ids.TryGetValue(key, out id))
            {
                ids[key] = id = next();
            }
            return id;
        }
    }
}

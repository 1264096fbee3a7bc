// Stand-in for the repository server's briefcase requests (/+LF/briefcase). XLFBEXPORT answers
// a briefcase (BriefcaseFile) of the entries, search results and volumes' documents the body
// names, with their fields and templates, in the layout 008's import engine writes, signed with
// the server's own certificate (SigningCertificate, made at first use) once per thumbprint of it
// the body names; XLFBIMPORT takes a briefcase
// (whole, or in chunks ending with an empty one when X-LF-LongOperation is "T"); XLFBIMPQUERY
// lists its fields and templates with the ones of the same name proposed as matches; XLFBEXECUTE
// imports its entries (folders and documents; shortcuts, tags, links and annotations are not
// taken) into a folder as the body's mappings and conflict rules say. Each answers under a long
// operation (X-LF-OperationID) whose status /+LF/op/{id} serves.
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
    /// its fields and templates (prop.xml) and entries (toc.xml).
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
    }

    /// <summary>
    /// A briefcase being written: what the include flags let in, the fields and templates its
    /// entries use and its files, with the store ids given so far.
    /// </summary>
    internal sealed class BriefcaseExport
    {
        public Func<string, bool> Include;
        public List<FieldDef> Fields = new List<FieldDef>();
        public List<TemplateDef> Templates = new List<TemplateDef>();
        public List<KeyValuePair<string, byte[]>> Files = new List<KeyValuePair<string, byte[]>>();
        public int Edocs;
        public int Pages;
    }

    public sealed partial class RepositoryServer
    {
        private const int BriefcaseExportOperation = 7;
        private const int BriefcaseImportOperation = 8;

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

            BriefcaseExport export = new BriefcaseExport { Include = name => (string)body.Element(cr + name) != "F" };
            XElement toc = new XElement(cr + "toc", LfPrefix(), new XAttribute("version", "1.1"),
                sources.Select(s => BriefcaseEntry(s.Key, s.Value, export)).Where(e => e != null).ToList());
            XElement props = new XElement(cr + "props", LfPrefix(), new XAttribute("version", "1.0"),
                export.Fields.Select(PropXml),
                export.Templates.Select(t => new XElement(cr + "pset", new XAttribute("name", t.Name), new XAttribute("description", t.Description),
                    t.Fields.Select(f => new XElement(cr + "prop", f.Name)))));
            export.Files.Add(new KeyValuePair<string, byte[]>("prop.xml", Encoding.UTF8.GetBytes(props.ToString(SaveOptions.DisableFormatting))));
            export.Files.Add(new KeyValuePair<string, byte[]>("toc.xml", Encoding.UTF8.GetBytes(toc.ToString(SaveOptions.DisableFormatting))));
            XElement manifest = new XElement(cr + "manifest", LfPrefix(),
                new XElement(cr + "name", (string)body.Element(cr + "briefcasename") ?? ""),
                new XElement(cr + "version", (string)body.Element(cr + "exportversion") ?? ""),
                new XElement(cr + "description", (string)body.Element(cr + "commenttext") ?? ""),
                (string)body.Element(cr + "includesignature") == "T" || thumbprints.Count > 0 ? new XElement(cr + "LFSignedBriefcase") : null);
            byte[] briefcase = BriefcaseFile.Write(manifest, export.Files, body.Elements(cr + "passwd").Select(p => p.Value).ToList());
            foreach (string thumbprint in thumbprints)
            {
                briefcase = BriefcaseFile.Sign(briefcase, SigningCertificate, signingKey, (string)body.Element(cr + "comment") ?? "",
                    Convert.FromBase64String((string)body.Element(cr + "signatureimage") ?? ""), (string)body.Element(cr + "signatureimagemime") ?? "", Protocol.SidBytes(session.User.Sid));
            }

            VolumeOperation operation = new VolumeOperation { Owner = session, Type = BriefcaseExportOperation, Steps = toc.Descendants().Count(e => e.Name == cr + "folder" || e.Name == cr + "doc") };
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
        /// An entry (LF:folder or LF:doc) with its template, field values, electronic document
        /// and pages as far as the include flags let them in, their files added to the briefcase,
        /// and its children down to the depth; null for a document when documents are left out.
        /// </summary>
        private XElement BriefcaseEntry(Entry entry, int depth, BriefcaseExport export)
        {
            XNamespace cr = Protocol.Cr;
            if (!entry.IsFolder && !export.Include("includedocuments"))
            {
                return null;
            }
            XElement xml = new XElement(cr + (entry.IsFolder ? "folder" : "doc"), new XAttribute("name", entry.Name), new XAttribute("id", entry.Uuid),
                new XAttribute("comment", entry.Comment), new XAttribute("language", entry.Language), new XAttribute("pset", entry.Template == null ? "" : entry.Template.Name));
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
            if (!entry.IsFolder)
            {
                XElement pages = new XElement(cr + "pages");
                foreach (Page page in entry.Pages)
                {
                    int storeId = ++export.Pages;
                    // The low two bits of the page flags are the rotation: rotated and flipped.
                    pages.Add(new XElement(cr + "pg", new XAttribute("rotated", (page.Flags >> 1) & 1), new XAttribute("flipped", page.Flags & 1),
                        new XAttribute("storeid", storeId), new XAttribute("id", storeId), new XAttribute("language", page.Language)));
                    foreach (KeyValuePair<string, byte[]> part in page.Parts)
                    {
                        if (part.Key == "img" ? export.Include("includeimages") : part.Key == "txt" || part.Key == "loc" ? export.Include("includetext") : true)
                        {
                            export.Files.Add(new KeyValuePair<string, byte[]>(BriefcaseFile.PagePath(storeId) + "." + BriefcaseFile.PartExtensions[part.Key], part.Value));
                        }
                    }
                }
                xml.Add(pages);
            }
            if (depth != 0 && entry.IsFolder)
            {
                xml.Add(new XElement(cr + "childentries", entry.Children.Select(c => BriefcaseEntry(c, depth - 1, export)).Where(c => c != null).ToList()));
            }
            return xml;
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
            return xml.Name == Protocol.Cr + "folder" || xml.Name == Protocol.Cr + "doc";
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
            };
            foreach (XElement entry in import.Toc.Elements().Where(IsBriefcaseEntry))
            {
                ImportBriefcaseEntry(entry, folder, target);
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
            public int Count;
        }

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
                entry = repository.NewEntry(folder, name, isFolder ? EntryKind.Folder : EntryKind.Document, target.Session.User);
                entry.Volume = string.IsNullOrEmpty(target.Volume) ? folder.Volume : target.Volume;
                entry.Comment = (string)xml.Attribute("comment") ?? "";
                entry.Language = (string)xml.Attribute("language") ?? "";
                TemplateDef template;
                if (target.Templates.TryGetValue(pset, out template))
                {
                    SetTemplate(entry, template);
                }
                foreach (IGrouping<string, XElement> field in values.GroupBy(v => (string)v.Attribute("name"), StringComparer.OrdinalIgnoreCase))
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
                foreach (XElement pg in xml.Elements(cr + "pages").Elements(cr + "pg"))
                {
                    Page page = repository.NewPage();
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
                    entry.Pages.Add(page);
                }
                target.Count++;
                Notify(target.Session, "CREATE", entry);
            }
            foreach (XElement child in xml.Elements(cr + "childentries").Elements().Where(IsBriefcaseEntry))
            {
                ImportBriefcaseEntry(child, entry, target);
            }
        }
    }
}

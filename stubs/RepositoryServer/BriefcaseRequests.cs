// Stand-in for the repository server's briefcase requests (/+LF/briefcase). XLFBEXPORT answers
// a briefcase (BriefcaseFile) of the entries and search results the body names, with their
// fields and templates; XLFBIMPORT takes a briefcase (whole, or in chunks ending with an empty one
// when X-LF-LongOperation is "T"); XLFBIMPQUERY lists its fields and templates with the ones of
// the same name proposed as matches; XLFBEXECUTE imports its entries into a folder as the body's
// mappings and conflict rules say. Each answers under a long operation (X-LF-OperationID) whose
// status /+LF/op/{id} serves.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    /// <summary>
    /// A briefcase being imported: the bytes received so far and, once complete, its files.
    /// </summary>
    internal sealed class BriefcaseImport
    {
        public VolumeOperation Operation;
        public MemoryStream Data = new MemoryStream();
        public string Password;
        public string Volume;
        public Dictionary<string, XElement> Files;
    }

    public sealed partial class RepositoryServer
    {
        private const int BriefcaseExportOperation = 7;
        private const int BriefcaseImportOperation = 8;

        private readonly Dictionary<Guid, BriefcaseImport> briefcaseImports = new Dictionary<Guid, BriefcaseImport>();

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
            if (body.Elements(cr + "thumbprint").Any() || body.Descendants(cr + "volume").Any())
            {
                throw new RepositoryError(501, ErrorCode.UnrecognizedOperation, "Server signatures and volume sources are not served by this stand-in.");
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

            Func<string, bool> include = name => (string)body.Element(cr + name) != "F";
            Dictionary<FieldDef, int> fields = new Dictionary<FieldDef, int>();
            Dictionary<TemplateDef, int> templates = new Dictionary<TemplateDef, int>();
            List<XElement> entries = sources.Select(s => BriefcaseEntry(s.Key, s.Value, include, fields, templates)).Where(e => e != null).ToList();
            XElement content = new XElement(cr + "briefcase", LfPrefix(),
                fields.Select(f => BriefcaseField(f.Key, f.Value)),
                templates.Select(t => new XElement(cr + "pset", new XAttribute("briefcaseid", t.Value), new XAttribute("name", t.Key.Name), new XAttribute("descrip", t.Key.Description),
                    t.Key.Fields.Where(fields.ContainsKey).Select(f => new XElement(cr + "prop", new XAttribute("briefcaseid", fields[f]))))),
                entries);
            XElement manifest = new XElement(cr + "manifest", LfPrefix(),
                new XElement(cr + "name", (string)body.Element(cr + "briefcasename") ?? ""),
                new XElement(cr + "version", (string)body.Element(cr + "exportversion") ?? ""),
                new XElement(cr + "description", (string)body.Element(cr + "commenttext") ?? ""),
                (string)body.Element(cr + "includesignature") == "T" ? new XElement(cr + "LFSignedBriefcase") : null);
            byte[] briefcase = BriefcaseFile.Write(manifest, content, body.Elements(cr + "passwd").Select(p => p.Value).ToList());

            VolumeOperation operation = new VolumeOperation { Owner = session, Type = BriefcaseExportOperation, Steps = content.Descendants(cr + "entry").Count() };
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
        /// An entry with its template, field values, electronic document and pages as far as the
        /// include flags let them in, and its children down to the depth; null for a document
        /// when documents are left out.
        /// </summary>
        private XElement BriefcaseEntry(Entry entry, int depth, Func<string, bool> include, Dictionary<FieldDef, int> fields, Dictionary<TemplateDef, int> templates)
        {
            XNamespace cr = Protocol.Cr;
            if (!entry.IsFolder && !include("includedocuments"))
            {
                return null;
            }
            XElement xml = new XElement(cr + "entry", new XAttribute("type", entry.IsFolder ? "F" : "D"), new XAttribute("name", entry.Name),
                new XAttribute("comment", entry.Comment), new XAttribute("language", entry.Language), new XAttribute("extension", entry.Extension),
                new XAttribute("notindexable", entry.IsNotIndexable ? "T" : "F"));
            if (entry.Template != null)
            {
                if (!templates.ContainsKey(entry.Template))
                {
                    templates[entry.Template] = templates.Count + 1;
                }
                xml.Add(new XAttribute("pset", templates[entry.Template]));
            }
            foreach (KeyValuePair<string, List<string>> values in entry.Fields)
            {
                FieldDef field = repository.FindField(values.Key);
                if (field == null)
                {
                    continue;
                }
                if (!fields.ContainsKey(field))
                {
                    fields[field] = fields.Count + 1;
                }
                xml.Add(new XElement(cr + "field", new XAttribute("briefcaseid", fields[field]), values.Value.Select(v => new XElement(cr + "v", v))));
            }
            if (entry.Edoc != null && include("includeelecfiles"))
            {
                xml.Add(new XElement(cr + "edoc", new XAttribute("mime", entry.EdocType), Convert.ToBase64String(entry.Edoc)));
            }
            foreach (Page page in entry.Pages)
            {
                xml.Add(new XElement(cr + "page", new XAttribute("flags", page.Flags), new XAttribute("language", page.Language),
                    page.Parts.Where(p => p.Key == "img" ? include("includeimages") : p.Key == "txt" || p.Key == "loc" ? include("includetext") : true)
                        .Select(p => new XElement(cr + "part", new XAttribute("name", p.Key), Convert.ToBase64String(p.Value)))));
            }
            if (depth != 0)
            {
                xml.Add(entry.Children.Select(c => BriefcaseEntry(c, depth - 1, include, fields, templates)).Where(c => c != null));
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
                    if (!import.Files.ContainsKey("briefcase.xml"))
                    {
                        throw RepositoryError.BadRequest(ErrorCode.BadBriefcase, "The briefcase holds no entries file.");
                    }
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

        private static XElement BriefcaseContent(BriefcaseImport import)
        {
            if (import.Files == null)
            {
                throw new RepositoryError(409, ErrorCode.InvalidOperation, "The briefcase has not been received in full.");
            }
            return import.Files["briefcase.xml"];
        }

        /// <summary>
        /// The briefcase's fields and templates; one of the same name here is the default match.
        /// </summary>
        private Response BriefcaseImportQuery(BriefcaseImport import)
        {
            XNamespace cr = Protocol.Cr;
            XElement content = BriefcaseContent(import);
            XElement properties = new XElement(cr + "properties");
            foreach (XElement field in content.Elements(cr + "prop"))
            {
                XElement prop = new XElement(field);
                FieldDef existing = repository.FindField((string)field.Attribute("name"));
                if (existing != null)
                {
                    prop.Add(new XElement(cr + "defaultmapping", new XAttribute("action", "match"), new XAttribute("realid", existing.Id)));
                }
                properties.Add(prop);
            }
            XElement templates = new XElement(cr + "psets");
            foreach (XElement template in content.Elements(cr + "pset"))
            {
                TemplateDef existing = repository.FindTemplate((string)template.Attribute("name"));
                templates.Add(new XElement(cr + "pset", template.Attribute("briefcaseid"), template.Attribute("name"),
                    new XElement(cr + "properties", template.Elements(cr + "prop")),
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
            XElement content = BriefcaseContent(import);
            XElement body = ParseBody(request);
            string path = (string)body.Element(cr + "importpath") ?? "";
            Entry folder = repository.FindEntry(ParseInt(path.Substring(path.LastIndexOf('/') + 1), "folder id"));
            if (!folder.IsFolder)
            {
                throw new RepositoryError(409, ErrorCode.InvalidOperation, "The import goes into a folder.");
            }

            Dictionary<string, FieldDef> fields = new Dictionary<string, FieldDef>();
            HashSet<string> leaveOut = new HashSet<string>();
            foreach (XElement field in content.Elements(cr + "prop"))
            {
                string id = (string)field.Attribute("briefcaseid");
                XElement mapping = Mapping(body, "propmap", id);
                string action = mapping == null ? "followpropset" : (string)mapping.Attribute("action");
                string name = (string)field.Attribute("name");
                switch (action)
                {
                    case "match":
                        int realId = ParseInt((string)mapping.Attribute("realid"), "field id");
                        fields[id] = repository.FieldDefs.FirstOrDefault(f => f.Id == realId) ?? throw new RepositoryError(404, ErrorCode.FieldNotFound, "No field " + realId.ToString(CultureInfo.InvariantCulture));
                        break;
                    case "createprop":
                        name = CheckObjectName((string)mapping.Attribute("realname") ?? name);
                        if (repository.FindField(name) != null)
                        {
                            throw RepositoryError.NameConflict(name);
                        }
                        FieldDef created = repository.AddField(name);
                        ReadField(created, field);
                        fields[id] = created;
                        break;
                    case "followpropset":
                        fields[id] = repository.FindField(name);
                        break;
                    case "ignoredoc":
                        leaveOut.Add("prop" + id);
                        break;
                }
            }
            Dictionary<string, TemplateDef> templates = new Dictionary<string, TemplateDef>();
            foreach (XElement template in content.Elements(cr + "pset"))
            {
                string id = (string)template.Attribute("briefcaseid");
                XElement mapping = Mapping(body, "propsetmap", id);
                string action = mapping == null ? "createprop" : (string)mapping.Attribute("action");
                if (action == "match")
                {
                    int realId = ParseInt((string)mapping.Attribute("realid"), "template id");
                    templates[id] = repository.Templates.FirstOrDefault(t => t.Id == realId) ?? throw new RepositoryError(404, ErrorCode.TemplateNotFound, "No template " + realId.ToString(CultureInfo.InvariantCulture));
                }
                else if (action == "createprop")
                {
                    string name = CheckObjectName((string)mapping?.Attribute("realname") ?? (string)template.Attribute("name"));
                    if (repository.FindTemplate(name) != null)
                    {
                        throw RepositoryError.NameConflict(name);
                    }
                    TemplateDef created = repository.AddTemplate(name);
                    created.Description = (string)template.Attribute("descrip") ?? "";
                    created.Fields.AddRange(template.Elements(cr + "prop").Select(p => fields.ContainsKey((string)p.Attribute("briefcaseid")) ? fields[(string)p.Attribute("briefcaseid")] : null).Where(f => f != null).Distinct());
                    templates[id] = created;
                }
                else if (action == "ignoredoc")
                {
                    leaveOut.Add("pset" + id);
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
            };
            foreach (XElement entry in content.Elements(cr + "entry"))
            {
                ImportBriefcaseEntry(entry, folder, target);
            }
            import.Operation.Steps = target.Count;
            briefcaseImports.Remove(import.Operation.Id);
            return new Response(200);
        }

        private static XElement Mapping(XElement body, string map, string briefcaseId)
        {
            XElement maps = body.Element(Protocol.Cr + map);
            return maps == null ? null : maps.Elements(Protocol.Cr + "mapping").FirstOrDefault(m => (string)m.Attribute("briefcaseid") == briefcaseId);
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
            public int Count;
        }

        private void ImportBriefcaseEntry(XElement xml, Entry folder, BriefcaseTarget target)
        {
            XNamespace cr = Protocol.Cr;
            bool isFolder = (string)xml.Attribute("type") == "F";
            string pset = (string)xml.Attribute("pset");
            if (target.LeaveOut.Contains("pset" + pset) || xml.Elements(cr + "field").Any(f => target.LeaveOut.Contains("prop" + (string)f.Attribute("briefcaseid"))))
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
                entry.Extension = (string)xml.Attribute("extension") ?? "";
                entry.IsNotIndexable = (string)xml.Attribute("notindexable") == "T";
                TemplateDef template;
                if (pset != null && target.Templates.TryGetValue(pset, out template))
                {
                    SetTemplate(entry, template);
                }
                foreach (XElement field in xml.Elements(cr + "field"))
                {
                    FieldDef def;
                    if (target.Fields.TryGetValue((string)field.Attribute("briefcaseid"), out def) && def != null)
                    {
                        entry.Fields[def.Name] = field.Elements(cr + "v").Select(v => v.Value).ToList();
                    }
                }
                XElement edoc = xml.Element(cr + "edoc");
                if (edoc != null)
                {
                    entry.Edoc = Convert.FromBase64String(edoc.Value);
                    entry.EdocType = (string)edoc.Attribute("mime") ?? "";
                    entry.EdocModified = DateTime.UtcNow;
                }
                foreach (XElement pageXml in xml.Elements(cr + "page"))
                {
                    Page page = repository.NewPage();
                    page.Flags = ParseInt((string)pageXml.Attribute("flags") ?? "0", "page flags");
                    page.Language = (string)pageXml.Attribute("language") ?? "";
                    foreach (XElement part in pageXml.Elements(cr + "part"))
                    {
                        page.Parts[(string)part.Attribute("name")] = Convert.FromBase64String(part.Value);
                    }
                    entry.Pages.Add(page);
                }
                target.Count++;
                Notify(target.Session, "CREATE", entry);
            }
            foreach (XElement child in xml.Elements(cr + "entry"))
            {
                ImportBriefcaseEntry(child, entry, target);
            }
        }
    }
}

// Stand-in for the repository server's field and template requests: field definitions under
// /+LF/prop (by name in the path or ?id=), templates under /+LF/pset, created with PUT (Overwrite
// F), changed with PUT (Overwrite T), read with GET and removed with DELETE, merged with
// XLFPROPMERGE, and read as they were when a document version was made (?docid&version, also once
// changed or deleted); and the field values of an entry, read with PROPFIND (LF:lfprops) and
// written with PROPPATCH together with its template and a few properties, answered with a
// multistatus.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    public sealed partial class RepositoryServer
    {
        private static readonly XNamespace Cr = Protocol.Cr;
        private static readonly XNamespace Dav = Protocol.Dav;

        /// <summary>
        /// Field definitions as they were before each change, with the time of the change; a
        /// definition with no name marks the field's creation.
        /// </summary>
        private readonly List<KeyValuePair<DateTime, FieldDef>> fieldHistory = new List<KeyValuePair<DateTime, FieldDef>>();

        private Response FieldRequest(Request request, List<string> rest)
        {
            if (rest.Count == 0 && request.QueryValue("id") == null)
            {
                if (request.Method != "GET")
                {
                    throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on the field list");
                }
                string type = request.QueryValue("type");
                IEnumerable<FieldDef> fields = repository.FieldDefs;
                if (type == "assigned" || type == "unassigned")
                {
                    fields = fields.Where(f => TemplatesOf(f).Any() == (type == "assigned"));
                }
                return Xml(200, Collection(fields.Select(FieldXml)));
            }

            string name = rest.Count > 0 ? rest[0] : null;
            if (request.QueryValue("docid") != null)
            {
                return VersionFieldRequest(request, name);
            }
            if (request.Method == "XLFPROPMERGE")
            {
                return MergeFields(request, name);
            }
            FieldDef field = name != null ? repository.FindField(name) : repository.FieldDefs.FirstOrDefault(f => f.Id == ParseInt(request.QueryValue("id"), "field id"));
            if (request.Method == "PUT")
            {
                XElement xml = ParseBody(request);
                string newName = (string)xml.Attribute("name") ?? name;
                bool create = request.Header("Overwrite") == "F";
                if (create)
                {
                    if (field != null)
                    {
                        throw RepositoryError.NameConflict(name);
                    }
                    field = repository.AddField(CheckObjectName(newName));
                    KeepFieldDefinition(new FieldDef { Id = field.Id });
                }
                else if (field == null)
                {
                    throw new RepositoryError(404, ErrorCode.FieldNotFound, "No field " + name);
                }
                else if (!string.Equals(newName, field.Name, StringComparison.OrdinalIgnoreCase) && repository.FindField(newName) != null)
                {
                    throw RepositoryError.NameConflict(newName);
                }
                else
                {
                    KeepFieldDefinition(field);
                }
                field.Name = CheckObjectName(newName);
                ReadField(field, xml);
                return create ? new Response(201).With("X-LF-ID", field.Id.ToString(CultureInfo.InvariantCulture)) : new Response(200);
            }
            if (field == null)
            {
                throw new RepositoryError(404, ErrorCode.FieldNotFound, "No field " + (name ?? request.QueryValue("id")));
            }
            if (request.Method == "DELETE")
            {
                KeepFieldDefinition(field);
                repository.FieldDefs.Remove(field);
                foreach (TemplateDef template in repository.Templates)
                {
                    template.Fields.Remove(field);
                }
                foreach (Entry entry in repository.Entries.Values)
                {
                    entry.Fields.Remove(field.Name);
                }
                DropFormLogicRules();
                return new Response(204);
            }
            if (request.Method != "GET")
            {
                throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on a field");
            }
            switch (request.QueryValue("l"))
            {
                case "2":
                    return Xml(200, new XElement(Cr + "psets", LfPrefix(), TemplatesOf(field).Select(t => new XElement(Cr + "pset", t.Name))));
                case "3":
                    if (field.Type != "L")
                    {
                        throw new RepositoryError(404, ErrorCode.FieldNotFound, field.Name + " is not a list field.");
                    }
                    return Xml(200, new XElement(Cr + "list", LfPrefix(), field.ListItems.Select(i => new XElement(Cr + "listval", i))));
                default:
                    XElement xml = FieldXml(field);
                    xml.Add(LfPrefix());
                    return Xml(200, xml);
            }
        }

        private void KeepFieldDefinition(FieldDef field)
        {
            fieldHistory.Add(new KeyValuePair<DateTime, FieldDef>(DateTime.UtcNow, new FieldDef
            {
                Id = field.Id, Name = field.Name, Type = field.Type, Flags = field.Flags, Length = field.Length,
                Constraint = field.Constraint, ConstraintError = field.ConstraintError, Description = field.Description,
                Default = field.Default, Format = field.Format, Pattern = field.Pattern, Currency = field.Currency,
                ListItems = new List<string>(field.ListItems),
            }));
        }

        /// <summary>
        /// GET /+LF/prop/{name}?docid&amp;version: the definition the field of that name had when the
        /// version was made (each field's first definition kept after that time, else its current
        /// one), with LF:property_deleted telling whether the field is gone since. The version must
        /// hold a value of the field or have it in its template.
        /// </summary>
        private Response VersionFieldRequest(Request request, string name)
        {
            Entry entry = repository.FindEntry(ParseInt(request.QueryValue("docid"), "entry id"));
            VersionRecord version = FindVersion(entry, ParseInt(request.QueryValue("version"), "version"));
            FieldDef field = fieldHistory.Where(h => h.Key > version.Created).Select(h => h.Value).Concat(repository.FieldDefs)
                .GroupBy(f => f.Id).Select(g => g.First()).FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            Entry content = version.Content;
            if (field == null || !(content.Fields.ContainsKey(field.Name) || (content.Template != null && content.Template.Fields.Any(f => f.Id == field.Id))))
            {
                throw new RepositoryError(404, ErrorCode.FieldNotFound, "No field " + name + " in version " + version.Number.ToString(CultureInfo.InvariantCulture));
            }
            XElement xml = FieldXml(field);
            xml.Add(LfPrefix(), new XElement(Cr + "property_deleted", repository.FieldDefs.Any(f => f.Id == field.Id) ? "F" : "T"));
            return Xml(200, xml);
        }

        /// <summary>
        /// XLFPROPMERGE /+LF/prop/{name}: the fields of the body become one named in the path. The
        /// one of them already of that name is kept, else the first, which takes the name (with
        /// X-LF-Autorename T a free "name (n)" when another field has it); every entry's values of
        /// the others move to it and they go. An entry with differing values in more than one of
        /// them is a conflict (onpropmergeconflict): 0 makes the field multi-valued with all the
        /// values, 1 keeps the first field's, 2 fails the merge. With removefrompsets T the fields
        /// leave every template; else the kept one takes the place of the first of them a template
        /// holds. Answered with 204 and the kept field's id in X-LF-ID.
        /// </summary>
        private Response MergeFields(Request request, string name)
        {
            XElement body = ParseBody(request);
            List<FieldDef> sources = new List<FieldDef>();
            foreach (XElement prop in body.Elements("properties").Elements("prop"))
            {
                FieldDef source = repository.FindField((string)prop.Attribute("name"));
                if (source == null)
                {
                    throw new RepositoryError(404, ErrorCode.FieldNotFound, "No field " + (string)prop.Attribute("name"));
                }
                if (!sources.Contains(source))
                {
                    sources.Add(source);
                }
            }
            if (sources.Count < 2 || sources.Any(f => f.Type != sources[0].Type))
            {
                throw new RepositoryError(409, ErrorCode.InvalidOperation, "Two or more fields of one type are merged.");
            }
            string newName = CheckObjectName(name);
            FieldDef target = sources.FirstOrDefault(f => string.Equals(f.Name, newName, StringComparison.OrdinalIgnoreCase)) ?? sources[0];
            FieldDef holder = repository.FindField(newName);
            if (holder != null && !sources.Contains(holder))
            {
                if (request.Header("X-LF-Autorename") != "T")
                {
                    throw RepositoryError.NameConflict(newName);
                }
                for (int n = 2; repository.FindField(newName) != null; n++)
                {
                    newName = string.Format(CultureInfo.InvariantCulture, "{0} ({1})", name, n);
                }
            }

            string onConflict = (string)body.Element("onpropmergeconflict") ?? "2";
            bool multiValue = false;
            Dictionary<Entry, List<string>> merged = new Dictionary<Entry, List<string>>();
            foreach (Entry entry in repository.Entries.Values)
            {
                List<List<string>> found = sources.Where(f => entry.Fields.ContainsKey(f.Name)).Select(f => entry.Fields[f.Name]).ToList();
                if (found.Count == 0)
                {
                    continue;
                }
                List<string> values = found[0];
                if (found.Any(v => !v.SequenceEqual(values)))
                {
                    if (onConflict == "2")
                    {
                        throw new RepositoryError(409, ErrorCode.InvalidOperation, "\"" + entry.Name + "\" has values in more than one of the fields.");
                    }
                    if (onConflict == "0")
                    {
                        values = found.SelectMany(v => v).Distinct().ToList();
                        multiValue = true;
                    }
                }
                merged[entry] = values;
            }

            sources.ForEach(KeepFieldDefinition);
            foreach (KeyValuePair<Entry, List<string>> values in merged)
            {
                sources.ForEach(f => values.Key.Fields.Remove(f.Name));
                values.Key.Fields[newName] = values.Value;
            }
            foreach (TemplateDef template in repository.Templates)
            {
                int first = template.Fields.FindIndex(sources.Contains);
                template.Fields.RemoveAll(sources.Contains);
                if (first >= 0 && (string)body.Element("removefrompsets") != "T")
                {
                    template.Fields.Insert(first, target);
                }
            }
            repository.FieldDefs.RemoveAll(f => f != target && sources.Contains(f));
            target.Name = newName;
            target.Flags |= multiValue ? 1 : 0;
            target.ListItems = sources.SelectMany(f => f.ListItems).Distinct().ToList();
            DropFormLogicRules();
            return new Response(204).With("X-LF-ID", target.Id.ToString(CultureInfo.InvariantCulture));
        }

        private IEnumerable<TemplateDef> TemplatesOf(FieldDef field)
        {
            return repository.Templates.Where(t => t.Fields.Contains(field));
        }

        private XElement FieldXml(FieldDef field)
        {
            XElement xml = new XElement(Cr + "prop", new XAttribute("name", field.Name),
                new XElement(Cr + "id", field.Id),
                new XElement(Cr + "proptype", field.Type),
                new XElement(Cr + "propflags", field.Flags),
                new XElement(Cr + "condition", field.Constraint),
                new XElement(Cr + "descrip", field.Description),
                new XElement(Cr + "conditionerror", field.ConstraintError),
                new XElement(Cr + "maxlength", field.Length),
                new XElement(Cr + "def", field.Default),
                new XElement(Cr + "propformat", field.Format),
                new XElement(Cr + "proppattern", field.Pattern),
                new XElement(Cr + "currency", field.Currency));
            if (field.Type == "L")
            {
                xml.Add(new XElement(Cr + "list", field.ListItems.Select(i => new XElement(Cr + "listval", i))));
            }
            xml.Add(new XElement(Cr + "psetcount", TemplatesOf(field).Count()),
                new XElement(Cr + "entrycount", repository.Entries.Values.Count(e => e.Fields.ContainsKey(field.Name))));
            return xml;
        }

        /// <summary>
        /// Takes the properties an LF:prop body names; the ones left out keep their values.
        /// </summary>
        private static void ReadField(FieldDef field, XElement xml)
        {
            foreach (XElement element in xml.Elements().Where(e => e.Name.Namespace == Cr))
            {
                string value = element.Value;
                switch (element.Name.LocalName)
                {
                    case "proptype":
                        if (value.Length != 1 || "SLBDATNHI".IndexOf(value[0]) < 0)
                        {
                            throw RepositoryError.BadRequest(ErrorCode.BadFieldValue, "Unknown field type \"" + value + "\"");
                        }
                        field.Type = value;
                        break;
                    case "propflags": field.Flags = ParseInt(value, "field flags"); break;
                    case "condition": field.Constraint = value; break;
                    case "descrip": field.Description = value; break;
                    case "conditionerror": field.ConstraintError = value; break;
                    case "maxlength": field.Length = ParseInt(value, "field length"); break;
                    case "def": field.Default = value; break;
                    case "propformat": field.Format = ParseInt(value, "field format"); break;
                    case "proppattern": field.Pattern = value; break;
                    case "currency": field.Currency = value; break;
                    case "list": field.ListItems = element.Elements(Cr + "v").Select(v => v.Value).ToList(); break;
                }
            }
        }

        private Response TemplateRequest(Request request, List<string> rest)
        {
            if (rest.Count == 0 && request.QueryValue("id") == null)
            {
                if (request.Method != "GET")
                {
                    throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on the template list");
                }
                return Xml(200, Collection(repository.Templates.Select(TemplateXml)));
            }

            string name = rest.Count > 0 ? rest[0] : null;
            TemplateDef template = name != null ? repository.FindTemplate(name) : repository.Templates.FirstOrDefault(t => t.Id == ParseInt(request.QueryValue("id"), "template id"));
            if (request.Method == "PUT")
            {
                XElement xml = ParseBody(request);
                string newName = (string)xml.Attribute("name") ?? name;
                bool create = request.Header("Overwrite") == "F";
                if (create)
                {
                    if (template != null || repository.FindTemplate(newName) != null)
                    {
                        throw RepositoryError.NameConflict(newName);
                    }
                    template = new TemplateDef();
                }
                else if (template == null)
                {
                    throw new RepositoryError(404, ErrorCode.TemplateNotFound, "No template " + name);
                }
                else if (newName != null && !string.Equals(newName, template.Name, StringComparison.OrdinalIgnoreCase) && repository.FindTemplate(newName) != null)
                {
                    throw RepositoryError.NameConflict(newName);
                }
                List<FieldDef> fields = template.Fields;
                XElement properties = xml.Element(Cr + "properties");
                if (properties != null)
                {
                    fields = new List<FieldDef>();
                    foreach (XElement prop in properties.Elements(Cr + "prop"))
                    {
                        FieldDef field = repository.FindField((string)prop.Attribute("name"));
                        if (field == null)
                        {
                            throw new RepositoryError(404, ErrorCode.FieldNotFound, "No field " + (string)prop.Attribute("name"));
                        }
                        fields.Add(field);
                    }
                }
                if (create)
                {
                    template = repository.AddTemplate(CheckObjectName(newName));
                }
                template.Name = newName == null ? template.Name : CheckObjectName(newName);
                template.Fields = fields;
                DropFormLogicRules();
                if (xml.Attribute("descrip") != null)
                {
                    template.Description = (string)xml.Attribute("descrip");
                }
                if (xml.Attribute("color") != null)
                {
                    string color = (string)xml.Attribute("color");
                    template.Color = color.Length == 0 ? (int?)null : ParseInt(color, "color");
                }
                return create ? new Response(201).With("X-LF-ID", template.Id.ToString(CultureInfo.InvariantCulture)) : new Response(200);
            }
            if (template == null)
            {
                throw new RepositoryError(404, ErrorCode.TemplateNotFound, "No template " + (name ?? request.QueryValue("id")));
            }
            if (request.Method == "DELETE")
            {
                repository.Templates.Remove(template);
                foreach (Entry entry in repository.Entries.Values.Where(e => e.Template == template))
                {
                    SetTemplate(entry, null);
                }
                DropFormLogicRules();
                return new Response(204);
            }
            if (request.Method != "GET")
            {
                throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on a template");
            }
            XElement answer = TemplateXml(template);
            answer.Add(LfPrefix());
            return Xml(200, answer);
        }

        private XElement TemplateXml(TemplateDef template)
        {
            XElement xml = new XElement(Cr + "pset",
                new XAttribute("id", template.Id),
                new XAttribute("name", template.Name),
                new XAttribute("descrip", template.Description));
            if (template.Color.HasValue)
            {
                // Colors come in as decimal BGR values and go out in hex.
                xml.Add(new XAttribute("color", template.Color.Value.ToString("x", CultureInfo.InvariantCulture)));
            }
            xml.Add(new XElement(Cr + "entrycount", repository.Entries.Values.Count(e => e.Template == template)),
                new XElement(Cr + "accessmask", 0),
                new XElement(Cr + "properties", template.Fields.Select(f => new XElement(Cr + "prop", new XAttribute("name", f.Name)))));
            return xml;
        }

        private static string CheckObjectName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 63 || name.Trim() != name)
            {
                throw RepositoryError.BadRequest(ErrorCode.InvalidName, "Invalid name \"" + name + "\"");
            }
            return name;
        }

        private static XElement Collection(IEnumerable<XElement> items)
        {
            return new XElement(Cr + "col", LfPrefix(), items);
        }

        private static XAttribute LfPrefix()
        {
            return new XAttribute(XNamespace.Xmlns + "LF", Protocol.CrNamespace);
        }

        /// <summary>
        /// Assigns a template (null for none); values of the old template's fields that the new
        /// one lacks go with it.
        /// </summary>
        private static void SetTemplate(Entry entry, TemplateDef template)
        {
            if (entry.Template != null)
            {
                foreach (FieldDef field in entry.Template.Fields)
                {
                    if (template == null || !template.Fields.Contains(field))
                    {
                        entry.Fields.Remove(field.Name);
                    }
                }
            }
            entry.Template = template;
        }

        /// <summary>
        /// PROPFIND: the entry's template and field values (LF:lfprops). Values of fields outside
        /// the template come first, then LF:pset with the template's, then LF:psetex naming the
        /// template's fields.
        /// </summary>
        private Response FieldValues(Entry entry)
        {
            XElement props = new XElement(Cr + "lfprops");
            foreach (KeyValuePair<string, List<string>> value in entry.Fields)
            {
                if (entry.Template == null || !entry.Template.Fields.Any(f => string.Equals(f.Name, value.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    props.Add(FieldValueXml(value.Key, value.Value));
                }
            }
            if (entry.Template != null)
            {
                props.Add(new XElement(Cr + "pset", new XAttribute("name", entry.Template.Name),
                    entry.Template.Fields.Where(f => entry.Fields.ContainsKey(f.Name)).Select(f => FieldValueXml(f.Name, entry.Fields[f.Name]))));
                props.Add(new XElement(Cr + "psetex", entry.Template.Fields.Select(f => new XElement(Cr + "prop", new XAttribute("name", f.Name)))));
            }
            XElement answer = new XElement(Dav + "multistatus",
                new XAttribute(XNamespace.Xmlns + "D", Protocol.DavNamespace), LfPrefix(),
                new XElement(Dav + "response",
                    new XElement(Dav + "href", "/lf/+LF/entry/" + entry.Id.ToString(CultureInfo.InvariantCulture)),
                    new XElement(Dav + "propstat",
                        new XElement(Dav + "prop", props),
                        new XElement(Dav + "status", "HTTP/1.1 200 OK"))));
            return Xml(207, answer);
        }

        private XElement FieldValueXml(string name, List<string> values)
        {
            FieldDef field = repository.FindField(name);
            return new XElement(Cr + "prop", new XAttribute("name", field == null ? name : field.Name),
                new XElement(Cr + "proptype", field == null ? "S" : field.Type),
                values.Select(v => new XElement(Cr + "propval", v)));
        }

        /// <summary>
        /// PROPPATCH: sets the template, field values and properties of D:set and removes the
        /// field values of D:remove. Every property is checked first; if one is refused nothing is
        /// changed, and the multistatus names the refused ones with their LF:lferrorcode.
        /// </summary>
        private Response PropPatch(Request request, Entry entry)
        {
            XElement update = ParseBody(request);
            List<Action> changes = new List<Action>();
            List<XElement> results = new List<XElement>();
            bool failed = false;
            TemplateDef template = entry.Template;

            XElement set = update.Elements(Dav + "set").Elements(Dav + "prop").FirstOrDefault();
            List<XElement> setProps = set == null ? new List<XElement>() : set.Elements().ToList();
            // The template goes first, so the field values are checked against the new one.
            foreach (XElement prop in setProps.OrderBy(p => p.Name == Cr + "pset" ? 0 : 1))
            {
                int code = 0;
                string value = prop.Value;
                if (prop.Name == Cr + "pset")
                {
                    TemplateDef newTemplate = value.Length == 0 ? null : repository.FindTemplate(value);
                    if (value.Length > 0 && newTemplate == null)
                    {
                        code = ErrorCode.TemplateNotFound;
                    }
                    else
                    {
                        template = newTemplate;
                        changes.Add(() => SetTemplate(entry, newTemplate));
                    }
                }
                else if (prop.Name.Namespace == Protocol.Fields)
                {
                    FieldDef field = repository.FindField(XmlConvert.DecodeName(prop.Name.LocalName));
                    List<string> values = prop.Elements(Cr + "v").Any() ? prop.Elements(Cr + "v").Select(v => v.Value).ToList() : new List<string> { value };
                    code = field == null ? ErrorCode.FieldNotFound : FieldText.Check(field, values);
                    if (code == 0)
                    {
                        changes.Add(() => entry.Fields[field.Name] = values);
                    }
                }
                else if (prop.Name == Dav + "comment")
                {
                    changes.Add(() => entry.Comment = value);
                }
                else if (prop.Name == Cr + "language")
                {
                    changes.Add(() => entry.Language = value);
                }
                else if (prop.Name == Cr + "extension")
                {
                    changes.Add(() => entry.Extension = value);
                }
                else if (prop.Name == Cr + "edocmime")
                {
                    changes.Add(() => entry.EdocType = value);
                }
                else if (prop.Name == Cr + "isnotindexable")
                {
                    changes.Add(() => entry.IsNotIndexable = value == "T");
                }
                else if (prop.Name == Cr + "levelnum")
                {
                    int level;
                    code = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out level) && (level == 0 || classLevels.ContainsKey(level)) ? 0 : ErrorCode.OutOfRange;
                    changes.Add(() => entry.ClassLevel = level);
                }
                else if (prop.Name == Cr + "filterexpr")
                {
                    bool inherit = (string)prop.Attribute("inheritfilter") == "T";
                    changes.Add(() => { entry.FilterExpression = value; entry.InheritFilter = inherit; });
                }
                else if (prop.Name == Cr + "forcedvercontrol")
                {
                    changes.Add(() => entry.AutoVersionChildren = value == "T");
                }
                else if (prop.Name == Cr + "edoclastmod")
                {
                    DateTime time;
                    code = DateTime.TryParseExact(value, "r", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out time) ? 0 : ErrorCode.BadXml;
                    changes.Add(() => { entry.EdocModified = time; entry.EdocModifiedGiven = true; });
                }
                else if (prop.Name == Dav + "owner")
                {
                    // Checked as an owner saved alone is (SecurityRequests.cs).
                    RepositorySession session = CurrentSession(request);
                    Securable target = new Securable { Key = entry, Kind = "entry", Entry = entry, Url = entry.UrlPath };
                    Demand(session, target, EffectiveRights(TrusteeOf(session), target), Lf("write-owner"));
                    XElement href = prop.Element(Dav + "href");
                    changes.Add(() =>
                    {
                        AccessListOf(entry).OwnerSid = href == null ? null : SidOfHref(href.Value);
                        Audit(session, AuditEvent.ChangeEntryOwner, target.Url, entry: entry);
                    });
                }
                else
                {
                    code = ErrorCode.UnrecognizedOperation;
                }
                failed |= code != 0;
                results.Add(PropStat(prop.Name, code));
            }

            XElement remove = update.Elements(Dav + "remove").Elements(Dav + "prop").FirstOrDefault();
            foreach (XElement prop in remove == null ? Enumerable.Empty<XElement>() : remove.Elements())
            {
                string name = XmlConvert.DecodeName(prop.Name.LocalName);
                int code = prop.Name.Namespace == Protocol.Fields ? 0 : ErrorCode.UnrecognizedOperation;
                if (code == 0)
                {
                    changes.Add(() => entry.Fields.Remove(name));
                }
                failed |= code != 0;
                results.Add(PropStat(prop.Name, code));
            }

            if (!failed)
            {
                foreach (Action change in changes)
                {
                    change();
                }
                entry.Touch();
                Notify(CurrentSession(request), "RELEASE", entry, activityMask: FieldActivities(setProps, remove));
            }
            XElement answer = new XElement(Dav + "multistatus",
                new XAttribute(XNamespace.Xmlns + "D", Protocol.DavNamespace), LfPrefix(),
                new XAttribute(XNamespace.Xmlns + "F", Protocol.FieldNamespace),
                new XElement(Dav + "response",
                    new XElement(Dav + "href", "/lf/+LF/entry/" + entry.Id.ToString(CultureInfo.InvariantCulture)),
                    results.Select(r => failed && r.Element(Cr + "lferrorcode") == null ? Failed(r) : r)));
            return Xml(207, answer);
        }

        private static XElement PropStat(XName name, int code)
        {
            XElement propstat = new XElement(Dav + "propstat",
                new XElement(Dav + "prop", new XElement(name)),
                new XElement(Dav + "status", code == 0 ? "HTTP/1.1 200 OK" : "HTTP/1.1 409 Conflict"));
            if (code != 0)
            {
                propstat.Add(new XElement(Cr + "lferrorcode", code));
            }
            return propstat;
        }

        /// <summary>
        /// A property that was fine but not set because another one was refused.
        /// </summary>
        private static XElement Failed(XElement propstat)
        {
            propstat.Element(Dav + "status").Value = "HTTP/1.1 424 Failed Dependency";
            return propstat;
        }
    }

    /// <summary>
    /// Field values travel as the client's texts: strings with control characters and '\'
    /// escaped as "\hh", dates in RFC 1123 form, numbers in the invariant culture, binary data in
    /// base 64.
    /// </summary>
    internal static class FieldText
    {
        private static readonly Regex Escape = new Regex(@"\\([0-9a-fA-F]{2})");

        public static string Unescape(string text)
        {
            return Escape.Replace(text, m => ((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToString());
        }

        /// <summary>
        /// The value of a text in the field's type (a time as a UTC time of 1 Jan 2000).
        /// </summary>
        public static bool TryParse(FieldDef field, string text, out object value)
        {
            value = null;
            CultureInfo invariant = CultureInfo.InvariantCulture;
            try
            {
                switch (field.Type)
                {
                    case "N":
                        value = decimal.Parse(text, NumberStyles.Float, invariant);
                        break;
                    case "H":
                        value = (int)ushort.Parse(text, invariant);
                        break;
                    case "I":
                        value = long.Parse(text, invariant);
                        break;
                    case "D":
                    case "A":
                        value = DateTime.Parse(text, invariant, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                        break;
                    case "T":
                        value = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc) + TimeSpan.Parse(text, invariant);
                        break;
                    case "B":
                        value = Convert.FromBase64String(text);
                        break;
                    default:
                        value = Unescape(text);
                        break;
                }
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// 0 when the values suit the field, else the error number to refuse them with.
        /// </summary>
        public static int Check(FieldDef field, List<string> values)
        {
            if (values.Count > 1 && !field.IsMultiValue)
            {
                return ErrorCode.BadFieldValue;
            }
            foreach (string text in values)
            {
                object value;
                // Values holding tokens are substituted by the client's own rules; they pass.
                if (text.IndexOfAny(new[] { '%', '$' }) >= 0)
                {
                    continue;
                }
                if (!TryParse(field, text, out value))
                {
                    return ErrorCode.BadFieldValue;
                }
                string str = value as string;
                if (str != null && field.Length > 0 && str.Length > field.Length)
                {
                    return ErrorCode.BadFieldValue;
                }
                if (field.Type == "L" && field.ListItems.Count > 0 && str != null && str.Length > 0 && !field.ListItems.Contains(str))
                {
                    return ErrorCode.BadFieldValue;
                }
            }
            return 0;
        }
    }
}

// Stand-in for the repository server's version control of documents: VERSION-CONTROL,
// CHECKOUT, CHECKIN and UNCHECKOUT on an entry (a check-in keeps the document's content as a new
// version, answered in Location), /+LF/version/{id}/{n} for one version (its electronic
// document, pages and fields; PROPFIND of LF:docversion, also asked on the entry by a Label
// header; LABEL; UPDATE of its comment or, with no body, a revert to it; DELETE; COPY to a new
// document and XCOPYPAGE of its pages into a document), PROPFIND of the version-set at
// /+LF/history/{id}, the differences of two versions at /+LF/versiondiff/{id}, and version
// groups: ?vgroupid= on an entry and /+LF/vergroup?id=. Signing a version is in
// SignatureRequests.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    public sealed partial class RepositoryServer
    {
        private Response VersionControl(Request request, Entry entry, RepositorySession session)
        {
            Document(entry);
            if (request.Method == "VERSION-CONTROL")
            {
                if (entry.Versions == null)
                {
                    entry.Versions = new List<VersionRecord>();
                    AddVersion(entry, session);
                }
                return VersionLocation(entry);
            }
            if (entry.Versions == null)
            {
                throw new RepositoryError(409, ErrorCode.NotVersioned, "\"" + entry.Name + "\" is not under version control.");
            }
            if (request.Method == "CHECKOUT")
            {
                if (entry.CheckedOutBy != null)
                {
                    throw new RepositoryError(409, ErrorCode.AlreadyCheckedOut, "\"" + entry.Name + "\" is already checked out.");
                }
                entry.CheckedOutBy = session.User;
                return new Response(200);
            }
            if (entry.CheckedOutBy == null)
            {
                throw new RepositoryError(409, ErrorCode.NotCheckedOut, "\"" + entry.Name + "\" is not checked out.");
            }
            if (request.Method == "CHECKIN")
            {
                AddVersion(entry, session);
                XElement body = request.Body.Length == 0 ? null : ParseBody(request);
                if (body == null || (string)body.Element(Dav + "keep-checked-out") != "1")
                {
                    entry.CheckedOutBy = null;
                }
                return VersionLocation(entry);
            }
            // UNCHECKOUT drops the changes made since the last version.
            entry.TakeContent(entry.Versions.Last().Content);
            ContentChanged(entry);
            entry.CheckedOutBy = null;
            return new Response(200);
        }

        private static void AddVersion(Entry entry, RepositorySession session)
        {
            entry.Versions.Add(new VersionRecord
            {
                Number = entry.Versions.Count + 1,
                Content = entry.Snapshot(),
                Created = DateTime.UtcNow,
                Creator = session.User,
            });
        }

        private static Response VersionLocation(Entry entry)
        {
            return new Response(200).With("Location", string.Format(CultureInfo.InvariantCulture, "/+LF/version/{0}/{1}", entry.Id, entry.Versions.Count));
        }

        private VersionRecord FindVersion(Entry entry, int number)
        {
            if (entry.Versions == null || number < 1 || number > entry.Versions.Count)
            {
                throw new RepositoryError(404, ErrorCode.VersionNotFound, "Version " + number.ToString(CultureInfo.InvariantCulture) + " of \"" + entry.Name + "\" not found");
            }
            return entry.Versions[number - 1];
        }

        /// <summary>
        /// /+LF/version/{id}/{n}: one version of a document.
        /// </summary>
        private Response VersionRequest(Request request, List<string> rest)
        {
            RepositorySession session = CurrentSession(request);
            if (rest.Count != 2)
            {
                throw RepositoryError.NotFound(request.Path);
            }
            Entry entry = repository.FindEntry(ParseInt(rest[0], "entry id"));
            VersionRecord version = FindVersion(entry, ParseInt(rest[1], "version"));
            if (request.Method == "PROPFIND" && request.QueryValue("altedoc") != null)
            {
                return AlternateEdocRequest(request, version.Content, session);
            }
            switch (request.Method)
            {
                case "COPY":
                    return CopyOrMove(request, version.Content, session, false);
                case "XCOPYPAGE":
                    return CopyOrMovePages(request, version.Content, session, false);
                case "GET":
                case "XREPORT":
                    return EntryRequest(request, session, version.Content, null);
                case "PROPFIND":
                    return request.Body.Length > 0 && ParseBody(request).Descendants(Cr + "docversion").Any()
                        ? DocumentVersionAnswer(entry, version)
                        : FieldValues(version.Content);
            }
            CheckLock(request, entry, session);
            XElement body = request.Body.Length == 0 ? null : ParseBody(request);
            switch (request.Method)
            {
                case "LABEL":
                    Label(entry, version, body);
                    return new Response(200);
                case "UPDATE":
                    if (body != null)
                    {
                        version.Comment = body.Value;
                    }
                    else
                    {
                        entry.TakeContent(version.Content);
                        ContentChanged(entry);
                        entry.CheckedOutBy = session.User;
                    }
                    return new Response(200);
                case "DELETE":
                    version.Deleted = true;
                    return new Response(200);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on a version");
        }

        /// <summary>
        /// The version a /+LF/version/{id}/{n} request names, or null for a request on another
        /// path.
        /// </summary>
        private VersionRecord AddressedVersion(Request request)
        {
            List<string> segments = request.Segments;
            if (segments.Count != 5 || segments[1] != "+LF" || segments[2] != "version")
            {
                return null;
            }
            return FindVersion(repository.FindEntry(ParseInt(segments[3], "entry id")), ParseInt(segments[4], "version"));
        }

        /// <summary>
        /// PROPFIND on a document with a Label header: the properties of the version holding the
        /// label.
        /// </summary>
        private static Response LabeledVersion(Request request, Entry entry)
        {
            string label = request.Header("Label");
            VersionRecord version = (Document(entry).Versions ?? new List<VersionRecord>()).FirstOrDefault(v => v.Labels.Contains(label));
            if (version == null)
            {
                throw new RepositoryError(404, ErrorCode.LabelNotFound, "Label \"" + label + "\" not found");
            }
            return DocumentVersionAnswer(entry, version);
        }

        /// <summary>
        /// GET /+LF/versiondiff/{id}?v1=&amp;v2=: how version v2 of a document differs from v1:
        /// pages (told apart by their ids) added, deleted and with a changed image or text, the
        /// electronic document and the alternate ones, the template, field values and annotations
        /// on the pages both hold. With ?pagenum= (a page of the current document) or
        /// ?pgid1=&amp;pgid2= (a page of each version) the same for one page.
        /// </summary>
        private Response VersionDifferenceRequest(Request request, List<string> rest)
        {
            CurrentSession(request);
            if (rest.Count != 1 || request.Method != "GET")
            {
                throw RepositoryError.NotFound(request.Path);
            }
            Entry entry = Document(repository.FindEntry(ParseInt(rest[0], "entry id")));
            Entry first = FindVersion(entry, ParseInt(request.QueryValue("v1"), "version")).Content;
            Entry second = FindVersion(entry, ParseInt(request.QueryValue("v2"), "version")).Content;
            if (request.QueryValue("pagenum") != null || request.QueryValue("pgid1") != null)
            {
                string id1 = request.QueryValue("pgid1"), id2 = request.QueryValue("pgid2");
                if (id1 == null)
                {
                    int number = ParseInt(request.QueryValue("pagenum"), "page number");
                    id1 = id2 = number < 1 || number > entry.Pages.Count ? null : entry.Pages[number - 1].Id.ToString(CultureInfo.InvariantCulture);
                }
                Page page1 = first.Pages.FirstOrDefault(p => p.Id.ToString(CultureInfo.InvariantCulture) == id1);
                Page page2 = second.Pages.FirstOrDefault(p => p.Id.ToString(CultureInfo.InvariantCulture) == id2);
                if (page1 == null || page2 == null)
                {
                    throw new RepositoryError(404, ErrorCode.PageNotFound, "No such page in both versions.");
                }
                int[] changes = AnnotationChanges(page1, page2);
                return Xml(200, new XElement(Cr + "pageversiondiff", LfPrefix(),
                    new XElement(Cr + "pg-img-changed", PartChanged(page1, page2, "img") ? "T" : "F"),
                    new XElement(Cr + "pg-txt-changed", PartChanged(page1, page2, "txt") ? "T" : "F"),
                    new XElement(Cr + "pg-anns-added", changes[0]),
                    new XElement(Cr + "pg-anns-deleted", changes[1]),
                    new XElement(Cr + "pg-anns-changed", changes[2])));
            }
            List<Page[]> kept = second.Pages.Select(p => new[] { first.Pages.FirstOrDefault(o => o.Id == p.Id), p }).Where(pair => pair[0] != null).ToList();
            List<int[]> annotationChanges = kept.Select(pair => AnnotationChanges(pair[0], pair[1])).ToList();
            List<string> fields1 = first.Fields.Keys.ToList(), fields2 = second.Fields.Keys.ToList();
            return Xml(200, new XElement(Cr + "docversiondiff", LfPrefix(),
                new XElement(Cr + "pages-added", second.Pages.Count - kept.Count),
                new XElement(Cr + "pages-del", first.Pages.Count - kept.Count),
                new XElement(Cr + "pages-img-changed", kept.Count(pair => PartChanged(pair[0], pair[1], "img"))),
                new XElement(Cr + "pages-txt-changed", kept.Count(pair => PartChanged(pair[0], pair[1], "txt"))),
                new XElement(Cr + "edoc-changed", first.EdocType != second.EdocType || !Same(first.Edoc, second.Edoc) ? "T" : "F"),
                new XElement(Cr + "altedoc-changed", AlternateEdocsChanged(first, second) ? "T" : "F"),
                new XElement(Cr + "fields-added", fields2.Count(f => !first.Fields.ContainsKey(f))),
                new XElement(Cr + "fields-del", fields1.Count(f => !second.Fields.ContainsKey(f))),
                new XElement(Cr + "fields-changed", fields1.Count(f => second.Fields.ContainsKey(f) && !first.Fields[f].SequenceEqual(second.Fields[f]))),
                new XElement(Cr + "template-changed", first.Template != second.Template ? "T" : "F"),
                new XElement(Cr + "anns-added", annotationChanges.Sum(c => c[0])),
                new XElement(Cr + "anns-deleted", annotationChanges.Sum(c => c[1])),
                new XElement(Cr + "anns-changed", annotationChanges.Sum(c => c[2]))));
        }

        private static bool Same(byte[] first, byte[] second)
        {
            return first == null || second == null ? first == second : first.SequenceEqual(second);
        }

        /// <summary>
        /// Whether an alternate electronic document was added, deleted or given other content or
        /// another MIME type from one version to another.
        /// </summary>
        private static bool AlternateEdocsChanged(Entry first, Entry second)
        {
            AlternateEdocRecord other;
            return first.AltEdocs.Count != second.AltEdocs.Count || first.AltEdocs.Values.Any(a => !second.AltEdocs.TryGetValue(a.Name, out other)
                || a.MimeType != other.MimeType || !Same(a.Content, other.Content));
        }

        private static bool PartChanged(Page first, Page second, string part)
        {
            byte[] data1, data2;
            first.Parts.TryGetValue(part, out data1);
            second.Parts.TryGetValue(part, out data2);
            return !Same(data1, data2);
        }

        /// <summary>
        /// The annotations added to, deleted from and changed on a page from one version to
        /// another, told apart by their ids.
        /// </summary>
        private static int[] AnnotationChanges(Page first, Page second)
        {
            Func<Page, PageAnnotation, PageAnnotation> match = (page, a) => page.Annotations.FirstOrDefault(o => o.Id == a.Id);
            return new[]
            {
                second.Annotations.Count(a => match(first, a) == null),
                first.Annotations.Count(a => match(second, a) == null),
                second.Annotations.Count(a => match(first, a) != null
                    && (!XNode.DeepEquals(match(first, a).Xml, a.Xml) || !Same(match(first, a).Attachment, a.Attachment))),
            };
        }

        /// <summary>
        /// A D:label body: add (a label no other version holds), set (moved from the version
        /// holding it) or remove (one label, or all when none is named).
        /// </summary>
        private static void Label(Entry entry, VersionRecord version, XElement body)
        {
            XElement operation = body == null ? null : body.Elements().FirstOrDefault();
            if (operation == null)
            {
                throw RepositoryError.BadRequest(ErrorCode.BadXml, "A LABEL request needs add, set or remove.");
            }
            string label = (string)operation.Element(Dav + "label-name");
            VersionRecord holder = label == null ? null : entry.Versions.FirstOrDefault(v => v.Labels.Contains(label));
            switch (operation.Name.LocalName)
            {
                case "add":
                    if (holder != null)
                    {
                        throw RepositoryError.NameConflict(label);
                    }
                    version.Labels.Add(label);
                    break;
                case "set":
                    if (holder != null)
                    {
                        holder.Labels.Remove(label);
                    }
                    version.Labels.Add(label);
                    break;
                case "remove":
                    if (label == null)
                    {
                        version.Labels.Clear();
                    }
                    else if (!version.Labels.Remove(label))
                    {
                        throw new RepositoryError(404, ErrorCode.LabelNotFound, "Label \"" + label + "\" not found");
                    }
                    break;
                default:
                    throw RepositoryError.BadRequest(ErrorCode.BadXml, "Unknown label operation " + operation.Name.LocalName);
            }
        }

        private static XElement DocumentVersionXml(VersionRecord version)
        {
            Entry content = version.Content;
            XElement xml = new XElement(Cr + "docversion",
                new XAttribute("docversionnumber", version.Number),
                new XAttribute("comment", version.Comment),
                new XAttribute("created", version.Created.ToString("r", CultureInfo.InvariantCulture)),
                new XAttribute("creatorname", version.Creator.Name),
                new XAttribute("sid", version.Creator.Sid),
                new XAttribute("edoc-size", content.Edoc == null ? 0 : content.Edoc.LongLength),
                new XAttribute("edocmime", content.EdocType),
                new XAttribute("extension", content.Extension),
                new XAttribute("version_deleted", version.Deleted ? "T" : "F"),
                new XElement(Dav + "label-name-set", version.Labels.Select(l => new XElement(Dav + "label-name", l))),
                new XElement(Cr + "pset", content.Template == null ? "" : content.Template.Name));
            if (content.Edoc != null)
            {
                xml.Add(new XAttribute("edoclastmod", content.EdocModified.ToString("r", CultureInfo.InvariantCulture)));
            }
            return xml;
        }

        private static Response DocumentVersionAnswer(Entry entry, VersionRecord version)
        {
            return MultiStatus(string.Format(CultureInfo.InvariantCulture, "/lf/+LF/version/{0}/{1}", entry.Id, version.Number), DocumentVersionXml(version));
        }

        /// <summary>
        /// A 207 answer with one response whose prop holds the given properties.
        /// </summary>
        private static Response MultiStatus(string href, params XElement[] properties)
        {
            return Xml(207, new XElement(Dav + "multistatus",
                new XAttribute(XNamespace.Xmlns + "D", Protocol.DavNamespace), LfPrefix(),
                new XElement(Dav + "response",
                    new XElement(Dav + "href", href),
                    new XElement(Dav + "propstat",
                        new XElement(Dav + "prop", properties),
                        new XElement(Dav + "status", "HTTP/1.1 200 OK")))));
        }

        /// <summary>
        /// PROPFIND /+LF/history/{id}: the document's versions as D:version-set.
        /// </summary>
        private Response HistoryRequest(Request request, List<string> rest)
        {
            CurrentSession(request);
            if (rest.Count != 1 || request.Method != "PROPFIND")
            {
                throw RepositoryError.NotFound(request.Path);
            }
            Entry entry = Document(repository.FindEntry(ParseInt(rest[0], "entry id")));
            IEnumerable<VersionRecord> versions = entry.Versions ?? Enumerable.Empty<VersionRecord>();
            return MultiStatus("/lf/+LF/history/" + entry.Id.ToString(CultureInfo.InvariantCulture),
                new XElement(Dav + "version-set", versions.Select(DocumentVersionXml)));
        }

        /// <summary>
        /// ?vgroupid= on an entry: GET its group, version and note; PUT it into a group (a new
        /// one for 0); DELETE it from its group.
        /// </summary>
        private Response VersionGroupEntryRequest(Request request, Entry entry)
        {
            Document(entry);
            switch (request.Method)
            {
                case "GET":
                    return Xml(200, new XElement(Cr + "docversion", LfPrefix(),
                        new XElement(Cr + "vgroupid", entry.GroupId),
                        new XElement(Cr + "docversionnumber", entry.GroupVersion),
                        new XElement(Cr + "notes", entry.GroupNote)));
                case "DELETE":
                    LeaveGroup(entry);
                    return new Response(200);
                case "PUT":
                    XElement body = ParseBody(request);
                    int group = ParseInt(request.QueryValue("vgroupid"), "version group");
                    int number = ParseInt((string)body.Element(Cr + "docversionnumber"), "version");
                    bool created = group == 0;
                    if (created)
                    {
                        group = repository.NextVersionGroupId++;
                    }
                    else if (!GroupMembers(group).Any())
                    {
                        throw new RepositoryError(404, ErrorCode.VersionGroupNotFound, "Version group " + group.ToString(CultureInfo.InvariantCulture) + " not found");
                    }
                    if (GroupMembers(group).Any(e => e != entry && e.GroupVersion == number))
                    {
                        throw new RepositoryError(409, ErrorCode.VersionGroupBadVersion, "Version " + number.ToString(CultureInfo.InvariantCulture) + " is taken in the group.");
                    }
                    entry.GroupId = group;
                    entry.GroupVersion = number;
                    entry.GroupNote = (string)body.Element(Cr + "notes") ?? "";
                    return Xml(created ? 201 : 200, new XElement(Cr + "versiongroup", LfPrefix(), new XAttribute("id", group)));
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on a version group entry");
        }

        private static void LeaveGroup(Entry entry)
        {
            entry.GroupId = 0;
            entry.GroupVersion = 0;
            entry.GroupNote = "";
        }

        private IEnumerable<Entry> GroupMembers(int group)
        {
            return repository.Entries.Values.Where(e => e.GroupId == group);
        }

        /// <summary>
        /// /+LF/vergroup?id=: GET lists the group's documents, DELETE dissolves it.
        /// </summary>
        private Response VersionGroupRequest(Request request)
        {
            CurrentSession(request);
            int group = ParseInt(request.QueryValue("id"), "version group");
            List<Entry> members = GroupMembers(group).ToList();
            if (members.Count == 0)
            {
                throw new RepositoryError(404, ErrorCode.VersionGroupNotFound, "Version group " + group.ToString(CultureInfo.InvariantCulture) + " not found");
            }
            if (request.Method == "DELETE")
            {
                members.ForEach(LeaveGroup);
                return new Response(200);
            }
            return Xml(200, new XElement(Cr + "versiongroup", LfPrefix(), new XAttribute("id", group),
                new XElement(Cr + "vergroupentries", members.Select(e => new XElement(Cr + "entry", new XAttribute("tocid", e.Id))))));
        }
    }
}

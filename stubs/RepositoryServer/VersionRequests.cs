// Stand-in for the repository server's version control of documents: VERSION-CONTROL,
// CHECKOUT, CHECKIN and UNCHECKOUT on an entry (a check-in keeps the document's content as a new
// version, answered in Location), /+LF/version/{id}/{n} for one version (its electronic
// document, pages and fields; PROPFIND of LF:docversion; LABEL; UPDATE of its comment or, with
// no body, a revert to it; DELETE), PROPFIND of the version-set at /+LF/history/{id}, and
// version groups: ?vgroupid= on an entry and /+LF/vergroup?id=.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    public sealed partial class RepositoryServer
    {
        private static Response VersionControl(Request request, Entry entry, RepositorySession session)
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
            entry.Touch();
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
                        entry.Touch();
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

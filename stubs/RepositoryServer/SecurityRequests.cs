// Stand-in for the repository server's access control: each entry, field, template, volume, tag,
// discussion and topic (and the default lists for new fields, templates, volumes, discussions and
// topics; a new discussion or topic starts with a copy of its default list) has an owner and an
// access control list of allow and deny entries for trustees. An entry also takes the inheritable
// entries of its folders unless it is protected. A trustee's effective rights are what the lists
// grant it and its groups, less what they deny; a holder of the privilege that manages the kind
// of object has all its rights (its ACL display rights are what the lists grant alone). Reading a
// list needs read-acl, changing it write-acl, changing the owner write-owner. This part answers
// PROPFIND of D:owner, D:acl and D:current-user-privilege-set, ACL, XCALCACCESS and PROPPATCH of
// D:owner on those objects, and /+LF/classlevel (the classification levels).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    internal sealed class AccessEntry
    {
        public string Sid;
        public bool Deny;
        public List<XName> Rights = new List<XName>();
        public bool ContainerInherit;
        public bool ObjectInherit;
        public bool InheritOnly;
        public bool NoPropagate;
    }

    internal sealed class AccessList
    {
        public string OwnerSid;
        public bool Protected;
        public List<AccessEntry> Entries = new List<AccessEntry>();
    }

    /// <summary>
    /// An object a request's security verb is aimed at.
    /// </summary>
    internal sealed class Securable
    {
        public object Key;
        public string Kind;
        public Entry Entry;
        public string Url;
    }

    internal sealed class ClassLevel
    {
        public string Name = "";
        public string Description = "";
    }

    public sealed partial class RepositoryServer
    {
        private static XName D(string name)
        {
            return Protocol.Dav + name;
        }

        private static XName Lf(string name)
        {
            return Protocol.Cr + name;
        }

        /// <summary>
        /// The rights of each kind of object, in the names the client writes them.
        /// </summary>
        private static readonly Dictionary<string, XName[]> KindRights = new Dictionary<string, XName[]>
        {
            { "entry", new[] { Lf("browse-access"), D("read"), D("write-content"), Lf("add-page"), Lf("rename"), Lf("remove-page"),
                Lf("freeze-entry"), Lf("annotate"), Lf("see-through-redactions"), Lf("see-annotations"), Lf("set-review-date"),
                D("write-properties"), Lf("create-folder"), Lf("create-document"), Lf("set-event-date"), Lf("close-folder"),
                Lf("delete"), D("read-acl"), D("write-acl"), Lf("write-owner") } },
            { "field", new[] { D("read"), D("write-content"), Lf("write-once"), Lf("modify"), Lf("delete"), D("read-acl"), D("write-acl"), Lf("write-owner") } },
            { "template", new[] { D("read"), Lf("modify"), Lf("delete"), D("read-acl"), D("write-acl"), Lf("write-owner") } },
            { "volume", new[] { D("read"), D("write-content"), Lf("append"), Lf("create-document"), Lf("delete"), D("read-acl"), D("write-acl"), Lf("write-owner") } },
            { "tag", new[] { Lf("export"), Lf("print") } },
            { "discussion", new[] { D("read"), Lf("add-topic"), Lf("moderate"), Lf("add-watch"), Lf("add-any-watch"), Lf("delete"),
                D("read-acl"), D("write-acl"), Lf("write-owner") } },
            { "topic", new[] { D("read"), Lf("add-comment"), Lf("edit-comment"), Lf("delete-comment"), Lf("add-attachment"), Lf("add-watch"),
                Lf("add-any-watch"), Lf("delete"), D("read-acl"), D("write-acl"), Lf("write-owner") } },
        };

        /// <summary>
        /// The privilege that gives all rights on each kind of object (entry access, metadata,
        /// volume and tag management).
        /// </summary>
        private static readonly Dictionary<string, uint> KindPrivilege = new Dictionary<string, uint>
        {
            { "entry", Privilege.EntryAccess }, { "field", Privilege.Metadata }, { "template", Privilege.Metadata },
            { "volume", Privilege.Volume }, { "tag", Privilege.Tag }, { "discussion", Privilege.Discussions }, { "topic", Privilege.Discussions },
        };

        private static readonly Dictionary<string, AuditEvent> KindAuditEvent = new Dictionary<string, AuditEvent>
        {
            { "entry", AuditEvent.WriteEntrySD }, { "field", AuditEvent.WriteFieldSD }, { "template", AuditEvent.WriteTemplateSD },
            { "volume", AuditEvent.WriteVolumeSD }, { "tag", AuditEvent.WriteSecDescTag },
        };

        private readonly Dictionary<object, AccessList> accessLists = new Dictionary<object, AccessList>();
        private readonly SortedDictionary<int, ClassLevel> classLevels = new SortedDictionary<int, ClassLevel>();

        private AccessList AccessListOf(object key)
        {
            AccessList list;
            if (!accessLists.TryGetValue(key, out list))
            {
                list = new AccessList();
                Entry entry = key as Entry;
                if (entry != null && entry.Creator != null)
                {
                    list.OwnerSid = entry.Creator.Sid;
                }
                accessLists[key] = list;
            }
            return list;
        }

        /// <summary>
        /// The security request a request is, or null: the verbs ACL and XCALCACCESS, PROPFIND
        /// of owner, acl or the current user's rights, PROPPATCH of the owner.
        /// </summary>
        private Response SecurityRequest(Request request)
        {
            XElement body = null;
            if (request.Method == "PROPFIND" || request.Method == "PROPPATCH")
            {
                body = request.Body.Length == 0 ? null : ParseBody(request);
                XElement prop = body == null ? null : body.Descendants(D("prop")).FirstOrDefault();
                // An entry's owner saved along with other properties is set with them (FieldRequests.cs).
                if (prop == null || !prop.Elements().Any(p => p.Name == D("owner") || p.Name == D("acl") || p.Name == D("current-user-privilege-set"))
                    || (request.Method == "PROPPATCH" && body.Descendants(D("prop")).Elements().Any(p => p.Name != D("owner"))))
                {
                    return null;
                }
            }
            else if (request.Method != "ACL" && request.Method != "XCALCACCESS")
            {
                return null;
            }
            RepositorySession session = CurrentSession(request);
            Securable target = SecurableOf(request);
            if (target == null)
            {
                return null;
            }
            AccessList list = AccessListOf(target.Key);
            HashSet<XName> rights = EffectiveRights(TrusteeOf(session), target);
            switch (request.Method)
            {
                case "PROPFIND":
                    XElement props = new XElement(D("prop"));
                    foreach (XElement asked in body.Descendants(D("prop")).First().Elements())
                    {
                        if (asked.Name == D("owner"))
                        {
                            props.Add(new XElement(D("owner"), list.OwnerSid == null ? null : new XElement(D("href"), TrusteeBase(request) + "/sid/" + list.OwnerSid)));
                        }
                        else if (asked.Name == D("acl"))
                        {
                            Demand(session, target, rights, D("read-acl"));
                            props.Add(new XElement(D("acl"), AccessEntriesOf(target).Select(a => AccessEntryXml(request, a.Key, a.Value))));
                        }
                        else if (asked.Name == D("current-user-privilege-set"))
                        {
                            props.Add(RightsXml(D("current-user-privilege-set"), rights));
                        }
                    }
                    return MultiStatus(target, props);
                case "XCALCACCESS":
                    // The trustee is named by its name or SID; X-LF-AclDisplayRightsOnly asks for
                    // what the lists grant it, leaving its privileges aside.
                    Trustee other = AccountOfSid(request.Header("X-LF-Trustee"), false);
                    return MultiStatus(target, new XElement(D("prop"), RightsXml(Lf("user-privilege-set"),
                        EffectiveRights(other, target, request.Header("X-LF-AclDisplayRightsOnly") == "T"))));
                case "ACL":
                    Demand(session, target, rights, D("write-acl"));
                    XElement acl = ParseBody(request);
                    list.Entries = acl.Elements(D("ace")).Select(ParseAccessEntry).ToList();
                    XElement inherits = acl.Element(Lf("inherits-rights"));
                    if (inherits != null)
                    {
                        list.Protected = inherits.Value == "0";
                    }
                    AuditEvent written;
                    if (KindAuditEvent.TryGetValue(target.Kind, out written))
                    {
                        Audit(session, written, target.Url, entry: target.Entry);
                    }
                    return new Response(200);
                default:
                    Demand(session, target, rights, Lf("write-owner"));
                    XElement href = body.Descendants(D("owner")).Elements(D("href")).FirstOrDefault();
                    list.OwnerSid = href == null ? null : SidOfHref(href.Value);
                    Audit(session, AuditEvent.ChangeEntryOwner, target.Url, entry: target.Entry);
                    return MultiStatus(target, new XElement(D("prop"), new XElement(D("owner"))));
            }
        }

        /// <summary>
        /// The object a security request names: an entry by path or id, a field, template, volume
        /// or tag by name or ?id= ("default" for the list new ones take), a discussion or topic by
        /// id or "default"; null for other areas.
        /// </summary>
        private Securable SecurableOf(Request request)
        {
            List<string> segments = request.Segments;
            if (segments.Count < 2 || segments[1] != "+LF")
            {
                List<string> names = segments.Skip(1).Select(s => s.Replace('\\', '/')).ToList();
                Entry entry = Existing(repository.FindPath(names), names);
                return new Securable { Key = entry, Kind = "entry", Entry = entry, Url = entry.UrlPath };
            }
            string area = segments.Count > 2 ? segments[2] : "";
            List<string> rest = segments.Skip(3).ToList();
            string id = request.QueryValue("id");
            string name = rest.Count > 0 ? rest[0] : null;
            switch (area)
            {
                case "entry":
                    Entry entry = EntryById(request, rest);
                    return new Securable { Key = entry, Kind = "entry", Entry = entry, Url = entry.UrlPath };
                case "prop":
                    object field = id == "default" ? "prop:default" : (object)(name != null ? repository.FindField(name)
                        : repository.FieldDefs.FirstOrDefault(f => f.Id.ToString(CultureInfo.InvariantCulture) == id));
                    return new Securable { Key = field ?? ThrowNotFound(ErrorCode.FieldNotFound), Kind = "field", Url = "/+LF/prop/" + (name ?? id) };
                case "pset":
                    object template = id == "default" ? "pset:default" : (object)(name != null ? repository.FindTemplate(name)
                        : repository.Templates.FirstOrDefault(t => t.Id.ToString(CultureInfo.InvariantCulture) == id));
                    return new Securable { Key = template ?? ThrowNotFound(ErrorCode.TemplateNotFound), Kind = "template", Url = "/+LF/pset/" + (name ?? id) };
                case "vol":
                    object volume = id == "default" ? "vol:default" : (object)volumes.FirstOrDefault(v => name != null
                        ? string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase) : v.Id.ToString(CultureInfo.InvariantCulture) == id);
                    return new Securable { Key = volume ?? ThrowNotFound(ErrorCode.VolumeNotFound), Kind = "volume", Url = "/+LF/vol/" + (name ?? id) };
                case "tag":
                    TagDef tag = repository.Tags.FirstOrDefault(t => name != null
                        ? string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase) : t.Id.ToString(CultureInfo.InvariantCulture) == id);
                    return new Securable { Key = (object)tag ?? ThrowNotFound(ErrorCode.EntryNotFound), Kind = "tag", Url = "/+LF/tag/" + (name ?? id) };
                case "discussion":
                case "topic":
                    object item = name == "default" ? area + ":default" : (object)FindDiscussionItem(area, name ?? "");
                    return new Securable { Key = item, Kind = area, Url = "/+LF/" + area + "/" + name };
            }
            return null;
        }

        private static string ThrowNotFound(int code)
        {
            throw new RepositoryError(404, code, "Not found");
        }

        /// <summary>
        /// The access entries that apply to an object, each with the URL of the object it is
        /// inherited from (null for its own): its own, then those its folders pass down.
        /// </summary>
        private List<KeyValuePair<string, AccessEntry>> AccessEntriesOf(Securable target)
        {
            List<KeyValuePair<string, AccessEntry>> all = AccessListOf(target.Key).Entries
                .Select(a => new KeyValuePair<string, AccessEntry>(null, a)).ToList();
            Entry entry = target.Entry;
            int distance = 0;
            for (Entry e = entry; e != null && e.Parent != null && !AccessListOf(e).Protected; e = e.Parent)
            {
                distance++;
                foreach (AccessEntry inherited in AccessListOf(e.Parent).Entries)
                {
                    if ((entry.IsFolder ? inherited.ContainerInherit : inherited.ObjectInherit) && (distance == 1 || !inherited.NoPropagate))
                    {
                        all.Add(new KeyValuePair<string, AccessEntry>(e.Parent.UrlPath, inherited));
                    }
                }
            }
            return all;
        }

        /// <summary>
        /// A trustee's rights on an object; with aclOnly those its lists grant, without the
        /// privilege that manages the kind of object.
        /// </summary>
        private HashSet<XName> EffectiveRights(Trustee trustee, Securable target, bool aclOnly = false)
        {
            if (!aclOnly && (trustee.Privileges & KindPrivilege[target.Kind]) != 0)
            {
                return new HashSet<XName>(KindRights[target.Kind]);
            }
            HashSet<string> sids = new HashSet<string>(WithGroups(trustee).Select(t => t.Sid));
            List<AccessEntry> applying = AccessEntriesOf(target)
                .Where(a => sids.Contains(a.Value.Sid) && (a.Key != null || !a.Value.InheritOnly)).Select(a => a.Value).ToList();
            HashSet<XName> rights = new HashSet<XName>(applying.Where(a => !a.Deny).SelectMany(a => a.Rights));
            rights.ExceptWith(applying.Where(a => a.Deny).SelectMany(a => a.Rights));
            return rights;
        }

        /// <summary>
        /// Refuses a request without the right; a kind of object that has no such right (a tag)
        /// needs the privilege that manages it instead.
        /// </summary>
        private void Demand(RepositorySession session, Securable target, HashSet<XName> rights, XName right)
        {
            if (!KindRights[target.Kind].Contains(right))
            {
                RequirePrivilege(session, KindPrivilege[target.Kind]);
            }
            else if (!rights.Contains(right))
            {
                throw new RepositoryError(403, ErrorCode.AccessDenied, "Access denied.");
            }
        }

        private static XElement RightsXml(XName name, IEnumerable<XName> rights)
        {
            return new XElement(name, rights.Select(r => new XElement(D("privilege"), new XElement(r))));
        }

        private static Response MultiStatus(Securable target, XElement props)
        {
            return Xml(207, new XElement(D("multistatus"), new XAttribute(XNamespace.Xmlns + "D", Protocol.DavNamespace), LfPrefix(),
                new XElement(D("response"),
                    new XElement(D("href"), target.Url),
                    new XElement(D("propstat"), props, new XElement(D("status"), "HTTP/1.1 200 OK")))));
        }

        /// <summary>
        /// The base of the hrefs naming trustees: http://host/lf.
        /// </summary>
        private static string TrusteeBase(Request request)
        {
            return "http://" + (request.Header("Host") ?? "localhost") + "/lf";
        }

        private static string SidOfHref(string href)
        {
            int at = href.LastIndexOf("/sid/", StringComparison.Ordinal);
            if (at < 0)
            {
                throw RepositoryError.BadRequest(ErrorCode.BadXml, "A principal is named by its SID.");
            }
            return Uri.UnescapeDataString(href.Substring(at + 5));
        }

        private static AccessEntry ParseAccessEntry(XElement ace)
        {
            AccessEntry entry = new AccessEntry { Sid = SidOfHref((string)ace.Element(D("principal")).Element(D("href"))) };
            XElement rights = ace.Element(D("grant"));
            if (rights == null)
            {
                rights = ace.Element(D("deny"));
                entry.Deny = true;
            }
            entry.Rights = rights.Elements(D("privilege")).Elements().Select(r => r.Name).ToList();
            foreach (XElement flag in ace.Elements(Lf("ace-flags")).Elements())
            {
                switch (flag.Name.LocalName)
                {
                    case "container-inherit": entry.ContainerInherit = true; break;
                    case "object-inherit": entry.ObjectInherit = true; break;
                    case "inherit-only": entry.InheritOnly = true; break;
                    case "no-propagate-inherit": entry.NoPropagate = true; break;
                }
            }
            // Propagation means nothing for an entry that is not inherited (the client writes
            // no-propagate-inherit alone for "this object only"): it is kept as no flags.
            if (!entry.ContainerInherit && !entry.ObjectInherit)
            {
                entry.NoPropagate = entry.InheritOnly = false;
            }
            return entry;
        }

        private XElement AccessEntryXml(Request request, string inheritedFrom, AccessEntry entry)
        {
            Trustee trustee = Trustees.FirstOrDefault(t => t.Sid == entry.Sid);
            XElement principal;
            if (trustee == null)
            {
                principal = new XElement(D("principal"), new XElement(D("href"), TrusteeBase(request) + "/sid/" + entry.Sid));
            }
            else if (trustee.Kind == TrusteeKind.Ldap)
            {
                principal = new XElement(D("principal"), new XAttribute("distinguishedname", trustee.Name),
                    new XAttribute("isuser", trustee.Directory.Type == DirectoryEntryKind.User ? "1" : "0"), new XAttribute("sid", trustee.Sid),
                    new XElement(D("href"), TrusteeBase(request) + "/ldap/id/" + Uri.EscapeDataString(trustee.Directory.FriendlyName)));
            }
            else
            {
                principal = new XElement(D("principal"), new XAttribute("isuser", trustee.Kind == TrusteeKind.User ? "1" : "0"), new XAttribute("sid", trustee.Sid),
                    new XElement(D("href"), TrusteeBase(request) + "/+LF/trustee/" + Uri.EscapeDataString(trustee.Name)));
            }
            XElement flags = new XElement(Lf("ace-flags"));
            if (entry.ObjectInherit)
            {
                flags.Add(new XElement(Lf("object-inherit")));
            }
            if (entry.ContainerInherit)
            {
                flags.Add(new XElement(Lf("container-inherit")));
            }
            if (entry.InheritOnly)
            {
                flags.Add(new XElement(Lf("inherit-only")));
            }
            if (entry.NoPropagate)
            {
                flags.Add(new XElement(Lf("no-propagate-inherit")));
            }
            return new XElement(D("ace"), principal,
                new XElement(D(entry.Deny ? "deny" : "grant"), new XElement(D("privilege"), entry.Rights.Select(r => new XElement(r)))),
                flags,
                inheritedFrom == null ? null : new XElement(D("inherited"), new XElement(D("href"), "http://" + (request.Header("Host") ?? "localhost") + "/lf" + inheritedFrom)));
        }

        /// <summary>
        /// /+LF/classlevel: GET lists the levels, GET /n reads one, PUT /n creates (Overwrite F)
        /// or changes one, DELETE /n removes it. Changes need the classification levels privilege.
        /// </summary>
        private Response ClassLevelRequest(Request request, List<string> rest)
        {
            RepositorySession session = CurrentSession(request);
            if (rest.Count == 0 && request.Method == "GET")
            {
                return Xml(200, Collection(classLevels.Select(l => ClassLevelXml(l.Key, l.Value))));
            }
            int number = ParseInt(rest.Count == 1 ? rest[0] : null, "classification level");
            ClassLevel level;
            classLevels.TryGetValue(number, out level);
            if (request.Method != "GET")
            {
                RequirePrivilege(session, Privilege.ClassificationLevels);
            }
            if (request.Method == "PUT" && request.Header("Overwrite") == "F")
            {
                if (level != null)
                {
                    throw RepositoryError.NameConflict(number.ToString(CultureInfo.InvariantCulture));
                }
                if (number < 1 || number > 32767)
                {
                    throw RepositoryError.BadRequest(ErrorCode.OutOfRange, "Bad classification level");
                }
                level = classLevels[number] = new ClassLevel();
            }
            if (level == null)
            {
                throw RepositoryError.NotFound("Classification level " + number.ToString(CultureInfo.InvariantCulture));
            }
            switch (request.Method)
            {
                case "GET":
                    return Xml(200, WithLfPrefix(ClassLevelXml(number, level)));
                case "PUT":
                    XElement body = ParseBody(request);
                    level.Name = (string)body.Element(Lf("name")) ?? level.Name;
                    level.Description = (string)body.Element(Lf("descrip")) ?? level.Description;
                    return new Response(200);
                case "DELETE":
                    classLevels.Remove(number);
                    return new Response(204);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on a classification level");
        }

        private static XElement ClassLevelXml(int number, ClassLevel level)
        {
            return new XElement(Lf("classlevel"), new XElement(Lf("levelnum"), number), new XElement(Lf("name"), level.Name), new XElement(Lf("descrip"), level.Description));
        }
    }
}

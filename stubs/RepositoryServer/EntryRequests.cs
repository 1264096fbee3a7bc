// Stand-in for the repository server's entry requests: an entry is addressed by path
// (/lf/Folder/Name) or by id (/lf/+LF/entry/12). XREPORT with an LF:browse body answers the entry
// or its children as an entry list; MKCOL and PUT with X-LF-CreateEntry create folders and
// documents; COPY, MOVE and DELETE work on the tree; PROPFIND and PROPPATCH read and write the
// template, the field values and a few properties, the shortcuts to an entry and a folder's or
// document's statistics; DELETE puts an entry in the recycle bin. GET <folder>/<name>?op=suggestname
// suggests a free name; XMIGRATE puts entries on another volume and XMARKINDEXED /+LF/entry/all
// sets every entry's indexed flag: the stand-in keeps no volume files and runs no index engine, so
// an entry's volume name and indexed flag are all that change. A request that changes the entry it
// addresses makes the session's user the entry's last modifier. Electronic documents and pages are
// in PageRequests.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    internal sealed partial class Entry
    {
        /// <summary>
        /// The classification level number (0 for none); a folder's filter expression, whether it
        /// takes its parent's instead, and whether documents made in it go under version control.
        /// </summary>
        public int ClassLevel;
        public string FilterExpression = "";
        public bool InheritFilter;
        public bool AutoVersionChildren;
        /// <summary>
        /// Set when the client gave the electronic document's last-modified time; the upload that
        /// follows keeps it.
        /// </summary>
        public bool EdocModifiedGiven;
        /// <summary>
        /// The user whose request last changed the entry; null while none has since it was made.
        /// </summary>
        public User Modifier;
    }

    public sealed partial class RepositoryServer
    {
        private const int EntryCopyOperation = 9;
        private const int EntryMigrateOperation = 11;

        private Entry EntryById(Request request, List<string> rest)
        {
            if (rest.Count != 1)
            {
                throw RepositoryError.NotFound(request.Path);
            }
            Guid uuid;
            if (Guid.TryParse(rest[0], out uuid))
            {
                Entry entry = repository.Entries.Values.FirstOrDefault(e => e.Uuid == uuid);
                if (entry == null)
                {
                    throw RepositoryError.NotFound("Entry " + rest[0]);
                }
                return entry;
            }
            return repository.FindEntry(ParseInt(rest[0], "entry id"));
        }

        /// <summary>
        /// Answers a request on an entry; one that changed the entry addressed (its ETag) makes the
        /// session's user its last modifier.
        /// </summary>
        /// <param name="entry">The entry addressed, or null when a path names none.</param>
        /// <param name="names">The path's names when the entry was addressed by path, else null.</param>
        private Response EntryRequest(Request request, RepositorySession session, Entry entry, List<string> names)
        {
            long etag = entry == null ? 0 : entry.ETag;
            Response response = AnswerEntryRequest(request, session, entry, names);
            if (entry != null && entry.ETag != etag)
            {
                entry.Modifier = session.User;
            }
            return response;
        }

        private Response AnswerEntryRequest(Request request, RepositorySession session, Entry entry, List<string> names)
        {
            Response extended = EntryStateRequest(request, entry, names, session) ?? RecordsEntryRequest(request, entry, names) ?? DiscussionEntryRequest(request, entry, names);
            if (extended != null)
            {
                return extended;
            }
            if (request.QueryValue("altedoc") != null)
            {
                return AlternateEdocRequest(request, Existing(entry, names), session);
            }
            bool pagePart = request.QueryValue("ppart") != null;
            switch (request.Method)
            {
                case "XREPORT":
                    if (request.QueryValue("op") == "pageinfo")
                    {
                        return PageReport(request, Existing(entry, names));
                    }
                    return Browse(request, Existing(entry, names), session);
                case "PROPFIND":
                    return EntryPropFind(request, Existing(entry, names));
                case "PROPPATCH":
                    if (request.QueryValue("pgid") != null)
                    {
                        return PagePropPatch(request, Existing(entry, names));
                    }
                    return PropPatch(request, Existing(entry, names));
                case "MKCOL":
                    return Create(request, names, EntryKind.Folder, session);
                case "PUT":
                    if (request.Header("X-LF-CreateEntry") != null)
                    {
                        EntryKind kind = request.Header("X-LF-CreateEntry") == "folder" ? EntryKind.Folder : EntryKind.Document;
                        return Create(request, names, kind, session);
                    }
                    if (pagePart)
                    {
                        return WritePagePart(request, Existing(entry, names));
                    }
                    if (request.Header("X-LF-DeleteElec") == "T")
                    {
                        return DeleteEdoc(Existing(entry, names), session);
                    }
                    return WriteEdocKeepingGivenTime(request, Existing(entry, names));
                case "GET":
                    if (request.QueryValue("op") == "suggestname")
                    {
                        return SuggestName(names);
                    }
                    return pagePart ? ReadPagePart(request, Existing(entry, names), session) : ReadEdoc(request, Existing(entry, names), session);
                case "POST":
                    if (request.QueryValue("op") == "insertpg")
                    {
                        return InsertPage(request, Existing(entry, names));
                    }
                    break;
                case "XDELPAGE":
                    return DeletePages(request, Existing(entry, names), session);
                case "XCOPYPAGE":
                case "XMOVEPAGE":
                    return CopyOrMovePages(request, Existing(entry, names), session, request.Method == "XMOVEPAGE");
                case "DELETE":
                    if (pagePart)
                    {
                        return ClearPagePart(request, Existing(entry, names));
                    }
                    Notify(session, "DELETE", Existing(entry, names));
                    Recycle(Existing(entry, names), session);
                    return new Response(204);
                case "COPY":
                    return CopyOrMove(request, Existing(entry, names), session, false);
                case "MOVE":
                    return CopyOrMove(request, Existing(entry, names), session, true);
                case "XMIGRATE":
                    return Migrate(request, Existing(entry, names), session);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " is not served on entries by this stand-in.");
        }


        private static Entry Existing(Entry entry, List<string> names)
        {
            if (entry == null)
            {
                throw RepositoryError.NotFound("\\" + string.Join("\\", names));
            }
            return entry;
        }

        /// <summary>
        /// Creates a folder (MKCOL) or a document (PUT) at the path. A document's missing parent
        /// folders are created with it; a folder needs its parent.
        /// </summary>
        private Response Create(Request request, List<string> names, EntryKind kind, RepositorySession session)
        {
            if (names == null)
            {
                throw new RepositoryError(405, ErrorCode.InvalidOperation, "An entry is created by its path.");
            }
            if (names.Count == 0)
            {
                throw RepositoryError.NameConflict("\\");
            }
            Entry parent = repository.Root;
            for (int i = 0; i < names.Count - 1; i++)
            {
                Entry next = parent.Child(names[i]);
                if (next == null)
                {
                    if (kind == EntryKind.Folder)
                    {
                        throw new RepositoryError(409, ErrorCode.EntryNotFound, "The parent folder does not exist.");
                    }
                    Repository.CheckName(names[i]);
                    next = repository.NewEntry(parent, names[i], EntryKind.Folder, session.User);
                    Notify(session, "CREATE", next);
                }
                if (!next.IsFolder)
                {
                    throw new RepositoryError(409, ErrorCode.InvalidOperation, "\"" + next.Name + "\" is not a folder.");
                }
                parent = next;
            }
            string name = names[names.Count - 1];
            Repository.CheckName(name);
            if (parent.Child(name) != null)
            {
                if (request.Header("X-LF-Autorename") != "T")
                {
                    throw RepositoryError.NameConflict(name);
                }
                name = Repository.FreeName(parent, name);
            }
            Entry entry = repository.NewEntry(parent, name, kind, session.User);
            Notify(session, "CREATE", entry);
            string volume = request.Header("X-LF-Volume");
            if (!string.IsNullOrEmpty(volume))
            {
                entry.Volume = volume;
            }
            return Created(entry);
        }

        private static Response Created(Entry entry)
        {
            return new Response(201)
                .With("X-LF-ID", entry.Id.ToString(CultureInfo.InvariantCulture))
                .With("X-LF-UUID", entry.Uuid.ToString())
                .With("X-LF-Realname", entry.UrlPath);
        }

        /// <summary>
        /// COPY or MOVE to the Destination path. With Overwrite "T" an entry already there is
        /// replaced, with X-LF-Autorename "T" the new entry takes a free name, otherwise a taken
        /// name is a conflict.
        /// </summary>
        private Response CopyOrMove(Request request, Entry source, RepositorySession session, bool move)
        {
            string destination = request.Header("Destination");
            if (string.IsNullOrEmpty(destination))
            {
                throw RepositoryError.BadRequest(ErrorCode.InvalidOperation, "No Destination.");
            }
            List<string> segments = HttpServer.SplitPath(destination);
            if (segments.Count > 0 && segments[0] == "lf")
            {
                segments.RemoveAt(0);
            }
            List<string> names = segments.Select(s => s.Replace('\\', '/')).ToList();
            if (names.Count == 0 || source.Parent == null)
            {
                throw new RepositoryError(403, ErrorCode.InvalidOperation, "The root folder cannot be copied or moved.");
            }
            Entry folder = repository.FindPath(names.Take(names.Count - 1).ToList());
            if (folder == null || !folder.IsFolder)
            {
                throw new RepositoryError(409, ErrorCode.EntryNotFound, "The destination folder does not exist.");
            }
            if (folder.IsWithin(source))
            {
                throw new RepositoryError(409, ErrorCode.InvalidOperation, "An entry cannot go into itself.");
            }
            string name = names[names.Count - 1];
            Repository.CheckName(name);
            string volume = request.Header("X-LF-Volume");
            if (!move && !string.IsNullOrEmpty(volume))
            {
                volume = NamedVolume(volume).Name;
            }

            int status = 201;
            Entry existing = folder.Child(name);
            // A move may keep its own name (or change only its case).
            if (existing != null && !(move && existing == source))
            {
                if (request.Header("Overwrite") == "T")
                {
                    if (source.IsWithin(existing))
                    {
                        throw new RepositoryError(409, ErrorCode.InvalidOperation, "An entry cannot replace itself or a folder holding it.");
                    }
                    repository.Delete(existing);
                    status = 204;
                }
                else if (request.Header("X-LF-Autorename") == "T")
                {
                    name = Repository.FreeName(folder, name);
                }
                else
                {
                    throw RepositoryError.NameConflict(name);
                }
            }

            Entry result;
            if (move)
            {
                string oldPath = source.UrlPath;
                source.Parent.Children.Remove(source);
                source.Parent.Touch();
                source.Parent = folder;
                source.Name = name;
                folder.Children.Add(source);
                folder.Touch();
                source.Touch();
                result = source;
                Notify(session, "MOVE", source, oldPath);
            }
            else
            {
                string options = request.Header("X-LF-CopyEntryOptions") ?? "";
                result = repository.Copy(source, folder, name, session.User, options.Contains("FoldersOnly"));
                CopiedAlong(source, result, options.Contains("IncludeACLs"), string.IsNullOrEmpty(volume) ? null : volume);
                Notify(session, "COPY", result, source: source);
            }
            Response response = Created(result);
            response.Status = status;
            if (!move && request.Header("X-LF-LongOperation") == "T")
            {
                response.With("X-LF-OperationID", NewVolumeOperation(session, EntryCopyOperation, 1 + Descendants(result).Count()).Id.ToString());
            }
            return response;
        }

        /// <summary>
        /// What a copy takes beyond Repository.Copy: the entry properties, the access lists when
        /// asked (X-LF-CopyEntryOptions IncludeACLs) and the volume named (X-LF-Volume), for the
        /// copy and the copies below it, which have their sources' names.
        /// </summary>
        private void CopiedAlong(Entry source, Entry copy, bool accessLists, string volume)
        {
            copy.ClassLevel = source.ClassLevel;
            copy.FilterExpression = source.FilterExpression;
            copy.InheritFilter = source.InheritFilter;
            copy.AutoVersionChildren = source.AutoVersionChildren;
            if (accessLists)
            {
                AccessList from = AccessListOf(source);
                AccessList to = AccessListOf(copy);
                to.Protected = from.Protected;
                to.Entries = new List<AccessEntry>(from.Entries);
            }
            if (volume != null)
            {
                copy.Volume = volume;
            }
            foreach (Entry child in copy.Children)
            {
                CopiedAlong(source.Child(child.Name), child, accessLists, volume);
            }
        }

        /// <summary>
        /// The volume of a name, or a 404 (9006) when there is none.
        /// </summary>
        private VolumeDef NamedVolume(string name)
        {
            VolumeDef volume = volumes.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
            if (volume == null)
            {
                throw new RepositoryError(404, ErrorCode.VolumeNotFound, "Volume \"" + name + "\" not found");
            }
            return volume;
        }

        /// <summary>
        /// XMIGRATE: puts the entry (Depth 0), it and its children (1) or it and all below it
        /// (infinite) on the volume X-LF-Volume names. With X-LF-LongOperation "T" the answer names
        /// a finished operation.
        /// </summary>
        private Response Migrate(Request request, Entry entry, RepositorySession session)
        {
            VolumeDef volume = NamedVolume(request.Header("X-LF-Volume"));
            string depth = request.Header("Depth") ?? "infinite";
            List<Entry> migrated = new List<Entry> { entry };
            if (depth != "0")
            {
                migrated.AddRange(depth == "1" ? entry.Children : Descendants(entry));
            }
            foreach (Entry e in migrated)
            {
                e.Volume = volume.Name;
            }
            Response response = new Response(200);
            if (request.Header("X-LF-LongOperation") == "T")
            {
                response.With("X-LF-OperationID", NewVolumeOperation(session, EntryMigrateOperation, migrated.Count).Id.ToString());
            }
            return response;
        }

        /// <summary>
        /// XMARKINDEXED /+LF/entry/all: every entry's indexed flag takes X-LF-IsIndexed.
        /// </summary>
        private Response MarkAllIndexed(Request request)
        {
            CurrentSession(request);
            bool indexed = request.Header("X-LF-IsIndexed") == "T";
            foreach (Entry entry in repository.Entries.Values)
            {
                entry.IsIndexed = indexed;
            }
            return new Response(200);
        }

        /// <summary>
        /// PUT of the electronic document. A last-modified time the client gave for it before
        /// (PROPPATCH LF:edoclastmod) stays instead of the upload's time.
        /// </summary>
        private Response WriteEdocKeepingGivenTime(Request request, Entry entry)
        {
            DateTime given = entry.EdocModified;
            Response written = WriteEdoc(request, entry);
            if (entry.EdocModifiedGiven)
            {
                entry.EdocModified = given;
                entry.EdocModifiedGiven = false;
            }
            return written;
        }

        /// <summary>
        /// GET &lt;folder&gt;/&lt;name&gt;?op=suggestname: the name itself when the folder holds no
        /// such entry, else the free name an automatic rename would give it.
        /// </summary>
        private Response SuggestName(List<string> names)
        {
            if (names == null || names.Count == 0)
            {
                throw new RepositoryError(405, ErrorCode.InvalidOperation, "A name is suggested for a path.");
            }
            Entry folder = repository.FindPath(names.Take(names.Count - 1).ToList());
            if (folder == null || !folder.IsFolder)
            {
                throw new RepositoryError(409, ErrorCode.EntryNotFound, "The parent folder does not exist.");
            }
            return Xml(200, new XElement(Cr + "name", LfPrefix(), Repository.FreeName(folder, names[names.Count - 1])));
        }

        /// <summary>
        /// PROPFIND of the shortcuts to the entry (LF:shortcuts), a folder's statistics over its
        /// children (LF:fold-stats) or everything below it (LF:fold-stats-inf), or a document's
        /// (LF:doc-stats and D:getcontentlength); otherwise the template and field values.
        /// </summary>
        private Response EntryPropFind(Request request, Entry entry)
        {
            XElement prop = request.Body.Length == 0 ? null : ParseBody(request).Element(Dav + "prop");
            Func<string, bool> asks = name => prop != null && prop.Element(Cr + name) != null;
            if (asks("shortcuts"))
            {
                return EntryProps(entry, new XElement(Cr + "shortcuts", repository.Entries.Values.Where(e => e.Kind == EntryKind.Shortcut && e.Target == entry)
                    .Select(e => new XElement(Cr + "entry", new XAttribute("tocid", e.Id)))));
            }
            if (asks("fold-stats") || asks("fold-stats-inf"))
            {
                if (!entry.IsFolder)
                {
                    throw new RepositoryError(409, ErrorCode.InvalidOperation, "\"" + entry.Name + "\" is not a folder.");
                }
                bool all = asks("fold-stats-inf");
                List<Entry> counted = all ? Descendants(entry).ToList() : entry.Children;
                List<Entry> documents = counted.Where(e => e.Kind == EntryKind.Document).ToList();
                List<Page> pages = documents.SelectMany(d => d.Pages).ToList();
                return EntryProps(entry, new XElement(Cr + (all ? "fold-stats-inf" : "fold-stats"),
                    new XAttribute("doc-count", documents.Count),
                    // The folder counts itself.
                    new XAttribute("folder-count", 1 + counted.Count(e => e.IsFolder)),
                    new XAttribute("shortcut-count", counted.Count(e => e.Kind == EntryKind.Shortcut)),
                    new XAttribute("pset-count", counted.Where(e => e.Template != null).Select(e => e.Template).Distinct().Count()),
                    new XAttribute("indexed-count", counted.Count(e => e.IsIndexed)),
                    new XAttribute("edoc-count", documents.Count(d => d.Edoc != null)),
                    new XAttribute("edoc-size", documents.Sum(d => d.Edoc == null ? 0 : d.Edoc.LongLength)),
                    new XAttribute("page-count", pages.Count),
                    PagePartStatistics(pages, "img", true), PagePartStatistics(pages, "txt", true),
                    PagePartStatistics(pages, "loc", false), PagePartStatistics(pages, "lft", false)));
            }
            if (asks("doc-stats"))
            {
                Entry document = Document(entry);
                return EntryProps(document, new XElement(Dav + "getcontentlength", document.Edoc == null ? 0 : document.Edoc.LongLength),
                    new XElement(Cr + "doc-stats", new XAttribute("page-count", document.Pages.Count),
                        new XAttribute("deleted-page-count", repository.RecycleBin.Count(r => r.Kind == 1 && r.Entry == document)),
                        PartNames.Select(part => new XAttribute(part + "-count", document.Pages.Count(p => p.Parts.ContainsKey(part))))));
            }
            return FieldValues(entry);
        }

        /// <summary>
        /// The size (part-size) and, when asked, the number of pages (part-count) of one page part.
        /// </summary>
        private static IEnumerable<XAttribute> PagePartStatistics(List<Page> pages, string part, bool count)
        {
            List<byte[]> parts = pages.Where(p => p.Parts.ContainsKey(part)).Select(p => p.Parts[part]).ToList();
            if (count)
            {
                yield return new XAttribute(part + "-count", parts.Count);
            }
            yield return new XAttribute(part + "-size", parts.Sum(b => b.LongLength));
        }

        /// <summary>
        /// A multistatus answering properties of an entry.
        /// </summary>
        private static Response EntryProps(Entry entry, params object[] props)
        {
            return Xml(207, new XElement(Dav + "multistatus", new XAttribute(XNamespace.Xmlns + "D", Protocol.DavNamespace), LfPrefix(),
                new XElement(Dav + "response",
                    new XElement(Dav + "href", "/lf/+LF/entry/" + entry.Id.ToString(CultureInfo.InvariantCulture)),
                    new XElement(Dav + "propstat",
                        new XElement(Dav + "prop", props),
                        new XElement(Dav + "status", "HTTP/1.1 200 OK")))));
        }

        /// <summary>
        /// Answers an LF:browse report: the entry itself (depth 0), its children (depth 1) or
        /// everything below it (depth 2), filtered, sorted and windowed as asked.
        /// </summary>
        private Response Browse(Request request, Entry entry, RepositorySession session)
        {
            XElement browse = ParseBody(request);
            int depth = ParseInt((string)browse.Element(Protocol.Cr + "depth") ?? "0", "depth");
            bool follow = (string)browse.Element(Protocol.Cr + "followshortcut") == "T";
            List<Entry> rows;
            if (depth == 0)
            {
                if (follow && entry.Kind == EntryKind.Shortcut)
                {
                    entry = LiveTarget(entry);
                    if (entry == null)
                    {
                        throw RepositoryError.NotFound("The shortcut's target");
                    }
                }
                rows = new List<Entry> { entry };
            }
            else
            {
                if (!entry.IsFolder)
                {
                    throw new RepositoryError(409, ErrorCode.InvalidOperation, "\"" + entry.Name + "\" is not a folder.");
                }
                rows = depth == 1 ? new List<Entry>(entry.Children) : Descendants(entry).ToList();
                rows = rows.Where(e => PassesFilter(e, (int?)browse.Element(Protocol.Cr + "entryfilter") ?? 0)).ToList();
                if ((string)browse.Element(Protocol.Cr + "includeshortcuts") == "F")
                {
                    rows.RemoveAll(e => e.Kind == EntryKind.Shortcut);
                }
                if ((string)browse.Element(Protocol.Cr + "omitoldversions") == "T")
                {
                    rows.RemoveAll(IsOldVersion);
                }
                if (follow)
                {
                    rows = rows.Select(e => e.Kind == EntryKind.Shortcut ? LiveTarget(e) ?? e : e).ToList();
                }
            }
            return Listing(session, browse, rows).With("X-LF-Realname", entry.UrlPath);
        }

        /// <summary>
        /// Whether the entry is an old version: a document of a version group that holds a later
        /// one.
        /// </summary>
        internal bool IsOldVersion(Entry entry)
        {
            return entry.GroupId != 0 && repository.Entries.Values.Any(o => o.GroupId == entry.GroupId && o.GroupVersion > entry.GroupVersion);
        }

        /// <summary>
        /// The entry a shortcut points to, or null when it was deleted.
        /// </summary>
        private Entry LiveTarget(Entry shortcut)
        {
            Entry target;
            return shortcut.Target != null && repository.Entries.TryGetValue(shortcut.Target.Id, out target) && target == shortcut.Target ? target : null;
        }

        private static IEnumerable<Entry> Descendants(Entry folder)
        {
            foreach (Entry child in folder.Children)
            {
                yield return child;
                foreach (Entry below in Descendants(child))
                {
                    yield return below;
                }
            }
        }

        /// <summary>
        /// The entry type filter of a listing.
        /// </summary>
        private static bool PassesFilter(Entry entry, int filter)
        {
            switch (filter)
            {
                case 1: return entry.IsFolder;
                case 2: return entry.Kind == EntryKind.Document;
                case 3: return entry.Kind == EntryKind.Shortcut;
                case 6: return entry.Kind == EntryKind.Shortcut && entry.Target.IsFolder;
                case 7: return entry.Kind == EntryKind.Shortcut && !entry.Target.IsFolder;
                case 4: return !entry.IsFolder;
                case 5: return entry.Kind != EntryKind.Document;
                default: return true;
            }
        }

        /// <summary>
        /// Writes rows as an entry list with the browse request's columns, sort and window, as
        /// listed to the session. The listing size in the header is the number of rows before
        /// windowing.
        /// </summary>
        private Response Listing(RepositorySession session, XElement browse, List<Entry> rows)
        {
            List<ListColumn> columns = new List<ListColumn>();
            List<Func<Entry, object>> readers = new List<Func<Entry, object>>();
            XElement columnList = browse.Element(Protocol.Cr + "columns");
            foreach (XElement element in columnList == null ? Enumerable.Empty<XElement>() : columnList.Elements())
            {
                Func<Entry, object> reader;
                ListColumn column = Column(element, session, out reader);
                if (column != null)
                {
                    columns.Add(column);
                    readers.Add(reader);
                }
            }
            if (columns.Count == 0)
            {
                throw RepositoryError.BadRequest(ErrorCode.BadXml, "A browse request needs at least one known column.");
            }

            IEnumerable<Entry> ordered = rows;
            if ((string)browse.Element(Protocol.Cr + "groupbytype") == "T")
            {
                ordered = ordered.OrderBy(e => e.IsFolder ? 0 : 1);
            }
            XElement sort = browse.Element(Protocol.Cr + "sort");
            List<XElement> sortColumns = sort == null ? new List<XElement>() : sort.Elements().ToList();
            if (sortColumns.Count == 0 && rows.Count > 1)
            {
                ordered = ordered is IOrderedEnumerable<Entry>
                    ? ((IOrderedEnumerable<Entry>)ordered).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                    : ordered.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase);
            }
            foreach (XElement element in sortColumns)
            {
                Func<Entry, object> reader;
                if (Column(element, session, out reader) == null)
                {
                    continue;
                }
                bool descending = (string)element.Attribute("dir") == "desc";
                IComparer<object> comparer = new ValueComparer();
                IOrderedEnumerable<Entry> already = ordered as IOrderedEnumerable<Entry>;
                if (already != null)
                {
                    ordered = descending ? already.ThenByDescending(reader, comparer) : already.ThenBy(reader, comparer);
                }
                else
                {
                    ordered = descending ? ordered.OrderByDescending(reader, comparer) : ordered.OrderBy(reader, comparer);
                }
            }

            List<Entry> all = ordered.ToList();
            int offset = Math.Max(0, (int?)browse.Element(Protocol.Cr + "offset") ?? 0);
            int count = (int?)browse.Element(Protocol.Cr + "count") ?? all.Count;
            List<Entry> window = all.Skip(offset).Take(Math.Max(0, count)).ToList();

            EntryListWriter list = new EntryListWriter(columns, all.Count, window.Count);
            foreach (Entry entry in window)
            {
                list.WriteRow(readers.Select(r => r(entry)).ToArray());
            }
            return new Response(200).WithBody(list.ToArray(), "application/octet-stream");
        }

        /// <summary>
        /// The column an element of a browse request names: an LF:column_* element or a template
        /// field in the fields namespace; null for one this stand-in does not know.
        /// </summary>
        private ListColumn Column(XElement element, RepositorySession session, out Func<Entry, object> reader)
        {
            reader = null;
            if (element.Name.Namespace == Protocol.Cr)
            {
                Protocol.SystemColumn system = Protocol.FindColumn(element.Name.LocalName);
                if (system == null)
                {
                    return null;
                }
                reader = e => system.Value(this, session, e);
                return new ListColumn { Id = system.Id, Type = system.Type };
            }
            if (element.Name.Namespace == Protocol.Fields)
            {
                FieldDef field = repository.FindField(XmlConvert.DecodeName(element.Name.LocalName));
                if (field == null)
                {
                    return null;
                }
                reader = e => FieldColumnValue(e, field);
                return new ListColumn { Id = ListColumn.PropertyId, Type = Protocol.FieldColumnType(field), Field = field };
            }
            return null;
        }

        /// <summary>
        /// The SID of the entry's owner, as its access list holds it (at first its creator's).
        /// </summary>
        internal string OwnerSid(Entry entry)
        {
            return AccessListOf(entry).OwnerSid;
        }

        /// <summary>
        /// The name of the account of a SID, the SID itself for an unknown one, "" for none.
        /// </summary>
        internal string AccountName(string sid)
        {
            Trustee trustee = sid == null ? null : FindTrustee(sid);
            return trustee != null ? trustee.Name : sid ?? "";
        }

        internal object VolumeId(Entry entry)
        {
            VolumeDef volume = VolumeOf(entry);
            return volume == null ? null : (object)volume.Id;
        }

        /// <summary>
        /// The user's rights to the entry: bit n for the n-th right of an entry (KindRights), as
        /// EntryRights numbers them.
        /// </summary>
        internal int EntryRightsOf(RepositorySession session, Entry entry)
        {
            HashSet<XName> rights = EffectiveRights(TrusteeOf(session), new Securable { Key = entry, Kind = "entry", Entry = entry, Url = entry.UrlPath });
            XName[] all = KindRights["entry"];
            return Enumerable.Range(0, all.Length).Where(i => rights.Contains(all[i])).Sum(i => 1 << i);
        }

        /// <summary>
        /// The user's feature rights less export (bit 1) and print (bit 2) where a secure tag of the
        /// entry does not grant them to the user.
        /// </summary>
        internal int FeatureRightsOn(RepositorySession session, Entry entry)
        {
            Trustee trustee = TrusteeOf(session);
            uint rights = trustee.FeatureRights;
            foreach (TagDef tag in repository.Tags.Where(t => t.IsSecure && entry.Tags.ContainsKey(t.Id)))
            {
                HashSet<XName> granted = EffectiveRights(trustee, new Securable { Key = tag, Kind = "tag" });
                rights &= ~((granted.Contains(Lf("export")) ? 0u : 2u) | (granted.Contains(Lf("print")) ? 0u : 4u));
            }
            return (int)rights;
        }

        /// <summary>
        /// The names of the entry's tags in name order, separated by "; ".
        /// </summary>
        internal string TagNames(Entry entry)
        {
            return string.Join("; ", repository.Tags.Where(t => entry.Tags.ContainsKey(t.Id)).Select(t => t.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The names of the entries linked to or from the entry in name order, separated by "; ".
        /// </summary>
        internal string LinkedNames(Entry entry)
        {
            return string.Join("; ", repository.Links.Where(l => l.Source == entry || l.Target == entry).Select(l => l.Source == entry ? l.Target.Name : l.Source.Name)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The entry's lock (only a persistent one when asked), or null.
        /// </summary>
        internal static LockRecord ListedLock(Entry entry, bool persistent)
        {
            LockRecord held = ActiveLock(entry);
            return held != null && (held.IsPersistent || !persistent) ? held : null;
        }

        internal string ClassLevelName(Entry entry)
        {
            ClassLevel level;
            return classLevels.TryGetValue(entry.ClassLevel, out level) ? level.Name : null;
        }

        /// <summary>
        /// The signatures of the document itself (not of its versions).
        /// </summary>
        internal int SignatureCount(Entry entry)
        {
            return signatures.Count(s => s.Document == entry && s.Version == 0);
        }

        /// <summary>
        /// A records column of an entry in a record series: the records property (dates as
        /// times, "T" as true), or the name of the schedule (dispschedid), cutoff criterion
        /// (coffcritid), review cycle (reviewcycleid), cutoff criterion's cycle (cutoffcycle) or
        /// location (locationname) it has, or its schedule's final disposition type and action
        /// (disptype, dispaction); null outside record series and where it has none.
        /// </summary>
        internal object RecordColumn(Entry entry, string property, ColumnType type)
        {
            if (entry.Kind != EntryKind.RecordSeries && RecordFolderId(entry) == 0)
            {
                return null;
            }
            XElement schedule = schedules.Find(RecordIdSetting(entry, "dispschedid"));
            XElement criterion = cutoffCriteria.Find(RecordIdSetting(entry, "coffcritid"));
            XElement named;
            switch (property)
            {
                case "dispschedid":
                    return schedule == null ? null : schedules.Name(schedule);
                case "coffcritid":
                    return criterion == null ? null : cutoffCriteria.Name(criterion);
                case "reviewcycleid":
                    named = calendarCycles.Find(RecordIdSetting(entry, property));
                    return named == null ? null : calendarCycles.Name(named);
                case "cutoffcycle":
                    named = criterion == null ? null : calendarCycles.Find((int?)criterion.Attribute("cycle") ?? 0);
                    return named == null ? null : calendarCycles.Name(named);
                case "locationname":
                    object location = RecordColumn(entry, "locationid", ColumnType.Int);
                    named = location == null ? null : locations.Find((int)location);
                    return named == null ? null : locations.Name(named);
                case "disptype":
                case "dispaction":
                    XElement final = schedule == null ? null : schedule.Element(Cr + "finaldisp");
                    return final == null ? null : (string)final.Attribute(property);
            }
            string text = Convert.ToString(RecordProperty(entry, property), CultureInfo.InvariantCulture);
            if (text.Length == 0)
            {
                return null;
            }
            switch (type)
            {
                case ColumnType.DateTime:
                    return ParseProtocolDate(text);
                case ColumnType.Bool:
                    return text == "T";
                case ColumnType.Int:
                    return ParseInt(text, property);
            }
            return text;
        }

        /// <summary>
        /// A field's (first) value in its listing type, or null when the entry has none.
        /// </summary>
        private static object FieldColumnValue(Entry entry, FieldDef field)
        {
            List<string> values;
            if (!entry.Fields.TryGetValue(field.Name, out values) || values.Count == 0)
            {
                return null;
            }
            object value;
            return FieldText.TryParse(field, values[0], out value) ? value : null;
        }

        /// <summary>
        /// Orders listing values: nulls first, then by the values' own order (text ignoring case).
        /// </summary>
        private sealed class ValueComparer : IComparer<object>
        {
            public int Compare(object x, object y)
            {
                if (x == null || y == null)
                {
                    return x == null ? (y == null ? 0 : -1) : 1;
                }
                if (x is string && y is string)
                {
                    return string.Compare((string)x, (string)y, StringComparison.OrdinalIgnoreCase);
                }
                if (x is byte[] || y is byte[])
                {
                    return 0;
                }
                return ((IComparable)x).CompareTo(y);
            }
        }
    }
}

// Stand-in for the repository server's entry requests: an entry is addressed by path
// (/lf/Folder/Name) or by id (/lf/+LF/entry/12). XREPORT with an LF:browse body answers the entry
// or its children as an entry list; MKCOL and PUT with X-LF-CreateEntry create folders and
// documents; COPY, MOVE and DELETE work on the tree; PROPFIND and PROPPATCH read and write the
// template, the field values and a few properties; DELETE puts an entry in the recycle bin.
// Electronic documents and pages are in PageRequests.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    public sealed partial class RepositoryServer
    {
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

        /// <param name="entry">The entry addressed, or null when a path names none.</param>
        /// <param name="names">The path's names when the entry was addressed by path, else null.</param>
        private Response EntryRequest(Request request, RepositorySession session, Entry entry, List<string> names)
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
                    return Browse(request, Existing(entry, names));
                case "PROPFIND":
                    return FieldValues(Existing(entry, names));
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
                    return WriteEdoc(request, Existing(entry, names));
                case "GET":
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
                result = repository.Copy(source, folder, name, session.User);
                Notify(session, "COPY", result, source: source);
            }
            Response response = Created(result);
            response.Status = status;
            return response;
        }

        /// <summary>
        /// Answers an LF:browse report: the entry itself (depth 0), its children (depth 1) or
        /// everything below it (depth 2), filtered, sorted and windowed as asked.
        /// </summary>
        private Response Browse(Request request, Entry entry)
        {
            XElement browse = ParseBody(request);
            int depth = ParseInt((string)browse.Element(Protocol.Cr + "depth") ?? "0", "depth");
            List<Entry> rows;
            if (depth == 0)
            {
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
            }
            return Listing(browse, rows).With("X-LF-Realname", entry.UrlPath);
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
        /// Writes rows as an entry list with the browse request's columns, sort and window. The
        /// listing size in the header is the number of rows before windowing.
        /// </summary>
        private Response Listing(XElement browse, List<Entry> rows)
        {
            List<ListColumn> columns = new List<ListColumn>();
            List<Func<Entry, object>> readers = new List<Func<Entry, object>>();
            XElement columnList = browse.Element(Protocol.Cr + "columns");
            foreach (XElement element in columnList == null ? Enumerable.Empty<XElement>() : columnList.Elements())
            {
                Func<Entry, object> reader;
                ListColumn column = Column(element, out reader);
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
                if (Column(element, out reader) == null)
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
        private ListColumn Column(XElement element, out Func<Entry, object> reader)
        {
            reader = null;
            if (element.Name.Namespace == Protocol.Cr)
            {
                Protocol.SystemColumn system = Protocol.FindColumn(element.Name.LocalName);
                if (system == null)
                {
                    return null;
                }
                reader = system.Value;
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

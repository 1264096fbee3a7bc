// Stand-in for the repository server's recycle bin and user areas. A deleted entry (with what
// it holds), a deleted page and a deleted electronic document go to the recycle bin: GET
// /+LF/recyclebin lists them (unprefixed entry rows under a root giving the total, filtered by
// parentid= and sid=, sorted and windowed; a page or electronic document row names its
// document), MOVE /+LF/recyclebin/{id or uuid} restores one at the Destination path (a page or
// electronic document, chosen by ?pg= or ?edocid=, into the document there), DELETE purges it
// (all: every one, or every one the sid= user deleted). GET /+LF/recyclebintrustees lists the
// users who deleted what the recycle bin holds. A user area (/+LF/uarea) is a user's named list of
// entries: GET lists or reads them, POST creates one (Overwrite F) or renames it and adds or
// removes entries, DELETE deletes it, XREPORT ?id= browses its entries as an entry list.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    internal sealed partial class RecycledEntry
    {
        /// <summary>
        /// A deleted page, with its number when it was deleted, or a deleted electronic document;
        /// Entry is then the document it was deleted from. Both null for a deleted entry.
        /// </summary>
        public Page Page;
        public int PageNumber;
        public byte[] Edoc;
        public string EdocType = "";
        public string EdocExtension = "";
        public DateTime EdocModified;
        /// <summary>
        /// The id a page or electronic document row is named by: the page's id, or one of its own.
        /// </summary>
        public long StoreId;

        /// <summary>
        /// The row kind as the listing's doctype numbers it: 0 entry, 1 page, 2 electronic document.
        /// </summary>
        public int Kind
        {
            get { return Page != null ? 1 : Edoc != null ? 2 : 0; }
        }
    }

    public sealed partial class RepositoryServer
    {
        private const int EntryRestoreOperation = 12;
        private long nextStoreId = 1;

        /// <summary>
        /// Deletes an entry into the recycle bin.
        /// </summary>
        private void Recycle(Entry entry, RepositorySession session)
        {
            repository.Delete(entry);
            repository.RecycleBin.Add(new RecycledEntry { Entry = entry, ParentPath = entry.Parent.ProtocolPath, Deleted = DateTime.UtcNow, Deleter = session.User });
        }

        private Response RecycleBinRequest(Request request, List<string> rest)
        {
            RepositorySession session = CurrentSession(request);
            if (rest.Count == 0 && request.Method == "GET")
            {
                return RecycleBinListing(request);
            }
            if (rest.Count != 1)
            {
                throw RepositoryError.NotFound(request.Path);
            }
            if (rest[0] == "all" && request.Method == "DELETE")
            {
                string sid = request.QueryValue("sid");
                foreach (RecycledEntry purged in repository.RecycleBin.Where(r => sid == null || r.Deleter.Sid == sid).ToList())
                {
                    Purge(purged);
                }
                return new Response(200);
            }
            Guid uuid;
            int kind = request.QueryValue("pg") != null ? 1 : request.QueryValue("edocid") != null ? 2 : 0;
            string storeId = request.QueryValue(kind == 1 ? "pg" : "edocid");
            RecycledEntry recycled = repository.RecycleBin.FirstOrDefault(r => r.Kind == kind
                && (kind == 0 || r.StoreId.ToString(CultureInfo.InvariantCulture) == storeId)
                && (Guid.TryParse(rest[0], out uuid) ? r.Entry.Uuid == uuid : r.Entry.Id == ParseInt(rest[0], "entry id")));
            if (recycled == null)
            {
                throw RepositoryError.NotFound("Recycled entry " + rest[0]);
            }
            switch (request.Method)
            {
                case "DELETE":
                    Purge(recycled);
                    return new Response(200);
                case "MOVE":
                    List<string> names = HttpServer.SplitPath(request.Header("Destination") ?? "").Select(s => s.Replace('\\', '/')).ToList();
                    if (names.Count > 0 && names[0] == "lf")
                    {
                        names.RemoveAt(0);
                    }
                    if (kind != 0)
                    {
                        RestoreContent(request, recycled, Document(Existing(repository.FindPath(names), names)));
                        return Restored(request, session);
                    }
                    Entry folder = names.Count == 0 ? null : repository.FindPath(names.Take(names.Count - 1).ToList());
                    if (folder == null || !folder.IsFolder)
                    {
                        throw new RepositoryError(409, ErrorCode.EntryNotFound, "The destination folder does not exist.");
                    }
                    string name = names[names.Count - 1];
                    Repository.CheckName(name);
                    if (folder.Child(name) != null)
                    {
                        throw RepositoryError.NameConflict(name);
                    }
                    Entry entry = recycled.Entry;
                    entry.Parent = folder;
                    entry.Name = name;
                    folder.Children.Add(entry);
                    folder.Touch();
                    repository.Register(entry);
                    repository.RecycleBin.Remove(recycled);
                    return Restored(request, session);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " in the recycle bin");
        }

        /// <summary>
        /// The answer to a restore; one asked for as a long operation (X-LF-LongOperation "T"),
        /// already done, names its operation.
        /// </summary>
        private Response Restored(Request request, RepositorySession session)
        {
            Response restored = new Response(200);
            if (request.Header("X-LF-LongOperation") == "T")
            {
                restored.With("X-LF-OperationID", NewVolumeOperation(session, EntryRestoreOperation, 1).Id.ToString());
            }
            return restored;
        }

        /// <summary>
        /// Puts a recycled page or electronic document back into a document. A page goes where
        /// ?method= says: 1 first, 2 last, 3 before the page whose id ?pgid= gives, otherwise (0,
        /// or none) at the number it had. An electronic document needs a document without one.
        /// </summary>
        private void RestoreContent(Request request, RecycledEntry recycled, Entry document)
        {
            if (recycled.Page == null)
            {
                if (document.Edoc != null)
                {
                    throw new RepositoryError(409, ErrorCode.AlreadyExists, "\"" + document.Name + "\" has an electronic document.");
                }
                document.Edoc = recycled.Edoc;
                document.EdocType = recycled.EdocType;
                document.Extension = recycled.EdocExtension;
                document.EdocModified = recycled.EdocModified;
            }
            else
            {
                int index;
                switch (request.QueryValue("method"))
                {
                    case "1": index = 0; break;
                    case "2": index = document.Pages.Count; break;
                    case "3":
                        index = document.Pages.FindIndex(p => p.Id.ToString(CultureInfo.InvariantCulture) == request.QueryValue("pgid"));
                        if (index < 0)
                        {
                            throw new RepositoryError(404, ErrorCode.PageNotFound, "No such page.");
                        }
                        break;
                    default: index = Math.Min(recycled.PageNumber - 1, document.Pages.Count); break;
                }
                document.Pages.Insert(index, recycled.Page);
            }
            ContentChanged(document);
            repository.RecycleBin.Remove(recycled);
        }

        /// <summary>
        /// GET /+LF/recyclebintrustees: an LF:trustee for each user who deleted something the
        /// recycle bin holds.
        /// </summary>
        private Response RecycleBinTrustees(Request request)
        {
            CurrentSession(request);
            return Xml(200, Collection(repository.RecycleBin.Select(r => r.Deleter.Sid).Distinct().Select(sid => new XElement(Cr + "trustee", new XAttribute("sid", sid)))));
        }

        /// <summary>
        /// Removes a recycled entry for good, with the links to and from what it holds.
        /// </summary>
        private void Purge(RecycledEntry recycled)
        {
            repository.RecycleBin.Remove(recycled);
            if (recycled.Kind != 0)
            {
                return;
            }
            repository.Links.RemoveAll(l => l.Source.IsWithin(recycled.Entry) || l.Target.IsWithin(recycled.Entry));
        }

        private Response RecycleBinListing(Request request)
        {
            IEnumerable<RecycledEntry> rows = repository.RecycleBin;
            string parentId = request.QueryValue("parentid");
            if (parentId != null)
            {
                rows = rows.Where(r => r.Entry.Parent.Id == ParseInt(parentId, "parent id"));
            }
            string sid = request.QueryValue("sid");
            if (sid != null)
            {
                rows = rows.Where(r => r.Deleter.Sid == sid);
            }
            Func<RecycledEntry, object> key;
            switch (request.QueryValue("sort"))
            {
                case "tocid": key = r => r.Entry.Id; break;
                case "name": key = r => r.Entry.Name; break;
                case "path": key = r => r.ParentPath; break;
                case "created": key = r => r.Entry.Created; break;
                case "deleter": key = r => r.Deleter.Name; break;
                case "extension": key = r => r.Entry.Extension; break;
                case "uuid": key = r => r.Entry.Uuid.ToString(); break;
                case "edocmime": key = r => r.Entry.EdocType; break;
                case "etype": key = r => (int)r.Entry.Kind; break;
                default: key = r => r.Deleted; break;
            }
            List<RecycledEntry> sorted = request.QueryValue("order") == "desc"
                ? rows.OrderByDescending(key, new ValueComparer()).ToList()
                : rows.OrderBy(key, new ValueComparer()).ToList();
            int offset = ParseInt(request.QueryValue("offset") ?? "0", "offset");
            int count = ParseInt(request.QueryValue("count") ?? "0", "count");
            XNamespace plain = Protocol.CrNamespace;
            return Xml(200, new XElement(plain + "recyclebin", new XAttribute("total", sorted.Count),
                sorted.Skip(offset).Take(count).Select(r => new XElement(plain + "entry",
                    new XAttribute("path", r.ParentPath),
                    new XAttribute("entryname", Repository.ToProtocolPath(r.Entry.Name)),
                    new XAttribute("tocid", r.Entry.Id),
                    new XAttribute("uuid", r.Entry.Uuid),
                    new XAttribute("etype", (int)r.Entry.Kind),
                    new XAttribute("created", r.Entry.Created.ToString("r", CultureInfo.InvariantCulture)),
                    new XAttribute("deleted", r.Deleted.ToString("r", CultureInfo.InvariantCulture)),
                    new XAttribute("sid", r.Deleter.Sid),
                    new XAttribute("username", r.Deleter.Name),
                    new XAttribute("edocmime", r.Kind == 2 ? r.EdocType : r.Entry.EdocType),
                    new XAttribute("extension", r.Kind == 2 ? r.EdocExtension : r.Entry.Extension),
                    new XAttribute("doctype", r.Kind),
                    new XAttribute("pagenum", r.PageNumber),
                    new XAttribute("edocid", r.StoreId),
                    new XAttribute("page-count", r.Kind == 1 ? 1 : r.Kind == 2 ? 0 : r.Entry.Pages.Count),
                    new XAttribute("size", RecycledSize(r))))));
        }

        private static long RecycledSize(RecycledEntry recycled)
        {
            byte[] data = recycled.Edoc ?? recycled.Entry.Edoc;
            if (recycled.Page != null)
            {
                recycled.Page.Parts.TryGetValue("img", out data);
            }
            return data == null ? 0 : data.LongLength;
        }

        private Response UserAreaRequest(Request request, List<string> rest)
        {
            RepositorySession session = CurrentSession(request);
            string sid = request.QueryValue("sid");
            User owner = sid == null ? session.User : repository.Users.Values.FirstOrDefault(u => u.Sid == sid);
            string id = request.QueryValue("id");
            string name = rest.Count == 1 ? rest[0] : null;
            if (request.Method == "GET" && id == null && name == null)
            {
                return Xml(200, Collection(repository.UserAreas.Where(a => a.Owner == owner).Select(UserAreaXml)));
            }
            UserAreaDef area = id != null
                ? repository.UserAreas.FirstOrDefault(a => a.Id.ToString(CultureInfo.InvariantCulture) == id)
                : repository.UserAreas.FirstOrDefault(a => a.Owner == owner && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            if (request.Method == "POST" && request.Header("Overwrite") == "F")
            {
                if (name == null || owner == null)
                {
                    throw RepositoryError.BadRequest(ErrorCode.InvalidName, "A user area is created by its name.");
                }
                if (area != null)
                {
                    throw RepositoryError.NameConflict(name);
                }
                area = new UserAreaDef { Id = repository.NextUserAreaId++, Name = name, Owner = owner };
                ChangeUserArea(area, ParseBody(request));
                repository.UserAreas.Add(area);
                return Xml(201, new XElement(Cr + "userarea", LfPrefix(), new XAttribute("id", area.Id)));
            }
            if (area == null)
            {
                throw RepositoryError.NotFound("User area " + (id ?? name));
            }
            switch (request.Method)
            {
                case "GET":
                    return Xml(200, UserAreaXml(area));
                case "POST":
                    ChangeUserArea(area, ParseBody(request));
                    return new Response(204);
                case "DELETE":
                    repository.UserAreas.Remove(area);
                    return new Response(204);
                case "XREPORT":
                    List<Entry> entries = area.EntryIds.Where(repository.Entries.ContainsKey).Select(e => repository.Entries[e]).ToList();
                    return Listing(session, ParseBody(request), entries);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on a user area");
        }

        /// <summary>
        /// Takes an LF:userarea body: its name, and the space-separated entry ids of its
        /// LF:userareaop's addentry and delentry elements.
        /// </summary>
        private void ChangeUserArea(UserAreaDef area, XElement body)
        {
            string name = (string)body.Attribute("name");
            if (name != null && repository.UserAreas.Any(a => a != area && a.Owner == area.Owner && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw RepositoryError.NameConflict(name);
            }
            area.Name = name ?? area.Name;
            XElement operations = body.Element(Cr + "userareaop");
            if (operations == null)
            {
                return;
            }
            foreach (XElement operation in operations.Elements())
            {
                foreach (string item in operation.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int entryId = ParseInt(item, "entry id");
                    area.EntryIds.Remove(entryId);
                    if (operation.Name.LocalName == "addentry")
                    {
                        area.EntryIds.Add(repository.FindEntry(entryId).Id);
                    }
                }
            }
        }

        private static XElement UserAreaXml(UserAreaDef area)
        {
            return new XElement(Cr + "userarea", LfPrefix(), new XAttribute("id", area.Id), new XAttribute("name", area.Name));
        }
    }
}

// Stand-in for the repository server's recycle bin and user areas. A deleted entry (with what
// it holds) goes to the recycle bin: GET /+LF/recyclebin lists it (unprefixed entry rows under a
// root giving the total, filtered by parentid= and sid=, sorted and windowed), MOVE
// /+LF/recyclebin/{id or uuid} restores it at the Destination path, DELETE purges it (all: every
// entry, or every one the sid= user deleted). A user area (/+LF/uarea) is a user's named list of
// entries: GET lists or reads them, POST creates one (Overwrite F) or renames it and adds or
// removes entries, DELETE deletes it, XREPORT ?id= browses its entries as an entry list.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    public sealed partial class RepositoryServer
    {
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
            RecycledEntry recycled = Guid.TryParse(rest[0], out uuid)
                ? repository.RecycleBin.FirstOrDefault(r => r.Entry.Uuid == uuid)
                : repository.RecycleBin.FirstOrDefault(r => r.Entry.Id == ParseInt(rest[0], "entry id"));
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
                    return new Response(200);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " in the recycle bin");
        }

        /// <summary>
        /// Removes a recycled entry for good, with the links to and from what it holds.
        /// </summary>
        private void Purge(RecycledEntry recycled)
        {
            repository.RecycleBin.Remove(recycled);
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
                    new XAttribute("edocmime", r.Entry.EdocType),
                    new XAttribute("extension", r.Entry.Extension),
                    new XAttribute("doctype", 0),
                    new XAttribute("page-count", r.Entry.Pages.Count),
                    new XAttribute("size", r.Entry.Edoc == null ? 0 : r.Entry.Edoc.LongLength)))));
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
                    return Listing(ParseBody(request), entries);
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

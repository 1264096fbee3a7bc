// Stand-in for the repository server's locks. LOCK on an entry takes a temporary lock (a
// Timeout in seconds, held by the session) or, with Timeout Infinite, a persistent one (held by
// the user until unlocked); with X-LF-CreateEntry it first creates the entry at the path; with
// an If header naming the lock it renews it or changes a persistent lock's comment. UNLOCK
// releases a lock by its Lock-Token. GET /+LF/plock/{id} answers an entry's persistent lock,
// /+LF/plocks and /+LF/locks list the locks. A locked entry refuses changes from anyone but
// its holder or a request naming the lock in its If header. This part also sends an entry's
// version control (and a PROPFIND naming a version by its Label), annotation, tag, version
// group, link and shortcut requests to their handlers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    public sealed partial class RepositoryServer
    {
        private static readonly string[] ReadMethods = { "GET", "XREPORT", "PROPFIND", "COPY", "XCOPYPAGE", "UNLOCK" };

        /// <summary>
        /// The entry requests beyond content and fields; null for one EntryRequest serves itself.
        /// </summary>
        private Response EntryStateRequest(Request request, Entry entry, List<string> names, RepositorySession session)
        {
            switch (request.Method)
            {
                case "LOCK":
                    return Lock(request, entry, names, session);
                case "XMKLINK":
                    return CreateShortcut(request, names, session);
            }
            if (entry == null)
            {
                return null;
            }
            if (!ReadMethods.Contains(request.Method))
            {
                CheckLock(request, entry, session);
            }
            if (request.QueryValue("ann") != null || request.QueryValue("op") == "createann")
            {
                return AnnotationRequest(request, entry, session);
            }
            if (request.QueryValue("tagid") != null || request.QueryValue("tag") == "watermarks")
            {
                return EntryTagRequest(request, entry);
            }
            if (request.QueryValue("vgroupid") != null)
            {
                return VersionGroupEntryRequest(request, entry);
            }
            if (request.Method == "PROPFIND" && request.Header("Label") != null)
            {
                return LabeledVersion(request, entry);
            }
            if (request.QueryValue("links") != null || request.QueryValue("notes") != null || request.Method == "XLINK")
            {
                return EntryLinkRequest(request, entry);
            }
            switch (request.Method)
            {
                case "UNLOCK":
                    return Unlock(request, entry);
                case "VERSION-CONTROL":
                case "CHECKOUT":
                case "CHECKIN":
                case "UNCHECKOUT":
                    return VersionControl(request, entry, session);
            }
            return null;
        }

        /// <summary>
        /// The entry's lock, or null when it has none or a temporary one ran out.
        /// </summary>
        private static LockRecord ActiveLock(Entry entry)
        {
            if (entry.Lock != null && entry.Lock.Timeout.HasValue && entry.Lock.Remaining < TimeSpan.Zero)
            {
                entry.Lock = null;
            }
            return entry.Lock;
        }

        /// <summary>
        /// The column_lock_type value: 0 none, 1 temporary, 2 persistent.
        /// </summary>
        internal static int LockType(Entry entry)
        {
            LockRecord held = ActiveLock(entry);
            return held == null ? 0 : held.IsPersistent ? 2 : 1;
        }

        private static bool Holds(Request request, LockRecord held, RepositorySession session)
        {
            string condition = request.Header("If") ?? "";
            return (held.IsPersistent ? held.Owner == session.User : held.Session == session)
                || condition.IndexOf(held.Token.ToString("D"), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Refuses a change to a locked entry (423, 9014) unless the request holds the lock.
        /// </summary>
        private static void CheckLock(Request request, Entry entry, RepositorySession session)
        {
            LockRecord held = ActiveLock(entry);
            if (held != null && !Holds(request, held, session))
            {
                throw new RepositoryError(423, ErrorCode.EntryLocked, "\"" + entry.Name + "\" is locked.");
            }
        }

        private Response Lock(Request request, Entry entry, List<string> names, RepositorySession session)
        {
            Response created = null;
            if (request.Header("X-LF-CreateEntry") != null)
            {
                EntryKind kind = request.Header("X-LF-CreateEntry") == "folder" ? EntryKind.Folder : EntryKind.Document;
                created = Create(request, names, kind, session);
                entry = repository.FindEntry(ParseInt(created.Headers.First(h => h.Key == "X-LF-ID").Value, "entry id"));
            }
            entry = Existing(entry, names);
            XElement body = request.Body.Length == 0 ? null : ParseBody(request);
            LockRecord held = ActiveLock(entry);
            if (request.Header("If") != null && (body == null || body.Name == Cr + "comment"))
            {
                // Renews a lock, or changes a persistent lock's comment.
                if (held == null || request.Header("If").IndexOf(held.Token.ToString("D"), StringComparison.OrdinalIgnoreCase) < 0)
                {
                    throw new RepositoryError(409, ErrorCode.NoSuchLock, "The entry holds no such lock.");
                }
                if (body != null)
                {
                    held.Comment = body.Value;
                }
                else
                {
                    held.Renewed = DateTime.UtcNow;
                }
                return LockAnswer(request, 200, held);
            }
            if (held != null && !(held.Session == session && !held.IsPersistent))
            {
                throw new RepositoryError(423, ErrorCode.EntryLocked, "\"" + entry.Name + "\" is locked.");
            }
            string etag = request.Header("If-Unmodified-Since");
            if (etag != null && etag != entry.ETag.ToString(CultureInfo.InvariantCulture))
            {
                throw new RepositoryError(412, ErrorCode.ModifiedSince, "\"" + entry.Name + "\" changed since it was read.");
            }
            string timeout = request.Header("Timeout") ?? "Infinite";
            LockRecord taken = new LockRecord { Owner = session.User };
            if (timeout.StartsWith("Second-", StringComparison.OrdinalIgnoreCase))
            {
                taken.Session = session;
                taken.Timeout = TimeSpan.FromSeconds(ParseInt(timeout.Substring(7), "timeout"));
            }
            if (body != null)
            {
                XElement scope = body.Element(Dav + "lockscope");
                taken.Shared = scope != null && scope.Element(Dav + "shared") != null;
                taken.Comment = (string)body.Element(Cr + "comment") ?? "";
            }
            entry.Lock = taken;
            int status = created != null ? 201 : etag != null || taken.IsPersistent ? 200 : 201;
            Response answer = LockAnswer(request, status, taken);
            if (created != null)
            {
                answer.Headers.AddRange(created.Headers);
            }
            return answer;
        }

        /// <summary>
        /// The lock's token and timeout in headers and, unless X-LF-HeaderOnly asked for none, in
        /// the body.
        /// </summary>
        private static Response LockAnswer(Request request, int status, LockRecord held)
        {
            string timeout = held.Timeout.HasValue
                ? "Second-" + ((int)held.Timeout.Value.TotalSeconds).ToString(CultureInfo.InvariantCulture)
                : "Infinite";
            XElement discovery = new XElement(Dav + "prop", new XAttribute(XNamespace.Xmlns + "D", Protocol.DavNamespace),
                new XElement(Dav + "lockdiscovery",
                    new XElement(Dav + "activelock",
                        new XElement(Dav + "locktype", new XElement(Dav + "write")),
                        new XElement(Dav + "lockscope", new XElement(Dav + (held.Shared ? "shared" : "exclusive"))),
                        new XElement(Dav + "depth", "0"),
                        new XElement(Dav + "timeout", timeout),
                        new XElement(Dav + "locktoken", new XElement(Dav + "href", "urn:uuid:" + held.Token.ToString("D"))))));
            Response answer = request.Header("X-LF-HeaderOnly") == "T" ? new Response(status) : Xml(status, discovery);
            return answer.With("Lock-Token", "<urn:uuid:" + held.Token.ToString("D") + ">")
                .With("Timeout", timeout)
                .With("Date", held.Created.ToString("r", CultureInfo.InvariantCulture));
        }

        private static Response Unlock(Request request, Entry entry)
        {
            LockRecord held = ActiveLock(entry);
            string token = request.Header("Lock-Token") ?? "";
            if (held == null || token.IndexOf(held.Token.ToString("D"), StringComparison.OrdinalIgnoreCase) < 0)
            {
                throw new RepositoryError(409, ErrorCode.NoSuchLock, "The entry holds no such lock.");
            }
            entry.Lock = null;
            return new Response(204);
        }

        /// <summary>
        /// GET /+LF/plock/{id}: the entry's persistent lock, if it holds one.
        /// </summary>
        private Response PersistentLockRequest(Request request, Entry entry)
        {
            CurrentSession(request);
            LockRecord held = ActiveLock(entry);
            if (request.Method != "GET")
            {
                throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on a persistent lock");
            }
            // An entry without a persistent lock is answered with its id alone: the client asks
            // before every change whether it holds one.
            XElement plock = held == null || !held.IsPersistent ? new XElement(Cr + "plock", new XAttribute("tocid", entry.Id)) : LockXml(Cr + "plock", held, entry);
            plock.Add(LfPrefix());
            return Xml(200, plock);
        }

        private static XElement LockXml(XName name, LockRecord held, Entry entry)
        {
            return new XElement(name,
                new XAttribute("locktoken", held.Token.ToString("D")),
                new XAttribute("sid", held.Owner.Sid),
                new XAttribute("tocid", entry.Id),
                new XAttribute("uuid", entry.Uuid),
                new XAttribute("path", entry.Parent == null ? "" : entry.Parent.ProtocolPath),
                new XAttribute("name", Repository.ToProtocolPath(entry.Name)),
                new XAttribute("mime", entry.EdocType),
                new XAttribute("extension", entry.Extension),
                new XAttribute("comment", held.Comment),
                new XAttribute("created", held.Created.ToString("r", CultureInfo.InvariantCulture)),
                new XAttribute("locklifetime", (int)held.Remaining.TotalSeconds));
        }

        /// <summary>
        /// GET /+LF/plocks or /+LF/locks: the persistent (or all) locks, filtered by owner (sid=)
        /// and session (sessid=), sorted (sort=, order=) and windowed (offset=, count= or num=).
        /// The rows are unprefixed plock elements under a root giving the total.
        /// </summary>
        private Response LockListing(Request request, bool persistentOnly)
        {
            CurrentSession(request);
            IEnumerable<Entry> locked = repository.Entries.Values.Where(e => ActiveLock(e) != null && (!persistentOnly || e.Lock.IsPersistent));
            string sid = request.QueryValue("sid");
            if (sid != null)
            {
                locked = locked.Where(e => e.Lock.Owner.Sid == sid);
            }
            string sessionId = request.QueryValue("sessid");
            if (sessionId != null)
            {
                locked = locked.Where(e => e.Lock.Session != null && e.Lock.Session.Id == ParseInt(sessionId, "session id"));
            }
            Func<Entry, object> key;
            switch (request.QueryValue("sort"))
            {
                case "comment": key = e => e.Lock.Comment; break;
                case "name": key = e => e.Name; break;
                case "path": key = e => e.Path; break;
                case "owner": key = e => e.Lock.Owner.Sid; break;
                case "tocid": key = e => e.Id; break;
                default: key = e => e.Lock.Created; break;
            }
            List<Entry> rows = request.QueryValue("order") == "desc"
                ? locked.OrderByDescending(key, new ValueComparer()).ToList()
                : locked.OrderBy(key, new ValueComparer()).ToList();
            int offset = ParseInt(request.QueryValue("offset") ?? "0", "offset");
            int count = ParseInt(request.QueryValue("count") ?? request.QueryValue("num") ?? "0", "count");
            XNamespace plain = Protocol.CrNamespace;
            XElement listing = new XElement(plain + "locks", new XAttribute("total", rows.Count),
                rows.Skip(offset).Take(count).Select(e => LockXml(plain + "plock", e.Lock, e)));
            return Xml(200, listing);
        }
    }
}

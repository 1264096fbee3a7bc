/*
 * Wraps the recycle bin operations of the repository's HTTP interface: purging, restoring, listing
 * entries and listing trustees. Each public method checks its arguments, builds a URL under
 * /+LF/recyclebin or /+LF/recyclebintrustees, and sends it through the session. Purge uses DELETE
 * and restore uses MOVE with a Destination header. A non-OK status is turned into an exception by
 * ProtocolUtil.DecodeError. Entry listings are not fetched here; instead RecycleBinListing
 * receives a query string of sort, order and optional parent and sid filters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Principal;
using System.Xml;
using Obnevio.HttpClient;
using System.Net;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    public static class RecycleBin
    {
        private const string CrNamespace = "http://obnevio.com/namespaces/cr/";

        public static void PurgeAllEntries(Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }
            // Sends DELETE to the whole-bin URL with no sid filter.
            SendPurgeRequest(new HttpUrl("/+LF/recyclebin/all"), session);
        }

        public static void PurgeAllEntries(IdentityReference reference, Session session)
        {
            if (reference == null)
            {
                throw new ArgumentNullException("reference");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }
            // Translate converts a name-based account into its SID form, so any IdentityReference
            // reaches the server as a sid query value. An account that cannot be mapped makes
            // Translate throw.
            SecurityIdentifier sid = (SecurityIdentifier)reference.Translate(typeof(SecurityIdentifier));
            HttpUrl uri = new HttpUrl("/+LF/recyclebin/all");
            uri.InsertQuery("sid", sid.Value);
            SendPurgeRequest(uri, session);
        }

        public static void PurgeAllEntries(AccountReference account, Session session)
        {
            if (account == null)
            {
                throw new ArgumentNullException("account");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }
            // Delegates to the IdentityReference overload, which checks the session again.
            PurgeAllEntries((IdentityReference)account.ToSecurityIdentifier(), session);
        }

        public static bool PurgeEntry(int entryId, Session session)
        {
            if (entryId < 1)
            {
                throw new ArgumentOutOfRangeException("entryId");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }
            // An ObnevioRepositoryException from the request becomes a false result; any other
            // exception, and the argument checks above, still throw.
            try
            {
                HttpUrl uri = new HttpUrl("/+LF/recyclebin");
                uri.AddPathComponent(entryId);
                SendPurgeRequest(uri, session);
            }
            catch (ObnevioRepositoryException)
            {
                return false;
            }
            return true;
        }

        public static bool PurgeEntry(Guid entryUuid, Session session)
        {
            if (entryUuid.Equals(Guid.Empty))
            {
                // Guid.Empty cannot name an entry, so it is refused.
                throw new ArgumentException("entryUuid");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }
            try
            {
                HttpUrl uri = new HttpUrl("/+LF/recyclebin");
                uri.AddPathComponent(entryUuid);
                SendPurgeRequest(uri, session);
            }
            catch (ObnevioRepositoryException)
            {
                return false;
            }
            return true;
        }

        public static void RestoreEntry(int entryId, string newPath, Session session)
        {
            if (entryId < 1)
            {
                throw new ArgumentOutOfRangeException("entryId");
            }
            // The new path must start with a backslash. For example, \Folder\Doc passes, while
            // Folder\Doc or null is refused.
            if (newPath == null || !newPath.StartsWith("\\"))
            {
                throw new ArgumentException("Entry path is invalid.", "newPath");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }
            HttpUrl uri = new HttpUrl("/+LF/recyclebin");
            uri.AddPathComponent(entryId);
            // Restores synchronously by passing isAsyn as false; the returned operation id is not
            // used.
            SendRestoreRequest(uri, newPath, false, session);
        }

        public static void RestoreEntry(Guid entryUuid, string newPath, Session session)
        {
            if (entryUuid.Equals(Guid.Empty))
            {
                throw new ArgumentException("Entry uuid is empty.", "entryUuid");
            }
            if (newPath == null || !newPath.StartsWith("\\"))
            {
                throw new ArgumentException("Entry path is invalid.", "newPath");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }
            HttpUrl uri = new HttpUrl("/+LF/recyclebin");
            uri.AddPathComponent(entryUuid);
            SendRestoreRequest(uri, newPath, false, session);
        }

        public static RecycleBinListing GetListing(RecycleBinColumn sortColumn, SortDirection sortDirection, Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }
            // The cast to a null SecurityIdentifier selects the filtering overload, which then
            // omits the sid part.
            return GetListing(sortColumn, sortDirection, (SecurityIdentifier)null, session);
        }

        public static RecycleBinListing GetListing(RecycleBinColumn sortColumn, SortDirection sortDirection, SecurityIdentifier sidFilter, Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }
            // Sorting by DeletedDateTime ascending, for example, builds sort=deleted&order=asc.
            string sortPart = "sort=" + RecycleBinColumnToString(sortColumn);
            string orderPart = "order=" + (sortDirection == SortDirection.Ascending ? "asc" : "desc");
            string query = sortPart + "&" + orderPart;
            if (sidFilter != null)
            {
                // The sid is appended only when a filter was given.
                query = query + "&sid=" + sidFilter.Value;
            }
            return new RecycleBinListing(query, session);
        }

        public static RecycleBinListing GetListing(int parentId, RecycleBinColumn sortColumn, SortDirection sortDirection, Session session)
        {
            if (parentId < 1)
            {
                throw new ArgumentOutOfRangeException("parentId");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }
            // The invariant culture keeps the parent id free of locale-specific number formatting.
            string query = string.Format(CultureInfo.InvariantCulture, "parentid={0}&sort={1}&order={2}",
                parentId, RecycleBinColumnToString(sortColumn), sortDirection == SortDirection.Ascending ? "asc" : "desc");
            return new RecycleBinListing(query, session);
        }

        public static RecycleBinListing GetListing(int parentId, RecycleBinColumn sortColumn, SortDirection sortDirection, SecurityIdentifier sidFilter, Session session)
        {
            if (parentId < 1)
            {
                throw new ArgumentOutOfRangeException("parentId");
            }
            // Unlike the overload without a parent id, this one requires a sid filter.
            if (sidFilter == null)
            {
                throw new ArgumentNullException("sidFilter");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }
            string query = string.Format(CultureInfo.InvariantCulture, "parentid={0}&sort={1}&order={2}&sid={3}",
                parentId, RecycleBinColumnToString(sortColumn), sortDirection == SortDirection.Ascending ? "asc" : "desc", sidFilter.Value);
            return new RecycleBinListing(query, session);
        }

        public static RecycleBinTrusteeCollection GetTrustees(Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }
            // The initial capacity of 16 only presizes the list; any number of trustees is
            // accepted.
            List<SecurityIdentifier> trustees = new List<SecurityIdentifier>(16);
            using (HttpRequest request = session.CreateRequest(new HttpUrl("/+LF/recyclebintrustees")))
            {
                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }
                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    // A col element must come first; its absence means the response is malformed.
                    if (!reader.ReadToFollowing("col", CrNamespace))
                    {
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                    }
                    // Each trustee element supplies one SID through its sid attribute. The
                    // SecurityIdentifier constructor throws if that value is not a valid SID
                    // string.
                    while (reader.ReadToFollowing("trustee", CrNamespace))
                    {
                        trustees.Add(new SecurityIdentifier(reader.GetAttribute("sid")));
                    }
                    reader.Close();
                }
            }
            return new RecycleBinTrusteeCollection(trustees, session);
        }

        internal static void SendPurgeRequest(HttpUrl uriPath, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uriPath))
            {
                // Only 200 OK counts as success; any other status is decoded into an exception.
                request.Method = "DELETE";
                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }
                }
            }
        }

        internal static Guid SendRestoreRequest(HttpUrl uri, string newPath, bool isAsyn, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                // MOVE with a Destination header names the path the entry is moved to; the path is
                // converted to URL form through EntryPath.
                request.Method = "MOVE";
                // With a null or empty path, no Destination header is sent. The public
                // RestoreEntry methods always pass a non-empty path.
                if (!string.IsNullOrEmpty(newPath))
                {
                    ((IDictionary<string, object>)request.Headers).Add("Destination", new HttpUrl(new EntryPath(newPath)).ToUrlString());
                }
                ((IDictionary<string, object>)request.Headers).Add("X-LF-LongOperation", isAsyn ? "T" : "F");
                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }
                    // When the response carries X-LF-OperationID, its value is parsed as a Guid,
                    // and a malformed value makes the Guid constructor throw. Without that header,
                    // Guid.Empty is returned.
                    if (response.Headers.ContainsKey("X-LF-OperationID"))
                    {
                        return new Guid(response.Headers["X-LF-OperationID"]);
                    }
                    return Guid.Empty;
                }
            }
        }

        /// <summary>
        /// Maps a column to the sort key used in the query. DeleterName and DeleterSid share
        /// "deleter". An unlisted value yields null, which the GetListing callers then write as an
        /// empty sort value such as sort=&amp;order=asc.
        /// </summary>
        internal static string RecycleBinColumnToString(RecycleBinColumn column)
        {
            switch (column)
            {
                case RecycleBinColumn.CreatedDateTime:
                    return "created";
                case RecycleBinColumn.DeletedDateTime:
                    return "deleted";
                case RecycleBinColumn.DeleterName:
                    return "deleter";
                case RecycleBinColumn.DeleterSid:
                    return "deleter";
                case RecycleBinColumn.Extension:
                    return "extension";
                case RecycleBinColumn.Guid:
                    return "uuid";
                case RecycleBinColumn.Id:
                    return "tocid";
                case RecycleBinColumn.EdocMimeType:
                    return "edocmime";
                case RecycleBinColumn.Name:
                    return "name";
                case RecycleBinColumn.ParentPath:
                    return "path";
                case RecycleBinColumn.Type:
                    return "etype";
                default:
                    return null;
            }
        }
    }
}

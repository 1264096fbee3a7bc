// Stand-in for the repository server's administration requests: the repositories it serves
// (XREPORT /+LF/repositories/) and the one's settings (XREPORT /+LF/repositoryinfo), its named
// users and named devices (GET /+LF/nameduser[?sid=], /+LF/lfnameduser, /+LF/nameddevice[?hostid=]:
// the users it was started with, and the client hosts of the open sessions), the open sessions
// (GET /+LF/sess[?fields=ops]) and ending one (POST /+LF/terminate/{id}), the repository options
// (GET /+LF/dboption/{name} and /+LF/dboptions, POST /+LF/dboptions; IdleLogoutMinutes is the
// session timeout), the search catalog (/+LF/catalog[/attach|/detach|/lang],
// /+LF/catalogconnstatus), whose folder on this machine holds a catalog.id file, and what the server
// tells of its database and machine: /+LF/sqldatabase (the repository is kept in this process's
// memory, so the "database" is the repository by its name, kept by the Repository class for the
// process's own account), /+LF/drives and /+LF/dir (this machine's drives and folders),
// /+LF/extensions and /+LF/indexablefiletype (the extensions of the machine's MIME table
// /etc/mime.types; those of text types are the indexable ones) and /+LF/timezones (the time
// zones .NET lists from the machine's tz database; a territory's are those its zone.tab gives).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    /// <summary>
    /// The search catalog's settings and whether it is attached.
    /// </summary>
    internal sealed class CatalogSettings
    {
        public string Id = "";
        public string Name = "";
        public string Path = "";
        public int Port;
        public string Server = "";
        public string Language = "";
        public bool Attached;
    }

    public sealed partial class RepositoryServer
    {
        private const int SelfTermination = 9049;
        private const string CatalogIdFile = "catalog.id";
        private const int CatalogReady = 1;
        private const int CatalogError = 2;

        private readonly Dictionary<string, string> repositoryOptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly CatalogSettings catalog = new CatalogSettings();

        /// <summary>
        /// The administration requests that need no session; null for the others.
        /// </summary>
        private Response OpenAdminRequest(Request request, string area)
        {
            switch (area)
            {
                case "repositories":
                    return RepositoryList();
                case "repositoryinfo":
                    return RepositoryInfo(request);
                case "nameduser":
                    return NamedUsers(request, false);
                case "lfnameduser":
                    return request.Method == "POST" ? SaveNamedUserStatus(request) : NamedUsers(request, true);
                case "nameddevice":
                    return NamedDevices(request);
            }
            return null;
        }

        /// <summary>
        /// XREPORT /+LF/repositories/: the repositories this server serves (it needs no session).
        /// </summary>
        private Response RepositoryList()
        {
            ReportWriter report = new ReportWriter();
            report.StartElement("col", Protocol.CrNamespace);
            foreach (string name in ListedRepositories())
            {
                report.StartElement("repository", Protocol.CrNamespace);
                report.Attribute("name", name);
                report.EndElement();
            }
            report.EndElement();
            return new Response(200).WithBody(report.ToArray(), "application/octet-stream");
        }

        /// <summary>
        /// XREPORT /+LF/repositoryinfo: the settings of the repository the Host header names.
        /// </summary>
        private Response RepositoryInfo(Request request)
        {
            CheckRepositoryName(request);
            ReportWriter report = new ReportWriter();
            report.StartElement("repository", Protocol.CrNamespace);
            report.Attribute("name", repository.Name);
            report.Attribute("uuid", repositoryUuid.ToString());
            report.Attribute("automount", "T");
            report.Attribute("catalog-path", catalog.Path);
            report.Attribute("catalog-name", catalog.Name);
            report.Attribute("catalog-port", catalog.Port.ToString(CultureInfo.InvariantCulture));
            report.Attribute("catalog-server", catalog.Server);
            report.Attribute("catalog-lang-code", catalog.Language);
            report.Attribute("catalog-status", catalog.Attached ? "2" : "1");
            report.EndElement();
            return new Response(200).WithBody(report.ToArray(), "application/octet-stream");
        }

        private readonly Guid repositoryUuid = Guid.NewGuid();

        /// <summary>
        /// The named users (each user the server was started with), by ?sid= one of them; the
        /// repository's named users (/+LF/lfnameduser) are those whose named-user status is not
        /// none, read-only or not as their status says.
        /// </summary>
        private Response NamedUsers(Request request, bool withUserName)
        {
            string sid = request.QueryValue("sid");
            List<User> users = repository.Users.Values.Where(u => (sid == null || u.Sid == sid) && (!withUserName || NamedUserStatusOf(u) != 0)).OrderBy(u => u.Name).ToList();
            if (sid != null && users.Count == 0)
            {
                throw RepositoryError.NotFound("Named user " + sid);
            }
            IEnumerable<XElement> items = users.Select(u => new XElement(Cr + "nameduser",
                withUserName ? new XElement(Cr + "username", u.Name) : null,
                new XElement(Cr + "name", withUserName ? repository.Name : u.Name), new XElement(Cr + "sid", u.Sid),
                new XElement(Cr + "readonly", withUserName && NamedUserStatusOf(u) == 1 ? "true" : "false")));
            return Xml(200, sid == null ? new XElement(Cr + "col", LfPrefix(), items) : items.Single());
        }

        /// <summary>
        /// The named devices: the client hosts of the open sessions, by ?hostid= one of them.
        /// </summary>
        private Response NamedDevices(Request request)
        {
            string host = request.QueryValue("hostid");
            List<RepositorySession> sessions = repository.Sessions.Values.Where(s => s.HostName.Length > 0).ToList();
            List<XElement> devices = sessions.Select(s => s.HostName).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(h => host == null || string.Equals(h, host, StringComparison.OrdinalIgnoreCase))
                .Select(h => new XElement(Cr + "nameddevice", new XElement(Cr + "name", h), new XElement(Cr + "hostid", h),
                    new XElement(Cr + "readonly", sessions.Where(s => string.Equals(s.HostName, h, StringComparison.OrdinalIgnoreCase)).All(s => s.ReadOnly) ? "true" : "false"))).ToList();
            if (host != null && devices.Count == 0)
            {
                throw RepositoryError.NotFound("Named device " + host);
            }
            return Xml(200, host == null ? new XElement(Cr + "col", LfPrefix(), devices) : devices[0]);
        }

        /// <summary>
        /// GET /+LF/sess: the open sessions; with ?fields=ops each with its volume operations.
        /// </summary>
        private Response SessionList(Request request)
        {
            CurrentSession(request);
            bool operations = request.QueryValue("fields") == "ops";
            return Xml(200, new XElement(Cr + "col", LfPrefix(), repository.Sessions.Values.OrderBy(s => s.Id).Select(s =>
            {
                XElement xml = SessionXml(s);
                xml.Add(new XElement(Cr + "repositoryname", serverSessions.Contains(s) ? "" : repository.Name), new XElement(Cr + "hostname", s.HostName),
                    new XElement(Cr + "useragent", s.UserAgent), new XElement(Cr + "lastact", s.LastActivity.ToString("r", CultureInfo.InvariantCulture)));
                if (operations)
                {
                    xml.Add(new XElement(Cr + "col", volumeOperations.Values.Where(o => o.Owner == s).Select(o => VolumeOperationStatus(o))));
                }
                return xml;
            })));
        }

        /// <summary>
        /// POST /+LF/terminate/{id}: ends another session; 410 when there is none with that id.
        /// </summary>
        private Response TerminateSession(Request request, List<string> rest)
        {
            RepositorySession caller = CurrentSession(request);
            int id = ParseInt(rest.Count > 0 ? rest[0] : null, "session id");
            RepositorySession target = repository.Sessions.Values.FirstOrDefault(s => s.Id == id);
            if (target == null)
            {
                return new Response(410);
            }
            if (target == caller)
            {
                throw new RepositoryError(409, SelfTermination, "A session does not end itself this way.");
            }
            repository.CloseSession(target);
            return new Response(200);
        }

        /// <summary>
        /// GET /+LF/dboption/{name} and /+LF/dboptions, POST /+LF/dboptions with one LF:dboption or
        /// an LF:dboptions of them.
        /// </summary>
        private Response RepositoryOptionRequest(Request request, string area, List<string> rest)
        {
            CurrentSession(request);
            repositoryOptions["IdleLogoutMinutes"] = ((int)repository.SessionTimeout.TotalMinutes).ToString(CultureInfo.InvariantCulture);
            if (request.Method == "POST")
            {
                XElement body = ParseBody(request);
                foreach (XElement option in body.Name.LocalName == "dboption" ? new[] { body } : body.Elements(Cr + "dboption"))
                {
                    string name = (string)option.Attribute("name");
                    if (string.IsNullOrEmpty(name))
                    {
                        throw RepositoryError.BadRequest(ErrorCode.InvalidName, "An option needs a name.");
                    }
                    if (name.Equals("IdleLogoutMinutes", StringComparison.OrdinalIgnoreCase))
                    {
                        repository.SessionTimeout = TimeSpan.FromMinutes(ParseInt(option.Value, name));
                    }
                    repositoryOptions[name] = option.Value;
                }
                return new Response(200);
            }
            if (area == "dboption")
            {
                string value;
                if (rest.Count == 0 || !repositoryOptions.TryGetValue(rest[0], out value))
                {
                    throw RepositoryError.NotFound("Option " + (rest.Count > 0 ? rest[0] : ""));
                }
                return Xml(200, new XElement(Cr + "dboption", LfPrefix(), new XAttribute("name", rest[0]), value));
            }
            return Xml(200, new XElement(Cr + "dboptions", LfPrefix(), repositoryOptions.Select(o => new XElement(Cr + "dboption", new XAttribute("name", o.Key), o.Value))));
        }

        /// <summary>
        /// The catalog: GET reads it, PUT creates it (and its folder), POST changes its settings,
        /// DELETE removes it; /attach takes over the catalog in an existing folder, /detach lets go
        /// of it, PUT /lang sets its language.
        /// </summary>
        private Response CatalogRequest(Request request, List<string> rest)
        {
            CurrentSession(request);
            string action = rest.Count > 0 ? rest[0] : "";
            if (action == "attach")
            {
                string path = (string)ParseBody(request).Element(Cr + "catalog-path");
                string idFile = Path.Combine(path ?? "", CatalogIdFile);
                if (string.IsNullOrEmpty(path) || !File.Exists(idFile))
                {
                    throw new RepositoryError(404, ErrorCode.EntryNotFound, "No catalog in \"" + path + "\"");
                }
                catalog.Path = path;
                catalog.Id = File.ReadAllText(idFile).Trim();
                catalog.Attached = true;
            }
            else if (action == "detach")
            {
                catalog.Attached = false;
            }
            else if (action == "lang" && request.Method == "PUT")
            {
                catalog.Language = (string)ParseBody(request).Element(Cr + "catalog-lang-code") ?? "";
            }
            else if (request.Method == "PUT" || request.Method == "POST")
            {
                XElement sent = ParseBody(request);
                if (request.Method == "PUT" && catalog.Attached)
                {
                    throw RepositoryError.NameConflict("The catalog");
                }
                catalog.Name = (string)sent.Element(Cr + "catalog-name") ?? catalog.Name;
                catalog.Path = (string)sent.Element(Cr + "catalog-path") ?? catalog.Path;
                catalog.Port = sent.Element(Cr + "catalog-port") == null ? catalog.Port : ParseInt((string)sent.Element(Cr + "catalog-port"), "catalog port");
                catalog.Server = (string)sent.Element(Cr + "catalog-server") ?? catalog.Server;
                catalog.Language = (string)sent.Element(Cr + "catalog-lang-code") ?? catalog.Language;
                if (request.Method == "PUT")
                {
                    try
                    {
                        Directory.CreateDirectory(catalog.Path);
                        catalog.Id = Guid.NewGuid().ToString();
                        File.WriteAllText(Path.Combine(catalog.Path, CatalogIdFile), catalog.Id);
                    }
                    catch (Exception e)
                    {
                        if (!(e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException))
                        {
                            throw;
                        }
                        throw new RepositoryError(409, InvalidVolumePath, "Cannot make the catalog in \"" + catalog.Path + "\": " + e.Message);
                    }
                    catalog.Attached = true;
                }
            }
            else if (request.Method == "DELETE")
            {
                if (catalog.Attached && File.Exists(Path.Combine(catalog.Path, CatalogIdFile)))
                {
                    File.Delete(Path.Combine(catalog.Path, CatalogIdFile));
                }
                catalog.Attached = false;
                catalog.Id = "";
            }
            return Xml(200, new XElement(Cr + "catalog", LfPrefix(),
                new XElement(Cr + "catalog-id", catalog.Id),
                new XElement(Cr + "catalog-name", catalog.Name),
                new XElement(Cr + "catalog-path", catalog.Path),
                new XElement(Cr + "catalog-port", catalog.Port),
                new XElement(Cr + "catalog-server", catalog.Server),
                new XElement(Cr + "catalog-lang-code", catalog.Language),
                new XElement(Cr + "catalog-exists", catalog.Attached ? "1" : "0")));
        }

        /// <summary>
        /// GET /+LF/catalogconnstatus: whether the catalog's search server answers on its port.
        /// </summary>
        private Response CatalogConnectionStatus(Request request)
        {
            CurrentSession(request);
            string error = "";
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(catalog.Server, catalog.Port);
                }
            }
            catch (Exception e)
            {
                if (!(e is SocketException || e is ArgumentException))
                {
                    throw;
                }
                error = e.Message;
            }
            return Xml(200, new XElement(Cr + "catalog-conn-status-info", LfPrefix(),
                new XElement(Cr + "catalog-conn-status", error.Length == 0 ? CatalogReady : CatalogError),
                new XElement(Cr + "catalog-id", catalog.Id),
                new XElement(Cr + "catalog-name", catalog.Name),
                new XElement(Cr + "catalog-repo-uuid", repositoryUuid.ToString()),
                new XElement(Cr + "catalog-lfs-serv-name", catalog.Server),
                new XElement(Cr + "catalog-lfs-port", catalog.Port),
                new XElement(Cr + "catalog-lfs-err-code", error.Length == 0 ? 0 : IOError),
                new XElement(Cr + "catalog-lfs-err-msg", error)));
        }

        private const string MimeTable = "/etc/mime.types";
        private const string ZoneTable = "/usr/share/zoneinfo/zone.tab";

        /// <summary>
        /// GET /+LF/sqldatabase, XREPORT /+LF/drives?types=, XREPORT /+LF/dir (LF:folderpath),
        /// XREPORT /+LF/extensions, GET /+LF/indexablefiletype and GET
        /// /+LF/timezones[?territory=|locale=session|rawoffset=].
        /// </summary>
        private Response MachineRequest(Request request, string area)
        {
            RepositorySession session = CurrentSession(request);
            ReportWriter report = new ReportWriter();
            report.StartElement("col", Protocol.CrNamespace);
            switch (area)
            {
                case "sqldatabase":
                    return Xml(200, new XElement(Cr + "sqldatabase", LfPrefix(),
                        new XElement(Cr + "sqldriver", typeof(Repository).FullName),
                        new XElement(Cr + "datasource", Environment.MachineName),
                        new XElement(Cr + "sqldatabasename", repository.Name),
                        new XElement(Cr + "sqlusername", Environment.UserName),
                        new XElement(Cr + "sqltrustedauth", "true")));
                case "drives":
                    // The filter has the bit 1 << (the drive type's number) for each type asked.
                    int types = ParseInt(request.QueryValue("types"), "drive types");
                    foreach (DriveInfo drive in DriveInfo.GetDrives())
                    {
                        int type = drive.DriveType == System.IO.DriveType.Removable ? 1 : drive.DriveType == System.IO.DriveType.Fixed ? 2
                            : drive.DriveType == System.IO.DriveType.Network ? 4 : drive.DriveType == System.IO.DriveType.CDRom ? 8
                            : drive.DriveType == System.IO.DriveType.Ram ? 16 : 0;
                        if (((type << 2) & types) != 0)
                        {
                            report.StartElement("dir", Protocol.CrNamespace);
                            report.Attribute("name", drive.Name);
                            report.Attribute("drivetype", type.ToString(CultureInfo.InvariantCulture));
                            report.EndElement();
                        }
                    }
                    break;
                case "dir":
                    string path = (string)ParseBody(request).Element(Cr + "folderpath");
                    if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                    {
                        throw RepositoryError.NotFound("Folder \"" + path + "\"");
                    }
                    string[] folders;
                    try
                    {
                        folders = Directory.GetDirectories(path);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        throw new RepositoryError(403, ErrorCode.AccessDenied, "Access denied.");
                    }
                    foreach (string name in folders.Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal))
                    {
                        report.StartElement("dir", Protocol.CrNamespace);
                        report.Attribute("name", name);
                        report.EndElement();
                    }
                    break;
                case "extensions":
                    foreach (string extension in MimeTypes().Select(t => t.Key).Distinct().OrderBy(e => e, StringComparer.Ordinal))
                    {
                        report.StartElement("extension", Protocol.CrNamespace);
                        report.Attribute("name", extension);
                        report.EndElement();
                    }
                    break;
                case "indexablefiletype":
                    return Xml(200, new XElement(Cr + "file-types", LfPrefix(), MimeTypes().Where(t => t.Value.StartsWith("text/", StringComparison.Ordinal))
                        .Select(t => new XElement(Cr + "file-type", new XElement(Cr + "extension", t.Key), new XElement(Cr + "mime", t.Value)))));
                case "timezones":
                    return Xml(200, Collection(TimeZones(request, session).Select(id => new XElement(Cr + "tz", new XAttribute("tzid", id)))));
            }
            report.EndElement();
            return new Response(200).WithBody(report.ToArray(), "application/octet-stream");
        }

        /// <summary>
        /// The machine's MIME table: each file name extension with its MIME type, in the table's order.
        /// </summary>
        private static List<KeyValuePair<string, string>> MimeTypes()
        {
            List<KeyValuePair<string, string>> types = new List<KeyValuePair<string, string>>();
            foreach (string line in File.Exists(MimeTable) ? File.ReadAllLines(MimeTable) : new string[0])
            {
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 1 && !words[0].StartsWith("#", StringComparison.Ordinal))
                {
                    types.AddRange(words.Skip(1).Select(e => new KeyValuePair<string, string>(e, words[0])));
                }
            }
            return types;
        }

        /// <summary>
        /// The time zone ids asked for: all, a territory's (given, or the session locale's), or
        /// those whose standard offset is rawoffset minutes.
        /// </summary>
        private static IEnumerable<string> TimeZones(Request request, RepositorySession session)
        {
            IEnumerable<TimeZoneInfo> zones = TimeZoneInfo.GetSystemTimeZones();
            string territory = request.QueryValue("territory");
            if (request.QueryValue("locale") == "session")
            {
                try
                {
                    territory = new RegionInfo(CultureInfo.CreateSpecificCulture(session.Locale["name"].Replace('_', '-')).Name).TwoLetterISORegionName;
                }
                catch (ArgumentException)
                {
                    throw RepositoryError.BadRequest(ErrorCode.OutOfRange, "No territory for the locale \"" + session.Locale["name"] + "\"");
                }
            }
            if (territory != null)
            {
                HashSet<string> ids = new HashSet<string>((File.Exists(ZoneTable) ? File.ReadAllLines(ZoneTable) : new string[0])
                    .Select(l => l.Split('\t')).Where(f => f.Length > 2 && string.Equals(f[0], territory, StringComparison.OrdinalIgnoreCase)).Select(f => f[2]));
                zones = zones.Where(z => ids.Contains(z.Id));
            }
            string offset = request.QueryValue("rawoffset");
            if (offset != null)
            {
                int minutes = ParseInt(offset, "offset");
                zones = zones.Where(z => z.BaseUtcOffset.TotalMinutes == minutes);
            }
            return zones.Select(z => z.Id).Distinct();
        }
    }
}

// Stand-in for the repository server's administration through a server session: a Windows
// account signs in with Negotiate (OPTIONS / with X-LF-NoRepository: T) and gets a session that
// is not in a repository. Windows sign-in is not rebuilt (see stubs/secur32): a Negotiate token
// names the account and is taken as it is. The Windows accounts are those the server was started
// with (--windows-user, AddWindowsUser); they log in to the repository with Negotiate as well,
// and the first one is a server administrator. Only an administrator's server session is served:
// the server settings and administrators (POST /+LF/server with LF:server, GET
// /+LF/serveradmins), the administrator check (XREPORT /+LF/sess/), the sessions (GET
// /+LF/sess[?fields=ops], GET /+LF/sess/{id}, POST /+LF/terminate/{id}), the repositories it
// hosts (XCREATE, XATTACH, XDETACH, DELETE, XMOUNT, XUNMOUNT, and POST to change the database, on
// /+LF/repository/{name}; GET /+LF/sqldatabase/{name}), the time-stamp authority profiles (GET,
// PUT, DELETE, XLFVERIFYTIMESTAMP on /+LF/timestampauthority[/{name}]), the server's e-mail
// notifications (/+LF/emailnotification?class=server) and the server-wide e-mail server profile
// (/+LF/emailserverprofile?id=0).
//
// A repository created or attached here is a name with the settings sent (DBMS, data source,
// database, SQL account, paths, search server, volume); no database is made or opened and nobody
// logs in to it, as the stand-in serves only its own repository, which is listed first and not
// managed by these calls. The mounted ones are listed beside it (XREPORT /+LF/repositories/). A
// detached repository keeps its database, so attaching that database (the same DBMS, data source
// and database name) brings it back; a deleted one is gone. No session is ever open on a hosted
// repository, so the ForceUnmount options change nothing.
//
// A time-stamp authority is an outside service, and the stand-in calls none: it accepts a time
// stamp sent for verification when the profile named exists and is enabled, the stamp carries a
// cutoff time, and its time-stamp token stamps the signed value (checked as in
// TimeStampRequests.cs; whether the authority's certificate is trusted is not checked).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    /// <summary>
    /// A repository the server hosts besides its own: the settings sent, by their element names.
    /// </summary>
    internal sealed class HostedRepository
    {
        public string Name;
        public Dictionary<string, string> Settings = new Dictionary<string, string>();
        public bool Attached = true;
        public bool Mounted = true;
    }

    public sealed partial class RepositoryServer
    {
        /// <summary>
        /// The domain part of the Windows accounts' SIDs; the relative id follows.
        /// </summary>
        private const string WindowsSidPrefix = "S-1-5-21-1180699209-877415012-3182924384-";
        private const int FirstServerNotificationType = 100;
        private const int ServerNotificationTypes = 3;

        private static readonly string[] ServerAreas =
        {
            "server", "serveradmins", "sess", "terminate", "repository", "sqldatabase", "timestampauthority",
            "emailnotification", "emailserverprofile",
        };

        private readonly HashSet<string> windowsUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<User> serverAdmins = new List<User>();
        private readonly HashSet<RepositorySession> serverSessions = new HashSet<RepositorySession>();
        private readonly Dictionary<string, string> serverSettings = new Dictionary<string, string>();
        private readonly List<HostedRepository> hostedRepositories = new List<HostedRepository>();
        private readonly XmlObjectStore timeStampAuthorities = new XmlObjectStore("tsaprofile", "name", ErrorCode.AlreadyExists, ErrorCode.EntryNotFound);
        private XElement serverEmailProfile = new XElement(Protocol.Cr + "emailserverprofile", new XAttribute("id", 0),
            new XElement(Protocol.Cr + "isssl", "F"), new XElement(Protocol.Cr + "port", 25), new XElement(Protocol.Cr + "passwd", ""),
            new XElement(Protocol.Cr + "servername", ""), new XElement(Protocol.Cr + "username", ""));

        /// <summary>
        /// Adds a Windows account that signs in with Negotiate; the first one added is a server
        /// administrator.
        /// </summary>
        public void AddWindowsUser(string name)
        {
            lock (repository)
            {
                if (string.IsNullOrEmpty(name) || repository.Users.ContainsKey(name))
                {
                    throw new ArgumentException("\"" + name + "\" is no new account name.");
                }
                User user = new User { Name = name, Sid = WindowsSidPrefix + (repository.NextRid++).ToString(CultureInfo.InvariantCulture) };
                repository.Users[name] = user;
                windowsUsers.Add(name);
                if (windowsUsers.Count == 1)
                {
                    serverAdmins.Add(user);
                }
            }
        }

        /// <summary>
        /// The Windows account a Negotiate authorization names (the first line of the stand-in's
        /// token), or null when it names none the server was started with.
        /// </summary>
        private User WindowsUser(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Negotiate ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string name;
            try
            {
                name = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(10).Trim())).Split('\n')[0];
            }
            catch (FormatException)
            {
                return null;
            }
            User user;
            return windowsUsers.Contains(name) && repository.Users.TryGetValue(name, out user) ? user : null;
        }

        /// <summary>
        /// OPTIONS with X-LF-NoRepository and Negotiate: a server session for the Windows account.
        /// </summary>
        private Response ServerLogIn(Request request)
        {
            User user = WindowsUser(request.Header("Authorization"));
            if (user == null)
            {
                throw new RepositoryError(401, ErrorCode.BadCredentials, "No Windows account of this server signed in.");
            }
            RepositorySession session = repository.OpenSession(user);
            session.HostName = request.Header("X-LF-Hostname") ?? "";
            session.UserAgent = request.Header("User-Agent") ?? "";
            serverSessions.Add(session);
            return new Response(200).With("Set-Cookie", "sesstoken=" + session.Token + "; path=/");
        }

        /// <summary>
        /// A request of a server session (X-LF-NoRepository), for a server administrator only;
        /// null for the areas served otherwise.
        /// </summary>
        private Response ServerRequest(Request request, string area, List<string> rest)
        {
            if (!ServerAreas.Contains(area))
            {
                return null;
            }
            RepositorySession session = CurrentSession(request);
            if (!serverSessions.Contains(session) || !serverAdmins.Contains(session.User))
            {
                throw new RepositoryError(403, ErrorCode.AccessDenied, "Only a server administrator's server session does this.");
            }
            switch (area)
            {
                case "server":
                    return ServerChange(request);
                case "serveradmins":
                    return Xml(200, Collection(serverAdmins.Select(a => new XElement(Cr + "winacct", new XAttribute("name", a.Name), new XAttribute("sid", a.Sid)))));
                case "sess":
                    return ServerSessionRequest(request, rest);
                case "terminate":
                    return TerminateSession(request, rest);
                case "repository":
                    return HostedRepositoryRequest(request, rest);
                case "sqldatabase":
                    return DatabaseInfo(Hosted(rest));
                case "timestampauthority":
                    return TimeStampAuthorityRequest(request, rest);
                case "emailnotification":
                    return EmailNotificationRequest(request);
                default:
                    return ServerEmailProfileRequest(request);
            }
        }

        /// <summary>
        /// POST /+LF/server: LF:addadmin and LF:deladmin name a Windows account to make or unmake
        /// a server administrator; any other element is a server setting.
        /// </summary>
        private Response ServerChange(Request request)
        {
            foreach (XElement element in ParseBody(request).Elements().Where(e => e.Name.Namespace == Cr))
            {
                string name = element.Name.LocalName;
                if (name == "addadmin" || name == "deladmin")
                {
                    User account;
                    if (!windowsUsers.Contains(element.Value) || !repository.Users.TryGetValue(element.Value, out account))
                    {
                        throw new RepositoryError(404, ErrorCode.TrusteeNotFound, "No Windows account \"" + element.Value + "\" here.");
                    }
                    if (name == "addadmin" && !serverAdmins.Contains(account))
                    {
                        serverAdmins.Add(account);
                    }
                    else if (name == "deladmin" && !serverAdmins.Remove(account))
                    {
                        throw new RepositoryError(404, ErrorCode.TrusteeNotFound, "\"" + element.Value + "\" is no server administrator.");
                    }
                }
                else
                {
                    // Kept as the server information report gives them; flexiblelic comes as T/F.
                    serverSettings[name] = name == "flexiblelic" ? (element.Value == "T" ? "true" : "false") : element.Value;
                }
            }
            return new Response(200);
        }

        /// <summary>
        /// A server setting as Server.Save left it, or its value while none was saved.
        /// </summary>
        private string ServerSetting(string name, string current)
        {
            string saved;
            return serverSettings.TryGetValue(name, out saved) ? saved : current;
        }

        /// <summary>
        /// XREPORT /+LF/sess/ and GET /+LF/sess: the session list; GET /+LF/sess/{id}: that
        /// session's entry of it.
        /// </summary>
        private Response ServerSessionRequest(Request request, List<string> rest)
        {
            if (rest.Count == 0 && (request.Method == "XREPORT" || request.Method == "GET"))
            {
                return SessionList(request);
            }
            if (rest.Count != 1 || request.Method != "GET")
            {
                throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on the sessions");
            }
            int id = ParseInt(rest[0], "session id");
            XElement list;
            using (MemoryStream body = new MemoryStream(SessionList(request).Body))
            {
                list = XDocument.Load(body).Root;
            }
            XElement session = list.Elements(Cr + "sess").FirstOrDefault(s => (int)s.Element(Cr + "sessid") == id);
            if (session == null)
            {
                throw RepositoryError.NotFound("Session " + rest[0]);
            }
            return Xml(200, new XElement(session));
        }

        /// <summary>
        /// The repositories the server lists: its own, then the mounted ones it hosts.
        /// </summary>
        private IEnumerable<string> ListedRepositories()
        {
            return new[] { repository.Name }.Concat(hostedRepositories.Where(r => r.Mounted).Select(r => r.Name));
        }

        /// <summary>
        /// The attached repository the first path segment names; the server's own is not managed
        /// by Server calls.
        /// </summary>
        private HostedRepository Hosted(List<string> rest)
        {
            string name = rest.Count == 1 ? rest[0] : "";
            if (string.Equals(name, repository.Name, StringComparison.OrdinalIgnoreCase))
            {
                throw new RepositoryError(409, ErrorCode.InvalidOperation, "The stand-in's own repository is not managed by Server calls.");
            }
            HostedRepository hosted = hostedRepositories.FirstOrDefault(r => r.Attached && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
            if (hosted == null)
            {
                throw new RepositoryError(404, ErrorCode.RepositoryNotFound, "No repository \"" + name + "\" here.");
            }
            return hosted;
        }

        private static bool SameDatabase(Dictionary<string, string> one, Dictionary<string, string> other)
        {
            return new[] { "dbmstype", "datasource", "sqldatabasename" }.All(key =>
                string.Equals(one.ContainsKey(key) ? one[key] : "", other.ContainsKey(key) ? other[key] : "", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// /+LF/repository/{name}: XCREATE makes a repository in a database no other one holds,
        /// XATTACH takes back a detached one's database under the name, XDETACH lets go of it
        /// (keeping its database), DELETE removes it, XMOUNT and XUNMOUNT list it or not, POST
        /// changes its database.
        /// </summary>
        private Response HostedRepositoryRequest(Request request, List<string> rest)
        {
            if (request.Method != "XCREATE" && request.Method != "XATTACH")
            {
                HostedRepository hosted = Hosted(rest);
                switch (request.Method)
                {
                    case "XDETACH":
                        hosted.Attached = hosted.Mounted = false;
                        break;
                    case "DELETE":
                        hostedRepositories.Remove(hosted);
                        break;
                    case "XMOUNT":
                        hosted.Mounted = true;
                        break;
                    case "XUNMOUNT":
                        hosted.Mounted = false;
                        break;
                    case "POST":
                        ChangeDatabase(hosted, (string)ParseBody(request).Element(Cr + "connectionstring") ?? "", request.QueryValue("validate") == "T");
                        break;
                    default:
                        throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on a repository");
                }
                return new Response(200);
            }
            string name = rest.Count == 1 ? rest[0] : "";
            if (string.Equals(name, repository.Name, StringComparison.OrdinalIgnoreCase)
                || hostedRepositories.Any(r => r.Attached && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw RepositoryError.NameConflict(name);
            }
            Dictionary<string, string> settings = ParseBody(request).Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
            if (request.Method == "XCREATE")
            {
                if (hostedRepositories.Any(r => SameDatabase(r.Settings, settings)))
                {
                    throw RepositoryError.NameConflict("The database of " + name);
                }
                hostedRepositories.Add(new HostedRepository { Name = name, Settings = settings });
                return new Response(200);
            }
            HostedRepository detached = hostedRepositories.FirstOrDefault(r => !r.Attached && SameDatabase(r.Settings, settings));
            if (detached == null)
            {
                throw new RepositoryError(404, ErrorCode.RepositoryNotFound, "No repository database for \"" + name + "\".");
            }
            detached.Name = name;
            foreach (KeyValuePair<string, string> setting in settings)
            {
                detached.Settings[setting.Key] = setting.Value;
            }
            detached.Attached = detached.Mounted = true;
            return new Response(200);
        }

        /// <summary>
        /// Takes the data source, database and SQL account a connection string names; with
        /// validate it has to name a data source and a database.
        /// </summary>
        private static void ChangeDatabase(HostedRepository hosted, string connection, bool validate)
        {
            Dictionary<string, string> parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in connection.Split(';'))
            {
                int equals = part.IndexOf('=');
                if (equals > 0)
                {
                    parts[part.Substring(0, equals).Trim()] = part.Substring(equals + 1).Trim();
                }
            }
            Func<string[], string> named = keys => keys.Where(parts.ContainsKey).Select(k => parts[k]).FirstOrDefault();
            string source = named(new[] { "Data Source", "Server", "Address" });
            string database = named(new[] { "Initial Catalog", "Database" });
            if (validate && (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(database)))
            {
                throw RepositoryError.BadRequest(ErrorCode.BadSyntax, "The connection string names no data source or no database.");
            }
            hosted.Settings["datasource"] = source ?? (hosted.Settings.ContainsKey("datasource") ? hosted.Settings["datasource"] : "");
            hosted.Settings["sqldatabasename"] = database ?? (hosted.Settings.ContainsKey("sqldatabasename") ? hosted.Settings["sqldatabasename"] : "");
            string user = named(new[] { "User ID", "UID", "User" });
            if (user != null)
            {
                hosted.Settings["sqlusername"] = user;
            }
            string trusted = (named(new[] { "Integrated Security", "Trusted_Connection" }) ?? "").ToLowerInvariant();
            hosted.Settings["sqlpassword"] = trusted == "true" || trusted == "yes" || trusted == "sspi" ? "" : named(new[] { "Password", "PWD" }) ?? "";
        }

        /// <summary>
        /// GET /+LF/sqldatabase/{name}: the repository's database; without an SQL password the
        /// connection is a trusted one.
        /// </summary>
        private Response DatabaseInfo(HostedRepository hosted)
        {
            Func<string, string> setting = key => hosted.Settings.ContainsKey(key) ? hosted.Settings[key] : "";
            return Xml(200, new XElement(Cr + "sqldatabase", LfPrefix(),
                new XElement(Cr + "sqldriver", setting("dbmstype") == "ORACLE" ? setting("oracledriver") : setting("dbmstype")),
                new XElement(Cr + "datasource", setting("datasource")),
                new XElement(Cr + "sqldatabasename", setting("sqldatabasename")),
                new XElement(Cr + "sqlusername", setting("sqlusername")),
                new XElement(Cr + "sqltrustedauth", setting("sqlpassword").Length == 0 ? "true" : "false")));
        }

        /// <summary>
        /// /+LF/timestampauthority: GET lists the profiles or answers one by name, PUT creates one
        /// (named in its body) or changes the one named, DELETE removes it, XLFVERIFYTIMESTAMP
        /// verifies a time stamp with it.
        /// </summary>
        private Response TimeStampAuthorityRequest(Request request, List<string> rest)
        {
            XElement profile = timeStampAuthorities.Find(request, rest);
            switch (request.Method)
            {
                case "GET":
                    return Xml(200, profile == null ? Collection(timeStampAuthorities.Items.Select(TimeStampAuthorityXml)) : WithLfPrefix(TimeStampAuthorityXml(profile)));
                case "PUT":
                    XElement sent = ParseBody(request);
                    IEnumerable<XElement> values = sent.Elements().Where(e => e.Name.Namespace == Cr && e.Name != Cr + "name");
                    if (profile == null)
                    {
                        timeStampAuthorities.Add(new XElement(Cr + "tsaprofile", new XAttribute("name", (string)sent.Element(Cr + "name") ?? ""), values));
                    }
                    else
                    {
                        XElement changed = new XElement(profile);
                        foreach (XElement value in values)
                        {
                            changed.SetElementValue(value.Name, value.Value);
                        }
                        timeStampAuthorities.Replace(profile, changed);
                    }
                    return new Response(200);
                case "DELETE":
                    timeStampAuthorities.Remove(ExistingObject(profile, timeStampAuthorities));
                    return new Response(200);
                case "XLFVERIFYTIMESTAMP":
                    VerifyTimeStamp(ExistingObject(profile, timeStampAuthorities), ParseBody(request));
                    return new Response(200);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on time-stamp authorities");
        }

        private static XElement TimeStampAuthorityXml(XElement profile)
        {
            return new XElement(Cr + "tsaprofile", new XElement(Cr + "name", (string)profile.Attribute("name")), profile.Elements());
        }

        /// <summary>
        /// The authority is not asked (see the top of the file): the profile has to be enabled,
        /// the stamp to carry a cutoff time, and its token to stamp its signed value, as
        /// TimeStampMatches checks it.
        /// </summary>
        private static void VerifyTimeStamp(XElement profile, XElement stamp)
        {
            if ((string)profile.Element(Cr + "enabled") != "1")
            {
                throw new RepositoryError(409, ErrorCode.InvalidOperation, "The time-stamp authority \"" + (string)profile.Attribute("name") + "\" is disabled.");
            }
            DateTime cutoff;
            if (!DateTime.TryParseExact((string)stamp.Element(Cr + "cutofftime"), "r", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out cutoff))
            {
                throw RepositoryError.BadRequest(ErrorCode.BadXml, "The time stamp is incomplete.");
            }
            try
            {
                if (TimeStampMatches(Convert.FromBase64String((string)stamp.Element(Cr + "digitaltimestampdata") ?? ""), Convert.FromBase64String((string)stamp.Element(Cr + "signaturevalue") ?? "")))
                {
                    return;
                }
            }
            catch (FormatException)
            {
            }
            throw new RepositoryError(409, ErrorCode.InvalidOperation, "The time stamp does not verify for the signed value.");
        }

        /// <summary>
        /// The notification types of a class: the repository's (1 to 8), or the server's (100 to
        /// 102) to a server administrator's server session.
        /// </summary>
        private IEnumerable<int> NotificationTypes(Request request)
        {
            string kind = request.QueryValue("class");
            RepositorySession session = CurrentSession(request);
            if (kind == "server" && serverSessions.Contains(session))
            {
                if (!serverAdmins.Contains(session.User))
                {
                    throw new RepositoryError(403, ErrorCode.AccessDenied, "Only a server administrator's server session does this.");
                }
                return Enumerable.Range(FirstServerNotificationType, ServerNotificationTypes);
            }
            if (kind == "repository")
            {
                return Enumerable.Range(1, RepositoryNotificationTypes);
            }
            throw RepositoryError.NotFound("Notifications of class " + kind);
        }

        /// <summary>
        /// /+LF/emailserverprofile?id=0 over a server session: the server-wide profile (GET, PUT
        /// of the elements sent, XTEST).
        /// </summary>
        private Response ServerEmailProfileRequest(Request request)
        {
            if (request.QueryValue("id") != "0")
            {
                throw RepositoryError.NotFound("Server e-mail server profile " + request.QueryValue("id"));
            }
            switch (request.Method)
            {
                case "GET":
                    return Xml(200, ProfileXml(serverEmailProfile));
                case "PUT":
                    serverEmailProfile = ChangeProfile(new XElement(serverEmailProfile), ParseBody(request));
                    return new Response(200);
                case "XTEST":
                    SendTestMessage(serverEmailProfile, ParseBody(request).Value);
                    return new Response(204);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on the server e-mail server profile");
        }
    }
}

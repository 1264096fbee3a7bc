// Stand-in for the document repository server that 004_ObnevioRepositoryAccess is the client
// of. This part routes each request (the URL under /lf, the verb, the X-LF-* headers) to its
// handler and answers the session requests: connect and ping (OPTIONS with X-LF-Session), log in
// with Basic credentials or, for the Windows accounts it was started with, Negotiate (GET
// /+LF/sess/cur, answered with the sesstoken cookie and the session's XML), log out, the session
// locale, the session's variables (/+LF/sessionvariable) and the server information report. A
// session carries the privileges and feature rights its user's trustee holds. Server sessions are
// in ServerRequests.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    /// <summary>
    /// The stand-in server: one repository, the users it was started with, listening on
    /// 127.0.0.1.
    /// </summary>
    public sealed partial class RepositoryServer
    {
        private const string Version = "RepositoryServer 8.3.0 (stand-in)";
        private const string XmlContentType = "application/xml; charset=\"utf-8\"";

        private readonly Repository repository;
        private readonly HttpServer http;
        private readonly Dictionary<RepositorySession, Dictionary<string, XElement>> sessionVariables = new Dictionary<RepositorySession, Dictionary<string, XElement>>();

        /// <param name="port">The port on 127.0.0.1; 0 picks a free one.</param>
        /// <param name="users">The accepted "user:password" pairs.</param>
        /// <param name="repositoryName">The repository's name, which clients give as the Host.</param>
        /// <param name="sessionTimeout">How long a session may stay idle before it expires.</param>
        public RepositoryServer(int port, IEnumerable<string> users, string repositoryName, TimeSpan sessionTimeout)
        {
            repository = new Repository(repositoryName, sessionTimeout);
            foreach (string pair in users)
            {
                int colon = pair.IndexOf(':');
                if (colon <= 0)
                {
                    throw new ArgumentException("A user is given as user:password, not \"" + pair + "\".");
                }
                repository.AddUser(pair.Substring(0, colon), pair.Substring(colon + 1));
            }
            http = new HttpServer(port, Dispatch);
        }

        public int Port
        {
            get { return http.Port; }
        }

        /// <summary>
        /// The TLS port, reported as the server's secure port; 0 when it does not listen for TLS.
        /// </summary>
        public int SecurePort
        {
            get { return http.SecurePort; }
        }

        /// <summary>
        /// Listens for TLS as well, on the given port of 127.0.0.1 (0 picks a free one), with the
        /// certificate and its private key; called before Start.
        /// </summary>
        public void ListenTls(int port, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            http.ListenTls(port, certificate);
        }

        public void Start()
        {
            http.Start();
            StartNotifications();
        }

        public void Stop()
        {
            http.Stop();
            StopNotifications();
        }

        private Response Dispatch(Request request)
        {
            lock (repository)
            {
                try
                {
                    return Route(request);
                }
                catch (RepositoryError e)
                {
                    return e.ToResponse();
                }
                catch (XmlException)
                {
                    return RepositoryError.BadRequest(ErrorCode.BadXml, "Bad XML").ToResponse();
                }
            }
        }

        private Response Route(Request request)
        {
            List<string> segments = request.Segments;
            if (segments.Count == 0 || segments[0] != "lf")
            {
                throw RepositoryError.NotFound(request.Path);
            }
            if (request.Method == "OPTIONS")
            {
                return Options(request);
            }
            bool lf = segments.Count >= 2 && segments[1] == "+LF";
            string area = lf && segments.Count > 2 ? segments[2] : "";
            List<string> rest = segments.Skip(3).ToList();
            Response server = request.Header("X-LF-NoRepository") == "T" ? ServerRequest(request, area, rest) : null;
            if (server != null)
            {
                return server;
            }
            if (area == "sess")
            {
                return SessionRequest(request, rest);
            }
            if (area == "serverinfo")
            {
                return ServerInfo(request);
            }
            Response open = OpenAdminRequest(request, area);
            if (open != null)
            {
                return open;
            }
            // Everything else needs a session.
            RepositorySession session = CurrentSession(request);
            Response secured = SecurityRequest(request) ?? SignatureRequest(request);
            if (secured != null)
            {
                return secured;
            }
            if (!lf)
            {
                List<string> names = segments.Skip(1).Select(s => s.Replace('\\', '/')).ToList();
                return EntryRequest(request, session, repository.FindPath(names), names);
            }
            Response account = AccountRequest(request, area);
            if (account != null)
            {
                return account;
            }
            switch (area)
            {
                case "entry":
                    if (request.Method == "XMARKINDEXED" && rest.Count == 1 && rest[0] == "all")
                    {
                        return MarkAllIndexed(request);
                    }
                    return EntryRequest(request, session, EntryById(request, rest), null);
                case "plock":
                    return PersistentLockRequest(request, EntryById(request, rest));
                case "plocks":
                case "locks":
                    return LockListing(request, area == "plocks");
                case "version":
                    return VersionRequest(request, rest);
                case "history":
                    return HistoryRequest(request, rest);
                case "vergroup":
                    return VersionGroupRequest(request);
                case "versiondiff":
                    return VersionDifferenceRequest(request, rest);
                case "tag":
                    return TagRequest(request, rest);
                case "stamp":
                    return StampRequest(request, rest);
                case "recyclebin":
                    return RecycleBinRequest(request, rest);
                case "recyclebintrustees":
                    return RecycleBinTrustees(request);
                case "thumbnails":
                    return Thumbnails(request, session, rest);
                case "uarea":
                    return UserAreaRequest(request, rest);
                case "linktype":
                    return LinkTypeRequest(request);
                case "prop":
                    return FieldRequest(request, rest);
                case "pset":
                    return TemplateRequest(request, rest);
                case "formlogicrule":
                    return FormLogicRuleRequest(request, session);
                case "search":
                    return SearchRequest(request, session, rest);
                case "op":
                    return OperationRequest(request, session, rest);
                case "cancelop":
                    return CancelOperation(session, rest);
                case "log":
                    return OperationLog(session, rest);
                case "searchplan":
                    return SearchPlanRequest(request, rest);
                case "query":
                    return QueryRequest(request, session, rest);
                case "briefcase":
                    return BriefcaseRequest(request, session);
                case "sessionvariable":
                    return SessionVariableRequest(request, session);
                case "trustee":
                    return TrusteeRequest(request, rest);
                case "addmembers":
                case "delmembers":
                    return MembershipRequest(request, area == "addmembers");
                case "changepasswd":
                    return ChangePassword(request);
                case "ldapacct":
                    return LdapAccountRequest(request, rest);
                case "setacctsec":
                    return SetAccountSecurity(request);
                case "ldapserverprofile":
                    return LdapProfileRequest(request, rest);
                case "ldapquery":
                    return LdapQueryRequest(request, rest);
                case "classlevel":
                    return ClassLevelRequest(request, rest);
                case "documentsignature":
                    return DocumentSignatureRequest(request, rest);
                case "certificates":
                    return CertificateRequest(request, rest);
                case "timestampauthority":
                    return TimeStampRequest(request, rest);
                case "auditlog":
                    return AuditLogRequest(request, rest);
                case "customaudit":
                    return CustomAuditRequest(request);
                case "auditreason":
                    return AuditReasonRequest(request);
                case "location":
                    return RecordObjectRequest(request, rest, locations);
                case "event":
                    return RecordObjectRequest(request, rest, eventTypes);
                case "calcycle":
                    return RecordObjectRequest(request, rest, calendarCycles);
                case "coffcrit":
                    return RecordObjectRequest(request, rest, cutoffCriteria);
                case "dispsched":
                    return RecordObjectRequest(request, rest, schedules);
                case "calclocation":
                    return ProjectedLocation(request);
                case "xferelig":
                    return TransferEligibility(request);
                case "discussion":
                case "topic":
                case "comment":
                    return DiscussionRequest(request, area, rest);
                case "emailserverprofile":
                    return EmailServerProfileRequest(request, rest);
                case "emailnotification":
                    return EmailNotificationRequest(request);
                case "terminate":
                    return TerminateSession(request, rest);
                case "dboption":
                case "dboptions":
                    return RepositoryOptionRequest(request, area, rest);
                case "catalog":
                    return CatalogRequest(request, rest);
                case "catalogconnstatus":
                    return CatalogConnectionStatus(request);
                case "sqldatabase":
                case "drives":
                case "dir":
                case "extensions":
                case "indexablefiletype":
                case "timezones":
                    return MachineRequest(request, area);
                case "stopword":
                case "idxconfig":
                case "indexstatus":
                case "indexlength":
                case "index":
                    return IndexRequest(request, area, rest);
                case "vol":
                    return VolumeRequest(request, rest);
                case "volxmlquery":
                    return ExportedVolumeQuery(request);
                case "volcksum":
                    return ChecksumRequest(request);
            }
            throw new RepositoryError(501, ErrorCode.UnrecognizedOperation, "/+LF/" + area + " is not served by this stand-in.");
        }

        /// <summary>
        /// The session of the request's sesstoken cookie.
        /// </summary>
        private RepositorySession CurrentSession(Request request)
        {
            return repository.FindSession(request.Cookie("sesstoken"));
        }

        private Response Options(Request request)
        {
            string mode = request.Header("X-LF-Session");
            if (mode == null && request.Header("X-LF-NoRepository") == "T" && request.Header("Authorization") != null)
            {
                return ServerLogIn(request);
            }
            if (mode == "Init")
            {
                CheckRepositoryName(request);
            }
            else if (mode == "Ping")
            {
                CurrentSession(request);
            }
            else if (mode == "Close")
            {
                repository.CloseSession(CurrentSession(request));
            }
            return new Response(200).With("Allow", "OPTIONS, GET, PUT, POST, DELETE, MKCOL, COPY, MOVE, PROPFIND, PROPPATCH, SEARCH, XREPORT, XDELPAGE");
        }

        /// <summary>
        /// A client names the repository it wants in the Host header.
        /// </summary>
        private void CheckRepositoryName(Request request)
        {
            string host = request.Header("Host") ?? "";
            if (!string.Equals(host, repository.Name, StringComparison.OrdinalIgnoreCase))
            {
                throw new RepositoryError(404, ErrorCode.RepositoryNotFound, "No repository \"" + host + "\" here.");
            }
        }

        private Response SessionRequest(Request request, List<string> rest)
        {
            if (rest.Count == 0 && request.Method == "GET")
            {
                return SessionList(request);
            }
            if (rest.Count == 0 || rest[0] != "cur")
            {
                throw RepositoryError.NotFound("Session");
            }
            if (rest.Count == 2 && rest[1] == "locale")
            {
                return LocaleRequest(request, CurrentSession(request));
            }
            if (request.Method != "GET")
            {
                throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on the session");
            }
            if (request.Header("Authorization") == null)
            {
                RepositorySession session = CurrentSession(request);
                if (request.QueryValue("fields") == "groups")
                {
                    // The groups alone, every one the user is in directly or through another.
                    return Xml(200, new XElement(Protocol.Cr + "sess", new XAttribute(XNamespace.Xmlns + "LF", Protocol.CrNamespace),
                        new XElement(Protocol.Cr + "groups", WithGroups(TrusteeOf(session)).Where(g => g.Kind == TrusteeKind.Group)
                            .Select(g => new XElement(Protocol.Cr + "trustee", new XAttribute("sid", g.Sid), new XAttribute("name", g.Name))))));
                }
                return Xml(200, SessionXml(session));
            }
            return LogIn(request);
        }

        private Response LogIn(Request request)
        {
            CheckRepositoryName(request);
            string authorization = request.Header("Authorization");
            User user = null;
            if (authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string pair;
                try
                {
                    pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim()));
                }
                catch (FormatException)
                {
                    pair = "";
                }
                int colon = pair.IndexOf(':');
                User known;
                if (colon > 0 && repository.Users.TryGetValue(pair.Substring(0, colon), out known) && known.Password == pair.Substring(colon + 1))
                {
                    user = known;
                }
            }
            else if (authorization.StartsWith("Negotiate ", StringComparison.OrdinalIgnoreCase))
            {
                user = WindowsUser(authorization);
                if (user != null && Trustees.First(t => t.User == user).LogOnDenied)
                {
                    throw new RepositoryError(403, ErrorCode.AccessDenied, "The Windows account is denied log-on access.");
                }
            }
            if (user == null)
            {
                throw new RepositoryError(401, ErrorCode.BadCredentials, "Wrong user name or password.");
            }

            DateTime? lastLogIn = user.LastLogIn;
            RepositorySession session = repository.OpenSession(user);
            user.LastLogIn = session.LoginTime;
            string mode = request.Header("X-LF-Session") ?? "";
            session.ReadOnly = mode.Contains("read-only");
            session.Locale["name"] = request.Header("X-LF-LocaleName") ?? "en_US";
            session.Locale["tzid"] = request.Header("X-LF-TimeZone") ?? "UTC";
            session.HostName = request.Header("X-LF-Hostname") ?? "";
            session.UserAgent = request.Header("User-Agent") ?? "";
            XElement xml = SessionXml(session);
            if (lastLogIn.HasValue)
            {
                xml.Add(new XElement(Protocol.Cr + "lastlogon", lastLogIn.Value.ToString("r", CultureInfo.InvariantCulture)));
            }
            string hostName = request.Header("X-LF-Hostname");
            if (hostName != null)
            {
                xml.Add(new XElement(Protocol.Cr + "hostname", hostName));
            }
            return Xml(200, xml).With("Set-Cookie", "sesstoken=" + session.Token + "; path=/");
        }

        private XElement SessionXml(RepositorySession session)
        {
            Trustee trustee = TrusteeOf(session);
            return new XElement(Protocol.Cr + "sess", new XAttribute(XNamespace.Xmlns + "LF", Protocol.CrNamespace),
                new XElement(Protocol.Cr + "sessid", session.Id),
                new XElement(Protocol.Cr + "username", session.User.Name),
                session.User.Sid.StartsWith(WindowsSidPrefix, StringComparison.Ordinal) ? new XElement(Protocol.Cr + "osusername", session.User.Name) : null,
                new XElement(Protocol.Cr + "readonly", session.ReadOnly ? "T" : "F"),
                new XElement(Protocol.Cr + "sid", session.User.Sid),
                new XElement(Protocol.Cr + "priv", trustee.Privileges),
                new XElement(Protocol.Cr + "uif", trustee.FeatureRights),
                new XElement(Protocol.Cr + "auditmask", trustee.AuditMask),
                new XElement(Protocol.Cr + "logintime", session.LoginTime.ToString("r", CultureInfo.InvariantCulture)),
                new XElement(Protocol.Cr + "passwdexp", 0));
        }

        /// <summary>
        /// POST sets a variable of the session (its name, type letter and value text as sent),
        /// GET answers one or, with ?all=1, all of them, DELETE removes one or all.
        /// </summary>
        private Response SessionVariableRequest(Request request, RepositorySession session)
        {
            Dictionary<string, XElement> variables;
            if (!sessionVariables.TryGetValue(session, out variables))
            {
                variables = sessionVariables[session] = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
            }
            bool all = request.QueryValue("all") == "1";
            XElement sent = all ? null : ParseBody(request);
            string name = all ? null : (string)sent.Attribute("session-variable-name") ?? "";
            switch (request.Method)
            {
                case "POST":
                    variables[name] = sent;
                    return new Response(200);
                case "GET":
                    if (all)
                    {
                        return Xml(200, new XElement(Protocol.Cr + "session-variables", new XAttribute(XNamespace.Xmlns + "LF", Protocol.CrNamespace),
                            variables.Values.Select(v => new XElement(v))));
                    }
                    XElement variable;
                    if (!variables.TryGetValue(name, out variable))
                    {
                        throw RepositoryError.NotFound("Session variable \"" + name + "\"");
                    }
                    return Xml(200, variable);
                case "DELETE":
                    if (all)
                    {
                        variables.Clear();
                    }
                    else if (!variables.Remove(name))
                    {
                        throw RepositoryError.NotFound("Session variable \"" + name + "\"");
                    }
                    return new Response(200);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on session variables");
        }

        /// <summary>
        /// GET answers the session's locale settings; PUT changes the ones it names.
        /// </summary>
        private Response LocaleRequest(Request request, RepositorySession session)
        {
            if (request.Method == "PUT")
            {
                XElement info = ParseBody(request);
                foreach (XAttribute attribute in info.Attributes().Where(a => !a.IsNamespaceDeclaration))
                {
                    session.Locale[attribute.Name.LocalName] = attribute.Value;
                }
            }
            else if (request.Method != "GET")
            {
                throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on the locale");
            }
            XElement xml = new XElement(Protocol.Cr + "localeinfo", new XAttribute(XNamespace.Xmlns + "LF", Protocol.CrNamespace));
            foreach (KeyValuePair<string, string> setting in session.Locale)
            {
                xml.Add(new XAttribute(setting.Key, setting.Value));
            }
            xml.Add(new XElement(Protocol.Cr + "localedisplayname", session.Locale["name"]));
            return Xml(200, xml);
        }

        /// <summary>
        /// The server information report; it needs no session.
        /// </summary>
        private Response ServerInfo(Request request)
        {
            ReportWriter report = new ReportWriter();
            report.StartElement("server", Protocol.CrNamespace);
            report.Attribute("listenport", ServerSetting("listenport", Port.ToString(CultureInfo.InvariantCulture)));
            report.Attribute("sslport", ServerSetting("sslport", SecurePort.ToString(CultureInfo.InvariantCulture)));
            report.Attribute("notificationport", ServerSetting("notificationport", NotificationPort.ToString(CultureInfo.InvariantCulture)));
            report.Attribute("lfapiport", ServerSetting("lfapiport", "0"));
            report.Attribute("version", Version);
            report.Attribute("company", "");
            report.Attribute("serial", "");
            report.Attribute("user", "");
            report.Attribute("productid", "0");
            report.Attribute("flexiblelic", ServerSetting("flexiblelic", "false"));
            report.Attribute("defaultrepository", ServerSetting("defaultrepository", repository.Name));
            report.Attribute("accesslogpath", ServerSetting("accesslogpath", ""));
            report.Attribute("accesslogformat", ServerSetting("accesslogformat", ""));
            report.Attribute("tsapath", ServerSetting("tsapath", ""));
            report.Attribute("rwsessions", repository.Sessions.Values.Count(s => !s.ReadOnly).ToString(CultureInfo.InvariantCulture));
            report.Attribute("rosessions", repository.Sessions.Values.Count(s => s.ReadOnly).ToString(CultureInfo.InvariantCulture));
            report.EndElement();
            return new Response(200).WithBody(report.ToArray(), "application/octet-stream");
        }

        /// <summary>
        /// The request body as XML, or a 400 when there is none.
        /// </summary>
        private static XElement ParseBody(Request request)
        {
            if (request.Body.Length == 0)
            {
                throw RepositoryError.BadRequest(ErrorCode.BadXml, "The request needs an XML body.");
            }
            using (MemoryStream body = new MemoryStream(request.Body))
            {
                return XDocument.Load(body).Root;
            }
        }

        private static Response Xml(int status, XElement root)
        {
            MemoryStream buffer = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(buffer, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                root.WriteTo(writer);
            }
            return new Response(status).WithBody(buffer.ToArray(), XmlContentType);
        }

        private static int ParseInt(string text, string what)
        {
            int value;
            if (text == null || !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                throw RepositoryError.BadRequest(ErrorCode.OutOfRange, "Bad " + what + " \"" + text + "\"");
            }
            return value;
        }
    }
}

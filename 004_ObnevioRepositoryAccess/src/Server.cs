using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;
using System.Xml;
using System.Management;
using System.DirectoryServices;
using System.Threading;
using Microsoft.Win32;

using Obnevio.HttpClient;
using System.Net;
using Obnevio.RepositoryAccess.Email;

using Resources = Obnevio.RepositoryAccess.Properties.Resources;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents a Obnevio Server, identified by the server's hostname and port.
    /// A Server instance serves as the administrative interface for the server.
    /// </summary>
    [Serializable]
    public sealed class Server : IDisposable
    {
        /// <summary>
        /// Gets the name of the server that this object represents.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets or sets the port number of the HTTP listener.
        /// This number must be in the range from 0 (any) to 65535.
        /// Use the <see cref="Save"/> method to commit the changes to the server.
        /// </summary>
        public int Port
        {
            get { return port; }

            set
            {
                // The setter only queues the new value for Save. The Port getter keeps returning
                // the value from the last Refresh until the server reports the change.
                if (value < 0 || value > 65535) throw new ArgumentOutOfRangeException("value");
                setProps["listenport"] = XmlConvert.ToString(value);
            }
        }

        /// <summary>
        /// Gets or sets the port number of the HTTPS (secure) listener.
        /// This number must be in the range from 0 (any) to 65535.
        /// Use the <see cref="Save"/> method to commit the changes to the server.
        /// </summary>
        public int SecurePort
        {
            get
            {
                return securePort;
            }
            set
            {
                // As with Port, the value is only queued. SecurePort reads back the old value
                // until the next Refresh.
                if (value < 0 || value > 65535) throw new ArgumentOutOfRangeException("value");
                setProps["sslport"] = XmlConvert.ToString(value);
            }
        }

        /// <summary>
        /// Gets or sets the port number of the notification listener.
        /// This number must be in the range from 0 (any) to 65535.
        /// Use the <see cref="Save"/> method to commit the changes to the server.
        /// </summary>
        public int NotificationsPort
        {
            get {
                return notifyPort;
            }
            set
            {
                // Only queued for Save. NotificationsPort is not updated locally.
                if (value < 0 || value > 65535) throw new ArgumentOutOfRangeException("value");
                setProps["notificationport"] = XmlConvert.ToString(value);
            }
        }

        /// <summary>
        /// Gets or sets the port number of the legacy notification listener.
        /// This number must be in the range from 0 (any) to 65535.
        /// Use the <see cref="Save"/> method to commit the changes to the server.
        /// </summary>
        public int LfapiPort
        {
            get
            {
                return lfapiPort;
            }
            set
            {
                // Only queued for Save. LfapiPort is not updated locally.
                if (value < 0 || value > 65535) throw new ArgumentOutOfRangeException("value");
                setProps["lfapiport"] = XmlConvert.ToString(value);
            }
        }

        /// <summary>
        /// Gets the server version from the last call to <see cref="Refresh"/>.
        /// </summary>
        public string Version
        {
            get { return version; }
        }

        /// <summary>
        /// Gets the integer representation of the version of the server
        /// (most significant byte is the major version number) from the last call to <see cref="Refresh"/>.
        /// </summary>
        public int VersionNumber
        {
            // The result depends on LFUtil.ParseVersion's handling of the version string. Before
            // any Refresh, Version is null.
            get { return LFUtil.ParseVersion(Version); }
        }

        /// <summary>
        /// Gets the server feature names from the last call to <see cref="Refresh"/>.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<string> Features
        {
            // Returns a read-only wrapper over the current list. Refresh replaces the list, so a
            // wrapper obtained earlier keeps showing the old features.
            get { return features.AsReadOnly(); }
        }

        /// <summary>
        /// Gets the server's holder.
        /// </summary>
        public string Company
        {
            get { return company; }
        }

        /// <summary>
        /// Gets the server's serial number.
        /// </summary>
        public string Serial
        {
            get { return serial; }
        }


        /// <summary>
        /// Gets the user name.
        /// </summary>
        public string User
        {
            get { return user; }
        }

        /// <summary>
        /// Gets the server's product ID.
        /// </summary>
        public int ProductId
        {
            get { return productid; }
        }

        /// <summary>
        /// Gets the total number of full-featured session licenses from the last call to <see cref="Refresh"/>.
        /// </summary>
        public int TotalFullFeaturedLicenses
        {
            get { return totalfullfeaturedlic; }
        }

        /// <summary>
        /// Gets the total number of in-use full-featured licenses (the sum of the number of Full Feature Named Users assigned and the number
        /// of Full-Featured concurrent licenses in use) from the last call to <see cref="Refresh"/>.
        /// </summary>
        public int FullFeaturedLicensesInUse
        {
            get { return fullfeaturedlicinuse; }
        }

        /// <summary>
        /// Gets the total number of retrieval session licenses from the last call to <see cref="Refresh"/>.
        /// </summary>
        public int TotalRetrievalLicenses
        {
            get { return totalretrievallic; }
        }

        /// <summary>
        /// Gets the total number of in-use retrieval licenses (the sum of the number of Retrieval Named Users assigned and
        /// the number of Retrieval concurrent licenses in use) from the last call to <see cref="Refresh"/>.
        /// </summary>
        public int RetrievalLicensesInUse
        {
            get { return retrievallicinuse; }
        }

        /// <summary>
        /// Gets the total number of named user licenses from the last call to <see cref="Refresh"/>.
        /// </summary>
        public int TotalNamedUserLicenses
        {
            get { return totalnameduselic; }
        }

        /// <summary>
        /// Gets the total number of Obnevio Named Users from the last call to <see cref="Refresh"/>.
        /// </summary>
        public int TotalLfNamedUserLicenses
        {
            get { return totallfnameduserlic; }
        }

        /// <summary>
        /// Gets the total number of Read Only Obnevio Named Users from the last call to <see cref="Refresh"/>.
        /// </summary>
    	public int TotalRetrievalLfNamedUserLicenses
        {
            get { return totalretrievallfnameduserlic; }
        }

        /// <summary>
        /// Gets the total number of retrieval-only Named User Licenses from the last call to <see cref="Refresh"/>.
        /// </summary>
        public int TotalRetrievalNamedUserLicenses
        {
            get { return totalretrievalnameduserlic; }
        }

        /// <summary>
        /// Gets the total number of named-user licenses that have been assigned from the last call to <see cref="Refresh"/>.
        /// </summary>
        public int NamedUserLicensesAssigned
        {
            get { return nameduserlicassigned; }
        }

        /// <summary>
        /// Gets the total number of full-featured session licenses in use from the last call to <see cref="Refresh"/>.
        /// </summary>
        /// <remarks>
        /// Use <see cref="FullFeaturedLicensesInUse" /> instead.
        /// </remarks>
        public int FullFeaturedSessionCount
        {
            get
            {
                return fullfeaturedsessioncount;
            }
        }

        /// <summary>
        /// Gets the total number of read-only (retrieval) session licenses in use from the last call to <see cref="Refresh"/>.
        /// </summary>
        /// <remarks>
        /// Use <see cref="RetrievalLicensesInUse" /> instead.
        /// </remarks>
        public int RetrievalSessionCount
        {
            get
            {
                return retrievalsessioncount;
            }
        }

        /// <summary>
        /// Gets the total number of Public Portal Processors from the last call to <see cref="Refresh"/>.
        /// </summary>
        public int TotalPublicPortalProcessors
        {
            get { return totalpublicportalprocessors; }
        }

        /// <summary>
        /// Gets the total number of Public Portal Named User licenses in use from the last call to <see cref="Refresh"/>.
        /// </summary>
        public int ReadOnlyPublicPortalLicensesInUse
        {
            get { return readonlypublicportallicinuse; }
        }

        /// <summary>
        /// Gets the total number of Public Portal Named User licenses from the last call to <see cref="Refresh"/>.
        /// </summary>
        public int TotalReadOnlyPublicPortalLicenses
        {
            get { return totalreadonlypublicportallic; }
        }

        /// <summary>
        /// Gets the maximum number of repositories allowed by the number of full features server licenses.
        /// </summary>
        public int MaximumRepositoriesAllowed
        {
            get { return attachedrepositoriesallowed; }
        }

        /// <summary>
        /// Use flexible license counting.
        /// </summary>
        public bool FlexibleLicensing
        {
            get { return flexibleLic; }
            set
            {
                // Unlike the port setters, this one updates the local value at once as well as
                // queuing "T" or "F" for Save.
                setProps["flexiblelic"] = value ? "T" : "F";
                flexibleLic = value;
            }
        }

        /// <summary>
        /// Gets or sets the default repository name.
        /// </summary>
        public string DefaultRepository
        {
            get { return defRepo; }
            set
            {
                // An empty string is accepted; only null is rejected.
                if (value == null) throw new ArgumentNullException("value");
                setProps["defaultrepository"] = value;
                defRepo = value;
            }
        }

        /// <summary>
        /// The Obnevio license regime of the server.
        /// </summary>
        public LicenseRegime LicenseRegime
        {
            get { return licregime; }
        }

        /// <summary>
        /// Gets or sets the path of the log file.
        /// </summary>
        public string AccessLogPath
        {
            get { return accessLogPath; }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                setProps["accesslogpath"] = value;
                accessLogPath = value;
            }
        }

        /// <summary>
        /// Gets or sets the path of the TSA data
        /// </summary>
        public string TSAPath
        {
            get { return tsaPath; }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                setProps["tsapath"] = value;
                tsaPath = value;
            }
        }

        /// <summary>
        /// Gets the server's support information.
        /// </summary>
        public string Support
        {
            get { return support; }
        }

        /// <summary>
        /// Returns true if the server properties have been retrieved.
        /// </summary>
        public bool IsComplete { get { return isComplete_; } }

        /// <summary>
        /// Gets or sets the default log file format.
        /// </summary>
        public string AccessLogFormat
        {
            get { return accessLogFormat; }
            set
            {
                // Empty is rejected here, unlike the path properties, which accept an empty
                // string.
                if (string.IsNullOrEmpty(value)) throw new ArgumentException("invalid access log format", "value");
                setProps["accesslogformat"] = value;
                accessLogFormat = value;
            }
        }

        /// <summary>
        /// If true, initiate the remote connection using HTTPS protocol.
        /// If false, initiate the remote connection using regular HTTP protocol.
        /// </summary>
        public bool IsConnectionSecure { get; set; }


        /// <summary>
        /// Creates a new <see cref="Server"/> object to represent a server running on
        /// port 80 of the local machine.
        /// </summary>
        public Server() : this(Environment.MachineName, 80)
        {
        }

        // the following fields are not loaded during the call to Refresh
        int port = 80;
        /// <summary>
        /// Defaults used until a Refresh overwrites them with the ports the server reports.
        /// </summary>
        int securePort = 443;
        int notifyPort = 5051;
        int lfapiPort = 1888;
        List<string> features = new List<string>();

        /// <summary>
        /// Maps server property element names to values waiting for Save. Setting the same property
        /// twice keeps only the last value.
        /// </summary>
        Dictionary<string, string> setProps = new Dictionary<string, string>();

        /// <summary>
        /// Creates a new <see cref="Server"/> object to represent a server running on
        /// port 80 with a host name comprised of a hostname only (example: myservername).
        /// </summary>
        /// <param name="serverName">Hostname of the server this object should represent.</param>
        public Server(string serverName)
        {
            // The port parsed from the name overrides the field default. A name without a port
            // yields -1, which falls back to 80.
            if (string.IsNullOrEmpty(serverName))
                throw new ArgumentException("The server name cannot be empty.", "serverName");
            Name = ProtocolUtil.ParseHostName(serverName, out port);
            // ProtocolUtil.ParseHostName signals an unparsable host with null.
            if (Name == null)
                throw new ArgumentException("Invalid server host name.", "serverName");
            if (port == -1)
                port = 80;
        }

        /// <summary>
        /// Creates a new <see cref="Server"/> object to represent a server running on
        /// the specified port number with a host name comprised of a hostname only (example: myservername).
        /// </summary>
        /// <param name="serverName">Hostname of the server this object should represent.</param>
        /// <param name="port">The listening port number of the server this object should represent.</param>
        public Server(string serverName, int port)
        {
            if (string.IsNullOrEmpty(serverName))
                throw new ArgumentException("The server name cannot be empty.", "serverName");
            // Port 0 is allowed and means any port.
            if (port < 0 || port > 65535)
                throw new ArgumentOutOfRangeException("port");
            Name = serverName;
            this.port = port;
        }

        /// <summary>
        /// Retrieves the server's properties and license information.
        /// </summary>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        [SecurityCritical]
        public void Refresh()
        {
            // The WMI path adds TotalRetrievalLicenses into this field rather than assigning it,
            // so it has to start from zero on every refresh. Otherwise repeated refreshes would
            // accumulate.
            totalretrievallic = 0;

            // Pending, unsaved property changes are thrown away on refresh, so a later Save sends
            // nothing that was set before this call.
            setProps.Clear();

            try
            {
                // The fallback order is: HTTP on the configured port, then HTTP on port 5050, then
                // WMI. If all three fail, the first HTTP exception is rethrown, not the later
                // ones.
                RefreshViaHttp();
            }
            catch (Exception e)
            {
                int savePort = this.port;
                // A successful retry on 5050 is normally overwritten by the listenport the server
                // reports. A failed retry restores the saved port before WMI is tried.
                port = 5050;
                try
                {
                    RefreshViaHttp();
                }
                catch
                {
                    port = savePort;
                    try
                    {
                        RefreshViaWmi();
                    }
                    catch
                    {
                        // Rethrowing the captured object resets its stack trace to this line.
                        throw e;
                    }
                }
            }
        }

        /// <summary>
        /// Saves all modifications to the server.
        /// </summary>
        /// <exception cref="AccessDeniedException">The session is not authorized to administer this server.
        /// </exception>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public void Save()
        {
            // With nothing queued, no session is opened and no request is sent.
            if (setProps.Count > 0)
            {
                ServerSession session = GetServerSess();
                // send command
                using (HttpRequest req = session.CreateRequest(new HttpUrl("/+LF/server")))
                {
                    req.Method = "POST";
                    req.ContentType = "application/xml; charset=\"utf-8\"";
                    // The body is written by SetPropsToXml from setProps at send time. The
                    // collection must therefore not be cleared before this call completes.
                    using (HttpResponse rsp = session.SendRequest(req, SetPropsToXml, null))
                    {
                        if (rsp.StatusCode != HttpStatusCode.OK)
                            throw ProtocolUtil.DecodeError(rsp);
                    }
                }
            }

            // This is only reached after a successful response. A failed Save throws first and
            // keeps the queued changes for a retry.
            setProps.Clear();
        }

        /// <summary>
        /// Gets the server's current email server information.
        /// </summary>
        /// <returns>The server info.</returns>
        public EmailServerProfileInfo GetEmailServerProfile()
        {
            return new EmailServerProfileInfo(this);
        }

        /// <summary>
        /// Determines whether the user has Administrator access to the Obnevio Server.
        /// </summary>
        /// <returns><c>true</c> if the user has Administrator access to the Obnevio Server; otherwise, <c>false</c>.</returns>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public bool CheckHasAdministratorAccess()
        {
            try
            {
                ServerSession session = GetServerSess();
                using (HttpRequest req = session.CreateRequest(new HttpUrl("/+LF/sess/")))
                {
                    req.Method = "XREPORT";
                    // This header asks for the report without limiting its size or features. The
                    // request succeeding is taken as proof of administrator access.
                    req.Headers.Add("X-LF-Protocol", "report=3,2,1;lst=6,5,4,3,2,1");
                    using (HttpResponse rsp = session.SendRequest(req))
                    {
                        if (rsp.StatusCode != HttpStatusCode.OK)
                            throw ProtocolUtil.DecodeError(rsp);
                    }
                }

                // Only AccessDeniedException maps to false. Network and protocol errors still
                // propagate to the caller.
                return true;
            }
            catch (AccessDeniedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Terminates a client session.
        /// </summary>
        /// <param name="sessionId">The ID of the session to terminate. Must be &gt;= one.</param>
        /// <exception cref="AccessDeniedException">The session is not authorized to terminate the sessionId.
        /// </exception>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="sessionId" /> is less than 1.</exception>
        public void TerminateSession(int sessionId)
        {
            // Session IDs start at 1; zero and negative values are rejected before any network
            // traffic.
            if (sessionId < 1) throw new ArgumentOutOfRangeException("sessionId");

            ServerSession sess = GetServerSess();
            // send command
            HttpUrl uri = new HttpUrl("/+LF/terminate");
            uri.AddPathComponent(sessionId);
            using (HttpRequest req = sess.CreateRequest(uri))
            {
                req.Method = "POST";
                using (HttpResponse rsp = sess.SendRequest(req))
                {
                    if (rsp.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(rsp);
                }
            }
        }

        /// <summary>
        /// Gets all available information on the specified session.
        /// </summary>
        /// <param name="sessionId">The ID of the session to return info on. Must be &gt;= one.</param>
        /// <returns>An object describing the specified server session.</returns>
        /// <exception cref="AccessDeniedException">The session is not authorized to get info about the
        /// sessionId.</exception>
        /// <exception cref="ProtocolException">The command response was not valid, or The specified session does
        /// not exist.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="sessionId" /> is less than 1.</exception>
        public SessionInfo GetSessionInfo(int sessionId)
        {
            if (sessionId < 1) throw new ArgumentOutOfRangeException("sessionId");
            return GetSessionInfoViaHttp(sessionId);
        }

        /// <summary>
        /// Retrieves a session information reader for listing all sessions communicating with the server.
        /// </summary>
        /// <exception cref="AccessDeniedException">The session is not authorized to enumerate the sessions.
        /// </exception>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public ServerSessionInfoReader EnumSessions()
        {
            return EnumSessions(SessionInfoFields.None);
        }

        /// <summary>
        /// Retrieves a session information reader for listing all sessions communicating with the server.
        /// </summary>
        /// <param name="fields">Specifies the required properties on each of the returned sessions. This is a
        /// hint only, and the data returned needs not include all requested fields.</param>
        /// <exception cref="AccessDeniedException">The session is not authorized to enumerate the sessions.
        /// </exception>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public ServerSessionInfoReader EnumSessions(SessionInfoFields fields)
        {
            string url = "/+LF/sess";
            // Only the Tasks flag changes the request. Other flags are accepted but not sent to
            // the server.
            if ((fields & SessionInfoFields.Tasks) == SessionInfoFields.Tasks)
                url += "?fields=ops";

            return new ServerSessionInfoReader(new HttpUrl(url), this);
        }

        /// <summary>
        /// Retrieves information about the specified repository's SQL database.
        /// </summary>
        /// <param name="repositoryName">Identifies the repository from which to return information.</param>
        /// <returns>The database information.</returns>
        /// <exception cref="AccessDeniedException">The user does not have Administrators privileges on the repository.
        /// </exception>
        /// <exception cref="ArgumentException"><paramref name="repositoryName" /> is null or empty.</exception>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public DatabaseInfo GetDatabaseInfo(string repositoryName)
        {
            if (string.IsNullOrEmpty(repositoryName))
                throw new ArgumentException("Repository name cannot be null or empty.", "repositoryName");

            ServerSession sess = GetServerSess();
            // send command
            HttpUrl url = new HttpUrl("/+LF/sqldatabase");
            url.AddPathComponent(repositoryName);
            using (HttpRequest req = sess.CreateRequest(url))
            {
                req.Method = "GET";
                using (HttpResponse rsp = sess.SendRequest(req))
                {
                    if (rsp.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(rsp);
                    XmlReader reader = XmlUtil.GetStdReader(rsp.GetResponseStream());
                    return new DatabaseInfo(reader);
                }
            }
        }

        /// <summary>
        /// Creates a new repository with the specified attributes.
        /// </summary>
        /// <param name="repositoryName">The name of the repository to be created.</param>
        /// <param name="dbmsType">The type of DBMS being used.</param>
        /// <param name="dataSource">The network address of the DBMS server.</param>
        /// <param name="sqlDatabaseName">The database name on the DBMS server to which a connection should be made.</param>
        /// <param name="sqlUserId">The account name to use for, or in conjunction with, the trusted connection.</param>
        /// <param name="sqlPassword">The password associated with the user id parameter.</param>
        /// <param name="repositoryPath">The location of the Repository directory on the server.</param>
        /// <param name="oracleDriver">The type of driver to use for Oracle DBMS.</param>
        /// <param name="searchUrl">The search server URL.</param>
        /// <param name="searchPort">The port on which the full-text search server is listening.</param>
        /// <param name="searchDir">The location of the search server directory on the server.</param>
        /// <param name="volumeName">The name used to identify the volume.</param>
        /// <param name="volumePath">The location of the storage directory on the server.</param>
        /// <param name="createDatabase">Whether the database should be created.</param>
        /// <exception cref="AccessDeniedException">The session is not authorized to create a repository.
        /// </exception>
        /// <exception cref="ArgumentException"><paramref name="repositoryName" /> is null or empty.</exception>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public void CreateRepository(string repositoryName, SqlDbmsType dbmsType, string dataSource,
            string sqlDatabaseName, string sqlUserId, string sqlPassword, string repositoryPath, string oracleDriver,
            string searchUrl, int searchPort, string searchDir, string volumeName, string volumePath,
            bool createDatabase)
        {
            // SearchLanguage is set to empty, so CreationOrAttachToXml leaves out the searchlang
            // element.
            var mapped = new RepositoryProperties
            {
                DatabaseName = sqlDatabaseName,
                DatabaseServer = dataSource,
                Dbms = dbmsType,
                IsCreateDatabase = createDatabase,
                Name = repositoryName,
                OracleDriver = oracleDriver,
                RepositoryDirectory = repositoryPath,
                SearchDirectory = searchDir,
                SearchPort = searchPort,
                SearchUrl = searchUrl,
                SqlPassword = sqlPassword,
                SqlUserId = sqlUserId,
                SearchLanguage = "",
                VolumeName = volumeName,
                VolumePath = volumePath
            };
            // The null and empty-name checks happen in the overload called here.
            CreateRepository(mapped);
        }

        /// <summary>
        /// Creates a new repository with the specified attributes.
        /// </summary>
        /// <param name="data">The parameters requested for the new repository.</param>
        /// <exception cref="AccessDeniedException">The session is not authorized to create a repository.
        /// </exception>
        /// <exception cref="ArgumentException">Repository name is null or empty.</exception>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="data" /> is null.</exception>
        public void CreateRepository(RepositoryProperties data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            if (string.IsNullOrEmpty(data.Name))
                throw new ArgumentException("Repository name cannot be null or empty.");

            ServerSession session = GetServerSess();
            // construct request
            HttpUrl url = new HttpUrl("/+LF/repository");
            url.AddPathComponent(data.Name);
            using (HttpRequest req = session.CreateRequest(url))
            {
                req.Method = "XCREATE";
                req.ContentType = "application/xml; charset=\"utf-8\"";
                // The second argument true makes the XML writer include the volume name, volume
                // path and createdb elements, which only creation uses.
                using (HttpResponse rsp = session.SendRequest(req, CreationOrAttachToXml, new object[] { data, true }))
                {
                    // get response
                    if (rsp.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(rsp);
                }
            }
        }

        /// <summary>
        /// Attaches a repository with the specified attributes.
        /// </summary>
        /// <param name="repositoryName">The name of the repository to be created.</param>
        /// <param name="dbmsType">The type of DBMS being used.</param>
        /// <param name="dataSource">The network address of the DBMS server.</param>
        /// <param name="sqlDatabaseName">The database name on the DBMS server to which a connection should be made.</param>
        /// <param name="sqlUserId">The account name to use for, or in conjunction with, the trusted connection.</param>
        /// <param name="sqlPassword">The password associated with the user id parameter.</param>
        /// <param name="repositoryPath">The location of the Repository directory on the server.</param>
        /// <param name="oracleDriver">The type of driver to use for Oracle DBMS.</param>
        /// <param name="searchUrl">The search server URL.</param>
        /// <param name="searchPort">The port on which the full-text search server is listening.</param>
        /// <param name="searchDir">The location of the search server directory on the server.</param>
        /// <exception cref="AccessDeniedException">The session is not authorized to attach a repository.
        /// </exception>
        /// <exception cref="ArgumentException"><paramref name="repositoryName" /> is null or empty.</exception>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public void AttachRepository(string repositoryName, SqlDbmsType dbmsType, string dataSource,
            string sqlDatabaseName, string sqlUserId, string sqlPassword, string repositoryPath, string oracleDriver,
            string searchUrl, int searchPort, string searchDir)
        {
            // No volume fields are set here, because attaching does not send them.
            var mapped = new RepositoryProperties {
                DatabaseName = sqlDatabaseName,
                DatabaseServer = dataSource,
                Dbms = dbmsType,
                Name = repositoryName,
                OracleDriver = oracleDriver,
                RepositoryDirectory = repositoryPath,
                SearchDirectory = searchDir,
                SearchPort = searchPort,
                SearchUrl = searchUrl,
                SqlPassword = sqlPassword,
                SqlUserId = sqlUserId,
                SearchLanguage = "",
            };
            AttachRepository(mapped);
        }

        /// <summary>
        /// Attaches a repository with the specified attributes.
        /// </summary>
        /// <exception cref="AccessDeniedException">The session is not authorized to attach a repository.
        /// </exception>
        /// <exception cref="ArgumentException">Repository name is null or empty.</exception>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public void AttachRepository(RepositoryProperties data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            if (string.IsNullOrEmpty(data.Name))
                throw new ArgumentException("Repository name cannot be null or empty.");

            ServerSession session = GetServerSess();
            // construct request
            HttpUrl url = new HttpUrl("/+LF/repository");
            url.AddPathComponent(data.Name);
            using (HttpRequest req = session.CreateRequest(url))
            {
                req.Method = "XATTACH";
                req.ContentType = "application/xml; charset=\"utf-8\"";
                // false leaves out the volume and createdb elements, which are only sent on
                // creation.
                using (HttpResponse rsp = session.SendRequest(req, CreationOrAttachToXml, new object[] { data, false }))
                {
                    // get response
                    if (rsp.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(rsp);
                }
            }
        }

        /// <summary>
        /// Detaches the specified repository from the server.
        /// </summary>
        /// <param name="repositoryName">The name of the repository to detach.</param>
        /// <param name="options">Determines whether/how the mounted repository is unmounted prior to being detached.</param>
        /// <exception cref="AccessDeniedException">The session is not authorized to detach the repository.</exception>
        /// <exception cref="ArgumentException"><paramref name="repositoryName" /> is null or empty.</exception>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public void DetachRepository(string repositoryName,
            Admin.DetachRepositoryOptions options)
        {
            if(string.IsNullOrEmpty(repositoryName))
                throw new ArgumentException("Repository name cannot be null or empty.", "repositoryName");

            ServerSession sess = GetServerSess();
            // construct request
            HttpUrl url = new HttpUrl("/+LF/repository");
            url.AddPathComponent(repositoryName);
            // Any option other than ForceUnmount is sent as force=F.
            url.InsertQuery("force", options == Admin.DetachRepositoryOptions.ForceUnmount ? "T" : "F");
            using (HttpRequest req = sess.CreateRequest(url))
            {
                req.Method = "XDETACH";
                using (HttpResponse rsp = sess.SendRequest(req))
                {
                    if (rsp.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(rsp);
                }
            }
        }

        /// <summary>
        /// Deletes the specified repository.
        /// </summary>
        /// <param name="repositoryName">The name of the repository to delete.</param>
        /// <param name="options">Determines whether/how the mounted repository is unmounted prior to being deleted.</param>
        /// <exception cref="AccessDeniedException">The session is not authorized to delete the repository.</exception>
        /// <exception cref="ArgumentException"><paramref name="repositoryName" /> is null or empty.</exception>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public void DeleteRepository(string repositoryName, Admin.DeleteRepositoryOptions options)
        {
            if (string.IsNullOrEmpty(repositoryName))
                throw new ArgumentException("Repository name cannot be null or empty.", "repositoryName");

            ServerSession sess = GetServerSess();
            // construct request
            HttpUrl url = new HttpUrl("/+LF/repository");
            url.AddPathComponent(repositoryName);
            // Any option other than ForceUnmount is sent as force=F.
            url.InsertQuery("force", options == Admin.DeleteRepositoryOptions.ForceUnmount ? "T" : "F");
            using (HttpRequest req = sess.CreateRequest(url))
            {
                req.Method = "DELETE";
                using (HttpResponse rsp = sess.SendRequest(req))
                {
                    if (rsp.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(rsp);
                }
            }
        }

        /// <summary>
        /// Mounts the specified repository.
        /// </summary>
        /// <param name="repositoryName">Identifies the repository to mount.</param>
        /// <exception cref="AccessDeniedException">The session is not authorized to mount the repository.
        /// </exception>
        /// <exception cref="ArgumentException"><paramref name="repositoryName" /> is null or empty.</exception>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public void MountRepository(string repositoryName)
        {
            if (string.IsNullOrEmpty(repositoryName))
                throw new ArgumentException("Repository name cannot be null or empty.", "repositoryName");

            ServerSession sess = GetServerSess();
            // construct request
            HttpUrl url = new HttpUrl("/+LF/repository");
            url.AddPathComponent(repositoryName);
            using (HttpRequest req = sess.CreateRequest(url))
            {
                req.Method = "XMOUNT";
                using (HttpResponse rsp = sess.SendRequest(req))
                {
                    if (rsp.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(rsp);
                }
            }
        }

        /// <summary>
        /// Unmounts the specified repository.
        /// </summary>
        /// <param name="repositoryName">Identifies the repository to unmount.</param>
        /// <param name="options">Determines whether/how the mounted repository is immediately unmounted.</param>
        /// <exception cref="AccessDeniedException">The session is not authorized to unmount the repository.
        /// </exception>
        /// <exception cref="ArgumentException"><paramref name="repositoryName" /> is null or empty.</exception>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public void UnmountRepository(string repositoryName,
            Admin.UnmountRepositoryOptions options)
        {
            if (string.IsNullOrEmpty(repositoryName))
                throw new ArgumentException("Repository name cannot be null or empty.", "repositoryName");

            ServerSession sess = GetServerSess();
            // construct request
            HttpUrl url = new HttpUrl("/+LF/repository");
            url.AddPathComponent(repositoryName);
            // Any option other than ForceUnmount is sent as force=F.
            url.InsertQuery("force", options == Admin.UnmountRepositoryOptions.ForceUnmount ? "T" : "F");
            using (HttpRequest req = sess.CreateRequest(url))
            {
                req.Method = "XUNMOUNT";
                using (HttpResponse rsp = sess.SendRequest(req))
                {
                    if (rsp.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(rsp);
                }
            }
        }

        /// <summary>
        /// Changes the database server and/or database against which the specified repository operates.
        /// </summary>
        /// <param name="repositoryName">Identifies the repository to change.</param>
        /// <param name="connString">The resource/connection string specifying the new data source, including any DBMS-specific additional
        ///  information that may be required.</param>
        /// <param name="options">Specifies how the request should be honored.</param>
        /// <exception cref="AccessDeniedException">The session is not authorized to change the repository.
        /// </exception>
        /// <exception cref="ArgumentException"><paramref name="repositoryName" /> or <paramref name="connString" /> is null or empty.</exception>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public void ChangeDatabase(string repositoryName, string connString, ChangeDatabaseOption options)
        {
            if (string.IsNullOrEmpty(repositoryName))
                throw new ArgumentException("Repository name cannot be null or empty.", "repositoryName");
            if (string.IsNullOrEmpty(connString))
                throw new ArgumentException("Connection string cannot be null or empty.", "connString");

            ServerSession session = GetServerSess();
            // construct request
            HttpUrl url = new HttpUrl("/+LF/repository/");
            url.AddPathComponent(repositoryName);
            // The options are flags, so force and validate are tested independently and can both
            // be T.
            url.InsertQuery("force", (options & ChangeDatabaseOption.ForceUnmount) == ChangeDatabaseOption.ForceUnmount ? "T" : "F");
            url.InsertQuery("validate", (options & ChangeDatabaseOption.Validate) == ChangeDatabaseOption.Validate ? "T" : "F");
            using (HttpRequest req = session.CreateRequest(url))
            {
                req.Method = "POST";
                req.ContentType = "application/xml; charset=\"utf-8\"";
                using (HttpResponse rsp = session.SendRequest(req, ChangeDBToXml, new object[] { connString }))
                {
                    if (rsp.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(rsp);
                }
            }
        }

        /// <summary>
        /// Retrieves a description of the repositories on this server.
        /// </summary>
        /// <returns>The repositories collection.</returns>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public RepositoryRegistrationCollection GetRepositories()
        {
            // create a new connection to do this operation
            using (HttpConnection connection = new HttpConnection(Name, this.IsConnectionSecure ? this.securePort : this.port))
            {
                connection.IsSecure = this.IsConnectionSecure;
                using (HttpRequest req = connection.CreateRequest(
                    new HttpUrl("/+LF/repositories/").ToUrl()))
                {
                    req.Method = "XREPORT";

                    // allow the request without specifying a repository context
                    req.Headers.Add("X-LF-NoRepository", "T");

                    // request the report, but don't limit size or features
                    req.Headers.Add("X-LF-Protocol", "report=3,2,1;lst=6,5,4,3,2,1");
                    // The server name is sent here in the repository header.
                    req.Headers.Add("X-LF-Repository", this.Name);

                    // send command
                    using (HttpResponse rsp = req.SendRequest())
                    {
                        // get response
                        if (rsp.StatusCode != HttpStatusCode.OK)
                            throw ProtocolUtil.DecodeError(rsp);

                        // read the names first
                        List<RepositoryRegistration> col = new List<RepositoryRegistration>();
                        XmlReader reader = XmlUtil.GetStdReader(new ReportReader(rsp.GetResponseStream()));
                        // The reader is positioned on the col element, and the loop below walks
                        // its children until the matching end tag.
                        if (!reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
                            throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                        reader.Read();
                        while (!reader.EOF)
                        {
                            // Each repository element is consumed with a single Read because only
                            // its name attribute is used. Other elements are skipped whole, so
                            // their descendants are not mistaken for repositories.
                            if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/"
                                && reader.LocalName == "repository")
                            {
                                RepositoryRegistration rr = new RepositoryRegistration(this.Name, reader.GetAttribute("name"));

                                // copy in the connection settings of this server
                                rr.Port = this.Port;
                                rr.SecurePort = this.SecurePort;
                                rr.UseTls = this.IsConnectionSecure;

                                col.Add(rr);
                                reader.Read();
                                continue;
                            }
                            else if (reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/"
                                && reader.LocalName == "col")
                            {
                                break;
                            }
                            else if (reader.NodeType == XmlNodeType.Element)
                                reader.Skip();
                            else
                                reader.Read();
                        }
                        reader.Close();

                        // sort the repositories
                        col.Sort(
                            delegate(RepositoryRegistration x, RepositoryRegistration y)
                            { return string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase); });

                        // wrap the repositories
                        return new RepositoryRegistrationCollection(col);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a repository object that represents the specified repository registration.
        /// </summary>
        /// <param name="repository">The repository to retrieve.</param>
        /// <returns>Repository that matches the <paramref name="repository"/> registration.</returns>
        [SecurityCritical]        
        public Repository GetRepository(RepositoryRegistration repository)
        {
            // A registration without a server name is accepted as belonging to this server. A
            // different name, compared ignoring case, is rejected.
            if (!string.IsNullOrEmpty(repository.ServerName) &&
                !string.Equals(repository.ServerName, this.Name, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Repository registration does not appear to belong to this server.");

            return new Repository(repository);
        }

        /// <summary>
        /// Gets all the time stamp authority properties available from this server.
        /// </summary>
        /// <returns>The collection of time stamp authorities known by this server.</returns>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public ServerTimeStampAuthorityCollection GetAllTimeStampAuthorities()
        {
            ServerSession sess = this.GetServerSess();
            ServerTimeStampAuthorityCollection col = new ServerTimeStampAuthorityCollection();

            //send command
            using (HttpRequest req = sess.CreateRequest(new HttpUrl("/+LF/timestampauthority")))
            {
                req.Method = "GET";
                using (HttpResponse rsp = sess.SendRequest(req))
                {
                    if (rsp.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(rsp);

                    XmlReader reader = XmlUtil.GetStdReader(rsp.GetResponseStream());
                    if (!reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                    // Each tsaprofile element becomes a new entry. An empty col element yields an
                    // empty collection, not an error.
                    while (reader.ReadToFollowing("tsaprofile", "http://obnevio.com/namespaces/cr/"))
                    {
                        ServerTimeStampAuthority item = new ServerTimeStampAuthority(this);
                        item.FromXml(reader);
                        col.Add(item);
                    }
                }
            }

            return col;
        }


        /// <summary>
        /// Gets the specified time stamp authority properties.
        /// </summary>
        /// <param name="name">The name of the time stamp authority.</param>
        /// <returns>The server time stamp authority.</returns>
        /// <exception cref="ArgumentException"><paramref name="name" /> is null or empty.</exception>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public ServerTimeStampAuthority GetTimeStampAuthority(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Invalid time stamp authority name.", "name");

            ServerSession sess = this.GetServerSess();
            ServerTimeStampAuthority tsa = new ServerTimeStampAuthority(this);

            //send command
            using (HttpRequest req = sess.CreateRequest(ServerTimeStampAuthority.GetUri(name)))
            {
                req.Method = "GET";
                using (HttpResponse rsp = sess.SendRequest(req))
                {
                    if (rsp.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(rsp);

                    XmlReader reader = XmlUtil.GetStdReader(rsp.GetResponseStream());
                    // If several profiles come back, each one is read into the same object, so the
                    // last one wins. If none come back, a default object is returned rather than
                    // an error.
                    while (reader.ReadToFollowing("tsaprofile", "http://obnevio.com/namespaces/cr/"))
                        tsa.FromXml(reader);
                }
            }

            return tsa;
        }

        /// <summary>
        /// Deletes the specified time stamp authority.
        /// </summary>
        /// <param name="name">The name of the authority to delete.</param>
        /// <exception cref="ArgumentException"><paramref name="name" /> is null or empty.</exception>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        /// <exception cref="AccessDeniedException">Unable to delete the time stamp authority.</exception>
        public void DeleteTimeStampAuthority(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Invalid time stamp authority name.", "name");

            ServerSession sess = this.GetServerSess();

            using (HttpRequest req = sess.CreateRequest(ServerTimeStampAuthority.GetUri(name)))
            {
                req.Method = "DELETE";
                using (HttpResponse rsp = sess.SendRequest(req))
                {
                    if (rsp.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(rsp);
                }
            }
        }

        /// <summary>
        /// Gets the repositories that are hosted by each Obnevio-aware server on the network.
        /// This method can take a considerable amount of time.
        /// </summary>
        /// <returns>The repository registration collection.</returns>
        [SecurityCritical]
        public static RepositoryRegistrationCollection GetAllRepositories()
        {
            return GetAllRepositories(TimeSpan.MaxValue);
        }

        /// <summary>
        /// Gets the repositories that are hosted by each obnevio-aware server on the network.
        /// This method can take a considerable amount of time.
        /// </summary>
        /// <param name="timeout">The maximum amount of time (from code execution) to spend before quitting.</param>
        /// <returns>The repository registration collection.</returns>
        [SecurityCritical]
        public static RepositoryRegistrationCollection GetAllRepositories(TimeSpan timeout)
        {
            // Environment.TickCount wraps around after about 24.9 days. The int subtraction below
            // still gives the elapsed milliseconds across the wrap, as long as the interval stays
            // under that length.
            int start = Environment.TickCount;
            List<RepositoryRegistration> col = new List<RepositoryRegistration>(64);
            // Discovery gets about half the overall timeout, so the rest is left for querying each
            // server. 10000 ticks is one millisecond, so a 10 s timeout (100,000,000 ticks) gives
            // (100,000,000 + 10,000) / 2 = 50,005,000 ticks, about 5.0005 s. A zero timeout still
            // gives 5,000 ticks. TimeSpan.MaxValue passes through unchanged, because adding to it
            // would overflow.
            TimeSpan serverTimeout = timeout == TimeSpan.MaxValue ? TimeSpan.MaxValue : new TimeSpan((timeout.Ticks + 10000) / 2);
            foreach (Server server in GetAllServers(serverTimeout))
            {
                try
                {
                    col.AddRange(server.GetRepositories());
                    // The time is only checked after a server has answered. One slow
                    // GetRepositories call can therefore run past the deadline, and the loop stops
                    // only before the next server.
                    if (timeout != TimeSpan.MaxValue && Environment.TickCount - start >= (int)timeout.TotalMilliseconds)
                        break;
                }
                catch
                {
                }
            }

            // sort the repositories
            col.Sort(
                delegate(RepositoryRegistration x, RepositoryRegistration y)
                { return string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase); });

            // wrap the repositories
            return new RepositoryRegistrationCollection(col);
        }

        /// <summary>
        /// Gets the repositories recorded in the local client profile.
        /// This method does not take any significant amount of time.
        /// </summary>
        /// <returns>The repository registration collection.</returns>
        public static RepositoryRegistrationCollection GetLocalRepositories()
        {
            // check whether TLS is enabled
            RegistryKey userKey = null, machineKey = null, userSettingsKey = null, machineSettingsKey = null;
            Boolean tls = false, tlsXP = false;
            try
            {
                userKey = Registry.CurrentUser.OpenSubKey(@"Software\Obnevio\Client8\Profile\Settings");
                machineKey = Registry.LocalMachine.OpenSubKey(@"Software\Obnevio\Client8\Profile\Settings");
                userSettingsKey = Registry.CurrentUser.OpenSubKey(@"Software\Wow6432Node\Obnevio\Client8\Profile\Settings");
                machineSettingsKey = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Obnevio\Client8\Profile\Settings");

                tls = CheckSsl(userKey) || CheckSsl(machineKey);
                tlsXP = CheckSsl(userSettingsKey) || CheckSsl(machineSettingsKey);
            }
            finally
            {
                if (userKey != null) userKey.Close();
                if (machineKey != null) machineKey.Close();
                if (userSettingsKey != null) userSettingsKey.Close();
                if (machineSettingsKey != null) machineSettingsKey.Close();
            }

            RegistryKey localServersKey = null;
            RegistryKey localServersKeyXP = null;
            List<RepositoryRegistration> col = new List<RepositoryRegistration>(8);
            try
            {
                localServersKey = Registry.CurrentUser.OpenSubKey(@"Software\Obnevio\Client8\Profile\IPDatabase");
                if (localServersKey != null)
                {
                     string[] hostList = localServersKey.GetValueNames();
                     foreach (string repoName in hostList)
                     {
                         RepositoryRegistration repo = new RepositoryRegistration();
                         // Each value name in IPDatabase is the repository name, and its data is
                         // the host name.
                         repo.ServerName = (string)localServersKey.GetValue(repoName);
                         repo.Name = repoName;

                        // get the secure setting for each of these servers
                        RegistryKey currKey = Registry.CurrentUser.OpenSubKey(@"Software\Obnevio\Client8\Profile\" + repoName + "Settings");
                        // A per-repository setting can only turn TLS on. When it is absent or off,
                        // the profile-wide setting applies.
                        repo.UseTls = CheckSsl(currKey) ? true : tls;
                        col.Add(repo);
                        if (currKey != null) currKey.Close();
                    }
                }

                // The Wow6432Node entries are added as well, without removing duplicates, so a
                // repository listed in both views appears twice.
                localServersKeyXP = Registry.CurrentUser.OpenSubKey(@"Software\Wow6432Node\Obnevio\Client8\Profile\IPDatabase");
                if (localServersKeyXP != null)
                {
                    string[] hostListXP = localServersKeyXP.GetValueNames();
                    foreach (string repoNameXP in hostListXP)
                    {
                        RepositoryRegistration repo = new RepositoryRegistration();
                        repo.ServerName = (string)localServersKeyXP.GetValue(repoNameXP);
                        repo.Name = repoNameXP;

                        // get the secure setting for each of these servers
                        RegistryKey currKeyXP = Registry.CurrentUser.OpenSubKey(@"Software\Obnevio\Client8\Profile\Settings");
                        // These entries use the shared settings key instead of a per-repository
                        // key, so they fall back on the tlsXP result.
                        repo.UseTls = CheckSsl(currKeyXP) ? true : tlsXP;
                        col.Add(repo);
                        if (currKeyXP != null) currKeyXP.Close();
                    }
                }
            }
            finally
            {
                if (localServersKey != null) localServersKey.Close();
                if (localServersKeyXP != null) localServersKeyXP.Close();
            }
            return new RepositoryRegistrationCollection(col);
        }

        /// <summary>
        /// Gets the names of the servers that are available on the network.
        /// The current user must have Active Directory view access for the server
        /// objects in the directory, or else this may fail.
        /// </summary>
        /// <returns>The server collection.</returns>
        [SecurityCritical]
        [DirectoryServicesPermission(SecurityAction.Demand, Unrestricted = true)]
        public static ServerCollection GetAllServers()
        {
            return GetAllServers(TimeSpan.MaxValue);
        }

        /// <summary>
        /// Gets the names of the servers that are available on the network.
        /// The current user must have Active Directory view access for the server
        /// objects in the directory, or else this may fail.
        /// </summary>
        /// <param name="timeout">
        /// The maximum amount of time (from code execution)
        /// to spend enumerating servers before quitting.</param>
        /// <returns>The server collection.</returns>
        [SecurityCritical]
        [DirectoryServicesPermission(SecurityAction.Demand, Unrestricted = true)]
        public static ServerCollection GetAllServers(TimeSpan timeout)
        {
            // Searching the global catalog covers the whole forest. With no forest entry, for
            // example off-domain, an empty collection is returned.
            DirectoryEntry rootEntry = new DirectoryEntry("GC:");
            IEnumerator forestEntryEnum = rootEntry.Children.GetEnumerator();
            if (!forestEntryEnum.MoveNext())
                return new ServerCollection(new List<Server>());

            DirectoryEntry forestEntry = (DirectoryEntry)forestEntryEnum.Current;
            rootEntry.Close();
            List<Server> col = new List<Server>(32);
            int start = Environment.TickCount;
            try
            {
                // Only distinguishedName is fetched in the search. Each hit is re-bound below to
                // read its service attributes.
                using (DirectorySearcher ds = new DirectorySearcher(forestEntry, "(&(keywords=62EC5E7A-CB92-40A0-A24E-797DACDB4FD0)(!(keywords=*8.1*))(!(keywords=*8.0*)))",
                    new string[] { "distinguishedName" }))
                {
                    // Asynchronous, uncached, paged results let results be processed as they
                    // arrive, so the timeout check can stop between entries.
                    ds.Asynchronous = true;
                    ds.CacheResults = false;
                    ds.PageSize = 1000;
                    using (SearchResultCollection results = ds.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            string dn = "LDAP://" + result.Properties["distinguishedName"][0];
                            DirectoryEntry dirEntry = new DirectoryEntry(dn);
                            dirEntry.UsePropertyCache = true;
                            dirEntry.RefreshCache(new string[] { "serviceClassName", "serviceDNSName", "serviceBindingInformation" });
                            PropertyValueCollection propValues = dirEntry.Properties["serviceClassName"];
                            // Only entries with exactly one serviceClassName equal to
                            // ObnevioServer are used. Other service connection points found by
                            // the keyword search are ignored.
                            if (propValues != null && propValues.Count == 1 && propValues.Value.ToString() == "ObnevioServer")
                            {
                                string dnsName = dirEntry.Properties["serviceDNSName"].Value.ToString();
                                string[] bindings = dirEntry.Properties["serviceBindingInformation"].Value.ToString().Split(',');
                                if (ProtocolUtil.IsValidHostName(dnsName))
                                {
                                    Server server = new Server(dnsName);
                                    foreach (string binding in bindings)
                                    {
                                        // The bindings look like "HTTP=80,HTTPS=443". The prefix
                                        // lengths 5 and 6 strip "HTTP=" and "HTTPS=". A
                                        // non-numeric port throws, which the outer catch turns
                                        // into ending the search.
                                        if (binding.StartsWith("HTTP="))
                                            server.port = Int32.Parse(binding.Substring(5), CultureInfo.InvariantCulture);
                                        else if (binding.StartsWith("HTTPS="))
                                            server.securePort = Int32.Parse(binding.Substring(6), CultureInfo.InvariantCulture);
                                    }
                                    col.Add(server);
                                }
                            }
                            dirEntry.Close();
                            // The time is checked only after each entry. Servers found before the
                            // deadline are kept.
                            if (timeout != TimeSpan.MaxValue && Environment.TickCount - start >= timeout.TotalMilliseconds)
                                break;
                        }
                    }
                }
            }
            catch
            {
                // on purpose: ignore errors from directory services - machine may not be
                // connected to a valid domain.
            }

            // The forest entry is closed after the search, including when the search failed.
            forestEntry.Close();

            // sort the servers
            col.Sort(
                delegate(Server x, Server y)
                { return string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase); });

            // wrap the return collection
            return new ServerCollection(col);
        }

        /// <summary>
        /// Gets the names of the servers that are recorded on the local machine.  The hostname is valid if the value is
        /// a valid dns name or IPv4/IPv6 address.
        /// </summary>
        /// <returns>The server collection.</returns>
        public static ServerCollection GetLocalServers()
        {
            RegistryKey key = null;
            List<Server> col = new List<Server>(8);

            // first look under the current user's IPDatabase key
            try
            {
                // Current-user entries are read first. When a host appears in both hives, the
                // current-user entry is the one kept.
                key = Registry.CurrentUser.OpenSubKey(@"Software\Obnevio\Client8\Profile\IPDatabase");
                if (key != null)
                {
                    string[] hostList = key.GetValueNames();
                    foreach (string serverName in hostList)
                    {
                        string hostname = (string) key.GetValue(serverName);
                        if (ProtocolUtil.IsValidHostName(hostname))
                        {
                            Server sa = new Server(hostname);
                            // Host names are compared ignoring case, so the same host listed under
                            // several repository names gives one Server.
                            if (!col.Exists(delegate(Server rule) { return string.Equals(rule.Name, hostname, StringComparison.OrdinalIgnoreCase); }))
                                col.Add(sa);
                        }
                    }
                }
            }
            finally
            {
                if (key != null) key.Close();
            }

            Server sa2;
            // then look under the local machine's IPDatabase key
            try
            {
                key = Registry.LocalMachine.OpenSubKey(@"Software\Obnevio\Client8\Profile\IPDatabase");
                if (key != null)
                {
                    string[] hostList = key.GetValueNames();
                    foreach (string serverName in hostList)
                    {
                        string hostname = (string) key.GetValue(serverName);
                        if (ProtocolUtil.IsValidHostName(hostname))
                        {
                            sa2 = new Server(hostname);
                            if (!col.Exists(delegate(Server rule) { return string.Compare(rule.Name, hostname, StringComparison.OrdinalIgnoreCase) == 0; }))
                                col.Add(sa2);
                        }
                    }
                }
            }
            finally
            {
                if (key != null) key.Close();
            }

            // wrap the return collection
            return new ServerCollection(col);
        }

        /// <summary>
        /// Checks if the provided registry key is configured to use TLS.
        /// </summary>
        /// <param name="key">: The registry key to check</param>
        /// <returns>True if the key is configured to use TLS, False otherwise</returns>
        private static bool CheckSsl(RegistryKey key)
        {
            Object value = null;
            if (key != null)
            {
                if ((value = key.GetValue("UseSSL")) != null)
                {
                    RegistryValueKind tlsKind = key.GetValueKind("UseSSL");
                    if (tlsKind == RegistryValueKind.String)
                    {
                        String str = (string)value;
                        // A string value matches only exactly "1", "y" or "yes", so "Y" or "YES"
                        // count as off. Any other value kind also counts as off.
                        return (str == "1" || str == "y" || str == "yes");
                    }
                    else if (tlsKind == RegistryValueKind.DWord)
                    {
                        return ((int)value) == 1;
                    }
                }
            }
            return false;
        }

        [SecurityCritical]
        private void ConnectScope()
        {
            // create new scope if we haven't yet, or if our scope is no longer connected.
            if (scope != null && scope.IsConnected) return;

            scope = ProtocolUtil.ConnectToWmiScope(this.Name);
        }

        [SecurityCritical]
        private void RefreshViaWmi()
        {
            ConnectScope();
            try
            {
                ObjectQuery query = new WqlObjectQuery("SELECT * FROM Lfcr_Instance WHERE ServiceName=\"LFS\"");
                using (ManagementObjectSearcher ms = new ManagementObjectSearcher(scope, query))
                {
                    // get the server instance
                    ManagementObjectCollection instances = ms.Get();
                    // No instance is reported the same way as a COM failure, so both end up as a
                    // ObnevioRepositoryException below.
                    if (instances.Count == 0) throw new System.Runtime.InteropServices.COMException();
                    // Only the first instance is used; the break after isComplete_ leaves the
                    // loop.
                    foreach (ManagementObject instance in instances)
                    {
                        foreach (PropertyData instprop in instance.Properties)
                        {
                            switch (instprop.Name)
                            {
                                case "Version":
                                    version = (String)instprop.Value ?? "";
                                    break;
                                case "Company":
                                    company = (String)instprop.Value ?? "";
                                    break;
                                case "Serial":
                                    serial = (String)instprop.Value ?? "";
                                    break;
                                case "User":
                                    user = (String)instprop.Value ?? "";
                                    break;
                                case "Features":
                                    // The WMI property types are fixed by these casts: ports and
                                    // product ID are UInt16, counts are Int32. A different type
                                    // throws InvalidCastException, which the COM catch does not
                                    // convert.
                                    features = new List<string>((String[])instprop.Value);
                                    break;
                                case "ProductID":
                                    productid = (UInt16)instprop.Value;
                                    break;
                                case "LicenseRegime":
                                    licregime = (LicenseRegime)Convert.ToInt32(instprop.Value, CultureInfo.InvariantCulture);
                                    break;
                                case "TotalFullFeaturedLicenses":
                                    totalfullfeaturedlic = (Int32)instprop.Value;
                                    break;
                                case "TotalRetrievalLicenses":
                                    // This adds to the field rather than assigning it, which
                                    // relies on Refresh having reset it to zero.
                                    totalretrievallic += (Int32)instprop.Value;
                                    break;
                                case "NamedUserLicensesInUse":
                                    nameduserlicassigned = (Int32)instprop.Value;
                                    break;
                                case "FullFeaturedLicensesInUse":
                                    // The session counts are set to the same in-use figures, so
                                    // the obsolete properties agree with the current ones.
                                    fullfeaturedlicinuse = fullfeaturedsessioncount = (Int32)instprop.Value;
                                    break;
                                case "RetrievalLicensesInUse":
                                    retrievallicinuse = retrievalsessioncount = (Int32)instprop.Value;
                                    break;
                                case "TotalNamedUserLicenses":
                                    totalnameduselic = (Int32)instprop.Value;
                                    break;
                                case "TotalReadOnlyNamedUserLicenses":
                                    // TotalReadOnlyNamedUserLicenses and
                                    // ReadOnlyObnevioNamedUsersAllowed both write this field.
                                    // Whichever comes later in the property order wins.
                                    totalretrievalnameduserlic = (Int32)instprop.Value;
                                    break;
                                case "TotalReadOnlyPublicPortalLicenses":
                                    totalreadonlypublicportallic = (Int32)instprop.Value;
                                    break;
                                case "ReadOnlyPublicPortalLicensesInUse":
                                    readonlypublicportallicinuse = (Int32)instprop.Value;
                                    break;
                                case "TotalPublicPortalCPULicenses":
                                    totalpublicportalprocessors = (Int32)instprop.Value;
                                    break;
                                case "ListeningPort":
                                    port = (UInt16)instprop.Value;
                                    break;
                                case "AttachedRepositoriesAllowed":
                                    attachedrepositoriesallowed = (Int32)instprop.Value;
                                    break;
                                case "SSLPort":
                                    securePort = (UInt16)instprop.Value;
                                    break;
                                case "NotificationsPort":
                                    notifyPort = (UInt16)instprop.Value;
                                    break;
                                case "LFAPIPort":
                                    lfapiPort = (UInt16)instprop.Value;
                                    break;
                                case "AccessLogPath":
                                    accessLogPath = (String)instprop.Value ?? "";
                                    break;
                                case "AccessLogFormat":
                                    accessLogFormat = (String)instprop.Value ?? "";
                                    break;
                                case "DefaultRepository":
                                    defRepo = (String)instprop.Value ?? "";
                                    break;
                                case "FlexibleLicensing":
                                    flexibleLic = (Boolean)instprop.Value;
                                    break;
                                case "ObnevioNamedUsersAllowed":
                                    totallfnameduserlic = (Int32)instprop.Value;
                                    break;
                                case "ReadOnlyObnevioNamedUsersAllowed":
                                    totalretrievalnameduserlic = (Int32)instprop.Value;
                                    break;
                                case "TSAPath":
                                    tsaPath = (String)instprop.Value ?? "";
                                    break;
                                case "Support":
                                    support = (String)instprop.Value ?? "";
                                    break;
                            }
                        }

                        // Set only after every property has been read, so a failure part-way
                        // leaves IsComplete unchanged.
                        isComplete_ = true;
                        break;
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                // Only the low 16 bits of the HRESULT are kept as the error code. For example,
                // 0x80041002 becomes 0x1002, which is 4098.
                throw new ObnevioRepositoryException(e.ErrorCode & 0xFFFF, e);
            }
        }

        internal void RefreshViaHttp()
        {
            using (HttpConnection connection = new HttpConnection(this.Name, this.IsConnectionSecure ? this.securePort : this.port))
            {
                connection.IsSecure = this.IsConnectionSecure;
                // The 45-second timeout bounds each HTTP attempt. A Refresh that falls back can
                // take up to twice that before WMI is tried.
                connection.Timeout = new TimeSpan(0, 0, 45);

                // construct request
                using (HttpRequest req = connection.CreateRequest(new HttpUrl("/+LF/serverinfo/").ToUrl()))
                {
                    req.Method = "XREPORT";
                    req.Host = this.Name;

                    // request the report, but don't limit size or features
                    req.Headers.Add("X-LF-Protocol", "report=3,2,1;lst=6,5,4,3,2,1");

                    // send command
                    using (HttpResponse rsp = req.SendRequest())
                    {
                        // A 501 response means the host answered but is not this server type,
                        // which is reported separately from other errors.
                        if (rsp.StatusCode == HttpStatusCode.NotImplemented)
                            throw new ObnevioRepositoryException(Resources.EIC_NOT_OBNEVIO);
                        if (rsp.StatusCode != HttpStatusCode.OK)
                            throw ProtocolUtil.DecodeError(rsp);

                        XmlReader reader = XmlUtil.GetStdReader(new ReportReader(rsp.GetResponseStream()));
                        if (!reader.ReadToFollowing("server", "http://obnevio.com/namespaces/cr/"))
                            throw new ObnevioRepositoryException();
                        // parse all basic properties from the attributes on the server element
                        port = XmlConvert.ToInt32(reader.GetAttribute("listenport"));
                        securePort = XmlConvert.ToInt32(reader.GetAttribute("sslport"));
                        version = reader.GetAttribute("version");
                        notifyPort = XmlConvert.ToInt32(reader.GetAttribute("notificationport"));
                        lfapiPort = XmlConvert.ToInt32(reader.GetAttribute("lfapiport"));
                        company = reader.GetAttribute("company");
                        serial = reader.GetAttribute("serial");
                        user = reader.GetAttribute("user");
                        productid = XmlConvert.ToInt32(reader.GetAttribute("productid"));
                        // The value is lowercased first because XmlConvert.ToBoolean accepts only
                        // lowercase "true" or "false", or "1" or "0". A missing flexiblelic
                        // attribute throws here.
                        flexibleLic = XmlConvert.ToBoolean(reader.GetAttribute("flexiblelic").ToLower());
                        defRepo = reader.GetAttribute("defaultrepository");
                        accessLogPath = reader.GetAttribute("accesslogpath");
                        accessLogFormat = reader.GetAttribute("accesslogformat");
                        licregime = (LicenseRegime)XmlConvert.ToInt32(reader.GetAttribute("licenseregime") ?? "0");
                        totalfullfeaturedlic = XmlConvert.ToInt32(reader.GetAttribute("rwusers") ?? "0");
                        totalretrievallic = XmlConvert.ToInt32(reader.GetAttribute("rousers") ?? "0");
                        nameduserlicassigned = XmlConvert.ToInt32(reader.GetAttribute("nameduserlicensesinuse") ?? "0");
                        fullfeaturedlicinuse = XmlConvert.ToInt32(reader.GetAttribute("rwlicensesinuse") ?? "0");
                        retrievallicinuse = XmlConvert.ToInt32(reader.GetAttribute("rolicensesinuse") ?? "0");
                        totalnameduselic = XmlConvert.ToInt32(reader.GetAttribute("namedusers") ?? "0");
                        fullfeaturedsessioncount = XmlConvert.ToInt32(reader.GetAttribute("rwsessions") ?? "0");
                        retrievalsessioncount = XmlConvert.ToInt32(reader.GetAttribute("rosessions") ?? "0");
                        totalretrievalnameduserlic = XmlConvert.ToInt32(reader.GetAttribute("readonlynamedusers") ?? "0");
                        totalreadonlypublicportallic = XmlConvert.ToInt32(reader.GetAttribute("ropublicportals") ?? "0");
                        readonlypublicportallicinuse = XmlConvert.ToInt32(reader.GetAttribute("ropublicportallicensesinuse") ?? "0");
                        totalpublicportalprocessors = XmlConvert.ToInt32(reader.GetAttribute("publicportalcpus") ?? "0");
                        totallfnameduserlic = XmlConvert.ToInt32(reader.GetAttribute("lfnamedusers") ?? "0");
                        totalretrievallfnameduserlic = XmlConvert.ToInt32(reader.GetAttribute("readonlylfnamedusers") ?? "0");
                        attachedrepositoriesallowed = XmlConvert.ToInt32(reader.GetAttribute("attachedrepositoriesallowed") ?? "0");
                        tsaPath = reader.GetAttribute("tsapath") ?? "";
                        support = reader.GetAttribute("support") ?? "";

                        // The feature list is rebuilt on each refresh, and feature elements are
                        // read after all the server attributes.
                        features = new List<string>();
                        while (reader.ReadToFollowing("feature", "http://obnevio.com/namespaces/cr/"))
                            features.Add(reader.GetAttribute("name"));

                        this.isComplete_ = true;
                    }
                }
            }
        }

        internal ServerSession GetServerSess()
        {
            // One session is created lazily and shared by every session-based call until Dispose.
            // A later change to IsConnectionSecure does not affect a session that already exists.
            if (serverSession == null)
            {
                ServerSession sess = new ServerSession(this.Name, this.IsConnectionSecure ? this.SecurePort : this.Port);
                sess.IsSecure = this.IsConnectionSecure;
                sess.ApplicationName = "CLFServer";
                // Connect is called before the field is set. If it throws, the field stays null,
                // and the next call tries again.
                sess.Connect();
                serverSession = sess;
            }
            return serverSession;
        }

        SessionInfo GetSessionInfoViaHttp(int sessionId)
        {
            ServerSession sess = this.GetServerSess();
            using (HttpRequest req = sess.CreateRequest(new HttpUrl("/+LF/sess/" +
                sessionId.ToString(CultureInfo.InvariantCulture))))
            {
                using (HttpResponse rsp = sess.SendRequest(req))
                {
                    if (rsp.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(rsp);
                    // An empty body is rejected as malformed, so SessionInfo is never built from
                    // an empty stream.
                    if (rsp.ContentLength == 0L)
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                    return new SessionInfo(XmlUtil.GetStdReader(rsp.GetResponseStream()), (Session)null);
                }
            }

        }

        private void SetPropsToXml(XmlWriter writer, object[] args)
        {
            writer.WriteStartElement("LF", "server", "http://obnevio.com/namespaces/cr/");
            // Each queued property becomes one child element in dictionary order, for example the
            // element listenport with the text 8080.
            foreach(KeyValuePair<string, string> kvp in setProps)
                writer.WriteElementString("LF", kvp.Key, "http://obnevio.com/namespaces/cr/", kvp.Value);
            writer.WriteEndElement();
        }

        private void CreationOrAttachToXml(XmlWriter writer, object[] args)
        {
            RepositoryProperties data = (RepositoryProperties) args[0];
            bool create = (bool) args[1];
            writer.WriteStartElement("LF", "repository", "http://obnevio.com/namespaces/cr/");
            writer.WriteElementString("LF", "dbmstype", "http://obnevio.com/namespaces/cr/", LFUtil.DBMSToString(data.Dbms));
            // Null strings are sent as empty elements, so every element is present even when a
            // value is not set.
            writer.WriteElementString("LF", "datasource", "http://obnevio.com/namespaces/cr/", data.DatabaseServer ?? "");
            writer.WriteElementString("LF", "sqldatabasename", "http://obnevio.com/namespaces/cr/", data.DatabaseName ?? "");
            writer.WriteElementString("LF", "sqlusername", "http://obnevio.com/namespaces/cr/", data.SqlUserId ?? "");
            writer.WriteElementString("LF", "sqlpassword", "http://obnevio.com/namespaces/cr/", data.SqlPassword ?? "");
            writer.WriteElementString("LF", "repositorypath", "http://obnevio.com/namespaces/cr/", data.RepositoryDirectory ?? "");
            writer.WriteElementString("LF", "oracledriver", "http://obnevio.com/namespaces/cr/", data.OracleDriver ?? "");
            writer.WriteElementString("LF", "searchurl", "http://obnevio.com/namespaces/cr/", data.SearchUrl ?? "");
            writer.WriteElementString("LF", "searchport", "http://obnevio.com/namespaces/cr/", XmlConvert.ToString(data.SearchPort));
            writer.WriteElementString("LF", "searchdir", "http://obnevio.com/namespaces/cr/", data.SearchDirectory ?? "");
            // searchlang is left out entirely when empty, not sent as an empty element.
            if (!String.IsNullOrEmpty(data.SearchLanguage))
            {
                writer.WriteElementString("LF", "searchlang", "http://obnevio.com/namespaces/cr/", data.SearchLanguage);
            }
            if (create)
            {
                writer.WriteElementString("LF", "volumename", "http://obnevio.com/namespaces/cr/", data.VolumeName ?? "");
                writer.WriteElementString("LF", "volumepath", "http://obnevio.com/namespaces/cr/", data.VolumePath ?? "");
                writer.WriteElementString("LF", "createdb", "http://obnevio.com/namespaces/cr/", data.IsCreateDatabase ? "T" : "F");
            }
            writer.WriteEndElement();
        }

        private void ChangeDBToXml(XmlWriter writer, object[] args)
        {
            // encode property key/values
            writer.WriteStartElement("LF", "repository", "http://obnevio.com/namespaces/cr/");
            // This declares the DAV: namespace with the prefix D on the repository element.
            writer.WriteAttributeString("xmlns", "D", null, "DAV:");
            writer.WriteElementString("LF", "connectionstring", "http://obnevio.com/namespaces/cr/", (string) args[0]);
            writer.WriteEndElement();
        }

        private void AddRemoveAdministratorToXml(XmlWriter writer, object[] args)
        {
            // The identity is translated to an account name before it is written. A SID that
            // cannot be translated makes Translate throw while the request body is being written.
            NTAccount account = (NTAccount) ((IdentityReference) args[1]).Translate(typeof(NTAccount));
            if (account == null)
                throw new ArgumentException("Invalid adminstrator.");

            // encode property key/values
            writer.WriteStartElement("LF", "server", "http://obnevio.com/namespaces/cr/");
            // args[0] selects the element name, "addadmin" or "deladmin", so add and remove share
            // this writer.
            writer.WriteElementString("LF", (string) args[0],
                "http://obnevio.com/namespaces/cr/", account.ToString());
            writer.WriteEndElement();
        }


        /// <summary>
        /// Retrieves the list of administrators authorized to administer the specified server.
        /// </summary>
        /// <param name="adminDB">The object to receive the list of administrators.</param>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public void GetAdministrators(Admin.ServerAdminDatabase adminDB)
        {
            ServerSession sess = this.GetServerSess();

            //send command
            using (HttpRequest req = sess.CreateRequest(new HttpUrl("/+LF/serveradmins")))
            {
                req.Method = "GET";
                using (HttpResponse rsp = sess.SendRequest(req))
                {
                    if (rsp.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(rsp);

                    XmlReader reader = XmlUtil.GetStdReader(rsp.GetResponseStream());
                    if (!reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                    while (!reader.EOF)
                    {
                        // An account is read by name when possible. Only when the name is empty is
                        // the sid attribute used. An entry with neither is skipped.
                        if (reader.LocalName == "winacct" && reader.NodeType == XmlNodeType.Element
                            && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                        {
                            string attr = reader.GetAttribute("name");
                            if (string.IsNullOrEmpty(attr))
                            {
                                attr = reader.GetAttribute("sid");
                                if (!string.IsNullOrEmpty(attr))
                                    adminDB.Add(new SecurityIdentifier(attr));
                            }
                            else
                                adminDB.Add(new NTAccount(attr));
                        }
                        reader.Read();
                    }
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Adds a member to the individual administrators list for the specified server.
        /// </summary>
        /// <param name="account">The security name of the account to add.</param>
        /// <exception cref="AccessDeniedException">Unable to add this administrator.</exception>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public void AddAdministrator(IdentityReference account)
        {
            if (account == null)
                throw new ArgumentNullException("account");

            ServerSession sess = this.GetServerSess();
            using (HttpRequest req = sess.CreateRequest(new HttpUrl("/+LF/server")))
            {
                req.Method = "POST";
                req.ContentType = "application/xml; charset=\"utf-8\"";
                using (HttpResponse rsp = sess.SendRequest(req, AddRemoveAdministratorToXml, new object[] { "addadmin", account }))
                {
                    if (rsp.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(rsp);
                }
            }
        }

        /// <summary>
        /// Removes a member from the individual administrators list for the specified server.
        /// </summary>
        /// <param name="account">The Security identifier of the account to remove.</param>
        /// <exception cref="AccessDeniedException">Unable to remove this administrator.</exception>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public void RemoveAdministrator(IdentityReference account)
        {
            if (account == null)
                throw new ArgumentNullException("account");

            ServerSession sess = this.GetServerSess();
            using (HttpRequest req = sess.CreateRequest(new HttpUrl("/+LF/server")))
            {
                req.Method = "POST";
                req.ContentType = "application/xml; charset=\"utf-8\"";
                using (HttpResponse rsp = sess.SendRequest(req, AddRemoveAdministratorToXml,
                    new object[] { "deladmin", account }))
                {
                    if (rsp.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(rsp);
                }
            }
        }

        /// <summary>
        /// Retrieves the list of named users defined for the specified server.
        /// </summary>
        /// <param name="nuDB">The object to receive the list of named users.</param>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public void GetNamedUsers(Admin.NamedUserDatabase nuDB)
        {
            if (nuDB == null) throw new ArgumentNullException("nuDB");

            // create a new connection to do this operation
            using (HttpConnection connection = new HttpConnection(Name, this.IsConnectionSecure ? this.SecurePort : this.Port))
            {
                connection.IsSecure = this.IsConnectionSecure;
                // This user agent is set only for the named-user listing.
                connection.UserAgent = "NamedUser";
                connection.Timeout = new TimeSpan(0, 0, 45);

                // construct request
                using (HttpRequest req = connection.CreateRequest(new HttpUrl("/+LF/nameduser").ToUrl()))
                {
                    req.Method = "GET";
                    req.Host = Name;

                    // send command
                    using (HttpResponse rsp = req.SendRequest())
                    {
                        if (rsp.StatusCode != HttpStatusCode.OK)
                            throw ProtocolUtil.DecodeError(rsp);

                        // read the names first
                        XmlReader reader = XmlUtil.GetStdReader(rsp.GetResponseStream());
                        if (!reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
                            throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

                        // Each entry is read into a NamedUser of its own.
                        Admin.NamedUser nutemp = new Admin.NamedUser();
                        while (!reader.EOF)
                        {
                            if (reader.ReadToFollowing("nameduser", "http://obnevio.com/namespaces/cr/"))
                            {
                                nutemp = new Admin.NamedUser();
                                while (!reader.EOF)
                                {
                                    if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                                    {
                                        // ReadString leaves the reader on the element's end tag.
                                        // The Read at the bottom of the loop then moves past it.
                                        if (reader.LocalName == "name")
                                            nutemp.Name = reader.ReadString();
                                        else if (reader.LocalName == "sid")
                                            nutemp.Sid = new SecurityIdentifier(reader.ReadString());
                                        else if (reader.LocalName == "readonly")
                                            nutemp.ReadOnly = XmlConvert.ToBoolean(reader.ReadString().ToLowerInvariant());
                                    }
                                    else if (reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/"
                                        && reader.LocalName == "nameduser")
                                    {
                                        nuDB.Add(nutemp);
                                        break;
                                    }
                                    else
                                    {
                                        // Skip already advances the reader, so continue avoids a
                                        // second Read that would jump over the next node.
                                        reader.Skip();
                                        continue;
                                    }
                                    reader.Read();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the list of named devices defined for the specified server.
        /// </summary>
        /// <param name="ndDB">The object be populated with the list of named devices.</param>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public void GetNamedDevices(Admin.NamedDeviceDatabase ndDB)
        {
            if (ndDB == null) throw new ArgumentNullException("ndDB");

            // create a new connection to do this operation
            using (HttpConnection connection = new HttpConnection(Name, this.IsConnectionSecure ? this.SecurePort : this.Port))
            {
                connection.IsSecure = this.IsConnectionSecure;
                connection.Timeout = new TimeSpan(0, 0, 45);

                // construct request
                using (HttpRequest req = connection.CreateRequest(new HttpUrl("/+LF/nameddevice").ToUrl()))
                {
                    req.Method = "GET";
                    req.Host = Name;

                    // send command
                    using (HttpResponse rsp = req.SendRequest())
                    {
                        if (rsp.StatusCode != HttpStatusCode.OK)
                            throw ProtocolUtil.DecodeError(rsp);

                        // read the names first
                        XmlReader reader = XmlUtil.GetStdReader(rsp.GetResponseStream());
                        if (!reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
                            throw new ObnevioRepositoryException();

                        // As with named users, each entry is read into a NamedDevice of its own.
                        Admin.NamedDevice nutemp = new Admin.NamedDevice();
                        while (!reader.EOF)
                        {
                            if (reader.ReadToFollowing("nameddevice", "http://obnevio.com/namespaces/cr/"))
                            {
                                nutemp = new Admin.NamedDevice();
                                while (!reader.EOF)
                                {
                                    if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                                    {
                                        if (reader.LocalName == "name")
                                            nutemp.Name = reader.ReadString();
                                        else if (reader.LocalName == "hostid")
                                            nutemp.DeviceId = reader.ReadString();
                                        else if (reader.LocalName == "readonly")
                                            nutemp.ReadOnly = XmlConvert.ToBoolean(reader.ReadString().ToLowerInvariant());
                                    }
                                    else if (reader.NodeType == XmlNodeType.EndElement &&
                                        reader.NamespaceURI == "http://obnevio.com/namespaces/cr/"
                                        && reader.LocalName == "nameddevice")
                                    {
                                        ndDB.Add(nutemp);
                                        break;
                                    }
                                    else
                                    {
                                        reader.Skip();
                                        continue;
                                    }
                                    reader.Read();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the list of Obnevio named users defined for the specified server.
        /// </summary>
        /// <param name="lnuDB">The object to receive the list of named users.</param>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public void GetObnevioNamedUsers(Admin.ObnevioNamedUserDatabase lnuDB)
        {
            if (lnuDB == null) throw new ArgumentNullException("lnuDB");

            // create a new connection to do this operation
            using (HttpConnection connection = new HttpConnection(Name, this.IsConnectionSecure ? this.SecurePort : this.Port))
            {
                connection.IsSecure = this.IsConnectionSecure;
                connection.Timeout = new TimeSpan(0, 0, 45);

                // construct request
                using (HttpRequest req = connection.CreateRequest(new HttpUrl("/+LF/lfnameduser").ToUrl()))
                {
                    req.Method = "GET";
                    req.Host = Name;

                    // send command
                    using (HttpResponse rsp = req.SendRequest())
                    {
                        if (rsp.StatusCode != HttpStatusCode.OK)
                            throw ProtocolUtil.DecodeError(rsp);

                        // read the names first
                        XmlReader reader = XmlUtil.GetStdReader(rsp.GetResponseStream());
                        if (!reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
                            throw new ObnevioRepositoryException();

                        while (!reader.EOF)
                        {
                            if (reader.ReadToFollowing("nameduser", "http://obnevio.com/namespaces/cr/"))
                            {
                                // A fresh object for each entry, so fields missing from one entry
                                // keep their defaults instead of carrying over from the previous
                                // one.
                                Admin.ObnevioNamedUser lnu = new Admin.ObnevioNamedUser();
                                while (!reader.EOF)
                                {
                                    if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                                    {
                                        // In this listing, username holds the user's name and name
                                        // holds the repository name.
                                        if (reader.LocalName == "username")
                                            lnu.Name = reader.ReadString();
                                        else if (reader.LocalName == "name")
                                            lnu.RepositoryName = reader.ReadString();
                                        else if (reader.LocalName == "sid")
                                            lnu.Sid = new SecurityIdentifier(reader.ReadString());
                                        else if (reader.LocalName == "readonly")
                                            lnu.ReadOnly = XmlConvert.ToBoolean(reader.ReadString().ToLowerInvariant());
                                    }
                                    else if (reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/"
                                        && reader.LocalName == "nameduser")
                                    {
                                        lnuDB.Add(lnu);
                                        break;
                                    }
                                    else
                                    {
                                        reader.Skip();
                                        continue;
                                    }

                                    reader.Read();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the named device with the specified device ID.
        /// </summary>
        /// <param name="deviceId">The device Id of the desired named device.</param>
        /// <returns>The namedDevice information.</returns>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        public Admin.NamedDevice GetNamedDevice(string deviceId)
        {
            // create a new connection to do this operation
            using (HttpConnection connection = new HttpConnection(Name, this.IsConnectionSecure ? this.SecurePort : this.Port))
            {
                connection.IsSecure = this.IsConnectionSecure;
                connection.Timeout = new TimeSpan(0, 0, 45);

                // construct request
                using (HttpRequest req = connection.CreateRequest(new HttpUrl("/+LF/nameddevice?hostid=" + deviceId).ToUrl()))
                {
                    req.Method = "GET";
                    req.Host = Name;

                    // send command
                    using (HttpResponse rsp = req.SendRequest())
                    {
                        if (rsp.StatusCode != HttpStatusCode.OK)
                            throw ProtocolUtil.DecodeError(rsp);

                        // read the names first
                        XmlReader reader = XmlUtil.GetStdReader(rsp.GetResponseStream());
                        Admin.NamedDevice device = new Admin.NamedDevice();
                        if (!reader.ReadToFollowing("nameddevice", "http://obnevio.com/namespaces/cr/"))
                            throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

                        // Reading continues to the end of the document, so matching elements after
                        // the first nameddevice also overwrite the fields.
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                            {
                                if (reader.LocalName == "name")
                                    device.Name = reader.ReadString();
                                else if (reader.LocalName == "hostid")
                                    device.DeviceId = reader.ReadString();
                                else if (reader.LocalName == "readonly")
                                {
                                    // As in the list readers, the value is lowercased before
                                    // XmlConvert.ToBoolean reads it.
                                    device.ReadOnly = XmlConvert.ToBoolean(reader.ReadString().ToLowerInvariant());
                                }
                            }
                        }
                        reader.Close();
                        return device;
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the NamedUser Information for the named user corresponding to the specified SID.
        /// </summary>
        /// <param name="sid">The security identifier of the user.</param>
        /// <param name="namedUser">The namedUser variable to populate the data found on the server.</param>
        /// <returns>True, if the query was successfully completed.
        /// False, if the SID is not that of a named user.</returns>
        /// <exception cref="ProtocolException">The command response was not valid.</exception>
        /// <exception cref="NetworkException">A network error has occurred.</exception>
        /// <exception cref="ServerException">The remote server returned an unknown error.</exception>
        /// <exception cref="ServerUnreachableException">The specified server cannot be reached.</exception>
        /// <exception cref="ArgumentNullException">Unable to get named user for NULL SID.</exception>
        public bool GetNamedUser(SecurityIdentifier sid, ref Admin.NamedUser namedUser)
        {
            if (sid == null) throw new ArgumentNullException("sid");

            // create a new connection to do this operation
            using (HttpConnection connection = new HttpConnection(Name, this.IsConnectionSecure ? this.SecurePort : this.Port))
            {
                connection.IsSecure = this.IsConnectionSecure;
                connection.Timeout = new TimeSpan(0, 0, 45);

                // construct request
                using (HttpRequest req = connection.CreateRequest(new HttpUrl("/+LF/nameduser?sid=" + sid.Value).ToUrl()))
                {
                    req.Method = "GET";
                    req.Host = Name;

                    // send command
                    using (HttpResponse rsp = req.SendRequest())
                    {
                        if (rsp.StatusCode != HttpStatusCode.OK)
                        {
                            Exception error = ProtocolUtil.DecodeError(rsp);
                            ObnevioRepositoryException e = error as ObnevioRepositoryException;
                            // Error code 9329 is the one case treated as "not a named user" and
                            // returned as false. Every other error is rethrown.
                            if (e != null && e.ErrorCode == ObnevioResource.LFCR_E_NAMED_USER_NOT_FOUND)
                                return false;
                            throw error;
                        }
                        // read the names first
                        XmlReader reader = XmlUtil.GetStdReader(rsp.GetResponseStream());
                        if (!reader.ReadToFollowing("nameduser", "http://obnevio.com/namespaces/cr/"))
                            throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                            {
                                if (reader.LocalName == "name")
                                    namedUser.Name = reader.ReadString();
                                else if (reader.LocalName == "sid")
                                    namedUser.Sid = new SecurityIdentifier(reader.ReadString());
                                else if (reader.LocalName == "readonly")
                                    namedUser.ReadOnly = XmlConvert.ToBoolean(reader.ReadString().ToLowerInvariant());
                            }
                        }
                        reader.Close();
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Releases all resources used by the <see cref="Server"/>.
        /// </summary>
        public void Dispose()
        {
            // Only the shared session is released. The WMI scope and the per-call connections are
            // not held here.
            if (this.serverSession != null)
            {
                this.serverSession.Disconnect();
                this.serverSession = null;
            }
        }

        /// <summary>
        /// These fields are not serialized. A deserialized Server has no scope or session, both are
        /// recreated on demand, and IsComplete reads false until it is refreshed.
        /// </summary>
        [NonSerialized()]
        System.Management.ManagementScope scope;

        [NonSerialized()]
        ServerSession serverSession;

        [NonSerialized()]
        bool isComplete_;

        // always loaded properties
        bool flexibleLic;
        string defRepo;
        string accessLogPath;
        string accessLogFormat;
        string tsaPath;
        string version;
        string company;
        string serial;
        string user;
        string support;
        int productid;
        int totalfullfeaturedlic;
        int fullfeaturedlicinuse;
        int totalretrievallic;
        int retrievallicinuse;
        int totalnameduselic;
        int totallfnameduserlic;
        int totalretrievallfnameduserlic;
        int totalretrievalnameduserlic;
        int nameduserlicassigned;
        int fullfeaturedsessioncount;
        int retrievalsessioncount;
        int totalpublicportalprocessors;
        int readonlypublicportallicinuse;
        int totalreadonlypublicportallic;
        int attachedrepositoriesallowed;
        LicenseRegime licregime;
    }
}

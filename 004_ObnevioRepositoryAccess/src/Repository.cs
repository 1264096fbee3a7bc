using System;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Security;
using System.Xml;

using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Contains native methods that connect to or perform operations
    /// on Obnevio repositories.  This includes retrieving information
    /// from repositories and registering with them.
    /// </summary>
    public sealed class Repository
    {
        [NonSerialized]
        private System.Management.ManagementScope scope;

        [NonSerialized]
        private ModifiedProperties setProps;

        [NonSerialized]
        private bool isComplete_;

        private RepositoryRegistration repositoryReg;
        private bool isFromCD;
        private bool autoMount;
        private bool isTlsPreferred;
        private string repositoryPath;
        private string accessLogPath;
        private string accessLogFormat;
        private Guid uuid;
        private string auditLogDir;
        private string auditLogArchiveDir;
        private SqlDbmsType dbmsType;

        private string catalogPath = Properties.Resources.IDS_NA;
        private string catalogName = Properties.Resources.IDS_NA;
        private int catalogPort = -1;
        private string catalogServer = Properties.Resources.IDS_NA;
        private string catalogLang = Properties.Resources.IDS_NA;

        /// <summary>
        /// Determines if this repository was successfully instantiated.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                return this.isComplete_;
            }
        }

        /// <summary>
        /// Gets the repository path.
        /// </summary>
        /// <value>
        /// The repository path.  The empty string if none is available.
        /// </value>
        public string RepositoryPath
        {
            get
            {
                return (this.repositoryPath == null) ? "" : this.repositoryPath;
            }
        }

        /// <summary>
        /// Gets or sets the file where the access log is written.
        /// </summary>
        /// <value>
        /// The log file where the access log is written, blank to disable writing the log, or "Default" to disable writing the log
        /// and reset it to the default location.
        /// The empty string if none is available.
        /// </value>
        /// <exception cref="System.ArgumentNullException">The <paramref name="value"/> was <see langword="null"/>.</exception>
        public string AccessLogPath
        {
            get
            {
                return (this.accessLogPath == null) ? "" : this.accessLogPath;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                // Assigning the current value leaves the pending-change flag untouched, so Save
                // stays a no-op for unchanged settings.
                if (value == this.accessLogPath)
                    return;

                this.accessLogPath = value;
                this.setProps |= ModifiedProperties.AccessLogPath;
            }
        }

        /// <summary>
        /// Gets or sets a string specifying the format of each line written in the access log.
        /// </summary>
        /// <value>
        /// String specifying the format of each line written in the access log.  The empty
        /// string if none is available.
        /// </value>
        /// <exception cref="System.ArgumentNullException">The <paramref name="value"/> was <see langword="null"/>.</exception>
        public string AccessLogFormat
        {
            get
            {
                return (this.accessLogFormat == null) ? "" : this.accessLogFormat;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                // An unchanged value does not mark the property, so Save skips it.
                if (this.accessLogFormat == value)
                    return;

                this.accessLogFormat = value;
                this.setProps |= ModifiedProperties.AccessLogFormat;
            }
        }

        /// <summary>
        /// Gets the type of SQL DBMS where the repository's SQL database resides.
        /// </summary>
        /// <value>
        /// The type of SQL DBMS where the repository's SQL database resides.
        /// </value>
        public SqlDbmsType SqlDbmsType
        {
            get
            {
                return this.dbmsType;
            }
        }

        /// <summary>
        /// Gets the UUID identifying this repository.
        /// </summary>
        /// <value>
        /// The UUID identifying this repository.
        /// </value>
        public Guid Uuid
        {
            get
            {
                return this.uuid;
            }
        }

        /// <summary>
        /// Gets the directory containing repository audit log.
        /// </summary>
        /// <value>
        /// The audit log directory.  The empty string if none is available.
        /// </value>
        public string AuditLogDirectory
        {
            get
            {
                return (this.auditLogDir == null) ? "" : this.auditLogDir;
            }
        }

        /// <summary>
        /// Gets the directory where archived audit logs are copied.
        /// </summary>
        /// <value>
        /// The directory where archived audit logs are copied.  The empty string if
        /// none is available.
        /// </value>
        public string AuditLogArchiveDirectory
        {
            get
            {
                return (this.auditLogArchiveDir == null) ? "" : this.auditLogArchiveDir;
            }
        }

        /// <summary>
        /// Determines if the repository is installed to automount
        /// on server start.
        /// </summary>
        public bool IsAutoMount
        {
            get { return this.autoMount; }
        }

        /// <summary>
        /// Determines if the client is using the TLS port to connect to the repository or not.
        /// When <see langword="true"/>, TLS (SSL) is used to secure network communications.  When <see langword="false"/>,
        /// no security is used to secure network communications.
        /// </summary>
        /// <remarks>
        /// This property is read-only and cannot be set.
        /// </remarks>
        public bool IsTlsPreferred { get { return this.isTlsPreferred; } }

        /// <summary>
        /// Gets the path of the repository's catalog.
        /// </summary>
        /// <value>
        /// String that determines the path of the repository's catalog. If the path could not be retrieved,
        /// the value "(unavailable)" will be returned.
        /// </value>
        public string CatalogPath
        {
            get
            {
                return this.catalogPath;
            }
        }
        /// <summary>
        /// Gets the name of the repository's catalog.
        /// </summary>
        /// <value>
        /// String that determines the name of the repository catalog. If the value could not be retrieved,
        /// the value "(unavailable)" will be returned.
        /// </value>
        public string CatalogName
        {
            get
            {
                return this.catalogName;
            }
        }
        /// <summary>
        /// Gets the catalog port.
        /// </summary>
        /// <value>
        /// The catalog port. If the value could not be retrieved, the value -1 will be returned.
        /// </value>
        public int CatalogPort
        {
            get
            {
                return this.catalogPort;
            }
        }
        /// <summary>
        /// Gets the catalog server.
        /// </summary>
        /// <value>
        /// String indicating the catalog server. If the value could not be retrieved,
        /// "(unavailable)" will be returned.
        /// </value>
        public string CatalogServer
        {
            get
            {
                return this.catalogServer;
            }
        }
        /// <summary>
        /// Gets the catalog default language.
        /// </summary>
        /// <value>
        /// String indicating the default language the Repository uses for its Catalog operations.
        /// If the value could not be retrieved, the value "(unavailable)" will be returned.
        /// </value>
        public string CatalogDefaultLanguage
        {
            get
            {
                return this.catalogLang;
            }
        }
        /// <summary>
        /// Gets the catalog status.
        /// </summary>
        /// <value>
        /// The catalog status.
        /// </value>
        public CatalogStatus CatalogStatus { get; private set; }

        /// <summary>
        /// Saves the repository's settings.
        /// </summary>
        /// <exception cref="ObnevioRepositoryException">An
        /// error occurred while trying to save the repository's settings.</exception>
        [SecurityCritical]
        public void Save ()
        {
            // With no setter having recorded a change, no WMI connection is opened at all.
            if (this.setProps == 0)
            {
                //We have nothing to do.
                return;
            }

            this.SaveValuesToServer();
            // The flags are cleared only after a successful write. If SaveValuesToServer throws,
            // the pending changes stay marked and a later Save sends them again.
            this.setProps = 0;
        }

        /// <summary>
        /// Refreshes all of the repository's information.
        /// </summary>
        /// <exception cref="ObnevioRepositoryException">An
        /// error occurred while trying to get the repository's settings.</exception>
        [SecurityCritical]
        public void Refresh ()
        {
            try
            {
                this.RefreshViaHttp();
                return;
            }
            catch (Exception mainEx)
            {
                try
                {
                    // WMI is tried only after HTTP fails for any reason. If it succeeds, the HTTP
                    // error is discarded and the fields hold whatever WMI returned.
                    this.RefreshViaWmi();
                }
                catch
                {
                    // The WMI failure is dropped and the HTTP exception is rethrown, so callers
                    // see why the preferred path failed. Rethrowing it here resets its stack trace
                    // to this line.
                    throw mainEx;
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Repository"/> class.  If the repository
        /// is not mounted, it will not be updated until a successful call to Refresh is made.
        /// </summary>
        /// <param name="repositoryRegistration">The repository's registration information.</param>
        /// <exception cref="System.ArgumentNullException">The <paramref name="repositoryRegistration"/>
        /// was <see langword="null"/>.</exception>
        [SecurityCritical]
        public Repository (RepositoryRegistration repositoryRegistration)
            : this(repositoryRegistration, "", false, repositoryRegistration.UseTls)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Repository"/> class.  If the repository
        /// is not mounted, it will not be updated until a successful call to <see cref="Refresh"/> is made.
        /// </summary>
        /// <param name="repositoryRegistration">The repository's registration information.</param>
        /// <param name="repositoryPath">The path to the repository's fs-vol file.</param>
        /// <param name="isFromCD">Indicates whether the repository is on a CD or not.</param>
        /// <param name="isTlsPreferred">Indicates whether to use TLS or not.  <see langword="true"/>
        /// to use TLS, or <see langword="false"/> not to.</param>
        /// <exception cref="System.ArgumentNullException">The <paramref name="repositoryRegistration"/> or
        /// <paramref name="repositoryPath"/> was <see langword="null"/>.</exception>
        [SecurityCritical]
        public Repository (RepositoryRegistration repositoryRegistration, string repositoryPath, bool isFromCD, bool isTlsPreferred)
        {
            if (repositoryRegistration == null)
                throw new ArgumentNullException ("repositoryRegistration");
            if (repositoryPath == null)
                throw new ArgumentNullException ("repositoryPath");

            this.repositoryReg = repositoryRegistration;
            this.repositoryPath = repositoryPath;
            this.isFromCD = isFromCD;
            this.isTlsPreferred = isTlsPreferred;

            //Get all of the repository settings
            this.Refresh();
        }

        /// <summary>
        /// Gets the names of all known time zones.  Duplicate names are omitted.
        /// </summary>
        /// <param name="session">HTTP session info.</param>
        /// <returns>Time zone names.</returns>
        public static ReadOnlyCollection<string> GetAllTimeZones (Session session)
        {
            return GetTimeZones(new HttpUrl("/+LF/timezones"), session);
        }

        /// <summary>
        /// Gets the names of time zones in the specified territory.
        /// </summary>
        /// <param name="territoryCode">Country/territory ID.  See ISO 3166-1.</param>
        /// <param name="session">HTTP session info.</param>
        /// <returns>Time zone names.</returns>
        /// <exception cref="ArgumentException">The territory name is <see langword="null"/>, empty, or white space.</exception>
        public static ReadOnlyCollection<string> GetTimeZonesInTerritory (string territoryCode, Session session)
        {
            // This only rejects null or empty; a string of white space still reaches the server.
            if (string.IsNullOrEmpty(territoryCode))
                throw new ArgumentException("The territory name cannot be empty or blank.", "territoryCode");

            HttpUrl url = new HttpUrl("/+LF/timezones");
            url.InsertQuery("territory", territoryCode);
            return GetTimeZones(url, session);
        }

        /// <summary>
        /// Gets the names of time zones in the current session locale.
        /// </summary>
        /// <param name="session">HTTP session info.</param>
        /// <returns>Time zone names.</returns>
        public static ReadOnlyCollection<string> GetTimeZonesOfSessionLocale (Session session)
        {
            HttpUrl url = new HttpUrl("/+LF/timezones");
            url.InsertQuery("locale", "session");
            return GetTimeZones(url, session);
        }

        /// <summary>
        /// Gets the names of time zones that a have a specified offset from UTC time.
        /// </summary>
        /// <param name="rawOffset">Time zone's raw offset, in minutes.  Valid values range from -1400 to 1400.</param>
        /// <param name="session">HTTP session info.</param>
        /// <returns>Time zone names.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="rawOffset"/> is not a valid raw offset.</exception>
        public static ReadOnlyCollection<string> GetTimeZonesWithOffset (int rawOffset, Session session)
        {
            // The range check is in minutes, so -1400 to 1400 spans about ±23 hours 20 minutes.
            if (rawOffset < -1400 || rawOffset > 1400)
                throw new ArgumentOutOfRangeException("rawOffset");

            HttpUrl url = new HttpUrl("/+LF/timezones");
            url.InsertQuery("rawoffset", rawOffset);
            return GetTimeZones(url, session);
        }

        /// <summary>
        /// Gets stopword configuration information.
        /// </summary>
        /// <param name="session">HTTP session info.</param>
        public static StopwordConfiguration GetStopwordConfiguration(Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            return new StopwordConfiguration(session);
        }

        /// <summary>
        /// Gets stopword configuration information for the specified language.
        /// </summary>
        /// <param name="language">The language (ISO 639-2) whose configuration should be retrieved.</param>
        /// <param name="session">HTTP session info.</param>
        public static StopwordConfiguration GetStopwordConfiguration(string language, Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            return new StopwordConfiguration(language, session);
        }

        /// <summary>
        /// Gets catalog configuration information.
        /// </summary>
        /// <param name="session">HTTP session info.</param>
        public static Catalog GetCatalog(Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            return new Catalog(session);
        }

        /// <summary>
        /// Gets index configuration information.
        /// </summary>
        /// <param name="session">HTTP session info.</param>
        public static IndexConfiguration GetIndexConfiguration(Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            return new IndexConfiguration(session);
        }

        /// <summary>
        /// Gets repository options information.
        /// </summary>
        /// <param name="session">HTTP session info.</param>
        public static RepositoryOptions GetOptions(Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            return new RepositoryOptions(session);
        }

        /// <summary>
        /// Gets SQL database information.
        /// </summary>
        /// <param name="session">HTTP session info.</param>
        /// <returns>Database information.</returns>
        public static DatabaseInfo GetDatabaseInfo (Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            using (HttpRequest request = session.CreateRequest(new HttpUrl("/+LF/sqldatabase")))
            {
                using (HttpResponse response = session.SendRequest(request))
                {
                    if ((int)response.StatusCode != 200)
                        throw ProtocolUtil.DecodeError(response);

                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    return new DatabaseInfo(reader);
                }
            }
        }
        

        /// <summary>
        /// Terminates a user session.
        /// </summary>
        /// <param name="sessionId">Session identifier - see <see cref="SessionInfo"/>.</param>
        /// <param name="session">HTTP session info.</param>
        /// <returns><see langword="true"/> if the session was terminated,
        /// or <see langword="false"/> if the session was not found.</returns>
        /// <exception cref="ArgumentOutOfRangeException">The session ID was not 1 or higher.</exception>
        /// <exception cref="RepositoryException">An error occurred while terminating the session.</exception>
        public static bool TerminateSession (int sessionId, Session session)
        {
            // Session IDs start at 1, so zero and negative values are rejected before any request
            // is made.
            if (sessionId < 1)
                throw new ArgumentOutOfRangeException("sessionId");

            if (session == null)
                throw new ArgumentNullException("session");

            HttpUrl url = new HttpUrl("/+LF/terminate");
            url.AddPathComponent(sessionId);

            using (HttpRequest request = session.CreateRequest(url))
            {
                request.Method = "POST";

                using (HttpResponse response = session.SendRequest(request))
                {
                    // A 200 status means the session was ended and 410 means it no longer exists.
                    // Every other status is turned into an exception.
                    if ((int)response.StatusCode == 200)
                    {
                        return true;
                    }
                    else if ((int)response.StatusCode == 410)
                    {
                        return false;
                    }
                    else
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }
                }
            }
        }

        /// <summary>
        /// Enumerates all long-running operations currently in progress.
        /// </summary>
        /// <param name="session">HTTP session info.</param>
        /// <exception cref="ProtocolException">WebDAV error.</exception>
        /// <exception cref="HttpRequestException">HTTP error.</exception>
        /// <exception cref="RepositoryException">Server error.</exception>
        public static LongOperationReader EnumLongOperations (Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            return new LongOperationReader(new HttpUrl("/+LF/op"), session);
        }

        /// <summary>
        /// Enumerates all user sessions.
        /// </summary>
        /// <param name="session">HTTP session info.</param>
        /// <exception cref="ProtocolException">WebDAV error.</exception>
        /// <exception cref="HttpRequestException">HTTP error.</exception>
        /// <exception cref="RepositoryException">Server error.</exception>
        public static SessionInfoReader EnumSessions (Session session)
        {
            return EnumSessions(SessionInfoFields.None, session);
        }

        /// <summary>
        /// Enumerates all user sessions.
        /// </summary>
        /// <param name="fields">Specifies optional session data to include.</param>
        /// <param name="session">HTTP session info.</param>
        /// <exception cref="ArgumentNullException">Session is null.</exception>
        /// <exception cref="ProtocolException">WebDAV error.</exception>
        /// <exception cref="HttpRequestException">HTTP error.</exception>
        /// <exception cref="RepositoryException">Server error.</exception>
        public static SessionInfoReader EnumSessions (SessionInfoFields fields, Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            HttpUrl url = new HttpUrl("/+LF/sess");
            // Only the Tasks flag changes the request; other SessionInfoFields values have no
            // effect here.
            if ((fields & SessionInfoFields.Tasks) == SessionInfoFields.Tasks)
                url.InsertQuery("fields", "ops");

            return new SessionInfoReader(url, session);
        }

        /// <summary>
        /// Grants an account (AD) logon access to the repository.
        /// Similar to CD-based Repositories, this method can be called
        /// by non-administrators with the admin code.
        /// </summary>
        /// <param name="ident">SID returned by the Gateway
        /// Server through the user's Negotiate ticket. Do not pass in manufactured or modified SIDs.
        /// </param>
        /// <param name="session">HTTP session info.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="ident"/> was <see langword="null"/>.</exception>
        public static void GrantLogOnAccess (IdentityReference ident, Session session)
        {
            if (ident == null)
                throw new ArgumentNullException("ident");

            if (session == null)
                throw new ArgumentNullException("session");

            GrantLogOnAccess(new IdentityReference[] { ident }, session);
        }

        /// <summary>
        /// Grants an account (AD or LDAP) access to the repository.
        /// Call this method to grant access to an account.
        /// </summary>
        /// <param name="acctRef">The account to grant repository logon rights to.</param>
        /// <param name="session">HTTP session info.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="acctRef"/> was <see langword="null"/>.</exception>
        public static void GrantLogOnAccess (AccountReference acctRef, Session session)
        {
            if (acctRef == null)
                throw new ArgumentNullException("acctRef");

            if (session == null)
                throw new ArgumentNullException("session");

            GrantLogOnAccess(new AccountReference[] { acctRef }, session);
        }

        /// <summary>
        /// Grants multiple account (AD) logon access to the repository.
        /// Similar to CD-based Repositories, this method can be called
        /// by non-administrators with the admin code.
        /// </summary>
        /// <param name="idents">The list of account SIDs returned by the Gateway
        /// Server through the user's Negotiate ticket. Do not pass in manufactured or modified SIDs.
        /// </param>
        /// <param name="session">HTTP session info.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="idents"/> was <see langword="null"/>.</exception>
        public static void GrantLogOnAccess (IEnumerable<IdentityReference> idents, Session session)
        {
            if (idents == null)
                throw new ArgumentNullException("idents");

            if (session == null)
                throw new ArgumentNullException("session");

            List<AccountReference> sids = new List<AccountReference>();
            foreach (IdentityReference ident in idents)
            {
                // Translate throws if an identity cannot be mapped to a SID. The cast only holds
                // because typeof(SecurityIdentifier) was requested.
                sids.Add(new AccountReference((SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier)), session));
            }

            GrantLogOnAccess(sids, session);
        }

        /// <summary>
        /// Grants multiple account (AD) logon access to the repository.
        /// </summary>
        /// <param name="sids">The list of account SIDs to grant repository logon rights to.</param>
        /// <param name="session">HTTP session info.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="sids"/> was <see langword="null"/>.</exception>
        public static void GrantLogOnAccess (IEnumerable<SecurityIdentifier> sids, Session session)
        {
            if (sids == null)
                throw new ArgumentNullException("sids");

            if (session == null)
                throw new ArgumentNullException("session");

            List<AccountReference> acctRefs = new List<AccountReference>();
            foreach (SecurityIdentifier sid in sids)
            {
                acctRefs.Add(new AccountReference(sid, session));
            }

            GrantLogOnAccess(acctRefs, session);
        }

        /// <summary>
        /// Grants multiple account (AD or LDAP) logon access to the repository.
        /// Call this method to grant multiple LDAP and AD users logon rights to the repository
        /// </summary>
        /// <param name="acctRefs">The account references to grant repository logon rights to.</param>
        /// <param name="session">HTTP session info.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="acctRefs"/> was <see langword="null"/>.</exception>
        public static void GrantLogOnAccess (IEnumerable<AccountReference> acctRefs, Session session)
        {
            if (acctRefs == null)
                throw new ArgumentNullException("acctRefs");

            if (session == null)
                throw new ArgumentNullException("session");

            List<string> accounts = new List<string>();
            List<SecurityIdentifier> sids = new List<SecurityIdentifier>();
            foreach (AccountReference acctRef in acctRefs)
            {
                // Account references whose trustee type is neither Windows nor LDAP are silently
                // skipped.
                if (acctRef.TrusteeType == TrusteeType.WindowsAccount)
                {
                    sids.Add(acctRef.ToSecurityIdentifier());
                }
                else if (acctRef.TrusteeType == TrusteeType.LdapAccount)
                {
                    accounts.Add(acctRef.AccountName);
                }
            }

            // LDAP names and Windows SIDs go to different endpoints. Each request is sent only
            // when its list has entries, so an empty input sends nothing. If the LDAP request
            // fails, the SID request is not attempted.
            if (accounts.Count > 0)
            {
                SendLdapAccountsRequest("grant", accounts, session);
            }

            if (sids.Count > 0)
            {
                SendLogOnAccessRequest("grant", sids, session);
            }
        }

        /// <summary>
        /// Revokes an account (AD) logon access to the repository.
        /// The account can still gain logon access if any of its groups are granted access.
        /// </summary>
        /// <param name="ident">SID returned by the Gateway
        /// Server through the user's Negotiate ticket. Do not pass in manufactured or modified SIDs.
        /// </param>
        /// <param name="session">HTTP session info.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="ident"/> was <see langword="null"/>.</exception>
        public static void DenyLogOnAccess (IdentityReference ident, Session session)
        {
            if (ident == null)
                throw new ArgumentNullException("ident");

            if (session == null)
                throw new ArgumentNullException("session");

            DenyLogOnAccess(new IdentityReference[]  { ident }, session);
        }

        /// <summary>
        /// Revokes an account (AD or LDAP) logon access to the repository.
        /// The account can still gain logon access if any of its groups are granted access.
        /// Clients should call this function to prevent a user or group from logging into the repository.
        /// </summary>
        /// <param name="acctRef">The account reference to deny repository logon rights to.</param>
        /// <param name="session">HTTP session info.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="acctRef"/> was <see langword="null"/>.</exception>
        public static void DenyLogOnAccess (AccountReference acctRef, Session session)
        {
            if (acctRef == null)
                throw new ArgumentNullException("acctRef");

            if (session == null)
                throw new ArgumentNullException("session");

            DenyLogOnAccess(new AccountReference[] { acctRef }, session);
        }

        /// <summary>
        /// Revokes an account (AD) logon access to the repository.
        /// The account can still gain logon access if any of its groups are granted access.
        /// </summary>
        /// <param name="idents">The list of account objects that the Gateway
        /// Server returns through the user's Negotiate ticket. Do not pass in manufactured or modified SIDs.
        /// </param>
        /// <param name="session">HTTP session info.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="idents"/> was <see langword="null"/>.</exception>
        public static void DenyLogOnAccess (IEnumerable<IdentityReference> idents, Session session)
        {
            if (idents == null)
                throw new ArgumentNullException("idents");

            if (session == null)
                throw new ArgumentNullException("session");

            List<AccountReference> sids = new List<AccountReference>();
            foreach(IdentityReference ident in idents)
            {
                sids.Add(new AccountReference((SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier)), session));
            }

            DenyLogOnAccess(sids, session);
        }

        /// <summary>
        /// Revokes an account (AD) logon access to the repository.
        /// The account can still gain logon access if any of its groups are granted access.
        /// </summary>
        /// <param name="sids">The list of account SIDs to deny repository logon rights to.</param>
        /// <param name="session">HTTP session info.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="sids"/> was <see langword="null"/>.</exception>
        public static void DenyLogOnAccess (IEnumerable<SecurityIdentifier> sids, Session session)
        {
            if (sids == null)
                throw new ArgumentNullException("sids");

            if (session == null)
                throw new ArgumentNullException("session");

            List<AccountReference> acctRefs = new List<AccountReference>();
            foreach (SecurityIdentifier sid in sids)
            {
                acctRefs.Add(new AccountReference(sid, session));
            }

            DenyLogOnAccess(acctRefs, session);
        }

        /// <summary>
        /// Revokes an account (AD and LDAP) logon access to the repository.
        /// The account can still gain logon access if any of its groups are granted access.
        /// </summary>
        /// <param name="acctRefs">The list of account references to deny repository logon rights to.</param>
        /// <param name="session">HTTP session info.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="acctRefs"/> was <see langword="null"/>.</exception>
        public static void DenyLogOnAccess (IEnumerable<AccountReference> acctRefs, Session session)
        {
            if (acctRefs == null)
                throw new ArgumentNullException("acctRefs");

            if (session == null)
                throw new ArgumentNullException("session");

            List<string> accounts = new List<string>();
            List<SecurityIdentifier> sids = new List<SecurityIdentifier>();
            foreach (AccountReference acctRef in acctRefs)
            {
                if (acctRef.TrusteeType == TrusteeType.WindowsAccount)
                {
                    sids.Add(acctRef.ToSecurityIdentifier());
                }
                else if (acctRef.TrusteeType == TrusteeType.LdapAccount)
                {
                    accounts.Add(acctRef.AccountName);
                }
            }

            if (accounts.Count > 0)
            {
                SendLdapAccountsRequest("deny", accounts, session);
            }

            if (sids.Count > 0)
            {
                SendLogOnAccessRequest("deny", sids, session);
            }
        }

        /// <summary>
        /// Prevents an account (AD or LDAP) from being included in future logon permission grants or denials.
        /// Clients should call this function when they wish to reset logon permissions for an account.
        /// </summary>
        /// <param name="acctRef">The account to remove from future logon permission grants or denials.</param>
        /// <param name="session">HTTP session info.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="acctRef"/> was <see langword="null"/>.</exception>
        public static void RevokeLogOnAccess (AccountReference acctRef, Session session)
        {
            if (acctRef == null)
                throw new ArgumentNullException ("acctRef");

            if (session == null)
                throw new ArgumentNullException ("session");

            RevokeLogOnAccess(new AccountReference[] { acctRef }, session);
        }

        /// <summary>
        /// Prevents an account (AD) from being included in future logon permission grants or denials.
        /// Clients should call this function when they wish to reset logon permissions for an account.
        /// </summary>
        /// <param name="ident">SID returned by the Gateway
        /// Server through the user's Negotiate ticket. Do not pass in manufactured or modified SIDs.
        /// </param>
        /// <param name="session">HTTP session info.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="ident"/> was <see langword="null"/>.</exception>
        public static void RevokeLogOnAccess (IdentityReference ident, Session session)
        {
            if (ident == null)
                throw new ArgumentNullException("ident");

            if (session == null)
                throw new ArgumentNullException("session");

            RevokeLogOnAccess(new IdentityReference[]  { ident }, session);
        }

        /// <summary>
        /// Prevents an account (AD) from being included in future logon permission grants or denials.
        /// Clients should call this function when they wish to reset logon permissions for an account.
        /// </summary>
        /// <param name="idents">The list of account SIDs returned by the Gateway
        /// Server through the user's Negotiate ticket. Do not pass in manufactured or modified SIDs.
        /// </param>
        /// <param name="session">HTTP session info.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="idents"/> was <see langword="null"/>.</exception>
        public static void RevokeLogOnAccess (IEnumerable<IdentityReference> idents, Session session)
        {
            if (idents == null)
                throw new ArgumentNullException("idents");

            if (session == null)
                throw new ArgumentNullException("session");

            List<AccountReference> sids = new List<AccountReference>();
            foreach(IdentityReference ident in idents)
            {
                sids.Add(new AccountReference((SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier)), session));
            }

            RevokeLogOnAccess(sids, session);
        }

        /// <summary>
        /// Prevents an account (AD) from being included in future logon permission grants or denials.
        /// Clients should call this function when they wish to reset logon permissions for an account.
        /// </summary>
        /// <param name="sids">The list of account SIDs to remove from future logon permission grants or denials.</param>
        /// <param name="session">HTTP session info.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="sids"/> was <see langword="null"/>.</exception>
        public static void RevokeLogOnAccess (IEnumerable<SecurityIdentifier> sids, Session session)
        {
            if (sids == null)
                throw new ArgumentNullException("sids");

            if (session == null)
                throw new ArgumentNullException("session");

            List<AccountReference> acctRefs = new List<AccountReference>();
            foreach (SecurityIdentifier sid in sids)
            {
                acctRefs.Add(new AccountReference(sid, session));
            }

            RevokeLogOnAccess(acctRefs, session);
        }

        /// <summary>
        /// Prevents an account (AD or LDAP) from being included in future logon permission grants or denials.
        /// Clients should call this function when they wish to reset logon permissions for an account.
        /// </summary>
        /// <param name="accountRefs">The list of account references to remove from future logon permission grants or denials.</param>
        /// <param name="session">HTTP session info.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="accountRefs"/> was <see langword="null"/>.</exception>
        public static void RevokeLogOnAccess (IEnumerable<AccountReference> accountRefs, Session session)
        {
            if (accountRefs == null)
                throw new ArgumentNullException("accountRefs");

            if (session == null)
                throw new ArgumentNullException("session");

            List<string> accounts = new List<string>();
            List<SecurityIdentifier> sids = new List<SecurityIdentifier>();
            foreach (AccountReference acctRef in accountRefs)
            {
                if (acctRef.TrusteeType == TrusteeType.LdapAccount)
                {
                    accounts.Add(acctRef.AccountName);
                }
                else if (acctRef.TrusteeType == TrusteeType.WindowsAccount)
                {
                    sids.Add(acctRef.ToSecurityIdentifier());
                }
            }

            if (accounts.Count > 0)
            {
                // Revoking clears both the grant entry and the deny entry, as two separate
                // requests. If the first request throws, the second one is never sent.
                SendLdapAccountsRequest("revokegrant", accounts, session);
                SendLdapAccountsRequest("revokedeny", accounts, session);
            }

            if (sids.Count > 0)
            {
                // The same two-step revoke is used for Windows SIDs. LDAP accounts are always
                // processed before SIDs, so a failure on the LDAP side stops the SID requests as
                // well.
                SendLogOnAccessRequest("revokegrant", sids, session);
                SendLogOnAccessRequest("revokedeny", sids, session);
            }
        }

        /// <summary>
        /// Gets drive letters.
        /// </summary>
        /// <param name="types">Filter.</param>
        /// <param name="session">HTTP session info.</param>
        /// <returns>Dictionary of driver letters (D:, etc.) to types (removable, fixed, etc.).</returns>
        /// <exception cref="HttpRequestException">HTTP error.</exception>
        /// <exception cref="MalformedDataException">The server's response is malformed.</exception>
        /// <exception cref="RepositoryException">Server error.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="session"/> is <see langword="null"/>.</exception>
        public static ReadOnlyCollection<KeyValuePair<string, DriveType>> GetDriveLetters (DriveType types, Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // The server's drive-type filter sits two bits higher than the DriveType flags, so
            // each flag is shifted left by 2; for example a types value of 1 is sent as 4 and a
            // value of 3 is sent as 12.
            int filter = (int)types << 2;

            HttpUrl url = new HttpUrl("/+LF/drives");
            url.InsertQuery("types", filter);

            using (HttpRequest request = session.CreateRequest(url))
            {
                request.Method = "XREPORT";
                request.Headers.Add("X-LF-Protocol", "report=3,2,1;lst=6,5,4,3,2,1");

                using (HttpResponse response = session.SendRequest(request))
                {
                    if ((int)response.StatusCode != 200)
                        throw ProtocolUtil.DecodeError(response);

                    //Find the first col element - the top-level folder.
                    XmlReader reader = XmlUtil.GetStdReader(new ReportReader(response.GetResponseStream()));
                    if (!reader.ReadToFollowing("col", XmlUtil.LfNamespace))
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

                    List<KeyValuePair<string, DriveType>> drives = new List<KeyValuePair<string, DriveType>>();

                    // Every dir element after the first col is collected, including nested ones,
                    // because Read walks the whole remaining document.
                    while (reader.Read())
                    {
                        //Find each dir element - each would-be subfolder.
                        if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace
                            && reader.LocalName == "dir")
                        {
                            //Best to manually pull out drive letter and type - some attributes that should be common, aren't.
                            string letter = reader.GetAttribute("name");
                            // The drive type is parsed with the invariant culture. A missing or
                            // non-numeric drivetype attribute throws instead of being skipped.
                            DriveType type = (DriveType)int.Parse(reader.GetAttribute("drivetype"),
                                NumberStyles.Integer, CultureInfo.InvariantCulture);

                            drives.Add(new KeyValuePair<string, DriveType>(letter, type));
                        }
                    }

                    reader.Close();

                    return drives.AsReadOnly();
                }
            }
        }

        /// <summary>
        /// Gets the names of existing directories within the specified server directory.
        /// </summary>
        /// <param name="parentPath">Parent directory path.</param>
        /// <param name="session">HTTP session info.</param>
        /// <returns>Names of existing subdirectories.</returns>
        /// <exception cref="ArgumentException">The directory path is <see langword="null"/> or empty.</exception>
        /// <exception cref="HttpRequestException">HTTP error.</exception>
        /// <exception cref="MalformedDataException">The server's response is malformed.</exception>
        /// <exception cref="ObjectNotFoundException">The parent directory does not exist.</exception>
        /// <exception cref="OperationDeniedException">The current user is not allowed to enumerate directory names.</exception>
        /// <exception cref="RepositoryException">Server error.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="session"/> is <see langword="null"/>.</exception>
        public static ReadOnlyCollection<string> GetDirectoryNames (string parentPath, Session session)
        {
            if (string.IsNullOrEmpty(parentPath))
            {
                throw new ArgumentException("Parent path cannot be null or empty.", "parentPath");
            }

            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            using (HttpRequest request = session.CreateRequest(new HttpUrl("/+LF/dir")))
            {
                request.Method = "XREPORT";
                request.ContentType = "application/xml; charset=\"utf-8\"";

                // The request body must be complete and closed before SendRequest is called, so
                // the writer is closed first.
                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                writer.WriteStartElement("LF", "col", XmlUtil.LfNamespace);
                writer.WriteElementString("folderpath", XmlUtil.LfNamespace, parentPath);
                writer.WriteElementString("dirfilter", XmlUtil.LfNamespace, "D");
                writer.WriteEndElement();
                writer.Close();

                using (HttpResponse response = session.SendRequest(request))
                {
                    if ((int)response.StatusCode != 200)
                        throw ProtocolUtil.DecodeError(response);

                    //Find the first col element - the top-level folder.
                    XmlReader reader = XmlUtil.GetStdReader(new ReportReader(response.GetResponseStream()));
                    if (!reader.ReadToFollowing("col", XmlUtil.LfNamespace))
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

                    List<string> names = new List<string>();
                    // ReadToFollowing also finds dir elements at any depth below col, not only its
                    // direct children.
                    while (reader.ReadToFollowing("dir", XmlUtil.LfNamespace))
                    {
                        //Get each subdirectory's name.
                        names.Add(reader.GetAttribute("name"));
                    }

                    reader.Close();

                    return names.AsReadOnly();
                }
            }
        }

        /// <summary>
        /// Gets a list of all of the file extensions supported in Obnevio.
        /// </summary>
        /// <param name="session">HTTP session info.</param>
        /// <returns>Supported file extensions.</returns>
        /// <exception cref="HttpRequestException">HTTP error.</exception>
        /// <exception cref="MalformedDataException">The server's response is malformed.</exception>
        /// <exception cref="RepositoryException">Server error.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="session"/> is <see langword="null"/>.</exception>
        public static ReadOnlyCollection<string> GetAllExtensions (Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            using (HttpRequest request = session.CreateRequest(new HttpUrl("/+LF/extensions")))
            {
                request.Method = "XREPORT";

                using (HttpResponse response = session.SendRequest(request))
                {
                    if ((int)response.StatusCode != 200)
                        throw ProtocolUtil.DecodeError(response);

                    //Find the first col element - the top-level folder.
                    XmlReader reader = XmlUtil.GetStdReader(new ReportReader(response.GetResponseStream()));
                    if (!reader.ReadToFollowing("col", XmlUtil.LfNamespace))
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

                    List<string> names = new List<string>();
                    while (reader.ReadToFollowing("extension", XmlUtil.LfNamespace))
                    {
                        //Get each file extension's name.
                        names.Add(reader.GetAttribute("name"));
                    }

                    reader.Close();

                    return names.AsReadOnly();
                }
            }
        }

        /// <summary>
        /// Gets a list of indexable file types.
        /// </summary>
        /// <param name="session">HTTP session info.</param>
        /// <returns>Collection of <see cref="FileType"/>s.</returns>
        /// <exception cref="HttpRequestException">HTTP error.</exception>
        /// <exception cref="MalformedDataException">The server's response is malformed.</exception>
        /// <exception cref="RepositoryException">Server error.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="session"/> is <see langword="null"/>.</exception>
        public static ReadOnlyCollection<FileType> GetAllIndexableFileTypes(Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            using (HttpRequest request = session.CreateRequest(new HttpUrl("/+LF/indexablefiletype")))
            {
                using (HttpResponse response = session.SendRequest(request))
                {
                    if ((int)response.StatusCode != 200)
                        throw ProtocolUtil.DecodeError(response);

                    //Find the first file-types element - the top-level folder.
                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());

                    if (!reader.ReadToFollowing("file-types", XmlUtil.LfNamespace))
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

                    List<FileType> fileTypes = new List<FileType>();

                    while (reader.ReadToFollowing("file-type", XmlUtil.LfNamespace))
                    {
                        // Empty tags can get tricky
                        if (reader.IsEmptyElement)
                        {
                            fileTypes.Add(new FileType { Description = "", Extension = "", MimeType = "" });
                            continue;
                        }

                        FileType fileType = new FileType();
                        // Elements the server leaves out come back as empty strings rather than
                        // null.
                        fileType.Description = "";
                        fileType.Extension = "";
                        fileType.MimeType = "";

                        // The inner loop ends at the matching end tag. Unknown child elements and
                        // elements from other namespaces are ignored.
                        while (reader.Read())
                        {
                            // Got our end tag
                            if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "file-type" && reader.NamespaceURI == XmlUtil.LfNamespace)
                            {
                                break;
                            }

                            if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace)
                            {
                                if (reader.LocalName == "extension")
                                {
                                    fileType.Extension = reader.ReadString();
                                }
                                else if (reader.LocalName == "mime")
                                {
                                    fileType.MimeType = reader.ReadString();
                                }
                                else if (reader.LocalName == "descrip")
                                {
                                    fileType.Description = reader.ReadString();
                                }
                            }
                        }

                        fileTypes.Add(fileType);
                    }

                    reader.Close();

                    return fileTypes.AsReadOnly();
                }
            }
        }

        /// <summary>
        /// Gets the time zone names returned for the specified URL.
        /// </summary>
        /// <param name="url">Time zone query URL.</param>
        /// <param name="session">HTTP session info.</param>
        /// <returns>Time zone names.</returns>
        /// <exception cref="HttpRequestException">HTTP error.</exception>
        /// <exception cref="ProtocolException">Server error.</exception>
        private static ReadOnlyCollection<string> GetTimeZones (HttpUrl url, Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            using (HttpRequest request = session.CreateRequest(url))
            {
                using (HttpResponse response = session.SendRequest(request))
                {
                    if ((int)response.StatusCode != 200)
                        throw ProtocolUtil.DecodeError(response);

                    //Return the attribute from each time zone.
                    List<string> zones = new List<string>();

                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    if (!reader.ReadToFollowing("col", XmlUtil.LfNamespace))
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

                    while (reader.ReadToFollowing("tz", XmlUtil.LfNamespace))
                        zones.Add(reader.GetAttribute("tzid"));

                    reader.Close();

                    return zones.AsReadOnly();
                }
            }
        }
        

        /// <summary>
        /// Refreshes the repository's information through WMI.
        /// </summary>
        /// <exception cref="ObnevioRepositoryException">Server error.</exception>
        [SecurityCritical]
        private void RefreshViaWmi ()
        {
            this.ConnectScope();
            try
            {
                //Query WMI for the matching site server.

                System.Management.WqlObjectQuery query = new System.Management.WqlObjectQuery
                ("SELECT * FROM Lfcr_Repository WHERE Name = '" + this.repositoryReg.Name.Replace ("'", "''") + "'");

                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher (this.scope, query))
                foreach (System.Management.ManagementObject info in searcher.Get())
                {
                    this.repositoryPath = (string)info["Path"];
                    this.accessLogFormat = (string)info["AccessLogFormat"];
                    this.accessLogPath = (string)info["AccessLogPath"];
                    this.dbmsType = ParseSqlDbmsType((string)info["DBMS"]);
                    string uuidStr = (string)info["UUID"];
                    // A null or empty UUID leaves the previous Guid in place instead of letting
                    // the Guid constructor throw.
                    if (!string.IsNullOrEmpty(uuidStr))
                    {
                        this.uuid = new Guid((string)info["UUID"]);
                    }

                    this.autoMount = (bool)info["AutoMount"];
                }

                this.isComplete_ = true;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Only the low 16 bits of the COM HRESULT are kept as the repository error code.
                throw new ObnevioRepositoryException (ex.ErrorCode & 0xffff, ex);
            }
        }
        

        /// <summary>
        /// Refreshes the repository's information through HTTP.
        /// </summary>
        /// <exception cref="HttpRequestException">HTTP error.</exception>
        /// <exception cref="ObnevioRepositoryException">Server error.</exception>
        /// <exception cref="MalformedDataException">Malformed response.</exception>
        /// <exception cref="OperationDeniedException">Insufficient user rights.</exception>
        private void RefreshViaHttp ()
        {
            // The port follows the TLS preference, and the same flag sets IsSecure, so the port
            // and the security setting always agree.
            using (HttpConnection conn = new HttpConnection (this.repositoryReg.ServerName, this.IsTlsPreferred ? this.repositoryReg.SecurePort : this.repositoryReg.Port))
            {
                conn.IsSecure = this.IsTlsPreferred;

                using (HttpRequest req = conn.CreateRequest (new HttpUrl("/+LF/repositoryinfo").ToUrl()))
                {
                    req.Method = "XREPORT";
                    // A repository on a CD is addressed as localhost; any other repository uses
                    // the registration's IDN host name in the Host header.
                    if (!this.isFromCD)
                        req.Host = this.repositoryReg.GetIdnName();
                    else
                        req.Host = "localhost";

                    using (HttpResponse res = req.SendRequest())
                    {
                        if ((int)res.StatusCode != 200)
                            throw ProtocolUtil.DecodeError(res);

                        XmlReader reader = XmlUtil.GetStdReader(new ReportReader(res.GetResponseStream()));
                        if (!reader.ReadToFollowing("repository", XmlUtil.LfNamespace))
                        {
                            reader.Close();
                            throw new ObnevioRepositoryException();
                        }

                        // Attributes are read only from the first repository element. Any
                        // attribute the server omits keeps its earlier value, which for the
                        // catalog fields is the IDS_NA placeholder or -1.
                        while (reader.MoveToNextAttribute())
                        {
                            if (reader.LocalName == "repositorypath")
                            {
                                this.repositoryPath = reader.Value;
                            }
                            else if (reader.LocalName == "accesslogpath")
                            {
                                this.accessLogPath = reader.Value;
                            }
                            else if (reader.LocalName == "accesslogformat")
                            {
                                this.accessLogFormat = reader.Value;
                            }
                            else if (reader.LocalName == "dbmstype")
                            {
                                string dbmsTypeStr = reader.Value;
                                this.dbmsType = ParseSqlDbmsType(dbmsTypeStr);
                            }
                            else if (reader.LocalName == "uuid")
                            {
                                this.uuid = new Guid(reader.Value);
                            }
                            else if (reader.LocalName == "auditlogdir")
                            {
                                this.auditLogDir = reader.Value;
                            }
                            else if (reader.LocalName == "auditlogarchivedir")
                            {
                                this.auditLogArchiveDir = reader.Value;
                            }
                            else if (reader.LocalName == "automount")
                            {
                                // The server may send T or F. Any other value is lower-cased and
                                // parsed as an XML boolean, which throws if it is not true, false,
                                // 1 or 0.
                                if (reader.Value == "T")
                                {
                                    this.autoMount = true;
                                }
                                else if (reader.Value == "F")
                                {
                                    this.autoMount = false;
                                }
                                else
                                {
                                    this.autoMount = System.Xml.XmlConvert.ToBoolean(reader.Value.ToLowerInvariant());
                                }
                            }
                            else if (reader.LocalName == "catalog-path")
                            {
                                this.catalogPath = reader.Value;
                            }
                            else if (reader.LocalName == "catalog-name")
                            {
                                this.catalogName = reader.Value;
                            }
                            else if (reader.LocalName == "catalog-port")
                            {
                                this.catalogPort = System.Xml.XmlConvert.ToInt32(reader.Value);
                            }
                            else if (reader.LocalName == "catalog-server")
                            {
                                this.catalogServer = reader.Value;
                            }
                            else if (reader.LocalName == "catalog-lang-code")
                            {
                                this.catalogLang = reader.Value;
                            }
                            else if (reader.LocalName == "catalog-status")
                            {
                                this.CatalogStatus = (CatalogStatus)System.Xml.XmlConvert.ToInt32(reader.Value);
                            }
                        }

                        // The instance is marked complete only after every attribute has parsed. A
                        // bad uuid, port or status value throws before this point, leaving the
                        // instance not complete.
                        this.isComplete_ = true;

                        reader.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Converts the string version of the sql dbms type to the SqlDbmsType enumeration value.
        /// </summary>
        /// <exception cref="MalformedDataException">The sqlDbmsTypeString wasn't recognized.</exception>
        private static SqlDbmsType ParseSqlDbmsType(string sqlDbmsTypeString)
        {
            // The comparison is ordinal and ignores case. An unrecognised or null name is treated
            // as a malformed response rather than being given a default.
            if (string.Equals("ORACLE", sqlDbmsTypeString, StringComparison.OrdinalIgnoreCase))
            {
                return RepositoryAccess.SqlDbmsType.Oracle;
            }
            else if (string.Equals("MSSQL", sqlDbmsTypeString, StringComparison.OrdinalIgnoreCase))
            {
                return RepositoryAccess.SqlDbmsType.SqlServer;
            }
            else if (string.Equals("MSDE", sqlDbmsTypeString, StringComparison.OrdinalIgnoreCase))
            {
                return RepositoryAccess.SqlDbmsType.SqlServerDesktop;
            }
            else if (string.Equals("PERVASIVE", sqlDbmsTypeString, StringComparison.OrdinalIgnoreCase))
            {
                return RepositoryAccess.SqlDbmsType.Pervasive;
            }
            else if( string.Equals( "SQLITE", sqlDbmsTypeString, StringComparison.OrdinalIgnoreCase ) )
            {
                return RepositoryAccess.SqlDbmsType.SQLite;
            }
            throw new MalformedDataException( Properties.Resources.EIC_BAD_RESPONSE );
        }

        /// <summary>
        /// Saves some or all the values of the repository to the server.
        /// </summary>
        /// <exception cref="ObnevioRepositoryException">Unknown error when saving properties.</exception>
        [SecurityCritical]
        private void SaveValuesToServer ()
        {
            this.ConnectScope();
            try
            {
                // The instance is keyed by the repository's UUID, which Refresh has read.
                System.Management.ManagementPath uuidPath = new System.Management.ManagementPath("Lfcr_Repository.UUID='" + this.uuid.ToString() + "'");
                using (System.Management.ManagementObject repositoryObj = new System.Management.ManagementObject(this.scope, uuidPath, null))
                {
                    if ((setProps & ModifiedProperties.AccessLogPath) != 0)
                    {
                        repositoryObj.SetPropertyValue("AccessLogPath", accessLogPath);
                    }
                    if ((setProps & ModifiedProperties.AccessLogFormat) != 0)
                    {
                        repositoryObj.SetPropertyValue("AccessLogFormat", accessLogFormat);
                    }

                    repositoryObj.Put();
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new ObnevioRepositoryException (ex.ErrorCode & 0xffff, ex);
            }
        }
        

        /// <summary>
        /// Connects the ManagementScope to the relevant machine, even if connecting to a secure server.
        /// </summary>
        [SecurityCritical]
        private void ConnectScope ()
        {
            // An existing connected scope is reused. Otherwise a new one is created, which also
            // covers a scope that has dropped its connection.
            if (this.scope != null && this.scope.IsConnected)
                return;

            this.scope = ProtocolUtil.ConnectToWmiScope(this.repositoryReg.ServerName);
        }

        /// <param name="operation">Determines whether to 'grant' or 'deny' access, or to 'revoke' the respective access.</param>
        /// <exception cref="OperationDeniedException">The current session does not have administrator rights.</exception>
        private static void SendLogOnAccessRequest(string operation, IEnumerable<SecurityIdentifier> sids, Session session)
        {
            // The operation name is appended unescaped. Callers only pass grant, deny, revokegrant
            // or revokedeny.
            HttpUrl url = new HttpUrl("/+LF/winauth?op=" + operation);
            using (HttpRequest request = session.CreateRequest(url))
            {
                request.Method = "POST";
                request.ContentType = "application/xml; charset=\"utf-8\"";

                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                writer.WriteStartElement("LF", "col", XmlUtil.LfNamespace);
                writer.WriteAttributeString("xmlns", "D", null, "DAV:");

                // An empty sequence still produces a valid request with an empty col element. The
                // public callers avoid that by checking the count first.
                foreach (SecurityIdentifier sid in sids)
                {
                    writer.WriteStartElement("winacct", XmlUtil.LfNamespace);
                    writer.WriteAttributeString("name", sid.Value);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.Close();

                using (HttpResponse response = session.SendRequest(request))
                {
                    if ((int)response.StatusCode != 200)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }

        /// <param name="operation">Determines whether to 'grant' or 'deny' access, or to 'revoke' the respective access.</param>
        /// <exception cref="OperationDeniedException">The current session does not have administrator rights.</exception>
        private static void SendLdapAccountsRequest(string operation, IEnumerable<string> accounts, Session session)
        {
            HttpUrl url = new HttpUrl("/+LF/ldapauth?op=" + operation);
            using (HttpRequest request = session.CreateRequest(url))
            {
                request.Method = "POST";
                request.ContentType = "application/xml; charset=\"utf-8\"";

                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                writer.WriteStartElement("LF", "col", XmlUtil.LfNamespace);
                writer.WriteAttributeString("xmlns", "D", null, "DAV:");

                foreach (string account in accounts)
                {
                    writer.WriteStartElement("ldapacct", XmlUtil.LfNamespace);
                    writer.WriteAttributeString("name", account);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.Close();

                using (HttpResponse response = session.SendRequest(request))
                {
                    if ((int)response.StatusCode != 200)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }
        
        /// <summary>
        /// Flags enumaration containing values pertaining to the properties that need to be updated
        /// when calling Save()
        /// </summary>
        [Flags]
        private enum ModifiedProperties
        {
            /// <summary>
            /// The values are distinct bits so that both changes can be pending at once and each is
            /// tested independently in SaveValuesToServer.
            /// </summary>
            AccessLogPath = 0x0001,
            AccessLogFormat = 0x0002
        }
    }

}

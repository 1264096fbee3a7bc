/*
 * Session represents one user's HTTP session with a repository server. Connect, LogIn or
 * CreateFromSerializedLFConnection set up the connection, and LoginToServer and SendLogInRequest
 * obtain the session token that CreateRequest attaches to every later request. Logged-in sessions
 * sit in the static allSessions list, which two static timers walk to ping idle sessions and
 * refresh entry locks. SendRequest re-logs in and resends once when the server reports bad
 * credentials. Session variables travel as XML attributes with a one-letter type code, and Save
 * and Discard flush or drop the pending objects and entry locks the session owns.
 */
using Obnevio.HttpClient;
using Obnevio.I18n;
using Obnevio.RepositoryAccess.Common;
using Obnevio.RepositoryAccess.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Xml;
namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Derives from MarshalByRefObject, so callers in another AppDomain reach it through a proxy.
    /// IDisposable.Dispose only calls Close.
    /// </summary>
    public sealed class Session : MarshalByRefObject, IDisposable
    {
        public delegate void LogInEventHandler(object sender, LogInEventArgs e);

        public delegate void LogOutEventHandler(object sender, LogOutEventArgs e);

        private const uint ACTIVITY_TIMEOUT = 150000u;

        private const int LOCK_REFRESH_PERIOD = 43200000;

        private HttpConnection httpConnection;

        private HttpCredential credentials;

        private CertificateInfo httpServerCert;

        private int sessionId;

        private RepositoryRegistration repository;

        private bool secure;

        private bool authenticated;

        private bool readOnly;

        private bool shareable;

        private bool fromCD;

        private string userName;

        private SecurityIdentifier userIdent;

        private SecurityIdentifierCollection groupIdents;

        private Privileges privileges;

        private FeatureRights featureRights;

        private DateTime lastLogIn;

        private DateTime lastLogOut;

        private DateTime logInTime;

        private bool passwordExpired;

        /// <summary>
        /// Environment.TickCount stored as uint. Unsigned subtraction in PingIdleSessions still
        /// gives the right elapsed time after the tick counter wraps.
        /// </summary>
        private uint activityTickCount;

        private SessionLocale sessionLocale;

        /// <summary>
        /// Computed once per process by the first constructor and shared by all sessions in the
        /// login headers. It is null when no suitable network interface was found.
        /// </summary>
        private static string hostId;

        private static string hostName;

        /// <summary>
        /// Registry of sessions that the timers visit. It also serves as the lock object that
        /// guards itself.
        /// </summary>
        private static List<Session> allSessions;

        /// <summary>
        /// Static timers are kept in fields so they stay referenced for the life of the process.
        /// </summary>
        private static Timer sessionTimer;

        private static Timer entryLockTimer;

        private string appName = "";

        private int passwordExpireDays = -1;

        /// <summary>
        /// Objects with unsaved changes, added and removed through AddPendingObject and
        /// RemovePendingObject. Save drains the list and Discard detaches everything in it.
        /// </summary>
        private List<ObnevioObject> pendingObjects = new List<ObnevioObject>(16);

        /// <summary>
        /// Locks held through this session. Changes happen under lock on the list itself, because
        /// the lock timer thread refreshes it.
        /// </summary>
        private List<EntryLock> entryLocks = new List<EntryLock>();

        /// <summary>
        /// Replaced from the X-LF-Supports response header at each login. For restored sessions it
        /// is filled from the saved feature bits by AddFeatures.
        /// </summary>
        private List<string> supportedFeature = new List<string>();

        private bool compressCommunications = true;

        /// <summary>
        /// Cache for GetVersionName, built on first use.
        /// </summary>
        private static string versionName;

        public event LogInEventHandler LogInEvent;

        public event LogOutEventHandler LogOutEvent;

        /// <summary>
        /// Null before the first login and after LogOut, because both values come from
        /// sessionLocale.
        /// </summary>
        public Locale ObnevioLocale
        {
            get
            {
                if (sessionLocale != null)
                {
                    return sessionLocale.ObnevioLocale;
                }
                return null;
            }
        }

        public Obnevio.I18n.TimeZone ObnevioTimeZone
        {
            get
            {
                if (sessionLocale != null)
                {
                    return sessionLocale.ObnevioTimeZone;
                }
                return null;
            }
        }

        public string ApplicationName
        {
            // The version tag is always appended. For example, an appName of "Scanner" gives
            // "Scanner (LFRA/x.y.z.w)", and a null or empty appName gives just the tag.
            get
            {
                if (!string.IsNullOrEmpty(appName))
                {
                    return appName + " " + GetVersionName();
                }
                return GetVersionName();
            }
            set
            {
                // The setter silently ignores changes after login; the other login-time properties
                // throw instead. The name has already been sent as the User-Agent by then.
                if (IsAuthenticated)
                {
                    return;
                }
                if (value != null)
                {
                    for (int i = 0; i < value.Length; i++)
                    {
                        int charCode = value[i];
                        // Rejects any character code below 31 or above 126. A null value is
                        // accepted and leaves only the version tag in the getter.
                        if (charCode < 31 || charCode > 126)
                        {
                            throw new ArgumentException("Application names can only contain printable ASCII characters.");
                        }
                    }
                }
                appName = value;
            }
        }

        public bool CanShareLicense
        {
            get
            {
                return shareable;
            }
            // Read by SendLogInRequest to add "shared" to the X-LF-Session header, so it must be
            // set before logging in.
            set
            {
                if (IsAuthenticated)
                {
                    throw new InvalidOperationException("Property cannot be modified after logging in.");
                }
                shareable = value;
            }
        }

        /// <summary>
        /// Throws NoConnectionException rather than returning null when the session is not logged
        /// in.
        /// </summary>
        internal HttpConnection Connection
        {
            get
            {
                if (!IsAuthenticated)
                {
                    throw new NoConnectionException();
                }
                return httpConnection;
            }
        }

        /// <summary>
        /// Set by LoginToServer. PingIdleSessions pings only sessions with this set, so sessions
        /// restored from a serialized connection are never pinged.
        /// </summary>
        internal bool KeepAlive { get; set; }

        /// <summary>
        /// True only after LoginToServer. LogOut raises LogOutEvent and sends the close request
        /// only when this is set.
        /// </summary>
        internal bool NeedLogout { get; set; }

        public bool HasPendingChanges
        {
            get
            {
                return pendingObjects.Count > 0;
            }
        }

        public bool IntegratedSecurity
        {
            get
            {
                // True once the server has reported a non-empty osusername for this session.
                return !string.IsNullOrEmpty(OSUserName);
            }
        }

        public string OSUserName { get; private set; }

        public string HostName { get; private set; }

        public string RawHostName { get; private set; }

        public bool IsSecure
        {
            get
            {
                return secure;
            }
            // Once true it stays true. ConnectToServer and LoginToServer raise it from
            // repository.UseTls when it is false, but never lower it.
            set
            {
                if (IsAuthenticated)
                {
                    throw new InvalidOperationException("Property cannot be modified after logging in.");
                }
                secure = value;
            }
        }

        public CertificateInfo ServerCertificateInfo
        {
            get
            {
                return httpServerCert;
            }
        }

        public bool IsAuthenticated
        {
            get
            {
                return authenticated;
            }
        }

        /// <summary>
        /// Set by ConnectToServer and by SendLogInRequest as soon as any response arrives, even an
        /// error response.
        /// </summary>
        public bool IsConnected { get; private set; }

        public bool IsReadOnly
        {
            get
            {
                return readOnly;
            }
            set
            {
                if (IsAuthenticated)
                {
                    throw new InvalidOperationException("Property cannot be modified after logging in.");
                }
                readOnly = value;
            }
        }

        /// <summary>
        /// When true, CreateRequest and the login request send "localhost" instead of the
        /// repository's host name.
        /// </summary>
        internal bool IsFromCD
        {
            get
            {
                return fromCD;
            }
            set
            {
                if (IsAuthenticated)
                {
                    throw new InvalidOperationException("Property cannot be modified after logging in.");
                }
                fromCD = value;
            }
        }

        public RepositoryRegistration Repository
        {
            get
            {
                return repository;
            }
        }

        public int Id
        {
            get
            {
                return sessionId;
            }
        }

        public FeatureRights FeatureRights
        {
            get
            {
                return featureRights;
            }
        }

        /// <summary>
        /// Both masks come from the server's auditmask value, split into even and odd bits by
        /// ParseSessionInfo.
        /// </summary>
        public AuditClasses SuccessAuditMask { get; private set; }

        public AuditClasses FailureAuditMask { get; private set; }

        public DateTime LastLogInUtc
        {
            get
            {
                return lastLogIn;
            }
        }

        public DateTime LastLogIn
        {
            get
            {
                // DateTime.MinValue means "not reported" and is returned unconverted. Other values
                // go through GetSessionLocale, which throws when the session is not logged in.
                if (lastLogIn == DateTime.MinValue)
                {
                    return lastLogIn;
                }
                return GetSessionLocale().ToLocalTime(lastLogIn);
            }
        }

        public DateTime LastLogOutUtc
        {
            get
            {
                return lastLogOut;
            }
        }

        public DateTime LastLogOut
        {
            get
            {
                if (lastLogOut == DateTime.MinValue)
                {
                    return lastLogOut;
                }
                return GetSessionLocale().ToLocalTime(lastLogOut);
            }
        }

        public DateTime LogInTimeUtc
        {
            get
            {
                return logInTime;
            }
        }

        public DateTime LogInTime
        {
            get
            {
                if (logInTime == DateTime.MinValue)
                {
                    return logInTime;
                }
                return GetSessionLocale().ToLocalTime(logInTime);
            }
        }

        public bool PasswordHasExpired
        {
            get
            {
                return passwordExpired;
            }
        }

        /// <summary>
        /// Stays -1 until the server sends a passwdexpwarn element.
        /// </summary>
        public int PasswordExpirationWarningDays
        {
            get
            {
                return passwordExpireDays;
            }
        }

        public Privileges Privileges
        {
            get
            {
                return privileges;
            }
        }

        public bool IsCommunicationCompressed
        {
            get
            {
                return compressCommunications;
            }
            // Can be changed at any time. It takes effect from the next request created, when
            // "Accept-Encoding: deflate" is added or left out.
            set
            {
                compressCommunications = value;
            }
        }

        public string ServerVersion
        {
            get
            {
                // Without a repository there is no server to ask, so an empty string is returned;
                // ServerVersionNumber returns 0 in the same case.
                if (repository == null)
                {
                    return "";
                }
                return repository.GetServer().Version;
            }
        }

        public int ServerVersionNumber
        {
            get
            {
                if (repository == null)
                {
                    return 0;
                }
                return repository.GetServer().VersionNumber;
            }
        }

        internal LFVersion LFVersion
        {
            get
            {
                // Casts the server version number, so 0 before connecting becomes the enum's zero
                // value.
                return (LFVersion)ServerVersionNumber;
            }
        }

        public ReadOnlyCollection<string> SupportedFeatures
        {
            get
            {
                return supportedFeature.AsReadOnly();
            }
        }

        /// <summary>
        /// Taken from the sesstoken cookie during login, or from the saved connection.
        /// CreateRequest and PingServer send it back as a cookie.
        /// </summary>
        internal string SessionToken { get; private set; }

        public SecurityIdentifier UserIdentity
        {
            get
            {
                return userIdent;
            }
        }

        public string UserName
        {
            get
            {
                return userName;
            }
        }

        [SecuritySafeCritical]
        static Session()
        {
            allSessions = new List<Session>(32);
            // Runs immediately and then every 37,500 ms, which lets PingIdleSessions find a
            // session idle for more than 75,000 ms within about half a minute.
            sessionTimer = new Timer(PingIdleSessions, null, 0u, 37500u);
            // First fires after 43,200,000 ms (12 hours) and then every 12 hours.
            entryLockTimer = new Timer(RefreshAllLocks, null, 43200000, 43200000);
        }

        /// <summary>
        /// Uses the first interface that is up or in unknown state, supports IPv4 or IPv6, and is
        /// of an accepted physical type. It formats that interface's MAC address as six two-digit
        /// lowercase hex bytes separated by colons. Any exception, including an address shorter
        /// than six bytes, gives null.
        /// </summary>
        private static string GetHostId()
        {
            try
            {
                NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                if (allNetworkInterfaces != null && allNetworkInterfaces.Length > 0)
                {
                    foreach (NetworkInterface networkInterface in allNetworkInterfaces)
                    {
                        if ((networkInterface.OperationalStatus != OperationalStatus.Up && networkInterface.OperationalStatus != OperationalStatus.Unknown) || (!networkInterface.Supports(NetworkInterfaceComponent.IPv4) && !networkInterface.Supports(NetworkInterfaceComponent.IPv6)))
                        {
                            continue;
                        }
                        // Ethernet and GigabitEthernet are accepted directly. The default branch
                        // accepts only the other listed types and skips everything else, such as
                        // loopback or tunnel interfaces.
                        switch (networkInterface.NetworkInterfaceType)
                        {
                            default:
                                if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.FastEthernetFx && networkInterface.NetworkInterfaceType != NetworkInterfaceType.FastEthernetT && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Atm && networkInterface.NetworkInterfaceType != NetworkInterfaceType.IPOverAtm && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Fddi && networkInterface.NetworkInterfaceType != NetworkInterfaceType.TokenRing)
                                {
                                    continue;
                                }
                                break;
                            case NetworkInterfaceType.Ethernet:
                            case NetworkInterfaceType.GigabitEthernet:
                                break;
                        }
                        PhysicalAddress physicalAddress = networkInterface.GetPhysicalAddress();
                        byte[] addressBytes = physicalAddress.GetAddressBytes();
                        return string.Format(CultureInfo.InvariantCulture, "{0:x2}:{1:x2}:{2:x2}:{3:x2}:{4:x2}:{5:x2}", addressBytes[0], addressBytes[1], addressBytes[2], addressBytes[3], addressBytes[4], addressBytes[5]);
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private static void PingIdleSessions(object o)
        {
            // Due sessions are copied out under the lock and pinged after it is released, so slow
            // network calls do not block the registry. PingServer can then remove a session
            // without changing the list being enumerated.
            List<Session> list;
            lock (allSessions)
            {
                list = new List<Session>(allSessions.Count);
                uint tickCount = (uint)Environment.TickCount;
                foreach (Session allSession in allSessions)
                {
                    // Example: a tick count of 200,000 with last activity at 100,000 gives 100,000
                    // > 75,000, so the session is pinged. After a wrap, a tick count of 1,000 with
                    // activity at 4,294,960,000 gives 8,296, so it is not pinged.
                    if (allSession.KeepAlive && tickCount - allSession.activityTickCount > 75000)
                    {
                        list.Add(allSession);
                    }
                }
            }
            foreach (Session item in list)
            {
                item.PingServer();
            }
        }

        /// <summary>
        /// Returns "(LFRA/" plus the assembly file version, or the assembly version when that
        /// attribute is absent, plus ")". The result is cached in versionName.
        /// </summary>
        private static string GetVersionName()
        {
            if (!string.IsNullOrEmpty(versionName))
            {
                return versionName;
            }
            StringBuilder stringBuilder = new StringBuilder(64);
            object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), inherit: false);
            AssemblyName name = Assembly.GetExecutingAssembly().GetName();
            stringBuilder.Append("(LFRA/");
            if (customAttributes == null || customAttributes.Length == 0)
            {
                stringBuilder.Append(name.Version.ToString());
            }
            else
            {
                stringBuilder.Append(((AssemblyFileVersionAttribute)customAttributes[0]).Version);
            }
            stringBuilder.Append(")");
            return versionName = stringBuilder.ToString();
        }

        private static void RefreshAllLocks(object o)
        {
            // The sessions are copied under the lock and refreshed outside it, the same pattern
            // PingIdleSessions uses.
            List<Session> list;
            lock (allSessions)
            {
                list = new List<Session>(allSessions.Count);
                list.AddRange(allSessions);
            }
            foreach (Session item in list)
            {
                item.RefreshLocks();
            }
        }

        /// <summary>
        /// Asks Remote Desktop Services for the client name of the current session. It returns ""
        /// when the query fails or returns no buffer, and the buffer is freed through
        /// WTSFreeMemory.
        /// </summary>
        [SecuritySafeCritical]
        private static string GetClientName()
        {
            IntPtr ppBuffer = IntPtr.Zero;
            uint pBytesReturned;
            if (!NativeMethods.WTSQuerySessionInformation(NativeMethods.WTS_CURRENT_SERVER_HANDLE, uint.MaxValue, NativeMethods.WTS_INFO_CLASS.ClientName, out ppBuffer, out pBytesReturned) || ppBuffer == IntPtr.Zero)
            {
                return "";
            }
            try
            {
                return Marshal.PtrToStringUni(ppBuffer);
            }
            finally
            {
                NativeMethods.WTSFreeMemory(ppBuffer);
            }
        }

        [SecuritySafeCritical]
        private static string GetClientHostName()
        {
            // When this system metric is non-zero, the client machine's name is tried first. An
            // empty result or an exception falls through to the local computer name.
            if (NativeMethods.GetSystemMetrics(4096) != 0)
            {
                try
                {
                    string clientName = GetClientName();
                    if (clientName.Length > 0)
                    {
                        return clientName;
                    }
                }
                catch
                {
                }
            }
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.EnsureCapacity(256);
            int nSize = 256;
            // On success nSize holds the number of characters written, so trimming the builder to
            // it drops unused capacity. On failure Environment.MachineName is used.
            if (NativeMethods.GetComputerNameEx(NativeMethods.COMPUTER_NAME_FORMAT.PhysicalDnsFullyQualified, stringBuilder, ref nSize))
            {
                stringBuilder.Length = nSize;
                return stringBuilder.ToString();
            }
            return Environment.MachineName;
        }

        /// <summary>
        /// Rebuilds a logged-in session from a saved connection without sending a login request.
        /// The saved token is reused, and RefreshSession then loads the session details. The
        /// session joins allSessions, but KeepAlive and NeedLogout stay false, so it is not pinged
        /// and LogOut does not send a close request.
        /// </summary>
        [SecuritySafeCritical]
        public static Session CreateFromSerializedLFConnection(object serializedConn)
        {
            if (serializedConn == null)
            {
                throw new ArgumentNullException("serializedConn");
            }
            SerializedLFConnection serializedLFConnection = new SerializedLFConnection(serializedConn);
            LFSerializedConnectionStruct savedConnection = serializedLFConnection.Struct;
            RepositoryRegistration repo = new RepositoryRegistration
            {
                Name = savedConnection.Repository,
                NotificationsPort = savedConnection.NotificationPort,
                Port = savedConnection.Port,
                ServerName = savedConnection.Host,
                UseTls = savedConnection.Secure
            };
            Session session = new Session();
            // IsSecure is set before authenticated becomes true, because the setter throws after
            // login.
            session.IsSecure = repo.UseTls;
            // The saved connection's port is used whether or not TLS is on.
            HttpConnection httpConnection = new HttpConnection(repo.ServerName, savedConnection.Port);
            httpConnection.IsSecure = session.IsSecure;
            httpConnection.UserAgent = session.ApplicationName;
            session.httpConnection = httpConnection;
            session.repository = repo;
            session.sessionLocale = new SessionLocale(session, true);
            session.SessionToken = savedConnection.Token;
            HttpCredential httpCredential = new HttpCredential();
            httpCredential.Scheme = HttpAuthenticationScheme.InheritedCredentials;
            if (!string.IsNullOrEmpty(savedConnection.UserName) && !savedConnection.UserName.Contains("\\"))
            {
                httpCredential.UserName = savedConnection.UserName;
                httpCredential.Password = savedConnection.Password;
                httpCredential.Scheme = HttpAuthenticationScheme.Basic;
            }
            session.credentials = httpCredential;
            // Must be set before RefreshSession, because CreateRequest throws
            // NoConnectionException for a session that is not authenticated.
            session.authenticated = true;
            session.RefreshSession();
            // Adds the saved feature bits after RefreshSession; supportedFeature is still empty
            // here because no login response filled it.
            session.AddFeatures(savedConnection.ServerFeatures);
            List<EntryLock> list = new List<EntryLock>();
            if (savedConnection.Locks != null)
            {
                foreach (LFLock savedLock in savedConnection.Locks)
                {
                    list.Add(new EntryLock(savedLock, session));
                }
            }
            session.entryLocks = list;
            lock (allSessions)
            {
                allSessions.Add(session);
                return session;
            }
        }

        [SecuritySafeCritical]
        public static Session Create(string serverName, string repositoryName, string userName, string password)
        {
            // Server parses serverName into a host and its plain and TLS ports. LoginToServer then
            // picks between the ports from IsSecure and the registration's UseTls.
            Server server = new Server(serverName);
            Session session = new Session();
            session.LogIn(userName, password, new RepositoryRegistration(server.Name, repositoryName, server.Port, server.SecurePort));
            return session;
        }

        [SecuritySafeCritical]
        public static Session Create(string serverName, string repositoryName)
        {
            Server server = new Server(serverName);
            Session session = new Session();
            session.LogIn(new RepositoryRegistration(server.Name, repositoryName, server.Port, server.SecurePort));
            return session;
        }

        [SecuritySafeCritical]
        public static Session Create(RepositoryRegistration repository, string userName, string password)
        {
            Session session = new Session();
            session.LogIn(userName, password, repository);
            return session;
        }

        [SecuritySafeCritical]
        public static Session Create(RepositoryRegistration repository)
        {
            Session session = new Session();
            session.LogIn(repository);
            return session;
        }

        /// <summary>
        /// The host id and name are computed only while the static fields are null or empty. A null
        /// host id is retried by later constructors and by SendLogInRequest.
        /// </summary>
        [SecuritySafeCritical]
        public Session()
        {
            if (string.IsNullOrEmpty(hostId))
            {
                hostId = GetHostId();
            }
            if (string.IsNullOrEmpty(hostName))
            {
                hostName = GetClientHostName();
            }
        }

        /// <summary>
        /// Sends an OPTIONS "Init" request so that LogIn(userName, password) or LogIn() can be used
        /// later with the stored repository.
        /// </summary>
        public void Connect(RepositoryRegistration repository)
        {
            if (IsConnected)
            {
                throw new InvalidOperationException("HttpConnection has already been connected.");
            }
            if (repository == null)
            {
                throw new ArgumentNullException("repository");
            }
            ConnectToServer(repository);
        }

        public void LogIn(string userName, string password, RepositoryRegistration repository)
        {
            // Once Connect has run, the repository passed here must be the one stored by Connect.
            // LoginToServer reuses the existing connection instead of creating one.
            if (IsConnected && repository != this.repository)
            {
                throw new InvalidOperationException("The Session has already been connected.");
            }
            if (IsAuthenticated)
            {
                throw new InvalidOperationException("Session has already logged in.");
            }
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("User name cannot be null or empty.", "userName");
            }
            // An empty password is accepted; only null is rejected.
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }
            if (repository == null)
            {
                throw new ArgumentNullException("repository");
            }
            credentials = new HttpCredential();
            credentials.UserName = userName;
            credentials.Password = password;
            credentials.Scheme = HttpAuthenticationScheme.Basic;
            LoginToServer(repository, credentials);
        }

        public void LogIn(RepositoryRegistration repository)
        {
            if (IsConnected && repository != this.repository)
            {
                throw new InvalidOperationException("The Session has already been connected.");
            }
            if (IsAuthenticated)
            {
                throw new InvalidOperationException("Session has already logged in.");
            }
            if (repository == null)
            {
                throw new ArgumentNullException("repository");
            }
            // Inherited credentials let the HTTP layer authenticate as the current Windows user
            // instead of sending a name and password.
            credentials = new HttpCredential();
            credentials.Scheme = HttpAuthenticationScheme.InheritedCredentials;
            LoginToServer(repository, credentials);
        }

        /// <summary>
        /// Unlike the three-argument overload, this one does not validate userName or password. It
        /// needs a prior Connect so that repository is set.
        /// </summary>
        public void LogIn(string userName, string password)
        {
            if (IsAuthenticated)
            {
                throw new InvalidOperationException("Session has already logged in.");
            }
            if (repository == null)
            {
                throw new InvalidOperationException("This session is not connected to a server. Call Connect first.");
            }
            credentials = new HttpCredential();
            credentials.UserName = userName;
            credentials.Password = password;
            credentials.Scheme = HttpAuthenticationScheme.Basic;
            LoginToServer(repository, credentials);
        }

        public void LogIn()
        {
            if (IsAuthenticated)
            {
                throw new InvalidOperationException("Session has already logged in.");
            }
            if (repository == null)
            {
                throw new InvalidOperationException("This session is not connected to a server. Call Connect first.");
            }
            credentials = new HttpCredential();
            credentials.Scheme = HttpAuthenticationScheme.InheritedCredentials;
            LoginToServer(repository, credentials);
        }

        public void LogOut()
        {
            if (!IsAuthenticated)
            {
                throw new InvalidOperationException("Cannot log out because session is not logged in.");
            }
            // The session leaves the registry first, so the timers stop pinging it or refreshing
            // its locks while it is being torn down.
            lock (allSessions)
            {
                allSessions.Remove(this);
            }
            // Runs while the session is still authenticated, because unlocking owned entry locks
            // needs working requests.
            Discard();
            if (httpConnection != null)
            {
                if (NeedLogout)
                {
                    // The event is raised before the close request, while the connection and
                    // repository are still usable.
                    if (LogOutEvent != null)
                    {
                        LogOutEventArgs logOutEventArgs = new LogOutEventArgs(userName, repository.Name, repository.ServerName);
                        LogOutEvent(this, logOutEventArgs);
                    }
                    try
                    {
                        using (HttpRequest httpRequest = CreateRequest(new HttpUrl("/")))
                        {
                            httpRequest.Method = "OPTIONS";
                            httpRequest.Headers.Add("X-LF-Session", "Close");
                            // Asks the server to end the session. Any failure is ignored so that
                            // local logout always completes.
                            httpRequest.SendRequest().Dispose();
                        }
                    }
                    catch
                    {
                    }
                }
                NeedLogout = false;
                authenticated = false;
                // The connection itself stays open and IsConnected is unchanged; Close releases
                // the connection.
                httpServerCert = null;
            }
            if (sessionLocale != null)
            {
                sessionLocale.Dispose();
                sessionLocale = null;
            }
            authenticated = false;
        }

        public SecurityIdentifierCollection GetGroupIdentities()
        {
            if (!IsAuthenticated)
            {
                throw new NoConnectionException();
            }
            // Cached after the first call and cleared by Discard. The fields=groups query asks
            // only for the group list.
            if (groupIdents != null)
            {
                return groupIdents;
            }
            using (HttpRequest request = CreateRequest(new HttpUrl("/+LF/sess/cur?fields=groups")))
            {
                using (HttpResponse httpResponse = SendRequest(request))
                {
                    if (httpResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(httpResponse);
                    }
                    XmlReader stdReader = XmlUtil.GetStdReader(httpResponse.GetResponseStream());
                    ParseSessionInfo(stdReader);
                    stdReader.Close();
                }
            }
            // When the response has no groups element, an empty collection is cached so the
            // request is not repeated.
            if (groupIdents == null)
            {
                groupIdents = new SecurityIdentifierCollection(new List<SecurityIdentifier>());
            }
            return groupIdents;
        }

        public TagInfoReader EnumAuthorizedTags()
        {
            if (!IsAuthenticated)
            {
                throw new NoConnectionException();
            }
            HttpUrl httpUrl = new HttpUrl("/+LF/tag");
            // Produces the query "/+LF/tag?id=auth". The returned reader sends its request and
            // parses the tags itself.
            httpUrl.InsertQuery("id", "auth");
            return new TagInfoReader(httpUrl, this);
        }

        public StampInfoReader EnumPersonalStamps()
        {
            if (!IsAuthenticated)
            {
                throw new NoConnectionException();
            }
            return Stamp.EnumPersonalStamps(this);
        }

        public void ChangePassword(string oldPassword, string newPassword)
        {
            if (!IsAuthenticated)
            {
                throw new NoConnectionException();
            }
            if (newPassword == null)
            {
                throw new ArgumentNullException("newPassword");
            }
            using (HttpRequest httpRequest = CreateRequest(new HttpUrl("/+LF/changepasswd")))
            {
                httpRequest.Method = "POST";
                httpRequest.ContentType = "application/xml; charset=\"utf-8\"";
                XmlWriter xmlWriter = XmlWriter.Create(httpRequest.GetRequestStream());
                xmlWriter.WriteStartElement("LF", "trustee", "http://obnevio.com/namespaces/cr/");
                if (oldPassword != null)
                {
                    // Passwords are sent as base64 of their UTF-16 little-endian bytes; for
                    // example, "ab" (61 00 62 00) becomes "YQBiAA==". A null oldPassword leaves
                    // the element out.
                    xmlWriter.WriteElementString("oldpasswd", "http://obnevio.com/namespaces/cr/", Convert.ToBase64String(Encoding.Unicode.GetBytes(oldPassword), Base64FormattingOptions.None));
                }
                xmlWriter.WriteElementString("passwd", "http://obnevio.com/namespaces/cr/", Convert.ToBase64String(Encoding.Unicode.GetBytes(newPassword), Base64FormattingOptions.None));
                xmlWriter.WriteEndElement();
                xmlWriter.Close();
                using (HttpResponse httpResponse = SendRequest(httpRequest))
                {
                    // Either 200 or 204 counts as success, and success clears the expired-password
                    // flag.
                    if (httpResponse.StatusCode != HttpStatusCode.OK && httpResponse.StatusCode != HttpStatusCode.NoContent)
                    {
                        throw ProtocolUtil.DecodeError(httpResponse);
                    }
                    passwordExpired = false;
                }
            }
        }

        public SessionLocale GetSessionLocale()
        {
            if (!IsAuthenticated)
            {
                throw new NoConnectionException();
            }
            // Created and loaded on first use, for example after LogOut disposed it and a restored
            // session was logged in again.
            if (sessionLocale == null)
            {
                sessionLocale = new SessionLocale(this, true);
                sessionLocale.Refresh();
            }
            // Any modified settings are saved to the server before the locale is returned, so
            // every call can cost a request.
            if (sessionLocale.IsModified)
            {
                sessionLocale.Save();
            }
            return sessionLocale;
        }

        public bool HasAllPrivileges(Privileges pr)
        {
            // Passing None returns true. For example, with Privileges = A|B and pr = A|C this is
            // false while HasAnyPrivileges is true.
            return (Privileges & pr) == pr;
        }

        public bool HasAnyPrivileges(Privileges pr)
        {
            // Without this check, None would AND to None and the method would return false.
            if (pr == Privileges.None)
            {
                return true;
            }
            return (Privileges & pr) != Privileges.None;
        }

        public bool HasAllFeatureRights(FeatureRights fr)
        {
            return (FeatureRights & fr) == fr;
        }

        public bool HasAnyFeatureRights(FeatureRights fr)
        {
            if (fr == FeatureRights.None)
            {
                return true;
            }
            return (FeatureRights & fr) != FeatureRights.None;
        }

        public void Save()
        {
            try
            {
                // Each object's Save is expected to remove itself through RemovePendingObject; the
                // loop stops only when the list is empty. If a save throws, the finally clause
                // drops the objects that were not saved.
                while (pendingObjects.Count > 0)
                {
                    pendingObjects[0].Save();
                }
            }
            finally
            {
                pendingObjects.Clear();
            }
        }

        public void Discard()
        {
            for (int i = 0; i < pendingObjects.Count; i++)
            {
                // Detaches each pending object from this session without saving it.
                pendingObjects[i].mySession = null;
            }
            pendingObjects.Clear();
            lock (entryLocks)
            {
                // Walks from the end, so an Unlock that removes its own entry does not shift the
                // entries still to be visited. Locks not owned by this session are only forgotten.
                for (int i = entryLocks.Count - 1; i >= 0; i--)
                {
                    if (entryLocks[i].OwnedByMe)
                    {
                        entryLocks[i].Unlock();
                    }
                }
                entryLocks.Clear();
            }
            // Forces GetGroupIdentities to fetch the groups again next time.
            groupIdents = null;
        }

        public void SetVariable(string name, object value)
        {
            if (!IsAuthenticated)
            {
                throw new NoConnectionException();
            }
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Name cannot be null or empty.", "name");
            }
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            using (HttpRequest httpRequest = CreateRequest(new HttpUrl("/+LF/sessionvariable")))
            {
                httpRequest.Method = "POST";
                httpRequest.ContentType = "application/xml; charset=\"utf-8\"";
                XmlWriter xmlWriter = XmlWriter.Create(httpRequest.GetRequestStream());
                xmlWriter.WriteStartElement("LF", "session-variable", "http://obnevio.com/namespaces/cr/");
                xmlWriter.WriteAttributeString("session-variable-name", name);
                // Both helpers match only the exact runtime types listed. Any other type, such as
                // short, throws NotSupportedException before the request is sent.
                xmlWriter.WriteAttributeString("session-variable-type", VarTypeToLetter(value));
                xmlWriter.WriteAttributeString("session-variable-value", VariableValueToString(value));
                xmlWriter.WriteEndElement();
                xmlWriter.Close();
                using (HttpResponse httpResponse = SendRequest(httpRequest))
                {
                    if (httpResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(httpResponse);
                    }
                }
            }
        }

        public object GetVariable(string name)
        {
            if (!IsAuthenticated)
            {
                throw new NoConnectionException();
            }
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Name cannot be null or empty.", "name");
            }
            using (HttpRequest httpRequest = CreateRequest(new HttpUrl("/+LF/sessionvariable")))
            {
                // The name travels in the XML body. The response's session-variable element
                // carries the type and value that FromXml converts back.
                httpRequest.ContentType = "application/xml; charset=\"utf-8\"";
                XmlWriter xmlWriter = XmlWriter.Create(httpRequest.GetRequestStream());
                xmlWriter.WriteStartElement("LF", "session-variable", "http://obnevio.com/namespaces/cr/");
                xmlWriter.WriteAttributeString("session-variable-name", name);
                xmlWriter.WriteEndElement();
                xmlWriter.Close();
                using (HttpResponse httpResponse = SendRequest(httpRequest))
                {
                    if (httpResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(httpResponse);
                    }
                    XmlReader stdReader = XmlUtil.GetStdReader(httpResponse.GetResponseStream());
                    if (!stdReader.ReadToFollowing("session-variable", "http://obnevio.com/namespaces/cr/"))
                    {
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                    }
                    return FromXml(stdReader).Value;
                }
            }
        }

        public IEnumerable<SessionVariable> GetAllVariables()
        {
            if (!IsAuthenticated)
            {
                throw new NoConnectionException();
            }
            List<SessionVariable> list = new List<SessionVariable>(8);
            using (HttpRequest request = CreateRequest(new HttpUrl("/+LF/sessionvariable?all=1")))
            {
                using (HttpResponse httpResponse = SendRequest(request))
                {
                    if (httpResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(httpResponse);
                    }
                    XmlReader stdReader = XmlUtil.GetStdReader(httpResponse.GetResponseStream());
                    if (!stdReader.ReadToFollowing("session-variables", "http://obnevio.com/namespaces/cr/"))
                    {
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                    }
                    // The wrapper element must exist. Each variable found after it is converted by
                    // FromXml, so one unsupported type code aborts the whole call.
                    while (stdReader.ReadToFollowing("session-variable", "http://obnevio.com/namespaces/cr/"))
                    {
                        list.Add(FromXml(stdReader));
                    }
                }
            }
            return list;
        }

        public void UnsetVariable(string name)
        {
            if (!IsAuthenticated)
            {
                throw new NoConnectionException();
            }
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Name cannot be null or empty.", "name");
            }
            using (HttpRequest httpRequest = CreateRequest(new HttpUrl("/+LF/sessionvariable")))
            {
                httpRequest.Method = "DELETE";
                httpRequest.ContentType = "application/xml; charset=\"utf-8\"";
                XmlWriter xmlWriter = XmlWriter.Create(httpRequest.GetRequestStream());
                xmlWriter.WriteStartElement("LF", "session-variable", "http://obnevio.com/namespaces/cr/");
                xmlWriter.WriteAttributeString("session-variable-name", name);
                xmlWriter.WriteEndElement();
                xmlWriter.Close();
                using (HttpResponse httpResponse = SendRequest(httpRequest))
                {
                    if (httpResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(httpResponse);
                    }
                }
            }
        }

        public void UnsetAllVariables()
        {
            if (!IsAuthenticated)
            {
                throw new NoConnectionException();
            }
            // DELETE with all=1 and no body removes every variable of the session.
            using (HttpRequest httpRequest = CreateRequest(new HttpUrl("/+LF/sessionvariable?all=1")))
            {
                httpRequest.Method = "DELETE";
                using (HttpResponse httpResponse = SendRequest(httpRequest))
                {
                    if (httpResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(httpResponse);
                    }
                }
            }
        }

        internal void NoteActivity()
        {
            activityTickCount = (uint)Environment.TickCount;
        }

        public void Close()
        {
            // LogOut runs first, while the connection is still open, so its close request can be
            // sent.
            if (IsAuthenticated)
            {
                LogOut();
            }
            if (IsConnected && httpConnection != null)
            {
                // Locks the same object that PingServer and RefreshLocks lock, so the connection
                // is not closed in the middle of a timer request.
                lock (httpConnection)
                {
                    httpConnection.Close();
                    httpConnection = null;
                    repository = null;
                    IsConnected = false;
                }
            }
            IsConnected = false;
        }

        /// <summary>
        /// Called from the ping timer. It sends OPTIONS "Ping" with a 2-second timeout on a
        /// separate HttpConnection built from the session's own. A 200 response refreshes the
        /// activity time. A 401 with SessionGone tears the session down, and any other 401 starts a
        /// silent re-login.
        /// </summary>
        private void PingServer()
        {
            if (httpConnection == null)
            {
                return;
            }
            lock (httpConnection)
            {
                // Checked inside the lock because LogOut or Close may have run between the timer's
                // snapshot and now.
                if (!IsAuthenticated)
                {
                    return;
                }
                try
                {
                    using (HttpConnection httpConnection = new HttpConnection(this.httpConnection))
                    {
                        using (HttpRequest httpRequest = httpConnection.CreateRequest(new HttpUrl("/").ToUrl()))
                        {
                            httpRequest.Method = "OPTIONS";
                            httpRequest.Headers.Add("X-LF-Session", "Ping");
                            httpRequest.Headers.Add("Cookie", "sesstoken=" + SessionToken);
                            // The Host header carries the repository's IDN name rather than the
                            // connection's server name.
                            httpRequest.Host = repository.GetIdnName();
                            httpRequest.ReadWriteTimeout = new TimeSpan(0, 0, 2);
                            using (HttpResponse httpResponse = httpRequest.SendRequest())
                            {
                                if (httpResponse.StatusCode == HttpStatusCode.OK)
                                {
                                    NoteActivity();
                                    return;
                                }
                                if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    if (httpResponse.Headers.ContainsKey("X-LF-ErrorCode") && ProtocolUtil.DecodeErrorCode(httpResponse.Headers["X-LF-ErrorCode"]) == ErrorCodes.SessionGone)
                                    {
                                        // The server no longer knows this session, so the local
                                        // state is cleared and the connection is closed. The code
                                        // after the lock then removes the session from the
                                        // registry.
                                        authenticated = false;
                                        this.httpConnection.Close();
                                        this.httpConnection = null;
                                        IsConnected = false;
                                        repository = null;
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // Logs in again with the stored credentials and the
                                            // same connection. Failures are swallowed and the next
                                            // timer tick tries again.
                                            SendLogInRequest(repository.GetIdnName(), credentials);
                                            NoteActivity();
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            // Reached only when this.httpConnection is null, either because it was cleared above
            // or because it was already gone. The session then leaves the registry and drops its
            // pending work.
            if (this.httpConnection != null)
            {
                return;
            }
            lock (allSessions)
            {
                allSessions.Remove(this);
            }
            Discard();
        }

        private void ConnectToServer(RepositoryRegistration repository)
        {
            if (!IsSecure)
            {
                IsSecure = repository.UseTls;
            }
            // The TLS port is used when IsSecure is set. For example, UseTls true with SecurePort
            // 443 connects to port 443 over TLS.
            httpConnection = new HttpConnection(repository.ServerName, IsSecure ? repository.SecurePort : repository.Port);
            httpConnection.IsSecure = IsSecure;
            if (ApplicationName != null)
            {
                httpConnection.UserAgent = ApplicationName;
            }
            this.repository = repository;
            using (HttpRequest httpRequest = httpConnection.CreateRequest(new HttpUrl("/").ToUrl()))
            {
                httpRequest.Method = "OPTIONS";
                httpRequest.Host = repository.GetIdnName();
                httpRequest.Headers.Add("X-LF-Session", "Init");
                using (HttpResponse httpResponse = httpRequest.SendRequest())
                {
                    if (httpResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(httpResponse);
                    }
                }
                // Set only when the server answered 200; a non-200 status throws first and leaves
                // IsConnected false.
                IsConnected = true;
            }
        }

        private void LoginToServer(RepositoryRegistration repository, HttpCredential credentials)
        {
            // Reuses the connection made by Connect when there is one; otherwise it opens one the
            // same way ConnectToServer does.
            if (httpConnection == null)
            {
                if (!IsSecure)
                {
                    IsSecure = repository.UseTls;
                }
                httpConnection = new HttpConnection(repository.ServerName, IsSecure ? repository.SecurePort : repository.Port);
                httpConnection.IsSecure = IsSecure;
                if (ApplicationName != null)
                {
                    httpConnection.UserAgent = ApplicationName;
                }
                this.repository = repository;
            }
            if (sessionLocale == null)
            {
                // Created before the login request, so SendLogInRequest can send the locale and
                // time zone headers.
                sessionLocale = new SessionLocale(this, true);
            }
            // If this throws, none of the flags below are set, and the session stays logged out
            // and out of the registry.
            SendLogInRequest(repository.GetIdnName(), credentials);
            NeedLogout = true;
            KeepAlive = true;
            authenticated = true;
            NoteActivity();
            lock (allSessions)
            {
                allSessions.Add(this);
            }
            if (LogInEvent != null)
            {
                // userName here is the name the server reported in the session info, not the one
                // the caller supplied.
                LogInEvent(this, new LogInEventArgs(userName, repository.Name, repository.ServerName));
            }
        }

        private void RefreshSession()
        {
            using (HttpRequest request = CreateRequest(new HttpUrl("/+LF/sess/cur")))
            {
                using (HttpResponse httpResponse = SendRequest(request))
                {
                    if (httpResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(httpResponse);
                    }
                    XmlReader stdReader = XmlUtil.GetStdReader(httpResponse.GetResponseStream());
                    ParseSessionInfo(stdReader);
                    stdReader.Close();
                }
            }
        }

        internal void AddPendingObject(ObnevioObject obj)
        {
            pendingObjects.Add(obj);
        }

        internal void RemovePendingObject(ObnevioObject obj)
        {
            pendingObjects.Remove(obj);
        }

        internal HttpRequest CreateRequest(HttpUrl requestUri)
        {
            if (!IsAuthenticated)
            {
                throw new NoConnectionException();
            }
            // Every request carries the session token as a cookie. It also refreshes the activity
            // time, which delays the next idle ping.
            HttpRequest httpRequest = httpConnection.CreateRequest(requestUri.ToUrl());
            httpRequest.Headers.Add("Cookie", "sesstoken=" + SessionToken);
            if (IsCommunicationCompressed)
            {
                httpRequest.Headers.Add("Accept-Encoding", "deflate");
            }
            // If setting Host throws, the finally clause closes the new request, so an exception
            // never leaves an open request behind.
            bool hostSet = false;
            try
            {
                if (!IsFromCD)
                {
                    httpRequest.Host = repository.GetIdnName();
                }
                else
                {
                    httpRequest.Host = "localhost";
                }
                hostSet = true;
            }
            finally
            {
                if (!hostSet)
                {
                    httpRequest.Close();
                }
            }
            NoteActivity();
            return httpRequest;
        }

        /// <summary>
        /// Callers must dispose the returned response. On a 401 carrying BadCredentials, the
        /// session logs out, logs in again with the same credentials and resends the request once
        /// with the new token.
        /// </summary>
        internal HttpResponse SendRequest(HttpRequest request)
        {
            HttpResponse httpResponse = request.SendRequest();
            if (IsAuthenticated && httpResponse.StatusCode == HttpStatusCode.Unauthorized)
            {
                uint errorCode = ProtocolUtil.DecodeErrorCode(httpResponse.GetResponseHeader("X-LF-ErrorCode"));
                if (errorCode == ErrorCodes.BadCredentials)
                {
                    // The re-login goes through LogOut, so pending objects are dropped and owned
                    // entry locks are released before the request is resent.
                    LogOut();
                    LoginToServer(repository, credentials);
                    // The resent request carries the new session's token.
                    request.Headers["Cookie"] = "sesstoken=" + SessionToken;
                    return request.SendRequest();
                }
                return httpResponse;
            }
            return httpResponse;
        }

        /// <summary>
        /// Called from the lock timer. Each lock whose Refresh returns false is removed. An
        /// exception stops the pass, and the locks left unvisited are tried again at the next tick.
        /// </summary>
        private void RefreshLocks()
        {
            if (httpConnection == null)
            {
                return;
            }
            lock (httpConnection)
            {
                using (HttpConnection httpConnection = new HttpConnection(this.httpConnection))
                {
                    lock (entryLocks)
                    {
                        // The index advances only when the lock is kept, because RemoveAt shifts
                        // the next lock into position i.
                        for (int i = 0; i < entryLocks.Count;)
                        {
                            try
                            {
                                if (!entryLocks[i].Refresh())
                                {
                                    entryLocks.RemoveAt(i);
                                }
                                else
                                {
                                    i++;
                                }
                            }
                            catch
                            {
                                break;
                            }
                        }
                    }
                }
                NoteActivity();
            }
        }

        private void SendLogInRequest(string idnRepName, HttpCredential credentials)
        {
            // Uses httpConnection directly instead of CreateRequest, because the session is not
            // yet authenticated and has no token.
            using (HttpRequest httpRequest = httpConnection.CreateRequest(new HttpUrl("/+LF/sess/cur").ToUrl()))
            {
                httpRequest.Host = idnRepName;
                httpRequest.Credentials = credentials;
                if (hostId == null)
                {
                    hostId = GetHostId();
                }
                if (hostId != null)
                {
                    httpRequest.Headers.Add("X-LF-HostID", hostId);
                }
                if (hostName != null)
                {
                    if (fromCD)
                    {
                        httpRequest.Headers.Add("X-LF-Hostname", "localhost");
                    }
                    else
                    {
                        httpRequest.Headers.Add("X-LF-Hostname", hostName);
                    }
                }
                // Tells the server which report and list protocol versions this client accepts.
                httpRequest.Headers.Add("X-LF-Protocol", "report=3,2,1;lst=6,5,4,3,2,1");
                if (IsCommunicationCompressed)
                {
                    httpRequest.Headers.Add("Accept-Encoding", "deflate");
                }
                httpRequest.Headers.Add("X-LF-UseDefault", "0");
                if (CanShareLicense)
                {
                    // Sharing and read-only combine into one header value: "shared",
                    // "shared,read-only" or "read-only". Nothing is sent when neither is set.
                    httpRequest.Headers.Add("X-LF-Session", IsReadOnly ? "shared,read-only" : "shared");
                }
                else if (IsReadOnly)
                {
                    httpRequest.Headers.Add("X-LF-Session", "read-only");
                }
                httpRequest.Headers.Add("X-LF-Supports", "multipart-briefcases,multipart-edocs,ldap-trustees");
                if (sessionLocale != null)
                {
                    httpRequest.Headers.Add("X-LF-LocaleName", sessionLocale.ObnevioLocale.BaseName);
                    httpRequest.Headers.Add("X-LF-TimeZone", sessionLocale.ObnevioTimeZone.Id);
                }
                // A 20-second read and write timeout bounds the wait for the login response.
                httpRequest.ReadWriteTimeout = new TimeSpan(0, 0, 20);
                using (HttpResponse httpResponse = httpRequest.SendRequest())
                {
                    IsConnected = true;
                    if (httpResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(httpResponse);
                    }
                    // The server certificate is kept only for TLS sessions.
                    if (secure && httpRequest.CertificateInfo != null)
                    {
                        httpServerCert = new CertificateInfo(httpRequest.CertificateInfo);
                    }
                    // The feature list is replaced rather than extended, so a re-login drops
                    // features the server no longer reports.
                    supportedFeature.Clear();
                    string responseHeader = httpResponse.GetResponseHeader("X-LF-Supports");
                    if (responseHeader != null)
                    {
                        supportedFeature.AddRange(responseHeader.Split(','));
                    }
                    string cookie = null;
                    if (httpResponse.Headers.ContainsKey("Set-Cookie"))
                    {
                        cookie = httpResponse.Headers["Set-Cookie"];
                    }
                    else if (httpRequest.Headers.ContainsKey("Cookie"))
                    {
                        cookie = (string)httpRequest.Headers["Cookie"];
                    }
                    if (cookie != null)
                    {
                        // Example: "sesstoken=abc123; path=/" gives a start after the 10-character
                        // "sesstoken=" prefix and an end at ';', so the token is "abc123". Without
                        // a ';', the token runs to the end of the string.
                        int tokenStart = cookie.IndexOf("sesstoken=", StringComparison.Ordinal);
                        if (tokenStart != -1)
                        {
                            tokenStart += 10;
                            int tokenEnd = cookie.IndexOf(';', tokenStart);
                            if (tokenEnd != -1)
                            {
                                SessionToken = cookie.Substring(tokenStart, tokenEnd - tokenStart);
                            }
                            else
                            {
                                SessionToken = cookie.Substring(tokenStart);
                            }
                        }
                    }
                    XmlReader stdReader = XmlUtil.GetStdReader(httpResponse.GetResponseStream());
                    ParseSessionInfo(stdReader);
                    stdReader.Close();
                }
            }
        }

        /// <summary>
        /// Reads a sess element and updates the session fields from its children. Children it does
        /// not know, in any namespace, are skipped. A groups element replaces groupIdents even when
        /// it contains no trustees.
        /// </summary>
        private void ParseSessionInfo(XmlReader reader)
        {
            List<SecurityIdentifier> list = null;
            // Atomizes the namespace in the reader's name table. Names the reader returns then
            // share that string instance, so ReferenceEquals can compare them.
            object namespaceURI = reader.NameTable.Add("http://obnevio.com/namespaces/cr/");
            reader.Read();
            reader.ReadStartElement("sess", "http://obnevio.com/namespaces/cr/");
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.Element && object.ReferenceEquals(reader.NamespaceURI, namespaceURI))
                {
                    if (reader.LocalName == "sessid")
                    {
                        // Steps onto the text node so ReadContentAsInt can read it; a non-integer
                        // value throws.
                        reader.Read();
                        sessionId = reader.ReadContentAsInt();
                    }
                    else if (reader.LocalName == "osusername")
                    {
                        OSUserName = (reader.ReadString() ?? "");
                    }
                    else if (reader.LocalName == "username")
                    {
                        userName = (reader.ReadString() ?? "");
                    }
                    else if (reader.LocalName == "hostname")
                    {
                        HostName = reader.ReadString();
                    }
                    else if (reader.LocalName == "rawhostname")
                    {
                        RawHostName = reader.ReadString();
                    }
                    else if (reader.LocalName == "readonly")
                    {
                        readOnly = (reader.ReadString() == "T");
                    }
                    else if (reader.LocalName == "sid")
                    {
                        userIdent = new SecurityIdentifier(reader.ReadString());
                    }
                    else if (reader.LocalName == "priv")
                    {
                        privileges = (Privileges)XmlUtil.ToUInt32(reader.ReadString());
                    }
                    else if (reader.LocalName == "uif")
                    {
                        featureRights = (FeatureRights)XmlUtil.ToUInt32(reader.ReadString());
                    }
                    else if (reader.LocalName == "auditmask")
                    {
                        uint auditMask = XmlUtil.ToUInt32(reader.ReadString());
                        // Even bits hold success flags and odd bits hold failure flags, each moved
                        // down to even positions. For example, 0xE gives success 0x4 and failure
                        // 0x7 & 0x5 = 0x5.
                        SuccessAuditMask = (AuditClasses)(auditMask & 0x55555555);
                        FailureAuditMask = (AuditClasses)((auditMask >> 1) & 0x55555555);
                    }
                    else if (reader.LocalName == "logintime" && !reader.IsEmptyElement)
                    {
                        // Expects RFC 1123 text such as "…, dd MMM yyyy HH:mm:ss GMT". Unparseable
                        // text stores MinValue, which the local-time getters return unchanged.
                        // Empty elements fall through to the final branch and are skipped.
                        if (!DateTime.TryParseExact(reader.ReadString(), "r", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out logInTime))
                        {
                            logInTime = DateTime.MinValue;
                        }
                    }
                    else if (reader.LocalName == "lastlogon" && !reader.IsEmptyElement)
                    {
                        if (!DateTime.TryParseExact(reader.ReadString(), "r", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out lastLogIn))
                        {
                            lastLogIn = DateTime.MinValue;
                        }
                    }
                    else if (reader.LocalName == "lastlogout" && !reader.IsEmptyElement)
                    {
                        if (!DateTime.TryParseExact(reader.ReadString(), "r", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out lastLogOut))
                        {
                            lastLogOut = DateTime.MinValue;
                        }
                    }
                    else if (reader.LocalName == "passwdexp")
                    {
                        passwordExpired = (reader.ReadString() == "1");
                    }
                    else if (reader.LocalName == "passwdexpwarn")
                    {
                        reader.Read();
                        passwordExpireDays = reader.ReadContentAsInt();
                    }
                    else if (reader.LocalName == "groups")
                    {
                        list = new List<SecurityIdentifier>();
                        if (reader.ReadToDescendant("trustee", "http://obnevio.com/namespaces/cr/"))
                        {
                            do
                            {
                                // Only the sid attribute of each trustee is read. A trustee
                                // without one adds nothing.
                                while (reader.MoveToNextAttribute())
                                {
                                    if (reader.LocalName == "sid")
                                    {
                                        list.Add(new SecurityIdentifier(reader.Value));
                                        break;
                                    }
                                }
                            }
                            while (reader.ReadToNextSibling("trustee", "http://obnevio.com/namespaces/cr/"));
                        }
                    }
                    else
                    {
                        // Skip already moves past the element, so continue avoids the Read below,
                        // which would skip a sibling.
                        reader.Skip();
                        continue;
                    }
                }
                else if (reader.NodeType == XmlNodeType.Element)
                {
                    reader.Skip();
                    continue;
                }
                else if (reader.NodeType == XmlNodeType.EndElement && object.ReferenceEquals(reader.NamespaceURI, namespaceURI) && reader.LocalName == "sess")
                {
                    break;
                }
                reader.Read();
            }
            if (list != null)
            {
                groupIdents = new SecurityIdentifierCollection(list);
            }
        }

        /// <summary>
        /// Matches the exact runtime type. Float, double and decimal all map to "N", which
        /// XmlDataToVarValue reads back as decimal, so a double set here is returned as a decimal.
        /// </summary>
        private static string VarTypeToLetter(object value)
        {
            Type type = value.GetType();
            if (type == typeof(string))
            {
                return "S";
            }
            if (type == typeof(int))
            {
                return "I";
            }
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
            {
                return "N";
            }
            if (type == typeof(long))
            {
                return "L";
            }
            if (type == typeof(DateTime))
            {
                return "A";
            }
            if (type == typeof(TimeOfDay))
            {
                return "T";
            }
            throw new NotSupportedException();
        }

        private static string VariableValueToString(object value)
        {
            Type type = value.GetType();
            if (type == typeof(string))
            {
                return XmlUtil.EscapeXML((string)value);
            }
            if (type == typeof(int))
            {
                return ((int)value).ToString("g", CultureInfo.InvariantCulture);
            }
            if (type == typeof(long))
            {
                return ((long)value).ToString("g", CultureInfo.InvariantCulture);
            }
            if (type == typeof(float))
            {
                return ((float)value).ToString("g", CultureInfo.InvariantCulture);
            }
            if (type == typeof(double))
            {
                // "g18" writes up to 18 significant digits, so the value survives conversion to
                // text without losing precision.
                return ((double)value).ToString("g18", CultureInfo.InvariantCulture);
            }
            if (type == typeof(decimal))
            {
                return ((decimal)value).ToString("g", CultureInfo.InvariantCulture);
            }
            if (type == typeof(DateTime))
            {
                // Writes the RFC 1123 pattern, ending in "GMT", which XmlDataToVarValue parses
                // back.
                return ((DateTime)value).ToString("r", CultureInfo.InvariantCulture);
            }
            if (type == typeof(TimeOfDay))
            {
                return ((TimeOfDay)value).ToString();
            }
            throw new NotSupportedException();
        }

        private static object XmlDataToVarValue(string type, string value)
        {
            if (type == "S")
            {
                return XmlUtil.UnEscapeXML(value);
            }
            if (type == "I")
            {
                return XmlConvert.ToInt32(value);
            }
            if (type == "N")
            {
                return XmlConvert.ToDecimal(value);
            }
            if (type == "L")
            {
                return XmlConvert.ToInt64(value);
            }
            // Both "A" and "D" are read as dates. Text without the "GMT" suffix gets it appended,
            // so parsing treats the value as UTC and AdjustToUniversal keeps it there.
            if (type == "A" || type == "D")
            {
                if (!value.EndsWith("GMT", StringComparison.Ordinal))
                {
                    value += " GMT";
                }
                return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            }
            if (type == "T")
            {
                return TimeOfDay.FromDateTime(DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal));
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads the three attributes of the element the reader is on. An unknown type code makes
        /// XmlDataToVarValue throw NotSupportedException.
        /// </summary>
        private static SessionVariable FromXml(XmlReader reader)
        {
            string typeName = reader.GetAttribute("session-variable-type");
            string valueText = reader.GetAttribute("session-variable-value");
            string variableName = reader.GetAttribute("session-variable-name");
            object value = XmlDataToVarValue(typeName, valueText);
            return new SessionVariable
            {
                Name = variableName,
                Value = value
            };
        }

        /// <summary>
        /// Asks the server for the entry's persistent lock and returns its token only when this
        /// session's user owns it; otherwise it returns null.
        /// </summary>
        internal string GetPLockTokenForId(int entryId)
        {
            PersistentLock persistentLock = new PersistentLock(entryId, this);
            persistentLock.Refresh(false);
            if (persistentLock.Owner != UserIdentity)
            {
                return null;
            }
            return persistentLock.LockToken;
        }

        /// <summary>
        /// Returns the first lock with a matching entry id, or null when there is none.
        /// GetLockForPath does the same with an exact, case-sensitive path comparison.
        /// </summary>
        internal EntryLock GetLockForId(int entryId)
        {
            foreach (EntryLock entryLock in entryLocks)
            {
                if (entryLock.EntryId == entryId)
                {
                    return entryLock;
                }
            }
            return null;
        }

        internal EntryLock GetLockForPath(string entryPath)
        {
            foreach (EntryLock entryLock in entryLocks)
            {
                if (entryLock.Path == entryPath)
                {
                    return entryLock;
                }
            }
            return null;
        }

        internal void AddEntryLock(EntryLock el)
        {
            lock (entryLocks)
            {
                entryLocks.Add(el);
            }
        }

        internal void RemoveEntryLock(int entryId)
        {
            lock (entryLocks)
            {
                // Removes every lock for the entry, duplicates included.
                entryLocks.RemoveAll((EntryLock rule) => rule.EntryId == entryId);
            }
        }

        /// <summary>
        /// Maps saved feature bits to feature names. For example, 0x13 adds multipart-briefcases,
        /// multipart-edocs and encrypted-briefcases. The first three names are the ones
        /// SendLogInRequest advertises in X-LF-Supports.
        /// </summary>
        private void AddFeatures(int features)
        {
            if ((features & 1) != 0)
            {
                supportedFeature.Add("multipart-briefcases");
            }
            if ((features & 2) != 0)
            {
                supportedFeature.Add("multipart-edocs");
            }
            if ((features & 4) != 0)
            {
                supportedFeature.Add("ldap-trustees");
            }
            if ((features & 8) != 0)
            {
                supportedFeature.Add("x-rownum");
            }
            if ((features & 0x10) != 0)
            {
                supportedFeature.Add("encrypted-briefcases");
            }
            if ((features & 0x20) != 0)
            {
                supportedFeature.Add("multipart-imported-briefcases");
            }
            if ((features & 0x40) != 0)
            {
                supportedFeature.Add("recbinlst-64bitint");
            }
            if ((features & 0x80) != 0)
            {
                supportedFeature.Add("multi-column-sort");
            }
            if ((features & 0x100) != 0)
            {
                supportedFeature.Add("x-search-rownum");
            }
        }

        void IDisposable.Dispose()
        {
            Close();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.DirectoryServices;
using System.Globalization;
using System.Management;
using System.Security;
using System.Security.Principal;
using System.Xml;

namespace Obnevio.RepositoryAccess.Admin
{
  /// <summary>
  /// Provides access to the Obnevio Server's administrative functions.
  /// </summary>
  /// <remarks>
  /// <para>The methods that perform the administrative functions ultimately rely on
  /// Windows Management Instrumentation (WMI). The user will need local administrative
  /// rights on the target server to get or set any property on this class or to call
  /// any methods. There may be other requirements as per the documentation of a
  /// particular method.</para>
  /// </remarks>
  [SecurityCritical]
  public sealed class ServerManagement
  {
    /// <summary>
    /// The scope is created lazily by ConnectScope and replaced whenever it is found disconnected,
    /// so no method may assume it is non-null before calling ConnectScope.
    /// </summary>
    [NonSerialized]
    private ManagementScope scope;
    /// <summary>
    /// The cached settings below are edited locally and only reach the server when Save is called;
    /// until then the server keeps its old values.
    /// </summary>
    private int port;
    private int notificationsPort;
    private int lfapiPort;
    private string defaultRepository;
    private bool flexibleLicensing;
    private Server server;
    /// <summary>
    /// This default and the empty access-log strings apply only until the constructor overwrites
    /// them from the Server.
    /// </summary>
    private int securePort = 443;
    private string accessLogPath = "";
    private string accessLogFormat = "";

    /// <summary>
    /// Initialize a newly created ServerManagement to proxy the Server specified.
    /// </summary>
    /// <param name="server">A Server object for the Server to be administered.</param>
    [SecurityCritical]
    public ServerManagement(Server server)
    {
      // Fetch the Server's property values if they have not been retrieved yet.
      if (!server.IsComplete)
        server.Refresh();

      // Copy the initial values from the Server.
      Name = server.Name;
      // Each value is copied once, so later changes on the server are not seen here, and Save
      // writes these copies back over them.
      this.port = server.Port;
      this.securePort = server.SecurePort;
      this.notificationsPort = server.NotificationsPort;
      this.lfapiPort = server.LfapiPort;
      this.defaultRepository = server.DefaultRepository;
      this.accessLogFormat = server.AccessLogFormat;
      this.accessLogPath = server.AccessLogPath;
      this.flexibleLicensing = server.FlexibleLicensing;

      // Save a reference to the server for on-demand access.
      this.server = server;
    }

    /// <summary>
    /// Creates a new instance of the ServerManagement class.
    /// </summary>
    /// <param name="serverName">The name of the local machine or remote Obnevio
    /// Server on which this object proxies.</param>
    [SecurityCritical]
    public ServerManagement(string serverName)
      : this(new Server(serverName))
    {
    }

    /// <summary>
    /// Name of the Obnevio Server instance that is administered by this object.
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    /// The port to be used to listen for new Obnevio Server Client sessions.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">The port number is out of the
    /// reach (not between 0 and 65535).</exception>
    public int Port
    {
      get
      {
        return port;
      }
      set
      {
        // Port 0 is accepted; the range matches the 16-bit TCP port space.
        if (value < 0 || value > 65535)
          throw new ArgumentOutOfRangeException("value");

        port = value;
      }
    }

    /// <summary>
    /// The port to be used to listen for new Obnevio Server Client Secure sessions.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">The port number is out of the
    /// reach (not between 0 and 65535).</exception>
    public int SecurePort
    {
      get
      {
        return securePort;
      }
      set
      {
        if (value < 0 || value > 65535)
          throw new ArgumentOutOfRangeException("value");

        securePort = value;
      }
    }

    /// <summary>
    /// The port used by the Obnevio Server's notification subsystem.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">The port number is out of the
    /// reach (not between 0 and 65535).</exception>
    public int NotificationsPort
    {
      get
      {
        return notificationsPort;
      }
      set
      {
        if (value < 0 ||value > 65535)
          throw new ArgumentOutOfRangeException("value");

        notificationsPort = value;
      }
    }

    /// <summary>
    /// The repository name that is opened by default when a client connects.
    /// </summary>
    /// <exception cref="ArgumentNullException">The repository name cannot be set to
    /// null.</exception>
    public string DefaultRepository
    {
      get
      {
        return defaultRepository;
      }
      set
      {
        // Null is rejected because Save writes this value straight into the WMI instance, while an
        // empty string is allowed.
        if (value == null)
          throw new ArgumentNullException("value");

        defaultRepository = value;
      }
    }

    /// <summary>
    /// For backward compatibility 8.0x products, this is the port on which the Obnevio Server's LFAPI subsystem listens on.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">The port number is out of the
    /// reach (not between 0 and 65535).</exception>
    public int LfapiPort
    {
      get { return lfapiPort; }
      set
      {
        if (value < 0 || value > 65535)
          throw new ArgumentOutOfRangeException("value");

        lfapiPort = value;
      }
    }

    /// <summary>
    /// Access Log file's path on the computer that the Obnevio Server is running.
    /// </summary>
    public string AccessLogPath
    {
      get { return accessLogPath; }
      set
      {
        if (value == null)
          throw new ArgumentNullException("value");

        accessLogPath = value;
      }
    }

    /// <summary>
    /// Access Log format string.
    /// </summary>
    /// <remarks>
    /// <para>For more information about the Access Log and the Access Log Format
    /// string, search for "Access Log" in Obnevio Server documentation.</para>
    /// </remarks>
    public string AccessLogFormat
    {
      get { return accessLogFormat; }
      set
      {
        if (value == null)
          throw new ArgumentNullException("value");

        accessLogFormat = value;
      }
    }

    /// <summary>
    /// Flexible Licensing option of the Obnevio Server.
    /// </summary>
    public bool FlexibleLicensing
    {
      get { return flexibleLicensing; }
      set { flexibleLicensing = value; }
    }

    /// <summary>
    /// Determines whether or not the current user has administrative rights to perform server administration on the computer that the Obnevio Server is running.
    /// </summary>
    [SecurityCritical]
    public bool CheckHasAdministratorAccess()
    {
      // The probe reads a session through WMI: a completed query means access, and a WMI failure
      // means no access.
      try
      {
        ConnectScope();

        WqlObjectQuery query = new WqlObjectQuery(
            "SELECT SID FROM Lfcr_Session WHERE SessionID = 0");
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
        {
          // Options favour a quick round trip, because the rows themselves are never read.
          searcher.Options = new EnumerationOptions()
          {
            ReturnImmediately = true,
            DirectRead = true,
            EnumerateDeep = true,
          };
          // The collection is released at once; the call only proves that the query was allowed.
          searcher.Get().Dispose();  // dispose the collection immediately
          return true;
        }
      }
      catch (ManagementException)
      {
        return false;
      }
      catch (ObnevioRepositoryException exception)
      {
        // 9013 is the code ConnectToWmiScope raises on UnauthorizedAccessException, so a denied
        // connection counts as "no access", while any other repository error propagates.
        if (exception.ErrorCode == ErrorCodes.AccessDenied)
        {
          return false;
        }
        else
        {
          throw;
        }
      }
    }

    /// <summary>
    /// Creates a new Repository on the computer that the Obnevio Server is running.
    /// </summary>
    /// <param name="repositoryName">Name of the Repository to create.</param>
    /// <param name="dbmsType">Database Management System type for Repository's dtabase  connection.</param>
    /// <param name="dataSource">Data source for SQL server, or TNS name for Oracle.</param>
    /// <param name="sqlDatabaseName">Name of the database to create, ignored for Oracle.  If createDatabase is false, then attach to existing database.</param>
    /// <param name="sqlUserId">Username to be used on logon to the database, ignored for Oracle.  If the userId is blank, we assume windows NT authentication to be used.</param>
    /// <param name="sqlPassword">Password to be used on logon to the database, ignored for Oracle.  If the password is blank, we assume windows NT authentication to be used.</param>
    /// <param name="repositoryPath">Directory on disk to store the repository binary and CSR file, default to "Drive:\LFServer\Repository".</param>
    /// <param name="oracleDriver">the ODBC driver to talk to Oracle database.</param>
    /// <param name="searchUrl">The URL or IP address for Obnevio to connect to. Must include port number!</param>
    /// <param name="searchPort">Interal search service communication port.</param>
    /// <param name="searchDir">The directory that the Search Folder will use.</param>
    /// <param name="volumeName">The name of the volume.</param>
    /// <param name="volumePath">The path of the volume.</param>
    /// <param name="createDatabase">True to create the database that is specified, false to specify existing database.</param>
    [SecurityCritical]
    public void CreateRepository(
      string repositoryName,
      SqlDbmsType dbmsType,
      string dataSource,
      string sqlDatabaseName,
      string sqlUserId,
      string sqlPassword,
      string repositoryPath,
      string oracleDriver,
      string searchUrl,
      int searchPort,
      string searchDir,
      string volumeName,
      string volumePath,
      bool createDatabase)
    {
      // SearchLanguage is set to an empty string so the catalog-language parameter, when the
      // server expects one, is sent empty.
      this.CreateRepository(
        new RepositoryProperties()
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
          VolumePath = volumePath,
        });
    }

    /// <summary>
    /// Creates a new Repository on the computer that the Obnevio Server is running.
    /// </summary>
    /// <param name="data">
    /// Stores information about a Obnevio repository.
    /// </param>
    [SecurityCritical]
    public void CreateRepository(RepositoryProperties data)
    {
      if (data == null)
        throw new ArgumentNullException("data");

      // Check the parameters.
      if (string.IsNullOrEmpty(data.Name))
        throw new ArgumentException("Repository name cannot be null or empty.");
      // A search port below 1 is rejected before any WMI connection is made; there is no upper
      // bound check here.
      if (data.SearchPort < 1)
        throw new ArgumentOutOfRangeException("searchPort");

      ConnectScope();

      ManagementPath managementPath = new ManagementPath("Lfcr_Repository");
      using (ManagementClass managementClass = new ManagementClass(scope, managementPath, null))
      {
        try
        {
          // Invoke the method with parameters.
          string methodName;
          // Servers with a version number below 830 do not expose the catalog-language variant, so
          // the parameter set is taken from "Create" for them.
          if (this.server.VersionNumber < 830)
            methodName = "Create";
          else
            methodName = "CreateWithCatalogLang";

          using (ManagementBaseObject methodParams = managementClass.GetMethodParameters(methodName))
          {
            // Prepare the collection of parameters for the Create method.
            foreach (PropertyData pd in methodParams.Properties)
            {
              // Only parameters the server's method signature actually declares are filled; names
              // it lacks are skipped, and unknown parameters keep their defaults.
              switch (pd.Name)
              {
                case "repName":
                  pd.Value = data.Name;
                  break;
                case "dbName":
                  // Null optional strings are sent as empty strings, so WMI receives a value for
                  // every declared string parameter.
                  pd.Value = data.DatabaseName ?? "";
                  break;
                case "dbms":
                  pd.Value = LFUtil.DBMSToString(data.Dbms);
                  break;
                case "dsName":
                  pd.Value = data.DatabaseServer ?? "";
                  break;
                case "repPath":
                  pd.Value = data.RepositoryDirectory ?? "";
                  break;
                case "volPath":
                  pd.Value = data.VolumePath ?? "";
                  break;
                case "volName":
                  pd.Value = data.VolumeName ?? "";
                  break;
                case "oraDriver":
                  pd.Value = data.OracleDriver ?? "";
                  break;
                case "oraName":
                  // The SQL user name and password are passed in the parameters named for Oracle;
                  // the same slots carry both kinds of credentials.
                  pd.Value = data.SqlUserId ?? "";
                  break;
                case "oraPass":
                  pd.Value = data.SqlPassword ?? "";
                  break;
                case "searchURL":
                  pd.Value = data.SearchUrl ?? "";
                  break;
                case "searchPort":
                  pd.Value = data.SearchPort;
                  break;
                case "searchDir":
                  pd.Value = data.SearchDirectory ?? "";
                  break;
                case "createDb":
                  pd.Value = data.IsCreateDatabase;
                  break;
                case "searchLang":
                  pd.Value = data.SearchLanguage ?? "";
                  break;
              }
            }

            using (ManagementBaseObject result = managementClass.InvokeMethod(methodName, methodParams, null))
            {
            }
          }
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
          // A COM error is reported by its low 16 bits only, e.g. 0x80041002 becomes 0x1002
          // (4098).
          throw new ObnevioRepositoryException(ex.ErrorCode & 65535, ex);
        }
      }
    }

    /// <summary>
    /// Attaches to a preexisting Repository on machine on which the Obnevio Server runs.
    /// </summary>
    /// <param name="repositoryName">Name of the Repository to attach, repository on the computer the Obnevio Server is running at will be matched first, then all the distinct repository names in the database will be matched too.</param>
    /// <param name="dbmsType">Database Management System type for Repository's database connection.</param>
    /// <param name="dataSource">Data source for SQL server, or TNS name for Oracle.</param>
    /// <param name="sqlDatabaseName">Name of the database to attach, ignored for Oracle.</param>
    /// <param name="sqlUserId">Username to be used on logon to the database, ignored for Oracle.  If the userId is blank, we assume windows NT authentication to be used.</param>
    /// <param name="sqlPassword">Password to be used on logon to the database, ignored for Oracle.  If the password is blank, we assume windows NT authentication to be used.</param>
    /// <param name="repositoryPath">Directory on disk to store the repository binary and CSR file, default to "Drive:\LFServer\Repository".</param>
    /// <param name="oracleDriver">the ODBC or OLE DB driver to talk to Oracle database.</param>
    /// <param name="searchUrl">The URL or IP address for Obnevio to connect to. Must include port number!</param>
    /// <param name="searchPort">Interal search service communication port.</param>
    /// <param name="searchDir">The directory that the Search Folder will use.</param>
    [SecurityCritical]
    public void AttachRepository(
      string repositoryName,
      SqlDbmsType dbmsType,
      string dataSource,
      string sqlDatabaseName,
      string sqlUserId,
      string sqlPassword,
      string repositoryPath,
      string oracleDriver,
      string searchUrl,
      int searchPort,
      string searchDir)
    {
      // This overload has no volume or create-database settings, since attaching uses an existing
      // database.
      this.AttachRepository(new RepositoryProperties()
      {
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
      });
    }

    /// <summary>
    /// Attaches to a preexisting Repository on machine on which the Obnevio Server runs.
    /// </summary>
    /// <param name="data">Stores information about a Obnevio repository.</param>
    [SecurityCritical]
    public void AttachRepository(RepositoryProperties data)
    {
      if (data == null)
        throw new ArgumentNullException("data");

      if (string.IsNullOrEmpty(data.Name))
        throw new ArgumentException("Repository name cannot be null or empty.");

      if (data.SearchPort < 1)
        throw new ArgumentOutOfRangeException("searchPort");

      ConnectScope();

      ManagementPath managementPath = new ManagementPath("Lfcr_Repository");
      using (ManagementClass managementClass = new ManagementClass(scope, managementPath, null))
      {
        try
        {
          // Invoke the method with parameters.
          using (ManagementBaseObject methodParams = managementClass.GetMethodParameters("Attach"))
          {
            // Prepare the collection of parameters for the Attach method.
            foreach (PropertyData pd in methodParams.Properties)
            {
              // Attach has no createDb or volume parameters, so those properties of the data
              // object are ignored here.
              switch (pd.Name)
              {
                case "repName":
                  pd.Value = data.Name;
                  break;
                case "dbName":
                  pd.Value = data.DatabaseName ?? "";
                  break;
                case "dbms":
                  pd.Value = LFUtil.DBMSToString(data.Dbms);
                  break;
                case "dsName":
                  pd.Value = data.DatabaseServer ?? "";
                  break;
                case "repPath":
                  pd.Value = data.RepositoryDirectory ?? "";
                  break;
                case "oraDriver":
                  pd.Value = data.OracleDriver ?? "";
                  break;
                case "oraName":
                  pd.Value = data.SqlUserId ?? "";
                  break;
                case "oraPass":
                  pd.Value = data.SqlPassword ?? "";
                  break;
                case "searchURL":
                  pd.Value = data.SearchUrl ?? "";
                  break;
                case "searchPort":
                  pd.Value = data.SearchPort;
                  break;
                case "searchDir":
                  pd.Value = data.SearchDirectory ?? "";
                  break;
                case "searchLang":
                  pd.Value = data.SearchLanguage ?? "";
                  break;
              }
            }

            using (ManagementBaseObject result = managementClass.InvokeMethod("Attach", methodParams, null))
            {
            }
          }
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
          throw new ObnevioRepositoryException(ex.ErrorCode & 65535, ex);
        }
      }
    }

    /// <summary>
    /// Detaches from the given Repository but leaves the database and data structures in place.
    /// </summary>
    /// <param name="repositoryName">Name of the Repository to detach, repository on the computer the Obnevio Server is running at will be matched first, then all the distinct repository names in the database will be matched too.</param>
    /// <param name="options">Options for the detach.</param>
    /// <seealso cref="AttachRepository(RepositoryProperties)"/>
    [SecurityCritical]
    public void DetachRepository(string repositoryName, DetachRepositoryOptions options)
    {
      if (string.IsNullOrEmpty(repositoryName))
        throw new ArgumentException("Repository name cannot be null or empty.", "repositoryName");

      ConnectScope();

      ManagementPath managementPath = new ManagementPath("Lfcr_Repository");
      using (ManagementClass managementClass = new ManagementClass(scope, managementPath, null))
      {
        try
        {
          // Only the ForceUnmount flag is examined; any other option bits are ignored.
          bool forceUnmount = (options & DetachRepositoryOptions.ForceUnmount) != 0;

          // Invoke the method with parameters.
          using (ManagementBaseObject methodParams = managementClass.GetMethodParameters("Detach"))
          {
            // Prepare the collection of parameters for the Detach method.
            methodParams["repName"] = repositoryName;
            methodParams["forceUnmount"] = forceUnmount;

            // The result object is disposed at once; failures surface only as COMException.
            using (managementClass.InvokeMethod("Detach", methodParams, null))
            {
            }
          }
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
          throw new ObnevioRepositoryException(ex.ErrorCode & 65535, ex);
        }
      }
    }

    /// <summary>
    /// Deletes the repository and all its contents, including the database and all the entries of this repository.
    /// </summary>
    /// <param name="repositoryName">Name of the Repository to delete, repository on the computer the Obnevio Server is running at will be matched first, then all the distinct repository names in the database will be matched too.</param>
    /// <param name="options">Options for the deletion.</param>
    [SecurityCritical]
    public void DeleteRepository(string repositoryName, DeleteRepositoryOptions options)
    {
      // Check the parameters.
      if (string.IsNullOrEmpty(repositoryName))
        throw new ArgumentException("Repository name cannot be null or empty.", "repositoryName");

      ConnectScope();

      ManagementPath managementPath = new ManagementPath("Lfcr_Repository");
      using (ManagementClass managementClass = new ManagementClass(scope, managementPath, null))
      {
        try
        {
          // Only ForceUnmount is examined; without it the server decides how to handle a mounted
          // repository.
          bool forceUnmount = (options & DeleteRepositoryOptions.ForceUnmount) != 0;

          // Invoke the method with parameters.
          using (ManagementBaseObject methodParams = managementClass.GetMethodParameters("Delete"))
          {
            // Prepare the collection of parameters for the Delete method.
            methodParams["repName"] = repositoryName;
            methodParams["forceUnmount"] = forceUnmount;

            using (managementClass.InvokeMethod("Delete", methodParams, null))
            {
            }
          }
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
          throw new ObnevioRepositoryException(ex.ErrorCode & 65535, ex);
        }
      }
    }

    /// <summary>
    /// Mounts a repository that is currently unmounted and makes it available.
    /// </summary>
    /// <param name="repositoryName">Name of the Repository to mount, repository on the computer the Obnevio Server is running at will be matched first, then all the distinct repository names in the database will be matched too.</param>
    /// <seealso cref="UnmountRepository"/>
    [SecurityCritical]
    public void MountRepository(string repositoryName)
    {
      // Check the parameters.
      if (string.IsNullOrEmpty(repositoryName))
        throw new ArgumentException("Repository name cannot be null or empty.", "repositoryName");

      ConnectScope();

      ManagementPath managementPath = new ManagementPath("Lfcr_Repository");
      using (ManagementClass managementClass = new ManagementClass(scope, managementPath, null))
      {
        try
        {
          // Invoke the method with parameters.
          using (ManagementBaseObject methodParams = managementClass.GetMethodParameters("Mount"))
          {
            // Prepare the collection of parameters for the Mount method.
            methodParams["repName"] = repositoryName;

            // Mount takes no options, so only the repository name is sent.
            using (managementClass.InvokeMethod("Mount", methodParams, null))
            {
            }
          }
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
          throw new ObnevioRepositoryException(ex.ErrorCode & 65535, ex);
        }
      }
    }

    /// <summary>
    /// Unmounts a repository that is currently mounted to make it unavailable.
    /// </summary>
    /// <param name="repositoryName">Name of the Repository to unmount, repository on the computer the Obnevio Server is running at will be matched first, then all the distinct repository names in the database will be matched too.</param>
    /// <param name="options">The options to control unmount.</param>
    /// <seealso cref="MountRepository"/>
    [SecurityCritical]
    public void UnmountRepository(string repositoryName, UnmountRepositoryOptions options)
    {
      // Check the parameters.
      if (string.IsNullOrEmpty(repositoryName))
        throw new ArgumentException("Repository name cannot be null or empty.", "repositoryName");

      ConnectScope();

      ManagementPath managementPath = new ManagementPath("Lfcr_Repository");
      using (ManagementClass managementClass = new ManagementClass(scope, managementPath, null))
      {
        try
        {
          bool forceUnmount = (options & UnmountRepositoryOptions.ForceUnmount) != 0;

          // Invoke the method with parameters.
          using (ManagementBaseObject methodParams = managementClass.GetMethodParameters("Unmount"))
          {
            // Prepare the collection of parameters for the Unmount method.
            methodParams["repName"] = repositoryName;
            methodParams["forceUnmount"] = forceUnmount;
            using (managementClass.InvokeMethod("Unmount", methodParams, null))
            {
            }
          }
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
          throw new ObnevioRepositoryException(ex.ErrorCode & 65535, ex);
        }
      }
    }

    /// <summary>
    /// Gets information about a Obnevio session managed by the server.
    /// </summary>
    /// <param name="sessionId">The session number, listed in the Sessions list, of the desired session.</param>
    /// <returns>A SessionInfo object that has information about the requested session.</returns>
    /// <exception cref="ArgumentOutOfRangeException">The specified session ID is invalid.</exception>
    [SecurityCritical]
    public SessionInfo GetSessionInfo(int sessionId)
    {
      // Session IDs start at 1; zero and negative IDs are rejected before connecting.
      if (sessionId < 1)
        throw new ArgumentOutOfRangeException("sessionId");

      ConnectScope();
      try
      {
        // The key is formatted with the invariant culture so the object path never picks up
        // culture-specific digits or separators.
        ManagementPath managementPath = new ManagementPath("Lfcr_Session.SessionID=" + sessionId.ToString(CultureInfo.InvariantCulture));
        using (ManagementObject managementObject = new ManagementObject(scope, managementPath, null))
        {
          // The timestamps are parsed with a fixed "yyyy-MM-dd HH:mm:ss" pattern, so any other
          // format from the server throws a FormatException.
          SessionInfo si = new SessionInfo()
          {
            SessionId = (int)managementObject["SessionID"],
            UserIdentity = new SecurityIdentifier((string)managementObject["SID"]),
            RepositoryName = (string)managementObject["RepositoryName"],
            ApplicationName = (string)managementObject["UserAgent"],
            ClientHostName = (string)managementObject["ClientHost"],
            UserName = (string)managementObject["UserName"],
            logOnTime = XmlConvert.ToDateTime((string)managementObject["LoginTime"], "yyyy-MM-dd HH:mm:ss"),
            lastActivity = XmlConvert.ToDateTime((string)managementObject["LastActivityTime"], "yyyy-MM-dd HH:mm:ss"),
          };
          // SessionFlags is read as bit flags: bit 16 governs license sharing and bit 4 governs
          // the read-only state.
          int flags = (int)managementObject["SessionFlags"];
          si.CanShareLicense = (flags & 16) == 0;
          si.IsReadOnly = (flags & 4) == 0;
          return si;
        }
      }
      catch (System.Runtime.InteropServices.COMException ex)
      {
        throw new ObnevioRepositoryException(ex.ErrorCode & 65535, ex);
      }
    }

    /// <summary>
    /// Retrieves a wrapper around an enumerator over the collection of sessions.
    /// </summary>
    /// <returns>An enumerator over the collection of sessions.</returns>
    [SecurityCritical]
    public ServerSessionInfoReader EnumSessions()
    {
      ConnectScope();
      try
      {
        ManagementPath managementPath = new ManagementPath("Lfcr_Session");
        // The ManagementClass is not disposed here; it passes to the returned reader, which then
        // owns it.
        return new ServerSessionInfoReader(new ManagementClass(scope, managementPath, null));
      }
      catch (System.Runtime.InteropServices.COMException ex)
      {
        throw new ObnevioRepositoryException(ex.ErrorCode & 65535, ex);
      }
    }

    /// <summary>
    /// Terminates the specified Obnevio session.
    /// </summary>
    /// <param name="sessionId">The session number, listed in the Sessions list, of the desired session to terminate.</param>
    [SecurityCritical]
    public void TerminateSession(int sessionId)
    {
      if (sessionId < 1)
        throw new ArgumentOutOfRangeException("sessionId");

      ConnectScope();
      try
      {
        ManagementPath managementPath = new ManagementPath("Lfcr_Session.SessionID=" + sessionId.ToString(CultureInfo.InvariantCulture));
        using (ManagementObject managementObject = new ManagementObject(
            scope, managementPath, null))
        {
          // Terminate is invoked with no arguments; a missing session surfaces as a COMException.
          managementObject.InvokeMethod("Terminate", new Object[] { });
        }
      }
      catch (System.Runtime.InteropServices.COMException ex)
      {
        throw new ObnevioRepositoryException(ex.ErrorCode & 65535, ex);
      }
    }

    /// <summary>
    /// Save changes made to local server properties to the computer that the Obnevio Server is running.
    /// </summary>
    [SecurityCritical]
    public void Save()
    {
      this.SaveValuesToServer();
    }

    /// <summary>
    /// Retrieves a collection indicating which drive letters exist on the computer that the Obnevio Server is running.
    /// </summary>
    [SecurityCritical]
    public System.Collections.ObjectModel.ReadOnlyCollection<KeyValuePair<string, DriveType>> GetDriveLetters()
    {
      // This uses a fresh root\cimv2 connection instead of the cached scope, because the Win32
      // classes are queried directly.
      ManagementScope scope = ConnectToWmiScope(this.Name);
      List<KeyValuePair<string, DriveType>> dict
          = new List<KeyValuePair<string, DriveType>>();

      try
      {
        WqlObjectQuery query = new WqlObjectQuery(
            "Select Name, DriveType from Win32_LogicalDisk");
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
        {
          DriveType type;
          string name;
          int typeBit;

          // Drive letters are returned in the order WMI returns them.
          foreach (var letter in searcher.Get())
          {
            type = DriveType.Unknown;
            name = (string)letter["Name"];
            // Win32_LogicalDisk DriveType is an unsigned integer, so it is unboxed as uint before
            // it is narrowed to int.
            typeBit = (int)(uint)letter["DriveType"];
            // Codes 0 and 1 stay Unknown; code n from 2 upward maps to the flag 1 << (n - 2), e.g.
            // code 3 becomes 2.
            if (typeBit > 1)
              type = (DriveType)(1 << (typeBit - 2));
            // Entries without a name are dropped.
            if (!string.IsNullOrEmpty(name))
              dict.Add(new KeyValuePair<string, DriveType>(name, type));
          }
        }
      }
      catch (System.Runtime.InteropServices.COMException ex)
      {
        throw new ObnevioRepositoryException(ex.ErrorCode & 65535, ex);
      }
      return dict.AsReadOnly();
    }

    /// <summary>
    /// Retrieves a collection listing the names of all the local subdirectories of a directory on the computer that the Obnevio Server is running.
    /// </summary>
    [SecurityCritical]
    public System.Collections.ObjectModel.ReadOnlyCollection<string> GetDirectoryNames(string parentPath)
    {
      // At least three characters are needed for a drive letter, a colon and a backslash, e.g.
      // "C:\".
      if (string.IsNullOrEmpty(parentPath) || parentPath.Length < 3)
        throw new ArgumentException("parentPath must be specified.", "parentPath");

      string drive = parentPath.Substring(0, 2);
      if (!((drive[0] >= 'a' && drive[0] <= 'z') || (drive[0] >= 'A' && drive[0] <= 'Z'))
          || (drive[1] != ':' || parentPath[2] != '\\'))
      {
        throw new ArgumentException("An absolute path beginning with a drive letter is required.", "parentPath");
      }

      // The path after the drive letter is escaped for a WQL string literal: backslashes are
      // doubled and single quotes doubled, so "C:\Data\" queries Path='\\Data\\'.
      string path = parentPath.Substring(2).Replace("\\", "\\\\").Replace("'", "''");

      ManagementScope scope = ConnectToWmiScope(this.Name);
      List<string> subdirs = new List<string>();

      try
      {
        WqlObjectQuery query = new WqlObjectQuery(
            "SELECT FileName FROM Win32_Directory WHERE Drive='" + drive + "' And Path='" + path + "'");
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
        {
          foreach (var dir in searcher.Get())
          {
            string subdir = (string)dir["FileName"];
            if (!string.IsNullOrEmpty(subdir))
              subdirs.Add(subdir);
          }
        }
      }
      catch (System.Runtime.InteropServices.COMException ex)
      {
        throw new ObnevioRepositoryException(ex.ErrorCode & 65535, ex);
      }
      return subdirs.AsReadOnly();
    }

    /// <summary>
    /// Write changed property values to the Obnevio Server.
    /// </summary>
    [SecurityCritical]
    private void SaveValuesToServer()
    {
      ConnectScope();
      try
      {
        // The settings live on the single Lfcr_Instance keyed by ServiceName "LFS".
        ManagementPath managementPath = new ManagementPath("Lfcr_Instance.ServiceName=\"LFS\"");
        using (ManagementObject managementObject = new ManagementObject(scope, managementPath, null))
        {
          // All cached values are written together, unchanged ones included, and nothing is stored
          // until Put commits them.
          managementObject.SetPropertyValue("ListeningPort", this.port);
          managementObject.SetPropertyValue("SSLPort", this.securePort);
          managementObject.SetPropertyValue("NotificationsPort", this.notificationsPort);
          managementObject.SetPropertyValue("LFAPIPort", this.lfapiPort);
          managementObject.SetPropertyValue("DefaultRepository", this.defaultRepository);
          managementObject.SetPropertyValue("AccessLogPath", this.accessLogPath);
          managementObject.SetPropertyValue("AccessLogFormat", this.accessLogFormat);
          managementObject.SetPropertyValue("FlexibleLicensing", this.flexibleLicensing);
          managementObject.Put();
        }
      }
      catch (System.Runtime.InteropServices.COMException ex)
      {
        throw new ObnevioRepositoryException(ex.ErrorCode & 65535, ex);
      }
    }

    /// <summary>
    /// Ensure that the WMI connection is alive.
    /// </summary>
    [SecurityCritical]
    private void ConnectScope()
    {
      // Create a new connection if the existing one does not exist or is dead.
      if (scope != null && scope.IsConnected)
        return;

      // A reconnect replaces the cached scope, so later calls share the new connection.
      scope = ProtocolUtil.ConnectToWmiScope(this.Name);
    }

    [SecurityCritical]
    private static System.Management.ManagementScope ConnectToWmiScope(string serverName)
    {
      try
      {
        ConnectionOptions options = new ConnectionOptions();
        // Connecting gives up after 15 seconds rather than waiting on an unreachable machine.
        options.Timeout = new TimeSpan(0, 0, 15);

        // The scope path takes the form \\serverName\root\cimv2, so serverName must be a bare
        // machine name.
        ManagementScope scope = new ManagementScope("\\\\" + serverName + "\\root\\cimv2", options);
        scope.Connect();
        return scope;
      }
      catch (ManagementException ex)
      {
        // WMI errors are reduced to their low 16 bits, the same as COM errors elsewhere in this
        // class.
        throw new ObnevioRepositoryException((int)ex.ErrorCode & 65535, ex);
      }
      catch (UnauthorizedAccessException)
      {
        // Access denied maps to code 9013, which CheckHasAdministratorAccess treats as "no
        // access".
        throw new ObnevioRepositoryException(ErrorCodes.AccessDenied);
      }
    }

    /// <summary>
    /// Gets the list of users that can administer the server on the computer that the Obnevio Server is running.
    /// </summary>
    [SecurityCritical]
    public void GetAdministrators(ServerAdminDatabase adminDB)
    {
      if (adminDB == null)
        throw new ArgumentNullException("adminDB");

      ConnectScope();

      try
      {
        WqlObjectQuery query = new WqlObjectQuery("SELECT Administrators FROM Lfcr_Instance");
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
        {
          foreach (ManagementObject result in searcher.Get())
          {
            // Each administrator is an embedded object carrying Domain and Name, which are turned
            // into an NTAccount.
            foreach (ManagementBaseObject user in (ManagementBaseObject[])result["Administrators"])
            {
              string domain = (string)user["Domain"];
              string name = (string)user["Name"];
              NTAccount account = new NTAccount(domain, name);
              // Accounts already in adminDB are skipped, so repeated calls do not add duplicates.
              if (adminDB.FindAdmin(account) == -1)
                adminDB.Add(account);
            }
            // Only the first instance returned is read.
            break; // there should only be one instance on this server, since there can be only one Obnevio Server per machine.
          }
        }
      }
      catch (System.Runtime.InteropServices.COMException ex)
      {
        throw new ObnevioRepositoryException(ex.ErrorCode & 65535, ex);
      }
    }

    /// <summary>
    /// Adds a Windows user account, group account or alias account to the list of Server Administrators.
    /// </summary>
    /// <param name="account">An account that identifies the person or group to be added to the server's Administrators list.  Only SecurityIdentifier style accounts can be used.</param>
    /// <exception cref="ArgumentNullException">Account cannot be null.</exception>
    [SecurityCritical]
    public void AddAdministrator(IdentityReference account)
    {
      if (account == null)
        throw new ArgumentNullException("account");

      // The account value is sent as a string, so a SecurityIdentifier arrives as its SID string
      // form.
      string stringValue = account.Value;

      ConnectScope();

      try
      {
        ManagementPath managementPath = new ManagementPath("Lfcr_Instance");

        using (ManagementClass managementClass = new ManagementClass(scope, managementPath, null))
        {
          // Invoke the method.
          using (ManagementBaseObject methodParams = managementClass.GetMethodParameters("AddAdministrator"))
          {
            // Prepare the collection of parameters for the AddAdministrator method.
            methodParams["trustee"] = stringValue;

            // The method's return object is discarded; only a COMException signals failure.
            managementClass.InvokeMethod("AddAdministrator", methodParams, null);
          }
        }
      }
      catch (System.Runtime.InteropServices.COMException ex)
      {
        throw new ObnevioRepositoryException(ex.ErrorCode & 65535, ex);
      }
    }

    /// <summary>
    /// Removes a Windows account from the list of Server Administrators.
    /// </summary>
    /// <param name="account">An account that identifies the person or group to be removed from the server's Administrators list.  Only SecurityIdentifier style accounts can be used.</param>
    /// <exception cref="ArgumentNullException">Account cannot be null.</exception>
    [SecurityCritical]
    public void RemoveAdministrator(IdentityReference account)
    {
      if (account == null)
        throw new ArgumentNullException("account");

      // The account is identified by its Value string, exactly as in AddAdministrator.
      string stringValue = account.Value;

      ConnectScope();

      try
      {
        ManagementPath managementPath = new ManagementPath("Lfcr_Instance");

        using (ManagementClass managementClass = new ManagementClass(scope, managementPath, null))
        {
          // Invoke the method.
          using (ManagementBaseObject methodParams = managementClass.GetMethodParameters("RemoveAdministrator"))
          {
            // Prepare the collection of parameters for the RemoveAdministrator method.
            methodParams["trustee"] = stringValue;

            managementClass.InvokeMethod("RemoveAdministrator", methodParams, null);
          }
        }
      }
      catch (System.Runtime.InteropServices.COMException ex)
      {
        throw new ObnevioRepositoryException(ex.ErrorCode & 65535, ex);
      }
    }

    /// <summary>
    /// Gets the Named User database(settable within the Obnevio Server objects folder) of users that can login to the Obnevio Server on the computer the Server is running.
    /// </summary>
    [SecurityCritical]
    public void GetNamedUsers(NamedUserDatabase nuDB)
    {
      if (nuDB == null)
        throw new ArgumentNullException("nuDB");

      ConnectScope();

      // Every named user is appended without a duplicate check, so calling this twice on the same
      // database adds each user twice.
      WqlObjectQuery query = new WqlObjectQuery("SELECT * from Lfcr_NamedUser");
      using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
      {
        try
        {
          // Retrieve the NamedUser database.
          ManagementObjectCollection queryCollection = searcher.Get();

          //Add the named users to the NamedUserDatabase.
          foreach (ManagementObject result in queryCollection)
          {
            string name = (string)result["Name"];
            // Each SID string must be valid, or the SecurityIdentifier constructor throws.
            SecurityIdentifier sid = new SecurityIdentifier((string)result["SIDString"]);
            bool readOnly = (bool)result["ReadOnly"];
            nuDB.Add(new NamedUser()
                {
                    Name = name,
                    Sid = sid,
                    ReadOnly = readOnly
                });
          }
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
          throw new ObnevioRepositoryException(ex.ErrorCode & 65535, ex);
        }
      }
    }

    /// <summary>
    /// Gets the Named Device database (settable within the Obnevio Server objects folder) of STS sessions that can login to the Obnevio Server on the computer the Server is running.
    /// </summary>
    [SecurityCritical]
    public void GetNamedDevices(NamedDeviceDatabase ndDB)
    {
      if (ndDB == null)
        throw new ArgumentNullException("ndDB");

      ConnectScope();

      // Unlike the other readers, COM errors here are not wrapped in ObnevioRepositoryException.
      WqlObjectQuery query = new WqlObjectQuery("SELECT DeviceID, Name, ReadOnly from Lfcr_NamedDevice");
      using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
      {
        // Retrieve the NamedDevice database.
        ManagementObjectCollection queryCollection = searcher.Get();

        //Add the named devices to the NamedDeviceDatabase.
        foreach (ManagementObject result in queryCollection)
        {
          string name = (string)result["Name"];
          string deviceId = (string)result["DeviceID"];
          bool readOnly = (bool)result["ReadOnly"];

          ndDB.Add(new NamedDevice()
          {
            Name = name,
            DeviceId = deviceId,
            ReadOnly = readOnly
          });
        }
      }
    }

    /// <summary>
    /// Gets the Obnevio Named User database(settable within the Obnevio Server objects folder) of users that can login to the Obnevio Server on the computer the Server is running.
    /// </summary>
    [SecurityCritical]
    public void GetObnevioNamedUsers(ObnevioNamedUserDatabase lnuDB)
    {
      if (lnuDB == null)
        throw new ArgumentNullException("lnuDB");

      ConnectScope();

      // Every Obnevio named user is appended without a duplicate check.
      WqlObjectQuery query = new WqlObjectQuery("SELECT * from Lfcr_LfNamedUser");
      using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
      {
        try
        {
          // Retrieve the Obnevio Named User database.
          ManagementObjectCollection queryCollection = searcher.Get();

          //Add the Obnevio named users to the Obnevio NamedUserDatabase.
          foreach (ManagementObject result in queryCollection)
          {
            string name = (string)result["Name"];
            string repositoryName = (string)result["RepositoryName"];
            SecurityIdentifier sid = new SecurityIdentifier((string)result["SIDString"]);
            bool readOnly = (bool)result["ReadOnly"];
            lnuDB.Add(new ObnevioNamedUser() 
                { 
                    Name = name,
                    RepositoryName = repositoryName,
                    Sid = sid,
                    ReadOnly = readOnly
                });
          }
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
          throw new ObnevioRepositoryException(ex.ErrorCode & 65535, ex);
        }
      }
    }

    /// <summary>
    /// Gets the Named Device that the Obnevio Server managed.
    /// </summary>
    /// <param name="deviceId">The device ID of the desired named device.</param>   
    [SecurityCritical]
    public NamedDevice GetNamedDevice(string deviceId)
    {
      ConnectScope();
      try
      {
        // Null is treated as an empty ID; backslashes and double quotes are escaped for the
        // double-quoted WQL literal.
        string escapedDeviceId = (deviceId ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        WqlObjectQuery query = new WqlObjectQuery("SELECT * FROM Lfcr_NamedDevice WHERE ServiceName=\"LFS\" and DeviceID=\"" + escapedDeviceId + "\"");
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
        {
          using (ManagementObjectCollection queryCollection = searcher.Get())
          {
            // When no device matches, a default NamedDevice is returned rather than null; when
            // several match, the last one wins.
            NamedDevice namedDevice = new NamedDevice();
            foreach (ManagementObject result in queryCollection)
            {
              namedDevice.Name = (string)result["Name"];
              namedDevice.DeviceId = (string)result["DeviceID"];
              namedDevice.ReadOnly = (bool)result["ReadOnly"];
            }

            return namedDevice;
          }
        }
      }
      catch (System.Runtime.InteropServices.COMException ex)
      {
        throw new ObnevioRepositoryException(ex.ErrorCode & 65535, ex);
      }
    }

    /// <summary>
    /// Gets the named user that the Obnevio Server on the computer the Server is running managed.
    /// </summary>
    /// <param name="sid">The SID of the desired named user.</param>
    /// <param name="namedUser">Retrieved named user</param>    
    /// <returns>Returns true if the named user is retrieved. False otherwise.</returns>   
    [SecurityCritical]
    public bool GetNamedUser(SecurityIdentifier sid, ref NamedUser namedUser)
    {
      if (sid == null)
        throw new ArgumentNullException("sid");

      ConnectScope();
      try
      {
        // The SID string contains only "S", digits and hyphens, so it can be placed in the query
        // without escaping.
        WqlObjectQuery query = new WqlObjectQuery("SELECT * FROM Lfcr_NamedUser WHERE ServiceName=\"LFS\" and SIDString=\"" + sid.Value + "\"");
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
        {
          using (ManagementObjectCollection queryCollection = searcher.Get())
          {
            // Only the first match is copied into namedUser, and namedUser is left unchanged when
            // nothing matches.
            foreach (ManagementObject result in queryCollection)
            {
              namedUser.Name = (string)result["Name"];
              namedUser.Sid = new SecurityIdentifier((string)result["SIDString"]);
              namedUser.ReadOnly = (bool)result["ReadOnly"];

              return true;
            }

            return false;
          }
        }
      }
      catch (System.Runtime.InteropServices.COMException ex)
      {
        throw new ObnevioRepositoryException(ex.ErrorCode & 65535, ex);
      }
    }
  }
}

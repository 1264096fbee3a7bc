using System;
using System.Globalization;


namespace Obnevio.RepositoryAccess
{

	/// <summary>
	/// Used within <see cref="Server"/> to describe a repository that this server hosts.
	/// </summary>
	/// <remarks>
	/// This is the implementation of a Loose Object for \\lf\repositories in LF-6.7.
	/// One useful way to view this object is as a view into a single \\lf\repositories element.
	/// 
	/// Information about a repository that a server hosts is also available in a
	/// more limited form from the <see cref="RepositoryInfo"/> object.
	/// </remarks>
	/// <seealso cref="Session"/>
	/// <seealso cref="Server"/>
	/// <seealso cref="RepositoryContent"/>
	/// <seealso cref="RepositoryInfo"/>
	/// <permission cref="ServerPermission" class="ServerCreate"/>
	/// <permission cref="SecurityPermission" class="Infrastructure"/> if 
	/// using the second constructor to direct construct a registration using 
	/// a Server object.
	[Serializable]
	public sealed class RepositoryRegistration
	{
		/// <summary>
		/// The default value for <see cref="Port"/>.
		/// </summary>
		public const int DEFAULT_PORT = 80;
		/// <summary>
		/// The default value for <see cref="SecurePort"/>.
		/// </summary>
		public const int DEFAULT_SECURE_PORT = 443;

		/// <summary>
		/// User-set names; the repository name is only validated for null or empty here, not for
		/// its form.
		/// </summary>
		private string lfsName; // server name that is set by the user
		private string repoName; // repository name that is set by the user
        private string idnRepoName; // idn repository name

		// data that is set by the user, or obtained from the server at construction
		private int listeningPort;
		private int notifyPort;
		private int sslPort;
		/// <summary>
		/// Cached Server that GetServer returns. Setters that change the server name, Port,
		/// SecurePort or UseTls null it so the next GetServer call builds a fresh one.
		/// </summary>
		private Server lfs; // lfs where the repository lives. is null if fields are not complete upon construction.

		private bool tls;

		/// <summary>
		/// Gets or sets the name of the repository this registration represents.
		/// </summary>
		/// <value>
		/// The repository name, which must be non-empty.
		/// </value>
		/// <exception cref="ArgumentException">
		/// Thrown if the value is null or empty.
		/// </exception>
		public string Name
		{
			get
			{ 
				// Returns the name exactly as set; no case folding is applied.
				return repoName; 
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					throw new ArgumentException("Repository name cannot be null or empty.", "value");
				}
				// repository names are case insensitive- so we don't need to disconnect a loaded lfs
				// if there's a change in case
				repoName = value;
				idnRepoName = null;
			}
		}


		/// <summary>
		/// Gets or sets the host name of the server this repository lives on, as an
		/// IDN, or internationalised domain name.
		/// </summary>
		/// <value>
		/// If not empty, a string containing a host name in an IDN encoded form.
		/// </value>
		/// <exception cref="ArgumentException">
		/// Thrown if the value is null or empty.
		/// </exception>
		/// <remarks>
		/// Changing the Server via this property can be used, along with <see cref="GetServer"/>
		/// to directly add a repository to a server object using <see cref="Server.AddRepository(RepositoryRegistration)"/>.
		/// </remarks>
		public string ServerName
		{
			get { return lfsName; }
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					throw new ArgumentException("Server name cannot be null or empty.", "value");
				}
				// Only a real change drops the cached server. Assigning the current name again
				// keeps it.
				if (lfsName != value)
				{
					lfsName = value;
					// Forces GetServer to build a new Server from the updated name.
					lfs = null;
				}
			}
		}

		/// <summary>
		/// Gets or sets the port used to contact the server.
		/// </summary>
		/// <remarks>
		/// As the HTTP client does not currently support SRV, this specifies a mandatory
		/// port on which the server is expected to be correctly listening on, according
		/// to the communications protocols.
		/// </remarks>
		/// <value>
		/// A number between 0 and 65535, inclusive.
		/// </value>
		/// <exception cref="ArgumentOutOfRangeException">
		/// Thrown when the value is not between 0 and 65535 inclusive.
		/// </exception>
		public int Port
		{
			get { return listeningPort; }
			set 
			{
				// 0 is accepted; only negative values or values above 65535 are rejected.
				if (value < 0 || value > 65535)
				{
					throw new ArgumentOutOfRangeException("value");
				}
				// An unchanged port keeps the cached server; a different port discards it.
				if (value != listeningPort)
				{
					this.listeningPort = value;
					this.lfs = null;
				}
			}
		}

		/// <summary>
		/// Gets or sets the port used to contact the server via a secure connection.
		/// </summary>
		/// <exception cref="ArgumentOutOfRangeException">
		/// Thrown when the value is not between 0 and 65535 inclusive.
		/// </exception>
		/// <value>
		/// A number between 0 and 65535, inclusive.
		/// </value>
		public int SecurePort
		{
			get { return sslPort; }
			set 
			{
				if (value < 0 || value > 65535)
				{
					throw new ArgumentOutOfRangeException("value");
				}
				// A SecurePort change also discards the cached server, even though GetServer
				// builds the new Server from ServerName, Port and UseTls only.
				if (value != sslPort)
				{
					this.sslPort = value;
					this.lfs = null; 
				}
			}
		}

		/// <summary>
		/// Gets or sets the port used to listen to notifications,
		/// usually including events from the server.
		/// </summary>
		/// <exception cref="ArgumentOutOfRangeException">
		/// Thrown when the value is not between 0 and 65535 inclusive.
		/// </exception>
		/// <value>
		/// A number between 0 and 65535, inclusive.
		/// </value>
		public int NotificationsPort
		{
			get { return notifyPort; }
			set 
			{
				// Same 0-65535 range as the other ports.
				if (value < 0 || value > 65535)
				{
					throw new ArgumentOutOfRangeException("value");
				}
				// Unlike Port and SecurePort, this setter leaves the cached server in place.
				this.notifyPort = value; 
			}
		}

		/// <summary>
		/// Gets or sets whether a TLS connection should
		/// be used when connected and authenticating to a server.
		/// </summary>
		/// <remarks>
		/// Setting this property will cause the owner server object of this 
		/// repository registration to lose its connection, as additional
		/// configuration is required to communicate over a TLS connection.
		/// 
		/// At a minimum, a TLS connection requires the existence
		/// of a matching server certificate as well as
		/// installation of a TLS authenticating layer (TLS Proxy).
		/// 
		/// Enabling this option is equivalent to enabling the server's
		/// IsConnectionSecure property and modifying the secure port.
		/// </remarks>
		public bool UseTls
		{
			get { return tls; }
			set
			{
				// Toggling TLS discards the cached server so that GetServer applies the new
				// setting to a new Server.
				if (value != tls)
				{
					tls = value;
					lfs = null;
				}
			}
		}

        #region Constructors

		/// <summary>
		/// Constructs a repository registration for a Obnevio repository residing
		/// on the default host name "localhost" using the repository short name "default".
		/// </summary>
		/// <remarks>
		/// Construction of a registration object causes the communication protocol
		/// port numbers to be the defaults, 80 and 5051.
		/// </remarks>
		public RepositoryRegistration() : this("localhost", "default", DEFAULT_PORT, DEFAULT_SECURE_PORT)
		{
		}

		/// <summary>
		/// Constructs a new repository registration for a Obnevio repository.
		/// </summary>
		/// <param name="serverName">
		/// The host name of a server, which may be suffixed with a port.
		/// </param>
		/// <param name="name">
		/// The repository short name, which must be non-empty.
		/// </param>
		/// <exception cref="ArgumentException">
		/// Thrown if the server name is null or malformed, or if the repository name 
		/// is null or empty.
		/// </exception>
		/// <remarks>
		/// Creating a repository in this fashion will not load or otherwise refresh
		/// a server object, because the server name used in the constructor may
		/// contain a port number that is currently unreachable. As such, the only change
		/// of actually getting the server to return this repository is by directly
		/// adding it to a server that is currently connected. For this scenario, the
		/// server's TLS setting must match that of this object.
		/// 
		/// This has not been determined to be a particularly common scenario, and such
		/// something called "preconnecting" still works even when the registration's tls setting does not match.
		/// The preconnecting scenario, on the other hand, uses server objects that have 
		/// been constructed independently from a registration prior to this object's existence. 
		/// The use of a server object prefers those settings over these because a server
		/// object is certain to be hosting the repository.
		/// </remarks>
		public RepositoryRegistration(string serverName, string name)
		{
			// Both names are checked before parsing, so null or empty never reaches ParseHostName.
			if (string.IsNullOrEmpty(serverName))
			{
				throw new ArgumentException("Server name cannot be null or empty.", "serverName");
			}
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentException("Repository name cannot be null or empty.", "name");
			}

			// Splits an optional port suffix off the host name. A null result means the name could
			// not be parsed.
			this.lfsName = ProtocolUtil.ParseHostName(serverName, out this.listeningPort);
			if (null == lfsName)
			{
				throw new ArgumentException("Invalid server host name.", "serverName");
			}

			// -1 means no port came with the host name, so the default HTTP port (80) applies.
			if (listeningPort == -1)
			{
				listeningPort = DEFAULT_PORT; 
			}

			this.sslPort = DEFAULT_SECURE_PORT;
			// Notifications always start at 5051 here; only the Server-based constructor reads
			// them from a server.
			this.notifyPort = 5051;
			this.repoName = name;
		}

		/// <summary>
		/// Constructs a new repository registration for a repository using specific ports and names.
		/// </summary>
		/// <param name="serverName">
		/// The server's host name.
		/// </param>
		/// <param name="name">
		/// The repository's short name.
		/// </param>
		/// <param name="port">
		/// The unsecured port used when contacting the server, between 0 and 65535 inclusive.
		/// </param>
		/// <param name="securePort">
		/// The secured port used when contacting the server, between 0 and 65535 inclusive.
		/// </param>
		/// <remarks>
		/// Generally, only one of the two port parameters are used when the registration object
		/// is used.
		/// </remarks>
		/// <exception cref="ArgumentOutOfRangeException">
		/// Thrown if either port parameter is outside of the range of 0-65535 inclusive.
		/// </exception>
		/// <exception cref="ArgumentException">
		/// Thrown if either the server or the repository name are null or empty.
		/// </exception>
		public RepositoryRegistration(string serverName, string name, int port, int securePort)
		{
			if (string.IsNullOrEmpty(serverName))
			{
				throw new ArgumentException("Server name cannot be null or empty.", "serverName");
			}
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentException("Repository name cannot be null or empty.", "name");
			}
			if (port < 0 || port > 65535)
			{
				throw new ArgumentOutOfRangeException("port");
			}
			if (securePort < 0 || securePort > 65535)
			{
				throw new ArgumentOutOfRangeException("securePort");
			}

			// The server name is stored as given, with no port parsing, unlike the two-argument
			// constructor. The cached server stays null until GetServer is called.
			this.listeningPort = port;
			this.sslPort = securePort;
			this.notifyPort = 5051;
			this.lfsName = serverName;
			this.repoName = name;
		}


		/// <summary>
		/// Constructs a new repository registration for a Obnevio repository using an
		/// existing <see cref="Server"/> object and the short name of a repository.
		/// </summary>
		/// <param name="server">
		/// A server.
		/// </param>
		/// <param name="name">
		/// The repository's short name.
		/// </param>
		/// <exception cref="System.ArgumentNullException">
		/// Thrown if either the server argument and/or the name is null.
		/// </exception>
		/// <exception cref="ArgumentException">
		/// Thrown if the name is empty.
		/// </exception>
		/// <permission cref="ServerPermission" class="ServerCreate"/>
		/// <permission cref="SecurityPermission" class="Infrastructure"/>		
		[System.Security.SecurityCritical]
		public RepositoryRegistration(Server server, string name)
		{
			if (server == null)
			{
				throw new ArgumentNullException("server");
			}
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentException("Repository name cannot be null or empty.", "name");
			}

			// An incomplete server is refreshed first so that the port and TLS values read below
			// are filled in.
			if (!server.IsComplete)
			{
				server.Refresh(); // get the port data from the Server
			}

			// The given server is cached, so GetServer returns this same object rather than
			// creating a new connection.
			lfs = server;
			this.lfsName = server.Name;
			this.repoName = name;
			// Settings come from the server, so this registration matches whichever server hosts
			// it.
			this.tls = server.IsConnectionSecure;
			this.listeningPort = server.Port;
			this.sslPort = server.SecurePort;
			this.notifyPort = server.NotificationsPort;
		}
        #endregion

		/// <summary>
		/// Gets the server that hosts the Obnevio repository.
		/// </summary>
		/// <remarks>
		/// If the repository registration was constructed as a result of querying the Obnevio server,
		/// the resulting server object will have additional information about all of the Obnevio servers
		/// such as the session's server version, the path under which all installation-specific Data is stored
		/// and services configurations.
		/// 
		/// The receiver can use the returned object to log into a repository or to fetch additional information
		/// from the Obnevio server.
		/// </remarks>
		/// <returns>
		/// A <see cref="Server"/> object that represents the server in this registration.
		/// </returns>
		/// <example>
		/// The following example finds and displays the repository named "LargeRepo" from a known Obnevio server
		/// running on host "sample.server.example".
		/// <code>
		/// ServerConnection conn = new ServerConnection("sample.server.example");
		/// Server test = conn.Connect();
		/// Console.WriteLine("Session server version: {0}", test.VersionInformation);
		/// Console.WriteLine("Logging-in against server... please wait");
		/// Console.WriteLine(); // blank line
		/// try
		/// {
		///		// this is the only repository we will logon against
		///		RepositoryRegistration reg = test.AddRepository("LargeRepo");
		///		Session s = new Session(reg);
		///		s.LogIn("userName", "passWord");
		///		Console.WriteLine("Log-in success.");
		///	}
		///	catch (RepositoryNotFoundException rnfe)
		///	{
		///		Console.WriteLine("Repository not found from URI: {0}", rnfe.Context);
		///	} 
		///	catch 
		///	{
		///		Console.WriteLine("Unexpected exception, shutting down.");
		///		throw;
		///	}
		///</code>
		/// </example>
		public Server GetServer()
		{
			// The server is built lazily from ServerName, Port and UseTls. SecurePort and
			// NotificationsPort are not passed to it here.
			if (null == this.lfs)
			{
				this.lfs = new Server(this.ServerName, this.Port);
				// TLS is set before RefreshViaHttp so that the refresh uses the chosen setting.
				this.lfs.IsConnectionSecure = this.UseTls;
				this.lfs.RefreshViaHttp();
			}

			return this.lfs;
		}

        /// <summary>
        /// Returns the ASCII (IDN) form of the repository name, computed on the first call and
        /// cached in idnRepoName after that.
        /// </summary>
        internal string GetIdnName()
        {
            // 1- check whether we previously converted the name from unicode to idn
            if (this.idnRepoName == null)
            {
                // 2- if we havent, then create one
                System.Globalization.IdnMapping idnMapping = new System.Globalization.IdnMapping();
                // IdnMapping.GetAscii throws ArgumentException for names that are not valid as IDN
                // labels.
                this.idnRepoName = idnMapping.GetAscii(this.repoName);
            }

            // 3- return the repo name in IDN format
            return this.idnRepoName;
        }

    }
}

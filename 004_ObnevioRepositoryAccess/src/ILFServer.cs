using Obnevio.RepositoryAccess.Admin;
using System.Security.Principal;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Contract for administering one repository server. Most read operations do not return data:
    /// GetAdministrators, GetNamedUsers, GetNamedDevices and GetObnevioNamedUsers take a database
    /// object from the caller and are declared void, so the results reach the caller only through
    /// the object it passes in. GetNamedUser signals through its bool whether the user was found
    /// and passes the named user back through the ref parameter. A false result therefore needs its
    /// own handling rather than a null check. Creating a repository does not mount it; per the
    /// CreateRepository summary, MountRepository is a separate call afterwards. Unmount, delete and
    /// detach each take their own options type, so each step is configured on its own. Each of
    /// CreateRepository and AttachRepository has one overload with a long positional argument list
    /// and one taking RepositoryProperties. A change to the parameters of one form has to be
    /// matched in the other.
    /// </summary>
    public interface ILFServer
    {
        /// <summary>
        /// Gets the name of the server.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Retrieves information contained in the server administrators file.
        /// </summary>
        void GetAdministrators(ServerAdminDatabase adminDB); 

        /// <summary>
        /// Adds a user account to the list of server administrators.
        /// </summary>
        /// <param name="account">The account of the user to add.</param>
        void AddAdministrator(IdentityReference account); 
        
        /// <summary>
        /// Removes a user account from the sever admin database.
        /// </summary>
        /// <param name="account">Account name to remove</param>
        void RemoveAdministrator(IdentityReference account); 

        /// <summary>
        /// Retrieves named-user information from the server.
        /// </summary>
        void GetNamedUsers(NamedUserDatabase nuDB); 
        
        /// <summary>
        /// Retrieves named-device information from the server.
        /// </summary>
        void GetNamedDevices(NamedDeviceDatabase ndDB); 
        
        /// <summary>
        /// Retrieves Obnevio named-user information from the server.
        /// </summary>
        void GetObnevioNamedUsers(ObnevioNamedUserDatabase lnuDB); 

        /// <summary>
        /// Returns a reader for sessions running against the server.
        /// </summary>
        ServerSessionInfoReader EnumSessions(); 
        
        /// <summary>
        /// Retrieves information about a specific session.
        /// </summary>
        SessionInfo GetSessionInfo(int sessionId); 

        /// <summary>
        /// Dismounts the specified repository from the server.
        /// </summary>
        void UnmountRepository(string repositoryName, UnmountRepositoryOptions options);

        /// <summary>
        /// Mounts the specified repository onto the server.
        /// </summary>
        void MountRepository(string repositoryName);

        /// <summary>
        /// Deletes the specified repository from the server.
        /// </summary>
        void DeleteRepository(string repositoryName, DeleteRepositoryOptions options);

        /// <summary>
        /// Detaches the specified repository from the server. 
        /// </summary>
        void DetachRepository(string repositoryName, DetachRepositoryOptions options);

        /// <summary>
        /// Attach a database repository that was created by another server or a database backup to this server.
        /// </summary>
        void AttachRepository(string repositoryName, SqlDbmsType dbmsType, string dataSource, string sqlDatabaseName, string sqlUserId, string sqlPassword, string repositoryPath, string oracleDriver, string searchUrl, int searchPort, string searchDir);

        /// <summary>
        /// Attach a database repository that was created by another server or a database backup to this server.
        /// </summary>
        void AttachRepository(RepositoryProperties data);

        /// <summary>
        /// Creates a database repository. Call <see cref="MountRepository"/> to mount the repository created. 
        /// </summary>
        void CreateRepository(string repositoryName, SqlDbmsType dbmsType, string dataSource, string sqlDatabaseName, string sqlUserId, string sqlPassword, string repositoryPath, string oracleDriver, string searchUrl, int searchPort, string searchDir, string volumeName, string volumePath, bool createDatabase);

        /// <summary>
        /// Retrieves information about the specified named device.
        /// </summary>
        /// <returns>The named device object</returns>
        NamedDevice GetNamedDevice(string deviceId);

        /// <summary>
        /// Creates a repository with the specified properties.
        /// </summary>
        /// <param name="data">The properties of the repository to be created</param>
        void CreateRepository(RepositoryProperties data);

        /// <summary>
        /// Retrieves named user data
        /// </summary>
        /// <param name="sid">The <see cref="SecurityIdentifier"/> associated with the named user</param>
        /// <param name="namedUser">The named user object</param>
        /// <returns>True if named user was found in the named user database, false otherwise</returns>
        bool GetNamedUser(SecurityIdentifier sid, ref NamedUser namedUser);
    }
}

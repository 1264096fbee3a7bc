using System;
using System.Collections.Generic;
using System.Security;

namespace Obnevio.RepositoryAccess.Admin
{
    /// <summary>
    /// A database of the Obnevio named users of a server, across its repositories.
    /// </summary>
    [Serializable]
    public sealed class ObnevioNamedUserDatabase
    {
        /// <summary>
        /// The constructors set exactly one of serverInstance and serverManagement; serverInstance
        /// is used first.
        /// </summary>
        private Server serverInstance;
        private ServerManagement serverManagement;
        /// <summary>
        /// A cache filled by Refresh through Add.
        /// </summary>
        private List<ObnevioNamedUser> lfNamedUsers = new List<ObnevioNamedUser>();

        /// <summary>
        /// Construct a new instance of the ObnevioNamedUserDatabase class based on a specific server.
        /// </summary>
        [SecurityCritical]
        public ObnevioNamedUserDatabase(Server server)
        {
            if (server == null)
                throw new ArgumentNullException("server");
            this.serverInstance = server;
            Refresh();
        }

        /// <summary>
        /// Construct a new instance of the ObnevioNamedUserDatabase class based on a specific server.
        /// </summary>
        [SecurityCritical]
        public ObnevioNamedUserDatabase(ServerManagement server)
        {
            if (server == null)
                throw new ArgumentNullException("server");
            this.serverManagement = server;
            Refresh();
        }

        /// <summary>
        /// Get the Obnevio named users read by the last refresh.
        /// </summary>
        /// <returns>A collection over the cached list; a later Refresh shows through it.</returns>
        public ObnevioNamedUserCollection GetObnevioNamedUserCollection()
        {
            return new ObnevioNamedUserCollection(lfNamedUsers);
        }

        /// <summary>
        /// Update the contents of this ObnevioNamedUserDatabase instance from the server.
        /// </summary>
        [SecurityCritical]
        public void Refresh()
        {
            // Cleared first, so a failed load leaves the database empty.
            this.lfNamedUsers.Clear();

            if (serverInstance != null)
                serverInstance.GetObnevioNamedUsers(this);
            else
                serverManagement.GetObnevioNamedUsers(this);
        }

        internal void Add(ObnevioNamedUser user)
        {
            this.lfNamedUsers.Add(user);
        }
    }
}

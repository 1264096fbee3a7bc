using System;
using System.Collections.Generic;
using System.Security;

namespace Obnevio.RepositoryAccess.Admin
{
    /// <summary>
    /// A database of the named users of a server.
    /// </summary>
    [Serializable]
    public sealed class NamedUserDatabase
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
        private List<NamedUser> namedUsers = new List<NamedUser>();

        /// <summary>
        /// Gets the number of named users in the database.
        /// </summary>
        public int Count
        {
            get { return this.namedUsers.Count; }
        }

        /// <summary>
        /// Gets the named user at the specified index.
        /// </summary>
        public NamedUser this[int index]
        {
            get { return this.namedUsers[index]; }
        }

        /// <summary>
        /// Construct a new instance of the NamedUserDatabase class based on a specific server.
        /// </summary>
        [SecurityCritical]
        public NamedUserDatabase(Server server)
        {
            if (server == null)
                throw new ArgumentNullException("server");
            this.serverInstance = server;
            Refresh();
        }

        /// <summary>
        /// Construct a new instance of the NamedUserDatabase class based on a specific server.
        /// </summary>
        [SecurityCritical]
        public NamedUserDatabase(ServerManagement server)
        {
            if (server == null)
                throw new ArgumentNullException("server");
            this.serverManagement = server;
            Refresh();
        }

        /// <summary>
        /// Update the contents of this NamedUserDatabase instance from the server.
        /// </summary>
        [SecurityCritical]
        public void Refresh()
        {
            // Cleared first, so a failed load leaves the database empty.
            this.namedUsers.Clear();

            if (serverInstance != null)
                serverInstance.GetNamedUsers(this);
            else
                serverManagement.GetNamedUsers(this);
        }

        internal void Add(NamedUser user)
        {
            this.namedUsers.Add(user);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace Obnevio.RepositoryAccess.Admin
{
    /// <summary>
    /// This caches a list of server administrators. This is
    /// refreshed from the server whenever constructed or when the Refresh()
    /// method is called.
    /// </summary>
    [Serializable()]
    public sealed class ServerAdminDatabase 
    {
        /// <summary>
        /// Local mirror of the server's administrator list; it is filled by Refresh through the
        /// internal Add callback.
        /// </summary>
        List<IdentityReference> admins = new List<IdentityReference>(8);
        /// <summary>
        /// Exactly one of serverInstance and serverManagement is set, depending on the constructor
        /// used; every server call branches on serverInstance first.
        /// </summary>
        Server serverInstance;
        ServerManagement serverManagement;
        
        public int Count 
        { 
            get { return admins.Count; } 
        }

        [System.Security.SecurityCritical]
        public ServerAdminDatabase(string serverName) : this(new Server(serverName)) 
        {
        }

        /// <summary>
        ///  We are passed a server instance. The list of administrators is loaded
        ///  by calling the Refresh() method.
        /// </summary>
        /// <param name="server">the server to query</param>
        [System.Security.SecurityCritical]
        public ServerAdminDatabase(Server server)
        {
            if (server == null) throw new ArgumentNullException("server");
            serverInstance = server;
            // The constructor queries the server immediately, so building this object needs a
            // reachable server.
            Refresh();
        }

        /// <summary>
        /// We are passed a server instance. The list of administrators is loaded
        /// by calling the Refresh() method.
        /// </summary>
        /// <param name="server">the server to query</param>
        [System.Security.SecurityCritical]
        public ServerAdminDatabase(ServerManagement server)
        {
            if (server == null) throw new ArgumentNullException("server");
            serverManagement = server;
            Refresh();
        }

        /// <summary>
        /// Adds an administrator account (as a group or user account reference) to the server. <see cref="AccountReference" />
        /// </summary>
        /// <param name="account">An account reference (StandardAccountReference) or any identity reference that has a SecurityIdentifier associated with it.</param>
        [System.Security.SecurityCritical]
        public void AddAdministratorAccount(IdentityReference account)
        {
            if (account == null) throw new ArgumentNullException("account");
            // Matching is by security identifier, so two different names for the same account
            // count as a duplicate.
            int index = FindAdmin(account);

            if (index != -1)
            {
                // If it is already in the ServerAdminCollection, ignore the call.
                return;
            }

            if (serverInstance != null)
            {
                // The server is changed before the local list, so if the server call throws the
                // cache stays as it was.
                serverInstance.AddAdministrator(account);
            }
            else
            {
                serverManagement.AddAdministrator(account);
            }

            admins.Add(account);
        }

        /// <summary>
        /// Removes an administrator account (as a group or user account reference) from the server.
        /// </summary>
        /// <param name="account">An account reference (StandardAccountReference) or any identity reference that has a SecurityIdentifier associated with it.</param>
        [System.Security.SecurityCritical]
        public void RemoveAdministratorAccount(IdentityReference account)
        {
            if (account == null) throw new ArgumentNullException("account");
            int index = FindAdmin(account);

            if (index == -1)
            {
                // If it is not in the ServerAdminCollection, ignore the call.
                return;
            }

            if (serverInstance != null)
            {
                serverInstance.RemoveAdministrator(account);
            }
            else
            {
                serverManagement.RemoveAdministrator(account);
            }
            
            // The index from FindAdmin is still valid because the list is not touched between the
            // lookup and the removal.
            admins.RemoveAt(index);
        }

        public ServerAdminCollection GetServerAdminCollection()
        {
            // Built from the cached list; it does not query the server, so call Refresh first for
            // current data.
            return new ServerAdminCollection(admins);
        }

        /// <summary>
        /// Refresh the database of administrators
        /// </summary>
        [System.Security.SecurityCritical]
        public void Refresh()
        {
            // Cleared before the server repopulates it through Add; if the server call throws, the
            // cache is left empty.
            admins.Clear();

            if (serverInstance != null)
            {
                serverInstance.GetAdministrators(this);
            }
            else
            {
                serverManagement.GetAdministrators(this);
            }
        }

        internal void Add(IdentityReference ident)
        {
            admins.Add(ident);
        }

        internal int FindAdmin(IdentityReference ident)
        {
            // Every comparison translates both sides to a SecurityIdentifier; an identity that
            // cannot be translated throws here instead of returning -1.
            SecurityIdentifier sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));

            for (int i = 0; i < admins.Count; i++)
            {
                SecurityIdentifier testSid = (SecurityIdentifier)admins[i].Translate(typeof(SecurityIdentifier));
                if (sid == testSid)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}

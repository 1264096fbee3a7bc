using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Principal;

namespace Obnevio.RepositoryAccess.Admin
{
    /// <summary>
    /// A collection of the administrator accounts of a server.
    /// </summary>
    [Serializable]
    public sealed class ServerAdminCollection : ReadOnlyCollection<IdentityReference>
    {
        /// <summary>
        /// Wraps the list given, not a copy, so changes to that list show through this collection.
        /// </summary>
        internal ServerAdminCollection(IList<IdentityReference> admins) : base(admins) { }
    }
}

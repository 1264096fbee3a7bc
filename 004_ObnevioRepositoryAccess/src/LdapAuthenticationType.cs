/*
 * LDAP authentication modes, with SimpleAuthentication as the zero default.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public enum LdapAuthenticationType
    {
        SimpleAuthentication = 0,
        DigestAuthentication = 1
    }
}

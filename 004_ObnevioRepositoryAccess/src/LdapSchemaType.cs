/*
 * LDAP schema kinds, with Generic as the zero default.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public enum LdapSchemaType
    {
        Generic = 0,
        ActiveDirectory = 1,
        NovellEDirectory = 2,
        Rfc2307 = 3
    }
}

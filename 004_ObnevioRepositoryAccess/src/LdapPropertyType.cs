/*
 * Internal codes for LDAP property value types, from Null at zero to UnicodeString at seven.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    enum LdapPropertyType
    {
        Null = 0,
        Binary = 1,
        Bool = 2,
        Long = 3, 
        Date = 4,
        Integer = 5, 
        String = 6,
        UnicodeString = 7,
    }
}

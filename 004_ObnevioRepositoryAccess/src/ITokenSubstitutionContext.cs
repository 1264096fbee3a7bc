/*
 * Supplies system properties, and field values looked up by object type and field name.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    public interface ITokenSubstitutionContext
    {
        Object GetSystemProperty(SystemProperty systemProperty);

        FieldValue GetFieldValue(String objectType, String fieldName);
    }
}

using System.Security.AccessControl;
using System.Security.Principal;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents an access control rule inside an access control list (ACL).
    /// It controls access rights to a Obnevio entry's metadata fields.
    /// </summary>
    public sealed class FieldAccessRule : CommonAccessRule
    {
        /// <summary>
        /// Initializes a new instance of the Obnevio.RepositoryAccess.FieldAccessRule class
        /// using a security identifier, read/write/none permission, and an access control type.
        /// </summary>
        /// <param name="identity">A security identifier.</param>
        /// <param name="fieldRights">The read/write/none permission.</param>
        /// <param name="type">One of Allow or Deny.</param>
        public FieldAccessRule(IdentityReference identity, FieldRights fieldRights, AccessControlType type) :
            base(identity, (int) fieldRights, false, InheritanceFlags.None, PropagationFlags.None, type) {}

        /// <summary>
        /// Initializes a new instance of the Obnevio.RepositoryAccess.FieldAccessRule class
        /// using an account reference, read/write/none permission, and an access control type.
        /// </summary>
        /// <param name="identity">The user or user group account.</param>
        /// <param name="fieldRights">The read/write/none permission.</param>
        /// <param name="type">One of Allow or Deny.</param>
        public FieldAccessRule(AccountReference identity, FieldRights fieldRights, AccessControlType type) :
            base(identity, (int) fieldRights, false, InheritanceFlags.None, PropagationFlags.None, type) {}

        /// <summary>
        /// Gets a <see cref="FieldRights"/> object that controls the access rights in this ACL item.
        /// </summary>
        public FieldRights FieldRights
        {
            // The mask is stored as the int passed in by the constructors, so casting it back
            // recovers the FieldRights value.
            get { return (FieldRights)AccessMask; }
        }
    }
}

/*
 * Base access rule whose constructors turn an IdentityReference or an AccountReference into a
 * SecurityIdentifier before passing the mask, inheritance and propagation settings to AccessRule.
 * It also gives internal access to the raw mask and to the inherited-from text.
 */
using System.Security.Principal;
using System.Security.AccessControl;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents access rights that a user account or group has for an entry.
    /// </summary>
    public abstract class CommonAccessRule: AccessRule
    {
        /// <summary>
        /// Backing store for Inherited; it stays null until assigned.
        /// </summary>
        private string inheritedFrom;

        protected CommonAccessRule(IdentityReference identity, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
            : base(identity.Translate(typeof(SecurityIdentifier)), accessMask, isInherited, inheritanceFlags, propagationFlags, type)
        {
        }

        protected CommonAccessRule(AccountReference identity, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
            : base(identity.ToSecurityIdentifier(), accessMask, isInherited, inheritanceFlags, propagationFlags, type)
        {
            // Only this constructor keeps the AccountReference, so rules built from an
            // IdentityReference leave this property null.
            AccountReference = identity;            
        }

        internal string Inherited
        {
            // A null value, the initial state, is returned as an empty string.
            get { return inheritedFrom ?? ""; }
            set { inheritedFrom = value; }
        }

        internal int RightsMask
        {
            get { return AccessMask; }
        }

        public AccountReference AccountReference
        {
            get;
            internal set;
        }
    }
}

/*
 * Access rule for template definitions that stores TemplateRights as the integer access mask. It
 * is always non-inherited, with no inheritance or propagation flags, and it casts the mask back to
 * TemplateRights when read.
 */
using System.Security.Principal;
using System.Security.AccessControl;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents access rights that a user account or group has for a template definition.
    /// </summary>
    public sealed class TemplateAccessRule: CommonAccessRule
    {
        public TemplateRights TemplateRights
        {
            // Reverses the int cast that both constructors apply to templateRights.
            get { return (TemplateRights)AccessMask; }
        }

        public TemplateAccessRule(IdentityReference identity, TemplateRights templateRights, AccessControlType type)
            : base(identity, (int)templateRights, false, InheritanceFlags.None, PropagationFlags.None, type)
        {
        }

        public TemplateAccessRule(AccountReference identity, TemplateRights templateRights, AccessControlType type)
            : base(identity, (int)templateRights, false, InheritanceFlags.None, PropagationFlags.None, type)
        {
        }
    }
}

using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace Obnevio.RepositoryAccess.Discussions
{
    /// <summary>
    /// Allows access control lists (ACL) to be applied to discussions.
    /// </summary>
    public sealed class DiscussionSecurity: ObnevioObjectSecurity
    {
        /// <summary>
        /// Maps each right's mask bit to the name used in ACL data, along with a flag per entry.
        /// </summary>
        static readonly RightNameEntry[] DiscussionRightNames = new RightNameEntry[] {
            new RightNameEntry((int)DiscussionRights.Read, "read", false),
            new RightNameEntry((int)DiscussionRights.AddTopic, "add-topic", true),
            new RightNameEntry((int)DiscussionRights.Moderate, "moderate", true),
            new RightNameEntry((int)DiscussionRights.AddWatch , "add-watch", true),
            new RightNameEntry((int)DiscussionRights.AddAnyWatch, "add-any-watch", true),
            new RightNameEntry((int)DiscussionRights.Delete, "delete", true),
            new RightNameEntry((int)DiscussionRights.ReadPermissions, "read-acl", false),
            new RightNameEntry((int)DiscussionRights.ChangePermissions, "write-acl", false),
            new RightNameEntry((int)DiscussionRights.TakeOwnership, "write-owner", true)
            };

        /// <summary>
        /// The order must match the three-letter slots in DiscussionRightsToString; inserting or
        /// reordering entries shifts every label.
        /// </summary>
        static readonly DiscussionRights[] DiscussionRightsOrder = new DiscussionRights[] {
            DiscussionRights.Delete,
            DiscussionRights.ReadPermissions,
            DiscussionRights.ChangePermissions,
            DiscussionRights.TakeOwnership,
            DiscussionRights.Read,
            DiscussionRights.AddTopic,
            DiscussionRights.Moderate,
            DiscussionRights.AddWatch,
            DiscussionRights.AddAnyWatch
        };

        internal override CommonAccessRule AccessRuleFactory(CommonAccessRuleBuilder builder)
        {
            // Rights arrive as names and are turned into a mask through the name table above.
            return new DiscussionAccessRule(builder.Account, (DiscussionRights)ParseMask(builder.Rights), builder.AccessType);
        }

        internal override RightNameEntry[] RightNameEntries
        {
            get { return DiscussionRightNames; }
        }

        /// <summary>
        /// Gets the effective access rights of the current session's user.
        /// </summary>
        public DiscussionRights EffectiveRights
        {
            get { return (DiscussionRights)EffectiveRightsMask; }
        }

        #region Overridden AccessControl members

        /// <summary>
        /// Gets the type of rights asserted by the object.
        /// </summary>
        public override Type AccessRightType
        {
            get { return typeof(DiscussionRights); }
        }

        /// <summary>
        /// Factory method to create access rules for objects of this type.
        /// </summary>
        /// <param name="identityReference">The identity to whom the rule should be applied.</param>
        /// <param name="accessMask">The rights included in the rule.</param>
        /// <param name="isInherited">Whether the rule is applied by inheritance from another object.</param>
        /// <param name="inheritanceFlags">Inheritance flags for the rule.</param>
        /// <param name="propagationFlags">Propagation flags for the rule.</param>
        /// <param name="type">Whether the rule asserts rights (Allow) or denies rights (Deny).</param>
        /// <returns>The new access rule.</returns>
        public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
        {
            // The inheritance, propagation and inherited arguments are ignored; only the identity,
            // mask and allow or deny type are kept.
            return new DiscussionAccessRule(identityReference, (DiscussionRights)accessMask, type);
        }

        /// <summary>
        /// Factory method to create Obnevio access rules for objects of this type.
        /// </summary>
        /// <param name="identityReference">The identity to whom the rule should be applied.</param>
        /// <param name="accessMask">The rights included in the rule.</param>
        /// <param name="isInherited">Whether the rule is applied by inheritance from another object.</param>
        /// <param name="inheritanceFlags">Inheritance flags for the rule.</param>
        /// <param name="propagationFlags">Propagation flags for the rule.</param>
        /// <param name="type">Whether the rule asserts rights (Allow) or denies rights (Deny).</param>
        /// <returns>The new access rule.</returns>
        public override AccessRule AccessRuleFactory(AccountReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
        {
            // Only this overload checks for a null identity before building the rule.
            if (identityReference == null)
                throw new ArgumentNullException("identityReference");
            return new DiscussionAccessRule(identityReference, (DiscussionRights)accessMask, type);
        }

        /// <summary>
        /// Gets the type of right asserted by access rules produced by <see cref="AccessRuleFactory(IdentityReference,int,bool,InheritanceFlags,PropagationFlags,AccessControlType)"/>
        /// and <see cref="AccessRuleFactory(AccountReference,int,bool,InheritanceFlags,PropagationFlags,AccessControlType)"/>.
        /// </summary>
        public override Type AccessRuleType
        {
            get { return typeof(DiscussionAccessRule); }
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        public override Type AuditRuleType
        {
            get { throw new NotSupportedException(); }
        }

        #endregion

        /// <summary>
        /// Converts an enumeration of Discussion right mask into a string.
        /// </summary>
        /// <param name="rights">The discussion rights.</param>
        /// <returns>A short string representation of the discussion rights,
        /// suitable for debugging purposes.</returns>
        public static string DiscussionRightsToString(DiscussionRights rights)
        {
            // Each slot is three characters at a stride of four, skipping the separator. A right
            // counts only when all of its bits are set, otherwise it shows as "---". Nine rights
            // always give 27 characters.
            string magic = "Del|RAc|WAc|WOw|DRd|DAt|DMo|AWa|AAW|";
            StringBuilder b = new StringBuilder(magic.Length);
            for (int i = 0; i < DiscussionRightsOrder.Length; i++)
                if ((rights & DiscussionRightsOrder[i]) == DiscussionRightsOrder[i])
                    b.Append(magic.Substring(4*i, 3));
                else
                    b.Append("---");
            return b.ToString();
        }

        /// <summary>
        /// Adds an access rule, combining it with the rest of the ACL.
        /// </summary>
        /// <param name="rule">An object specifying the access to add.</param>
        public void AddAccessRule(DiscussionAccessRule rule)
        {
            // Rejecting null here gives an ArgumentNullException naming the rule parameter before
            // the base class sees it.
            if (rule == null)
                throw new ArgumentNullException("rule");
            base.AddAccessRule(rule);
        }

        /// <summary>
        /// Removes the rights specified in the passed rule from any rule in the ACL
        /// with the same identity and access type.
        /// </summary>
        /// <param name="rule">An object specifying the access to remove.</param>
        /// <returns>Whether any access rule was removed.</returns>
        public bool RemoveAccessRule(DiscussionAccessRule rule)
        {
            if (rule == null)
                throw new ArgumentNullException("rule");
            return base.RemoveAccessRule(rule);
        }

        /// <summary>
        /// Removes both allowed and denied access rules with the same identity as
        /// the one in the passed rule.
        /// </summary>
        /// <param name="rule">An object specifying the identity to remove.</param>
        /// <remarks>The rights in the passed rule object are ignored.</remarks>
        public void RemoveAccessRuleAll(DiscussionAccessRule rule)
        {
            if (rule == null)
                throw new ArgumentNullException("rule");
            base.RemoveAccessRuleAll(rule);
        }

        /// <summary>
        /// Removes any access rule with the same identity and access type
        /// as the one passed in.
        /// </summary>
        /// <param name="rule">An object specifying the rule to remove.</param>
        /// <remarks>The rights in the passed rule object are ignored.</remarks>
        public void RemoveAccessRuleSpecific(DiscussionAccessRule rule)
        {
            if (rule == null)
                throw new ArgumentNullException("rule");
            base.RemoveAccessRuleSpecific(rule);
        }

        /// <summary>
        /// Adds the specified access rule, removing an existing access rule
        /// with the same identity and access type.
        /// </summary>
        /// <param name="rule">An objection specifying the rule to add.</param>
        public void ResetAccessRule(DiscussionAccessRule rule)
        {
            if (rule == null)
                throw new ArgumentNullException("rule");
            base.ResetAccessRule(rule);
        }

        /// <summary>
        /// Adds the specified access rule, removing an existing access rule
        /// with the same identity and access type and removing any opposite
        /// access rule which would conflict with the new access rule.
        /// </summary>
        /// <param name="rule">An objection specifying the rule to add.</param>
        public void SetAccessRule(DiscussionAccessRule rule)
        {
            if (rule == null)
                throw new ArgumentNullException("rule");
            base.SetAccessRule(rule);
        }
    }
}

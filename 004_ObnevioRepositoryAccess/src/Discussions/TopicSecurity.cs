using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Discussions
{
    /// <summary>
    /// Represents the Access Control List of a <see cref="Topic"/>.
    /// </summary>
    public sealed class TopicSecurity : ObnevioObjectSecurity
    {
        /// <summary>
        /// Maps each right bit to its protocol name; the comment in front of each entry shows the
        /// bit value.
        /// </summary>
        static readonly RightNameEntry[] TopicRightNames = {
/* 0x1 */       new RightNameEntry((int)(TopicRights.Read), "read", false),
/* 0x2 */       new RightNameEntry((int)(TopicRights.AddComment), "add-comment", true),
/* 0x4 */       new RightNameEntry((int)(TopicRights.EditComment), "edit-comment", true),
/* 0x8 */       new RightNameEntry((int)(TopicRights.DeleteComment), "delete-comment", true),
/* 0x10 */       new RightNameEntry((int)(TopicRights.AddAttachment), "add-attachment", true),
/* 0x20 */       new RightNameEntry((int)(TopicRights.AddWatch), "add-watch", true),
/* 0x40 */       new RightNameEntry((int)(TopicRights.AddAnyWatch), "add-any-watch", true),
/* 0x10000 */       new RightNameEntry((int)(TopicRights.Delete), "delete", true),
/* 0x20000 */       new RightNameEntry((int)(TopicRights.ReadPermissions), "read-acl", false),
/* 0x40000 */       new RightNameEntry((int)(TopicRights.ChangePermissions), "write-acl", false),
/* 0x80000 */       new RightNameEntry((int)(TopicRights.TakeOwnership), "write-owner", true),
};

        internal override CommonAccessRule AccessRuleFactory(CommonAccessRuleBuilder builder)
        {
            // The rights string from the builder is converted to a mask through the name table
            // above.
            return new TopicAccessRule(builder.Account, (TopicRights)ParseMask(builder.Rights), builder.AccessType);
        }
        internal override RightNameEntry[] RightNameEntries
        {
            get { return TopicRightNames; }
        }

        public override Type AccessRightType
        {
            get { return typeof(TopicRights); }
        }
        /// <summary>
        /// Creates and returns a <see cref="TopicAccessRule"/> from the given parameters.
        /// </summary>
        public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
        {
            // Inheritance and propagation arguments are ignored; topic rules carry only account,
            // rights and allow or deny.
            return new TopicAccessRule(identityReference, (TopicRights)accessMask, type);
        }
        public override AccessRule AccessRuleFactory(AccountReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
        {
            if (identityReference == null)
                throw new ArgumentNullException("identityReference");

            return new TopicAccessRule(identityReference, (TopicRights)accessMask, type);
        }
        public override Type AccessRuleType
        {
            get { return typeof(TopicAccessRule); }
        }

        /// <summary>
        /// Not supported by the Topic type.
        /// </summary>
        /// <exception cref="NotSupportedException">Always thrown</exception>
        public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Not supported by the Topic type.
        /// </summary>
        /// <exception cref="NotSupportedException">Always thrown</exception>
       public override Type AuditRuleType
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// The order must match the three-letter abbreviations in TopicRightsToString, one
        /// abbreviation per position.
        /// </summary>
        private static readonly TopicRights[] TopicRightsOrder = {
            TopicRights.Delete,
            TopicRights.ReadPermissions,
            TopicRights.ChangePermissions,
            TopicRights.TakeOwnership,

            TopicRights.Read,
            TopicRights.AddComment,
            TopicRights.EditComment,
            TopicRights.DeleteComment,
            TopicRights.AddAttachment,
            TopicRights.AddWatch,
            TopicRights.AddAnyWatch,
        };

        /// <summary>
        /// Returns a string representation of the given <see cref="TopicRights"/> mask.
        /// </summary>
        public static string TopicRightsToString(TopicRights rights)
        {
            // Each abbreviation takes 4 characters including the separator, so position i starts
            // at i * 4; a right held shows its letters and a missing one shows "---". For Read and
            // Delete only, the result starts with "Del" and has "TRd" in fifth place, 33
            // characters in all.
            string allRights = "Del|RAc|WAc|WOw|TRd|ACo|ECo|DCo|AAt|AWa|AAW|";
            StringBuilder sb = new StringBuilder(allRights.Length);

            for (int i = 0; i < TopicRightsOrder.Length; ++i)
            {
                // A right counts only when all its bits are set in the mask.
                if ((rights & TopicRightsOrder[i]) == TopicRightsOrder[i])
                    sb.Append(allRights.Substring(i * 4, 3));
                else
                    sb.Append("---");
            }
            return sb.ToString();
        }

        public TopicRights EffectiveRights
        {
            get { return (TopicRights)base.EffectiveRightsMask; }
        }

        /// <summary>
        /// Adds the specified access rule to the ACL.
        /// </summary>
        public void AddAccessRule(TopicAccessRule rule)
        {
            if (rule == null)
                throw new ArgumentNullException("rule");
            base.AddAccessRule(rule);
        }
        /// <summary>
        /// Removes access rules that contain the same account as the specified access rule and match qualifiers of the specified access rule.
        /// </summary>
        public bool RemoveAccessRule(TopicAccessRule rule)
        {
            if (rule == null)
                throw new ArgumentNullException("rule");
            else
                return base.RemoveAccessRule(rule);
        }
        /// <summary>
        /// Removes all access rules that contain the same account as the specified access rule, regardless of qualifiers.
        /// </summary>
        public void RemoveAccessRuleAll(TopicAccessRule rule)
        {
            if (rule == null)
                throw new ArgumentNullException("rule");
            base.RemoveAccessRuleAll(rule);
        }
        /// <summary>
        /// Removes all access rules that exactly match the specified access rule.
        /// </summary>
        public void RemoveAccessRuleSpecific(TopicAccessRule rule)
        {
            if (rule == null)
                throw new ArgumentNullException("rule");
            base.RemoveAccessRuleSpecific(rule);
        }
        /// <summary>
        /// Reset all access rules that use the same account as the specified access rule.
        /// </summary>
        public void ResetAccessRule(TopicAccessRule rule)
        {
            if (rule == null)
                throw new ArgumentNullException("rule");
            base.ResetAccessRule(rule);
        }
        /// <summary>
        /// Removes all access rules that use the same account as the specified access rule and then adds the specified access rule.
        /// </summary>
        public void SetAccessRule(TopicAccessRule rule)
        {
            if (rule == null)
                throw new ArgumentNullException("rule");
            base.SetAccessRule(rule);
        }
    }
}

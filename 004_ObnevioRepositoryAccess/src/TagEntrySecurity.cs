using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Sets access rights on a tag.
    /// </summary>
    /// <remarks>
    /// <para>Since no actual Win32 entity backs this object,
    /// we hardcoded the FeatureRights, but if Win32
    /// used classes, we'd have to create a separate
    /// .Net provider class called TagEntryRights.
    /// </para>
    /// </remarks>
    public sealed class TagEntrySecurity : ObnevioObjectSecurity
    {
        /// <summary>
        /// The two rights that can be named in a tag entry rule; each pairs a FeatureRights value
        /// with the name used when the mask is parsed or printed.
        /// </summary>
        private static readonly RightNameEntry[] FeatureRightsName = new RightNameEntry[] {
            new RightNameEntry((int) FeatureRights.Export, "export", true),
            new RightNameEntry((int) FeatureRights.Print, "print", true),
        };
        /// <summary>
        /// Callers building rules by reflection get FeatureRights and TagEntryAccessRule from
        /// these, so both must change together with the factories below.
        /// </summary>
        public override Type AccessRightType { get { return typeof(FeatureRights); } }
        public override Type AccessRuleType { get { return typeof(TagEntryAccessRule); } }

        internal override RightNameEntry[] RightNameEntries
        {
            get { return FeatureRightsName; }
        }

        /// <summary>
        /// Turns a parsed builder into a rule; ParseMask resolves the rights text against
        /// RightNameEntries, so only "export" and "print" are recognised here.
        /// </summary>
        internal override CommonAccessRule AccessRuleFactory(CommonAccessRuleBuilder builder)
        {
            return new TagEntryAccessRule(builder.Account, (FeatureRights) ParseMask(builder.Rights), builder.AccessType);
        }

        /// <summary>
        /// Constructs a TagEntryAccessRule for the specified IdentityReference.
        /// </summary>
        /// <param name="identityReference">A valid identity reference (<see cref="StandardAccountReference"/> or <see cref="SecurityIdentifier"/>) which represents a repository account</param>
        /// <param name="accessMask">An integer which represents a <see cref="FeatureRights"/> valuse</param>
        /// <param name="isInherited">True if this rule is inherited</param>
        /// <param name="inheritanceFlags">Set to <see cref="InheritanceFlags.None"/></param>
        /// <param name="propagationFlags">Set to <see cref="PropagationFlags.None"/></param>
        /// <param name="type">Get or set <see cref="AccessControlType"/> values</param>
        /// <returns>the newly created TagEntryAccessRule</returns>
        public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
        {
            // Inheritance and propagation flags are dropped: tag entry rules are never inherited,
            // whatever the caller passes.
            return new TagEntryAccessRule(identityReference, (FeatureRights)accessMask, type);
        }

        /// <summary>
        /// Constructs a TagEntryAccessRule for the specified account reference.
        /// </summary>
        /// <param name="identityReference">A valid identity reference which represents a repository account</param>
        /// <param name="accessMask">An integer which represents a <see cref="FeatureRights"/> valuse</param>
        /// <param name="isInherited">True if this rule is inherited</param>
        /// <param name="inheritanceFlags">Set to <see cref="InheritanceFlags.None"/></param>
        /// <param name="propagationFlags">Set to <see cref="PropagationFlags.None"/></param>
        /// <param name="type">Get or set <see cref="AccessControlType"/> values</param>
        /// <returns>the newly created TagEntryAccessRule</returns>
        public override AccessRule AccessRuleFactory(AccountReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
        {
            // Unlike the IdentityReference overload, a null account is rejected here before the
            // rule is built.
            if (identityReference == null) throw new ArgumentNullException("identityReference");
            return new TagEntryAccessRule(identityReference, (FeatureRights)accessMask, type);
        }

        /// <summary>
        /// Constructs a TagEntryAccessRule for the specified account reference (<see cref="StandardAccountReference"/> or <see cref="SecurityIdentifier"/>)
        /// </summary>
        /// <param name="acctReference">A valid identity reference which represents a repository account</param>
        /// <param name="featureRights">One or more <see cref="FeatureRights"/> valuse</param>
        /// <param name="type">Get or set <see cref="AccessControlType"/> values</param>
        /// <returns>the newly created TagEntryAccessRule</returns>
        public AccessRule AccessRuleFactory(AccountReference acctReference, FeatureRights featureRights, AccessControlType type)
        {
            // No null check here; validation of acctReference is left to the TagEntryAccessRule
            // constructor.
            return new TagEntryAccessRule(acctReference, featureRights, type);
        }

        /// <summary>
        /// Constructs a TagEntryAccessRule for the specified IdentityReference.
        /// </summary>
        /// <param name="identityReference">A valid identity reference (<see cref="StandardAccountReference"/> or <see cref="SecurityIdentifier"/>) which represents a repository account</param>
        /// <param name="featureRights">One or more o<see cref="FeatureRights"/> values</param>
        /// <param name="type">Get or set <see cref="AccessControlType"/> values</param>
        /// <returns>the newly created TagEntryAccessRule</returns>
        public AccessRule AccessRuleFactory(IdentityReference identityReference, FeatureRights featureRights, AccessControlType type)
        {
            return new TagEntryAccessRule(identityReference, featureRights, type);
        }

        /// <summary>
        /// Auditing is not supported for tags; any caller that enumerates audit rules through the
        /// base class will get NotSupportedException.
        /// </summary>
        public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Throws rather than returning null, so generic code that reads AuditRuleType must catch
        /// NotSupportedException.
        /// </summary>
        public override Type AuditRuleType { get { throw new NotSupportedException(); } }

        /// <summary>
        /// Add a new TagEntryAccessRule for this object
        /// </summary>
        /// <param name="rule">the rule to add</param>
        public void AddAccessRule(TagEntryAccessRule rule)
        {
            // Each public wrapper narrows the base method to TagEntryAccessRule and rejects null
            // before the base call.
            if (rule == null) throw new ArgumentNullException("rule");
            base.AddAccessRule(rule);
        }

        /// <summary>
        /// Remove an access rule for this object
        /// </summary>
        /// <param name="rule">the rule to delete</param>
        public bool RemoveAccessRule(TagEntryAccessRule rule)
        {
            if (rule == null) throw new ArgumentNullException("rule");
            return base.RemoveAccessRule(rule);
        }

        /// <summary>
        /// Removes all access rules with this object's IdentityReference, inherited or not
        /// </summary>
        /// <param name="rule">the target account's, username, for example.</param>
        public void RemoveAccessRuleAll(TagEntryAccessRule rule)
        {
            if (rule == null) throw new ArgumentNullException("rule");
            base.RemoveAccessRuleAll(rule);
        }

        /// <summary>
        /// Removes all access rules with this object's IdentityReference and Rights, inherited or not
        /// </summary>
        /// <remarks>Also removes all AccessRulesControlTypes that match. For example, if you
        /// passed in an access rules with a Control Type of Deny, any explicit allow rights for
        /// this ACC are removed.
        /// </remarks>
        /// <param name="rule">the target account's, username, for example.</param>
        public void RemoveAccessRuleSpecific(TagEntryAccessRule rule)
        {
            if (rule == null) throw new ArgumentNullException("rule");
            base.RemoveAccessRuleSpecific(rule);
        }

        /// <summary>
        /// Removes all access rules for this account, then adds the passed-in rule.
        /// </summary>
        /// <param name="rule">the target account's, username, for example.</param>
        public void ResetAccessRule(TagEntryAccessRule rule)
        {
            if (rule == null) throw new ArgumentNullException("rule");
            // Replaces every rule for the rule's account with this one, so rights granted earlier
            // for that account are lost.
            base.ResetAccessRule(rule);
        }

        /// <summary>
        /// Modifies access rules for this target repository object. If the target account
        /// already has an explicit access rule then it is updated; otherwise a new access
        /// rule for the target account is created for the rights requested.
        /// </summary>
        /// <param name="rule">the object to update (or add)</param>
        public void SetAccessRule(TagEntryAccessRule rule)
        {
            if (rule == null) throw new ArgumentNullException("rule");
            // Updates the account's explicit rule in place when one exists, otherwise adds it.
            base.SetAccessRule(rule);
        }
    }
}

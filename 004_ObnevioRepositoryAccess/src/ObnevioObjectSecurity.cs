using System;
using System.Collections.Generic;
using System.Xml;
using System.Security.Principal;
using System.Security.AccessControl;

using Obnevio.HttpClient;
using Obnevio.RepositoryAccess;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Base class for Obnevio security classes.
    /// </summary>
    public abstract class ObnevioObjectSecurity : CommonObjectSecurity
    {
        internal ObnevioObjectSecurity()
            : this(false, false)
        {
        }

        /// <summary>
        /// Sets a access rule on the ACL of the resource.
        /// </summary>
        /// <param name="rule">Access Rule</param>
        protected void SetAccessRule(CommonAccessRule rule)
        {
            // Replaces every rule of the same type, principal and scope with this one. Rules of
            // the opposite type for the same principal are kept.
            CommonAccessRuleComparer ruleComparer = new CommonAccessRuleComparer(rule);
            if (rule.AccessControlType == AccessControlType.Deny)
            {
                denyRules.RemoveAll(ruleComparer.HasSamePrincipleAndScope);
                denyRules.Add(rule);
            }
            else
            {
                allowRules.RemoveAll(ruleComparer.HasSamePrincipleAndScope);
                allowRules.Add(rule);
            }

            base.SetAccessRule(rule);
        }

        private List<CommonAccessRule> allowRules = new List<CommonAccessRule>(8);
        private List<CommonAccessRule> denyRules = new List<CommonAccessRule>(8);
        private List<CommonAccessRule> inheritedRules = new List<CommonAccessRule>(8);
        private int effectiveMask;
        private Exception accessRuleStatus;
        private Exception effectiveRightStatus;
        private bool supportInheritance;


        internal bool DeletedObject { get; set; }

        internal ObnevioObjectSecurity(bool container, bool supportInherit)
            : base(container)
        {
            supportInheritance = supportInherit;
        }

        /// <summary>
        /// Gets the effective trustee rights for the user or group specified by GetEffectiveRights.
        /// </summary>
        internal int EffectiveRightsMask
        {
            get
            {
                // Raises the error recorded when current-user-privilege-set could not be read,
                // instead of returning a mask of 0.
                if (effectiveRightStatus != null)
                    throw effectiveRightStatus;

                return effectiveMask;
            }
        }

        /// <summary>
        /// An abstract method that constructs an access rule.
        /// </summary>
        /// <param name="identityReference">The identity of the trustee</param>
        /// <param name="accessMask">The set of accesses that will be allowed or denied.</param>
        /// <param name="isInherited">true if the audit rule is inherited</param>
        /// <param name="inheritanceFlags">Specifies the inheritance properties of the new audit rule.</param>
        /// <param name="propagationFlags">Specifies whether audits are propagated to child objects.</param>
        /// <param name="type">A enumeration value that specifies whether the rights are allowed or denied.</param>
        /// <returns>The constructed access rule.</returns>
        public abstract AccessRule AccessRuleFactory(AccountReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type);

        internal abstract CommonAccessRule AccessRuleFactory(CommonAccessRuleBuilder builder);

        /// <summary>
        /// Always throws NotSupportedException.
        /// </summary>
        public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always throws NotSupportedException.
        /// </summary>
        public override Type AuditRuleType
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Adds a resource access rule to the ACL.
        /// </summary>
        /// <param name="rule">The access rule.</param>
        protected void AddAccessRule(CommonAccessRule rule)
        {
            if (rule.IsInherited)
                throw new ArgumentException("Inherited access rules cannot be added.");
            InternalAddAccessRule(rule);
        }

        /// <summary>
        /// Removes a inclusive rights from an existing resource access rule .
        /// </summary>
        /// <param name="rule">The resource access rule.</param>
        /// <returns>true if the access rule is found and removed; otherwise, false. </returns>
        protected bool RemoveAccessRule(CommonAccessRule rule)
        {
            CommonAccessRuleComparer ruleComparer = new CommonAccessRuleComparer(rule);
            CommonAccessRule allowRule = allowRules.Find(ruleComparer.IsIncludeRule);
            CommonAccessRule denyRule = denyRules.Find(ruleComparer.IsIncludeRule);

            if (allowRule == null && denyRule == null)
                return false;

            // When both an allow and a deny rule include the given rule, only the allow rule is
            // trimmed here, and the deny list is left unchanged.
            if (allowRule != null)
            {
                // XOR removes the requested bits only when they are already set in the existing
                // rule. For example, existing 0b0111 with a removal of 0b0011 gives 0b0100. When
                // the result is 0, the rule is dropped entirely.
                int newMask = (rule.RightsMask ^ allowRule.RightsMask);
                int ai = allowRules.IndexOf(allowRule);
                if (newMask == 0)
                    allowRules.RemoveAt(ai);
                else
                    allowRules[ai] = MakeNewCommonRule(allowRule, rule.AccountReference, newMask);
            }
            else
            {
                int newMask = (rule.RightsMask ^ denyRule.RightsMask);
                int di = denyRules.IndexOf(denyRule);
                if (newMask == 0)
                    denyRules.RemoveAt(di);
                else
                    denyRules[di] = MakeNewCommonRule(denyRule, rule.AccountReference, newMask);
            }

            base.RemoveAccessRule(rule);
            return true;
        }

        /// <summary>
        /// Removes all resource access rules with the same security identifier as the rule.
        /// </summary>
        /// <param name="rule">Resource Access Rule</param>
        protected void RemoveAccessRuleAll(CommonAccessRule rule)
        {
            CommonAccessRuleComparer ruleComparer = new CommonAccessRuleComparer(rule);
            denyRules.RemoveAll(ruleComparer.HasSamePrincipal);
            allowRules.RemoveAll(ruleComparer.HasSamePrincipal);
            base.RemoveAccessRuleAll(rule);
        }

        /// <summary>
        /// Removes all resource access rules with the same identifier, access mask, 
        /// and type as the specified rule from the persisted ACL.
        /// </summary>
        /// <param name="rule">Resource Access Rule</param>
        protected void RemoveAccessRuleSpecific(CommonAccessRule rule)
        {
            CommonAccessRuleComparer ruleComparer = new CommonAccessRuleComparer(rule);
            if (rule.AccessControlType == AccessControlType.Deny)
                denyRules.RemoveAll(ruleComparer.HasSamePrincipalAndMask);
            else
                allowRules.RemoveAll(ruleComparer.HasSamePrincipalAndMask);

            base.RemoveAccessRuleSpecific(rule);
        }

        /// <summary>
        /// Removes all existing resource access rules associated with the same
        /// security identifier as the specified access rule from the persisted ACL.
        /// Adds the specified rule to the persisted ACL.
        /// </summary>
        /// <param name="rule">Resource Access Rule</param>
        protected void ResetAccessRule(CommonAccessRule rule)
        {
            // Only the entries for this rule's principal are removed from both lists before the
            // rule is added.
            CommonAccessRuleComparer ruleComparer = new CommonAccessRuleComparer(rule);
            allowRules.RemoveAll(ruleComparer.HasSamePrincipal);
            denyRules.RemoveAll(ruleComparer.HasSamePrincipal);
            // The base class may purge the principal through PurgeAccessRules, so it runs before
            // the rule is added to the local lists.
            base.ResetAccessRule(rule);

            if (rule.AccessControlType == AccessControlType.Allow)
                allowRules.Add(rule);
            else
                denyRules.Add(rule);
        }

        /// <summary>
        /// Adds a prohibit or allow resource access rule.
        /// </summary>
        /// <param name="rule">Resource Access Rule</param>
        /// <param name="modification">An access control modification.</param>
        /// <param name="modified">When this method returns, contains true if the access control modification was successfully completed; otherwise, false. </param>
        /// <returns>true if the modification was successful.</returns>
        public bool ModifyAccessRule(AccessControlModification modification, CommonAccessRule rule, out bool modified)
        {
            if (rule == null)
                throw new ArgumentNullException("rule");

            // Remove is rejected because trimming through RemoveAccessRule is not offered by this
            // path. Unknown values skip the local lists and fall through to the base class.
            switch (modification)
            {
                case AccessControlModification.Add:
                    AddAccessRule(rule);
                    break;
                case AccessControlModification.Remove:
                    throw new NotSupportedException();
                case AccessControlModification.RemoveAll:
                    RemoveAccessRuleAll(rule);
                    break;
                case AccessControlModification.RemoveSpecific:
                    RemoveAccessRuleSpecific(rule);
                    break;
                case AccessControlModification.Reset:
                    ResetAccessRule(rule);
                    break;
                case AccessControlModification.Set:
                    SetAccessRule(rule);
                    break;
            }
            
            // The base ACL is also updated after the local lists. The protected helpers called
            // above update the base class too, so the base change is applied a second time.
            base.ModifyAccessRule(modification, rule, out modified);
            
            return modified;
        }

        /// <summary>
        /// Always throws NotSupportedException.
        /// </summary>
        protected override bool ModifyAudit(AccessControlModification modification, AuditRule rule, out bool modified)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always throws NotSupportedException.
        /// </summary>
        /// <param name="rule">Access Rule</param>
        /// <param name="modified">When this method returns, contains true if the access control modification was successfully completed; otherwise, false. </param>
        /// <param name="modification">An access control modification.</param>
        /// <returns>true if the modification was successful.</returns>
        public override bool ModifyAuditRule(AccessControlModification modification, AuditRule rule, out bool modified)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Removes all resource access rules for the specified SID from the persisted ACL.
        /// </summary>
        /// <param name="identity">A security identifier.</param>
        public override void PurgeAccessRules(IdentityReference identity)
        {
            allowRules.RemoveAll(rule => rule.IdentityReference == identity);
            denyRules.RemoveAll(rule => rule.IdentityReference == identity);
            base.PurgeAccessRules(identity);
        }

        /// <summary>
        /// Always throws NotSupportedException
        /// </summary>
        /// <param name="identity"></param>
        public override void PurgeAuditRules(IdentityReference identity)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sets whether to protect the object's Discretionary Access Control List (DACL)
        /// from inheriting resource access rules using inheritance.
        /// </summary>
        /// <param name="isProtected">
        /// true to protect the object's DACL from inheriting resource access rules using inheritance. 
        /// false to allow resource access rules to be inherited from the parent object.</param>
        /// <param name="preserveInheritance">
        /// true to preserve inherited resource access rules on the object's DACL.
        /// false to remove inherited resource access rules from the object's DACL.
        /// </param>
        public void SetAccessRuleProtection(bool isProtected, bool preserveInheritance)
        {
            if (isProtected)
            {
                if (preserveInheritance)
                {
                    // When inheritance is cut but preserved, every inherited rule is copied as an
                    // explicit rule with the same mask, flags and type. The inherited originals
                    // are then dropped below, leaving only the explicit copies.
                    AccessRuleCollection acl = GetAccessRules(false, true);
                    foreach (CommonAccessRule rule in acl)
                    {
                        CommonAccessRule nonInheritedRule;
                        if (rule.AccountReference != null)
                            nonInheritedRule = (CommonAccessRule)AccessRuleFactory(rule.AccountReference, rule.RightsMask, false, rule.InheritanceFlags, rule.PropagationFlags, rule.AccessControlType);
                        else
                            nonInheritedRule = (CommonAccessRule)AccessRuleFactory(rule.IdentityReference, rule.RightsMask, false, rule.InheritanceFlags, rule.PropagationFlags, rule.AccessControlType);

                        InternalAddAccessRule(nonInheritedRule);
                    }
                }
                // This runs for any isProtected call, so protecting with preserveInheritance false
                // discards the inherited rules without copying them.
                denyRules.RemoveAll(rule => rule.IsInherited);
                allowRules.RemoveAll(rule => rule.IsInherited);
            }
            base.SetAccessRuleProtection(isProtected, preserveInheritance);

        }

        /// <summary>
        /// Gets the collection of resource access rules associated with this <see cref="EntrySecurity"/>
        /// </summary>
        /// <returns>
        /// An <see cref="AccessRuleCollection"/> of all inherited and non-inherited rights.
        /// </returns>
        public AccessRuleCollection GetAccessRules()
        {
            return GetAccessRules(true, true);
        }

        /// <summary>
        /// Gets the collection of resource access rules associated with this <see cref="EntrySecurity"/>
        /// </summary>
        /// <param name="includeExplicit">true to include explicit rules; otherwise, false.</param>
        /// <param name="includeInherited">true to include inherited rules; otherwise, false.</param>
        /// <returns>
        /// A collection of <see cref="AccessRule"/> objects. This collection can be empty;
        /// </returns>
        public AccessRuleCollection GetAccessRules(bool includeExplicit, bool includeInherited)
        {
            // A failed ACL read is recorded in accessRuleStatus and raised here on every call.
            // This keeps callers from mistaking an ACL that could not be read for an empty one.
            if (accessRuleStatus != null)
                throw accessRuleStatus;

            // Deny rules are placed ahead of allow rules, and that order is kept in the returned
            // collection and when the rules are written to the server.
            List<CommonAccessRule> allRules = new List<CommonAccessRule>();
            allRules.AddRange(denyRules);
            allRules.AddRange(allowRules);

            if (!includeExplicit)
                allRules.RemoveAll(rule => !rule.IsInherited);
            if (!includeInherited)
                allRules.RemoveAll(rule => rule.IsInherited);

            return new AccessRuleCollection(allRules);
        }

        /// <summary>
        /// Always throws NotSupportedException.
        /// </summary>
        /// <param name="includeExplicit">true to include explicit rules; otherwise, false.</param>
        /// <param name="includeInherited">true to include inherited rules; otherwise, false.</param>
        /// <param name="targetType">A type that derives from AccountReference.</param>
        /// <returns>
        /// A collection of <see cref="AccessRule"/> objects. 
        /// </returns>
        public AuthorizationRuleCollection GetAccessRules(bool includeExplicit, bool includeInherited, Type targetType)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Removes all resource access rules for the specified security identifier from the 
        /// persisted ACL.
        /// </summary>
        /// <param name="identity">
        /// A LFAccountReference to an existing ObnevioUser, ObnevioGroup, AD user or group, local user or group,
        /// and Azure AD user or group.
        /// </param>
        public void PurgeAccessRules(AccountReference identity)
        {
            if (identity == null)
                throw new ArgumentNullException("identity");
            PurgeAccessRules(identity.ToSecurityIdentifier());
        }

        internal virtual RightNameEntry[] RightNameEntries
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Reads a PROPFIND multistatus body. Each propstat carries one status and optional error
        /// code, and these apply to the property named inside it. Element names are matched by
        /// their prefixed form ("D:prop", "D:acl"), so the response must use those prefixes.
        /// </summary>
        private void FromXml(XmlReader reader, Session session)
        {
            while (reader.ReadToFollowing("propstat", XmlUtil.DavNamespace))
            {
                // Status and error are reset for each propstat, so a failure in one propstat never
                // marks another property as failed. A propstat without a status element counts as
                // 200.
                int status = 200;
                uint error = 0;
                string statType = null;
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "D:propstat")
                        break;
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "D:prop")
                        {
                            while (reader.Read())
                            {
                                if (reader.NodeType == XmlNodeType.EndElement)
                                {
                                    if (reader.Name == "D:prop")
                                        break;
                                    else
                                        continue;
                                }
                                if (reader.NodeType == XmlNodeType.Element)
                                {
                                    // statType remembers the last property element seen inside
                                    // D:prop. It decides whether the status read afterwards is
                                    // stored against the access rules or against the effective
                                    // rights.
                                    statType = reader.Name;
                                    if (reader.Name == "D:acl" && !reader.IsEmptyElement)
                                    {
                                        while (reader.Read())
                                        {
                                            if (reader.NodeType == XmlNodeType.EndElement)
                                            {
                                                if (reader.Name == "D:acl")
                                                    break;
                                                else
                                                    continue;
                                            }
                                            if (reader.NodeType == XmlNodeType.Element && reader.Name == "D:ace")
                                            {
                                                if (!reader.IsEmptyElement)
                                                {
                                                    CommonAccessRuleBuilder builder = new CommonAccessRuleBuilder(reader);
                                                    while (reader.Read())
                                                    {
                                                        if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "D:ace")
                                                            break;
                                                        builder.FromXml(reader, session);
                                                    }
                                                    // Parsed entries go through InternalAddAccessRule,
                                                    // so two entries for the same principal, type and
                                                    // scope are merged into one rule with the union of
                                                    // their masks.
                                                    InternalAddAccessRule(AccessRuleFactory(builder));
                                                }
                                            }
                                        }
                                    }
                                    else if (reader.Name == "D:current-user-privilege-set" && !reader.IsEmptyElement)
                                    {
                                        AccessRightCollection rightName = new AccessRightCollection(reader);
                                        while (reader.Read())
                                        {
                                            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "D:current-user-privilege-set")
                                                break;

                                            rightName.FromXml(reader);
                                        }
                                        effectiveMask = ParseMask(rightName.Rights);
                                    }
                                    else if (reader.Name == "D:owner" && !reader.IsEmptyElement)
                                    {
                                        while (reader.Read())
                                        {
                                            if (reader.NodeType == XmlNodeType.EndElement)
                                            {
                                                if (reader.Name == "D:owner")
                                                    break;
                                                else
                                                    continue;
                                            }
                                            if (reader.NodeType == XmlNodeType.Element && reader.Name == "D:href")
                                            {
                                                LfHReference href = new LfHReference(reader, session);
                                                if (href.Type == ReferenceType.Sid)
                                                {
                                                    this.SetOwner(new SecurityIdentifier(href.Destination));
                                                    WriteLock();
                                                    // SetOwner marks the owner as modified. Clearing the
                                                    // flag here means that an owner just read from the
                                                    // server is not sent back by SaveSecurityToServer.
                                                    OwnerModified = false;
                                                    WriteUnlock();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (reader.Name == "D:status")
                        {
                            status = ProtocolUtil.ParseHttpStatusCode(reader.ReadString());
                        }
                        else if (reader.Name == "LF:errorcode")
                        {
                            error = ProtocolUtil.DecodeErrorCode(reader.ReadString());
                        }

                        // DecodeError is called for each element read after the property,
                        // including the status and errorcode elements. The stored exception
                        // therefore reflects the last status and error seen in this propstat. A
                        // null result leaves the property readable, and a non-null result is
                        // thrown later by GetAccessRules or EffectiveRightsMask.
                        if (statType == "D:acl")
                        {
                            accessRuleStatus = ProtocolUtil.DecodeError(status, error);
                        }
                        else if (statType == "D:current-user-privilege-set")
                        {
                            effectiveRightStatus = ProtocolUtil.DecodeError(status, error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the privilege names under current-user-privilege-set or user-privilege-set and
        /// converts them to a mask. It returns at the end of the first such element. If neither
        /// element is present, it reads to the end of the document and returns the mask of what it
        /// found, which is 0.
        /// </summary>
        private int EffectiveRightsFromXml(XmlReader reader)
        {
            List<string> rights = new List<string>();
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.LocalName == "current-user-privilege-set" ||
                        reader.LocalName == "user-privilege-set")
                    {
                        if (reader.IsEmptyElement)
                            return ParseMask(rights.ToArray());

                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.EndElement)
                            {
                                if (reader.LocalName == "current-user-privilege-set" ||
                                    reader.LocalName == "user-privilege-set")
                                    return ParseMask(rights.ToArray());
                            }
                            if (reader.NodeType == XmlNodeType.Element &&
                                reader.NamespaceURI == XmlUtil.DavNamespace &&
                                reader.LocalName == "privilege")
                            {
                                // A DAV privilege element wraps a single right element. This loop
                                // skips forward to that child so that its local name can be
                                // recorded, whichever namespace it is in.
                                while (reader.Read())
                                {
                                    if (reader.NodeType == XmlNodeType.Element)
                                        break;
                                }
                                rights.Add(reader.LocalName);
                            }
                        }
                    }
                }
            }
            return ParseMask(rights.ToArray());
        }

        /// <summary>
        /// Combines the rights named in the list into a rights mask.
        /// </summary>
        /// <param name="rights">Local names of the access rights</param>
        internal int ParseMask(string[] rights)
        {
            int mask = 0;

            for (int n = 0; n < rights.Length; n++)
            {
                for (int j = 0; j < RightNameEntries.Length; j++)
                {
                    if (rights[n] == RightNameEntries[j].LocalName)
                    {
                        mask |= RightNameEntries[j].Rights;
                        break;
                    }
                }
            }
            return mask;
        }

        /// <summary>
        /// Gets the right name entries contained in the rights mask.
        /// </summary>
        /// <param name="mask"></param>
        private RightNameEntry[] ToRightName(int mask)
        {
            List<RightNameEntry> xmlNames = new List<RightNameEntry>();
            for (int i = 0; i < RightNameEntries.Length; i++)
            {
                if ((RightNameEntries[i].Rights & mask) != 0)
                {
                    xmlNames.Add(RightNameEntries[i]);
                }
            }
            return xmlNames.ToArray();
        }

        /// <summary>
        /// Adds the rule to the ACL, merging its rights into a similar existing rule.
        /// </summary>
        /// <param name="rule"></param>
        private void InternalAddAccessRule(CommonAccessRule rule)
        {
            CommonAccessRuleComparer ruleComparer = new CommonAccessRuleComparer(rule);

            var allowRule = allowRules.Find(ruleComparer.IsSimilarRule);
            var denyRule = denyRules.Find(ruleComparer.IsSimilarRule);

            if (allowRule == null && denyRule == null)
            {
                if (rule.AccessControlType == AccessControlType.Allow)
                    allowRules.Add(rule);
                else
                    denyRules.Add(rule);

            }
            else if (allowRule == null)
            {
                if (rule.AccessControlType == AccessControlType.Deny)
                {
                    int newMask = rule.RightsMask | denyRule.RightsMask;
                    if (newMask != denyRule.RightsMask)
                        denyRules[denyRules.IndexOf(denyRule)] = MakeNewCommonRule(denyRule, rule.AccountReference, newMask);
                }
                else
                    allowRules.Add(rule);
            }
            else if (denyRule == null)
            {
                if (rule.AccessControlType == AccessControlType.Allow)
                {
                    int newMask = rule.RightsMask | allowRule.RightsMask;
                    if (newMask != allowRule.RightsMask)
                        allowRules[allowRules.IndexOf(allowRule)] = MakeNewCommonRule(allowRule, rule.AccountReference, newMask);
                }
                else
                    denyRules.Add(rule);
            }
            else if (rule.AccessControlType == AccessControlType.Allow)
            {
                int newMask = rule.RightsMask | allowRule.RightsMask;
                if (newMask != allowRule.RightsMask)
                    allowRules[allowRules.IndexOf(allowRule)] = MakeNewCommonRule(allowRule, rule.AccountReference, newMask);
            }
            else
            {
                int newMask = rule.RightsMask | denyRule.RightsMask;
                if (newMask != denyRule.RightsMask)
                    denyRules[denyRules.IndexOf(denyRule)] = MakeNewCommonRule(denyRule, rule.AccountReference, newMask);
            }

            base.AddAccessRule(rule);
        }

        private void WriteAccessRulesToXml(XmlWriter writer, Session session)
        {
            writer.WriteStartElement("D", "acl", XmlUtil.DavNamespace);
            writer.WriteAttributeString("xmlns", "LF", null, XmlUtil.LfNamespace);

            // Only explicit rules are sent, since inherited rules come from the parent. The cast
            // requires every rule's identity to be a SecurityIdentifier.
            foreach (CommonAccessRule rule in GetAccessRules(true, false))
            {
                writer.WriteStartElement("D", "ace", XmlUtil.DavNamespace);
                SecurityIdentifier sid = (SecurityIdentifier)rule.IdentityReference;
                // Begin of Principal
                writer.WriteStartElement("D", "principal", XmlUtil.DavNamespace);
                writer.WriteElementString("href", XmlUtil.DavNamespace, ProtocolUtil.GetRepositoryHref(session) + "/sid/" + sid.Value);
                writer.WriteEndElement();
                // End of Principal
                // Begin of Grant/Deny
                writer.WriteStartElement("D", rule.AccessControlType == AccessControlType.Allow ? "grant" : "deny", XmlUtil.DavNamespace);
                writer.WriteStartElement("D", "privilege", XmlUtil.DavNamespace);
                RightNameEntry[] xmlRightName = ToRightName(rule.RightsMask);
                for (int j = 0; j < xmlRightName.Length; j++)
                {
                    if (xmlRightName[j].IsLfNS)
                    {
                        writer.WriteElementString("LF", xmlRightName[j].LocalName, XmlUtil.LfNamespace, "");
                    }
                    else
                    {
                        writer.WriteElementString("D", xmlRightName[j].LocalName, XmlUtil.DavNamespace, "");
                    }
                }

                writer.WriteEndElement();
                writer.WriteEndElement();

                if (supportInheritance)
                {
                    writer.WriteStartElement("LF", "ace-flags", XmlUtil.LfNamespace);
                    // A rule with no inheritance flags is written as no-propagate-inherit, even if
                    // its PropagationFlags are not set.
                    if (rule.InheritanceFlags == InheritanceFlags.None)
                    {
                        writer.WriteElementString("LF", "no-propagate-inherit", XmlUtil.LfNamespace, "");
                    }
                    if ((rule.InheritanceFlags & InheritanceFlags.ObjectInherit) > 0)
                    {
                        writer.WriteElementString("LF", "object-inherit", XmlUtil.LfNamespace, "");
                    }
                    if ((rule.InheritanceFlags & InheritanceFlags.ContainerInherit) > 0)
                    {
                        writer.WriteElementString("LF", "container-inherit", XmlUtil.LfNamespace, "");
                    }
                    if ((rule.PropagationFlags & PropagationFlags.InheritOnly) > 0)
                    {
                        writer.WriteElementString("LF", "inherit-only", XmlUtil.LfNamespace, "");
                    }
                    if ((rule.PropagationFlags & PropagationFlags.NoPropagateInherit) > 0)
                    {
                        writer.WriteElementString("LF", "no-propagate-inherit", XmlUtil.LfNamespace, "");
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            if (supportInheritance)
            {
                // "0" means the object is protected and does not inherit rights from its parent.
                // "1" means it does inherit.
                writer.WriteElementString("LF", "inherits-rights", XmlUtil.LfNamespace, this.AreAccessRulesProtected ? "0" : "1");
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Rebuilds a rule with a new mask while keeping its inheritance flags, type and Inherited
        /// value. The account is taken from the existing rule first, then from acct, and otherwise
        /// the rule is rebuilt from its identity reference.
        /// </summary>
        private CommonAccessRule MakeNewCommonRule(CommonAccessRule rule, AccountReference acct, int newmask)
        {
            AccessRule newRule = null;
            if (rule.AccountReference != null)
            {
                newRule = AccessRuleFactory(rule.AccountReference, newmask, rule.IsInherited, rule.InheritanceFlags, rule.PropagationFlags, rule.AccessControlType);
            }

            else if (acct != null)
            {
                newRule = AccessRuleFactory(acct, newmask, rule.IsInherited, rule.InheritanceFlags, rule.PropagationFlags, rule.AccessControlType);
            }
            else
            {
                newRule = AccessRuleFactory(rule.IdentityReference, newmask, rule.IsInherited, rule.InheritanceFlags, rule.PropagationFlags, rule.AccessControlType);
            }
            CommonAccessRule commonRule = (CommonAccessRule)newRule;
            commonRule.Inherited = rule.Inherited;
            return commonRule;
        }

        /// <summary>
        /// Asks the server with XCALCACCESS for the rights of another trustee on this object.
        /// Obnevio users and groups are sent by account name, and all other trustees by SID. The
        /// server must answer 207 with a non-empty body.
        /// </summary>
        internal static int GetOtherTrusteeRights(ObnevioObjectSecurity security, HttpUrl uri, AccountReference acctRef, bool display, Session session)
        {
            int mask = 0;

            using (Obnevio.HttpClient.HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "XCALCACCESS";
                request.Headers.Add("X-LF-FollowShortcut", "F");
                request.Headers.Add("X-LF-AclDisplayRightsOnly", display ? "T" : "F");

                if(security.DeletedObject)
                    request.Headers.Add("X-LF-DeletedObject", "T");

                if (acctRef.TrusteeType == TrusteeType.ObnevioGroup || acctRef.TrusteeType == TrusteeType.ObnevioUser)
                    request.Headers.Add("X-LF-Trustee", acctRef.AccountName);
                else
                    request.Headers.Add("X-LF-Trustee", acctRef.ToSecurityIdentifier().Value);


                using (Obnevio.HttpClient.HttpResponse response = session.SendRequest(request))
                {
                    if ((int)response.StatusCode != 207)
                        throw ProtocolUtil.DecodeError(response);

                    if (response.ContentLength == 0)
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    mask = security.EffectiveRightsFromXml(reader);

                    // Any DAV status after the rights must end in " 200 OK". If there is no status
                    // element, the parsed mask is accepted as it is.
                    if (reader.ReadToFollowing("status", XmlUtil.DavNamespace))
                    {
                        string statLine = reader.ReadString();
                        if (!statLine.EndsWith(" 200 OK"))
                            throw ProtocolUtil.DecodeError(ProtocolUtil.DecodeStatus(statLine));
                    }
                    reader.Close();
                }
            }

            return mask;
        }

        internal static void SaveSecurityToServer(ObnevioObjectSecurity security, HttpUrl uri, Session session)
        {
            SaveSecurityToServer(security, uri, null, session);
        }

        /// <summary>
        /// The ACL is written first and must return exactly 200. The owner is sent in a separate
        /// PROPPATCH only when it has been changed locally, and never for a deleted object. When a
        /// lock token is given, it is sent with both requests.
        /// </summary>
        internal static void SaveSecurityToServer(ObnevioObjectSecurity security, HttpUrl uri, string lockToken, Session session)
        {
            using (Obnevio.HttpClient.HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "ACL";
                request.ContentType = "application/xml; charset=\"utf-8\"";
                
                if (security.DeletedObject)
                    request.Headers.Add("X-LF-DeletedObject", "T");
                
                if (!string.IsNullOrEmpty(lockToken))
                    request.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(lockToken));
                
                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                security.WriteAccessRulesToXml(writer, session);
                writer.Close();

                using (Obnevio.HttpClient.HttpResponse response = session.SendRequest(request))
                {
                    if ((int)response.StatusCode != 200)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
            // The read lock covers both the check of OwnerModified and the use of the owner. It is
            // released even if a request throws.
            security.ReadLock();
            try
            {
            if (security.OwnerModified && !security.DeletedObject)
            {
                using (Obnevio.HttpClient.HttpRequest request = session.CreateRequest(uri))
                {
                    request.Method = "PROPPATCH";
                    request.ContentType = "application/xml; charset=\"utf-8\"";
                    if (!string.IsNullOrEmpty(lockToken))
                        request.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(lockToken));
                    XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                    writer.WriteStartElement("D", "propertyupdate", XmlUtil.DavNamespace);
                    writer.WriteStartElement("set", XmlUtil.DavNamespace);
                    writer.WriteStartElement("prop", XmlUtil.DavNamespace);

                    SecurityIdentifier sid = (SecurityIdentifier)security.GetOwner(typeof(SecurityIdentifier));
                    writer.WriteStartElement("owner", XmlUtil.DavNamespace);
                    // If there is no owner SID, an empty owner element is sent.
                    if (sid != null)
                    {
                        writer.WriteElementString("href", XmlUtil.DavNamespace, ProtocolUtil.GetRepositoryHref(session) + "/sid/" + sid.Value);
                    }
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.Close();

                    using (Obnevio.HttpClient.HttpResponse response = session.SendRequest(request))
                    {
                        if ((int)response.StatusCode != 207)
                            throw ProtocolUtil.DecodeError(response);
                        // A 207 status can still carry failures for individual properties, so the
                        // multistatus body is checked as well.
                        ProtocolUtil.CheckMultiStatusError(response);
                    }
                }
            }
            }
            finally
            {
                security.ReadUnlock();
            }
        }

        internal static void GetSecurityFromServer(ObnevioObjectSecurity security, HttpUrl uri, LFRightsSections includeSections, Session session)
        {
            // PROPFIND with Depth 0 asks only for this resource's own properties. Owner, acl and
            // current-user-privilege-set are requested according to includeSections, and the 207
            // multistatus body is parsed by FromXml into this object.
            using (Obnevio.HttpClient.HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "PROPFIND";
                request.ContentType = "application/xml; charset=\"utf-8\"";

                if (security.DeletedObject)
                    request.Headers.Add("X-LF-DeletedObject", "T");

                request.Headers.Add("X-LF-FollowShortcut", "F");
                request.Headers.Add("Depth", "0");
                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                writer.WriteStartElement("D", "propfind", XmlUtil.DavNamespace);
                writer.WriteStartElement("prop", XmlUtil.DavNamespace);

                if ((includeSections & LFRightsSections.Owner) != 0)
                    writer.WriteElementString("owner", XmlUtil.DavNamespace, "");
                if ((includeSections & LFRightsSections.Access) != 0)
                {
                    writer.WriteElementString("acl", XmlUtil.DavNamespace, "");
                    writer.WriteElementString("D", "current-user-privilege-set", XmlUtil.DavNamespace, "");
                }
                else if ((includeSections & LFRightsSections.CurrentUserRights) != 0)
                {
                    writer.WriteElementString("D", "current-user-privilege-set", XmlUtil.DavNamespace, "");
                }

                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.Close();

                using (Obnevio.HttpClient.HttpResponse response = session.SendRequest(request))
                {
                    if ((int)response.StatusCode != 207)
                        throw ProtocolUtil.DecodeError(response);

                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    security.FromXml(reader, session);
                    reader.Close();
                }
            }
        }
    }
}

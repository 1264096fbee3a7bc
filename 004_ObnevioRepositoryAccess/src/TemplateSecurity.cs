/*
 * Security descriptor for templates, built on ObnevioObjectSecurity. It maps TemplateRights flags
 * to DAV privilege names and builds TemplateAccessRule objects from identity references, account
 * references or a rule builder. Typed wrappers forward to the base rule methods after rejecting
 * null, while audit rules and owner access throw NotSupportedException. Static helpers render a
 * rights mask as fixed-width text and parse rights and the allow or deny type from ACL XML.
 */
using System;
using System.Text;
using System.Xml;
using System.Security.AccessControl;
using System.Security.Principal;
using Obnevio.HttpClient;
using System.Security;

namespace Obnevio.RepositoryAccess
{
    public sealed class TemplateSecurity : ObnevioObjectSecurity
    {
        internal bool AccessRulesModified
        {
            get
            {
                // The base flag is read between ReadLock and ReadUnlock so it is not read while
                // another thread holds the lock to change the rules.
                ReadLock();
                bool accessModified = base.AccessRulesModified;
                ReadUnlock();
                return accessModified;
            }
        }

        public TemplateSecurity()
            : base()
        {
        }

        public TemplateRights EffectiveRights
        {
            // The base mask is reinterpreted as TemplateRights flags without any filtering.
            get { return (TemplateRights)EffectiveRightsMask; }
        }

        #region "Rights Management"

        //# TemplateAccessRights-Begin
        private static TemplateRights[] TemplateRightsOrder = new TemplateRights[]
        {
            TemplateRights.Delete, TemplateRights.ReadPermissions, TemplateRights.ChangePermissions, TemplateRights.TakeOwnership,
            TemplateRights.ReadDefinition, TemplateRights.Modify
        };
        /// <summary>
        /// Links each right to the local name of its DAV privilege element; RightsFromXml matches
        /// incoming names against this table and the base class reads it through RightNameEntries.
        /// </summary>
        private static readonly RightNameEntry[] TemplateRightNames = new RightNameEntry[]
        {
            new RightNameEntry((int)TemplateRights.ReadDefinition, "read", false),
            new RightNameEntry((int)TemplateRights.Modify, "modify", true),
            new RightNameEntry((int)TemplateRights.Delete, "delete", true),
            new RightNameEntry((int)TemplateRights.ReadPermissions, "read-acl", false),
            new RightNameEntry((int)TemplateRights.ChangePermissions, "write-acl", false),
            new RightNameEntry((int)TemplateRights.TakeOwnership, "write-owner", true),
        };
        //# TemplateAccessRights-End

        public override Type AccessRightType
        {
            get { return typeof(TemplateRights); }
        }

        internal override CommonAccessRule AccessRuleFactory(CommonAccessRuleBuilder builder)
        {
            // The builder's textual rights are turned into a mask by the base ParseMask; only
            // account, mask and access type reach the rule.
            return new TemplateAccessRule(builder.Account, (TemplateRights)ParseMask(builder.Rights), builder.AccessType);
        }

        internal override RightNameEntry[] RightNameEntries
        {
            get { return TemplateRightNames; }
        }

        #endregion

        #region "Access Rules"

        public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
        {
            if (identityReference == null)
                throw new ArgumentNullException("identityReference");

            // The inheritance, propagation and isInherited arguments are ignored; the rule keeps
            // only identity, mask and allow or deny type.
            return new TemplateAccessRule(identityReference, (TemplateRights)accessMask, type);
        }

        //# SecurityAccountMethodsAutoGen-Begin
        public override AccessRule AccessRuleFactory(AccountReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
        {
            if (identityReference == null)
                throw new ArgumentNullException("identityReference");

            // Same as the IdentityReference overload, but for account references.
            return new TemplateAccessRule(identityReference, (TemplateRights)accessMask, type);
        }
        //# SecurityAccountMethodsAutoGen-End

        public override Type AccessRuleType
        {
            get { return typeof(TemplateAccessRule); }
        }

        // hide the inherited methods
        //# SecurityHideAccessMethods-Begin
        public void AddAccessRule(TemplateAccessRule rule)
        {
            // These wrappers accept only TemplateAccessRule and throw on null before forwarding to
            // the matching base method.
            if (rule == null)
                throw new ArgumentNullException("rule");

            base.AddAccessRule(rule);
        }

        public bool RemoveAccessRule(TemplateAccessRule rule)
        {
            if (rule == null)
                throw new ArgumentNullException("rule");

            return base.RemoveAccessRule(rule);
        }

        public void RemoveAccessRuleAll(TemplateAccessRule rule)
        {
            if (rule == null)
                throw new ArgumentNullException("rule");

            base.RemoveAccessRuleAll(rule);
        }

        public void RemoveAccessRuleSpecific(TemplateAccessRule rule)
        {
            if (rule == null)
                throw new ArgumentNullException("rule");

            base.RemoveAccessRuleSpecific(rule);
        }

        public void ResetAccessRule(TemplateAccessRule rule)
        {
            if (rule == null)
                throw new ArgumentNullException("rule");

            base.ResetAccessRule(rule);
        }

        public void SetAccessRule(TemplateAccessRule rule)
        {
            if (rule == null)
                throw new ArgumentNullException("rule");

            base.SetAccessRule(rule);
        }

        public IdentityReference GetOwner(Type targetType)
        {
            // Reading the owner is not supported for templates.
            throw new NotSupportedException();
        }
        //# SecurityHideAccessMethods-End

        #endregion

        #region "Audit Rules"

        public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags)
        {
            // Auditing is not supported; both the factory and AuditRuleType throw.
            throw new NotSupportedException();
        }

        public override Type AuditRuleType
        {
            get { throw new NotSupportedException(); }
        }

        #endregion

        #region "Object Ownership"

        public void SetOwner(AccountReference identity)
        {
            // Changing the owner is not supported either.
            throw new NotSupportedException();
        }

        #endregion

        //# RightsToString-Begin
        public static string TemplateRightsToString(TemplateRights rights)
        {
            // Capacity 24 comfortably holds the 18 characters produced: six slots of three
            // characters each.
            StringBuilder s = new StringBuilder(6 * 4);
            for (int i = 0; i < TemplateRightsOrder.Length; i++)
            {
                // A right counts only if all of its bits are set in the mask.
                if ((rights & TemplateRightsOrder[i]) == TemplateRightsOrder[i])
                {
                    // Slot i takes the three characters at offset 4*i. For example, i=2
                    // (ChangePermissions) yields Substring(8,3) = "WAc". The abbreviation string
                    // must stay in the same order as TemplateRightsOrder. A full mask gives
                    // DelRAcWAcWOwTRdTMd and an empty one gives 18 dashes.
                    s.Append("Del|RAc|WAc|WOw|TRd|TMd|".Substring(4 * i, 3));
                }
                else
                {
                    s.Append("---");
                }
            }
            return s.ToString();
        }
        //# RightsToString-End

        //# FromXml-Begin
        // parses the rights from the xml, but does not read past the acl node
        internal static TemplateRights RightsFromXml(XmlReader reader, ref AccessControlType type)
        {
            int rights = 0;
            // Advances to the first element. Type changes only if a node read on the way,
            // including that first element, is a DAV deny or grant; otherwise the caller's value
            // is kept.
            while (reader.NodeType != XmlNodeType.Element)
            {
                if (!reader.Read())
                    break;
                if (reader.NamespaceURI == "DAV:" && reader.LocalName == "deny")
                {
                    type = AccessControlType.Deny;
                }
                else if (reader.NamespaceURI == "DAV:" && reader.LocalName == "grant")
                {
                    type = AccessControlType.Allow;
                }
            }

            // read past the form of "<D:prop><acl>" to get to the privileges
            if ((reader.LocalName == "privilege" && reader.NamespaceURI == "DAV:")
                || reader.ReadToDescendant("privilege", "DAV:"))
            {
                do
                {
                    // Only the node directly after each privilege start tag is checked, and an
                    // unrecognised privilege name adds nothing to the mask.
                    reader.Read(); // descend into the privilege element
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        for (int i = 0; i < TemplateRightNames.Length; i++)
                        {
                            if (reader.LocalName == TemplateRightNames[i].LocalName)
                            {
                                // Matching rights are OR-ed together; for example, read plus
                                // write-acl gives ReadDefinition | ChangePermissions.
                                rights |= TemplateRightNames[i].Rights;
                                break;
                            }
                        }
                    }
                    reader.Skip();
                } while (reader.ReadToNextSibling("privilege", "DAV:"));
            }

            // If no privilege element is found, the result is an empty mask (0).
            return (TemplateRights)rights;
        }
        //# FromXml-End
    }
}

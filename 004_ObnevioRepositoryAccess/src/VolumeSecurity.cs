using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Xml;

using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// \ingroup CS_Entry
    /// <summary>
    /// Represents the access control entries for a volume.
    /// </summary>
    /// \see VolumeAccessRule
    public sealed class VolumeSecurity : ObnevioObjectSecurity
    {
        /// <summary>
        /// Creates a new <b>VolumeSecurity</b> object.
        /// </summary>
        public VolumeSecurity()
        {
        }

        /// <summary>
        /// Maps each volume right to the local name of the DAV: privilege element read by
        /// RightsFromXml. The third argument is passed to RightNameEntry and its meaning rests with
        /// that type.
        /// </summary>
        static readonly RightNameEntry[] VolumeRightNames = new RightNameEntry[] {
            new RightNameEntry((int)VolumeRights.Read, "read", false),
            new RightNameEntry((int)VolumeRights.Write, "write-content", false),
            new RightNameEntry((int)VolumeRights.AppendData, "append", true),
            new RightNameEntry((int)VolumeRights.CreateDocument, "create-document", true),
            new RightNameEntry((int)VolumeRights.Delete, "delete", true),
            new RightNameEntry((int)VolumeRights.ReadPermissions, "read-acl", false),
            new RightNameEntry((int)VolumeRights.ChangePermissions, "write-acl", false),
            new RightNameEntry((int)VolumeRights.TakeOwnership, "write-owner", true),
        };

        /// <summary>
        /// Fixes the slot order used by VolumeRightsToString; each position must match the
        /// three-letter code at the same index in the code string, so reordering one without the
        /// other mislabels the output.
        /// </summary>
        static readonly VolumeRights[] VolumeRightsOrder = new VolumeRights[] {
            VolumeRights.Delete,VolumeRights.ReadPermissions,VolumeRights.ChangePermissions,VolumeRights.TakeOwnership,
            VolumeRights.Read,VolumeRights.Write,VolumeRights.AppendData,VolumeRights.CreateDocument,
        };
        internal override RightNameEntry[] RightNameEntries
        {
            get { return VolumeRightNames; }
        }
        internal override CommonAccessRule AccessRuleFactory(CommonAccessRuleBuilder builder)
        {
            // The builder's rights text is turned into a mask by ParseMask and cast straight to
            // VolumeRights, so bits with no named volume right are kept in the rule.
            return new VolumeAccessRule(builder.Account, (VolumeRights)(ParseMask(builder.Rights)), builder.AccessType);
        }
        /// <summary>
        /// Gets the effective rights on the volume.
        /// </summary>
        public VolumeRights EffectiveRights
        {
            get { return (VolumeRights)base.EffectiveRightsMask; }
        }
        public override Type AccessRightType
        {
            get { return typeof(VolumeRights); }
        }
        /// <summary>
        /// Inheritance and propagation arguments are ignored; volume rules never carry them.
        /// </summary>
        public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
        {
            if (identityReference == null)
            {
                throw new ArgumentNullException("identityReference");
            }
            return new VolumeAccessRule(identityReference, (VolumeRights)accessMask, type);
        }
        public override AccessRule AccessRuleFactory(AccountReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
        {
            if (identityReference == null)
            {
                throw new ArgumentNullException("identityReference");
            }
            return new VolumeAccessRule(identityReference, (VolumeRights)accessMask, type);
        }
        public override Type AccessRuleType
        {
            get { return typeof(VolumeAccessRule); }
        }
        public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags)
        {
            // Audit rules are not modelled for volumes, so both audit members throw.
            throw new NotSupportedException();
        }
        public override Type AuditRuleType
        {
            get { throw new NotSupportedException(); }
        }
        /// <summary>
        /// Adds the specified access rule to the access control entries associated
        /// with this object.
        /// </summary>
        /// <param name="rule">The access rule to add.</param>
        public void AddAccessRule(VolumeAccessRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }
            base.AddAccessRule(rule);
        }
        /// <summary>
        /// Not supported.
        /// </summary>
        public IdentityReference GetOwner(Type targetType)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Removes the rule with matching 'Rights' (if found) from the access control
        /// entries associated with this object.
        /// </summary>
        /// <param name="rule">The access rule to remove.</param>
        /// <returns><b>true</b> if the rule was removed; othewise <b>false</b>.</returns>
        public Boolean RemoveAccessRule(VolumeAccessRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }
            return base.RemoveAccessRule(rule);
        }
        /// <summary>
        /// Removes all entries that match the 'Rights' (if found) from the access
        /// control entries associated with this object.
        /// </summary>
        /// <param name="rule">The access rule to remove.</param>
        public void RemoveAccessRuleAll(VolumeAccessRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }
            base.RemoveAccessRuleAll(rule);
        }
        /// <summary>
        /// Removes all entries that match the 'Rights' and Access from the access
        /// control entries associated with this object.
        /// </summary>
        /// <param name="rule">The access rule to remove.</param>
        public void RemoveAccessRuleSpecific(VolumeAccessRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }
            base.RemoveAccessRuleSpecific(rule);
        }
        /// <summary>
        /// Resets the access rule in this VolumeSecurity class.  In doing so, all existing
        /// entries will be removed first, and then the rule added.  This method is
        /// useful when the application creates a VolumeSecurity, and is not building
        /// the VolumeSecurity object from an existing VolumeSecurity object
        /// (see: Session.GetEntryObject).
        /// </summary>
        /// <param name="rule">The access entry to reset.</param>
        public void ResetAccessRule(VolumeAccessRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }
            base.ResetAccessRule(rule);
        }
        /// <summary>
        /// Sets the specified access rule in the access control entries associated
        /// with this object.  All conflicting permission entries are first removed from
        /// the entry before adding the rule.
        /// </summary>
        /// <param name="rule">The access entry to set.</param>
        public void SetAccessRule(VolumeAccessRule rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }
            base.SetAccessRule(rule);
        }
        /// <summary>
        /// Not supported.
        /// </summary>
        public void SetOwner(AccountReference identity)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Returns a short text form of the given volume rights.
        /// </summary>
        public static String VolumeRightsToString(VolumeRights rights)
        {
            // Each code takes four characters, three letters and a separator, so slot i starts at
            // 4 * i. The result is always eight three-character slots, for example Delete plus
            // Read gives "Del------------VRd---------".
            StringBuilder builder = new StringBuilder("Del|RAc|WAc|WOw|VRd|VWr|VAp|VCD|".Length);
            for (int i = 0; i < VolumeRightsOrder.Length; i++)
            {
                // A right counts only when all of its bits are present, which matters if a
                // VolumeRights value spans more than one bit.
                if ((rights & VolumeRightsOrder[i]) == VolumeRightsOrder[i])
                {
                    builder.Append("Del|RAc|WAc|WOw|VRd|VWr|VAp|VCD|".Substring(4 * i, 3));
                }
                else
                {
                    builder.Append("---");
                }
            }
            return builder.ToString();
        }
        internal static VolumeRights RightsFromXml(XmlReader reader, ref AccessControlType type)
        {
            int curMask = 0;
            // Advances to the first element, recording whether a DAV: deny or grant was passed on
            // the way; type is left unchanged if neither appears.
            while (reader.NodeType != XmlNodeType.Element)
            {
                if (!reader.Read())
                    break;
                if (reader.NamespaceURI == "DAV:" &&
                    reader.LocalName == "deny")
                {
                    type = AccessControlType.Deny;
                }
                else if (reader.NamespaceURI == "DAV:" &&
                    reader.LocalName == "grant")
                {
                    type = AccessControlType.Allow;
                }
            }
            // Accepts a reader already sitting on a privilege element, or searches below the
            // current element for the first one.
            if ((reader.NamespaceURI == "DAV:" &&
                reader.LocalName == "privilege") ||
                reader.ReadToDescendant("privilege", "DAV:"))
            {
                do
                {
                    // Moves into the privilege element; the first child element is taken as the
                    // right name.
                    reader.Read();
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        for (int i = 0; i < VolumeRightNames.Length; i++)
                        {
                            if (reader.LocalName == VolumeRightNames[i].LocalName)
                            {
                                curMask |= VolumeRightNames[i].Rights;
                                break;
                            }
                        }
                        // Skips the right element, and anything inside it, so ReadToNextSibling
                        // continues from the privilege level. Unknown names add nothing to the
                        // mask.
                        reader.Skip();
                    }
                } while (reader.ReadToNextSibling("privilege", "DAV:"));
            }
            return (VolumeRights)curMask;
        }
    }
}

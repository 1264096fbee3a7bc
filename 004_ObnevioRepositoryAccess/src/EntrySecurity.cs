using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Obnevio.RepositoryAccess
{
  /// <summary>
  ///   Security information for a repository item.
  /// </summary>
  [Serializable]
  public sealed class EntrySecurity : ObnevioObjectSecurity
  {
    /// <summary>
    /// Pairs each right with the name the server uses for it. The flag marks whether the right is
    /// shown in the DACL listing. Read, write-content, write-properties, read-acl and write-acl are
    /// kept out of that listing.
    /// </summary>
    private static readonly RightNameEntry[] EntryRightNames = new[]
    {
        new RightNameEntry((int)EntryRights.Browse, "browse-access", true/*showInDacl*/),
        new RightNameEntry((int)EntryRights.Read, "read", false),
        new RightNameEntry((int)EntryRights.WriteContent, "write-content", false),
        new RightNameEntry((int)EntryRights.AddPage, "add-page", true),
        new RightNameEntry((int)EntryRights.Rename, "rename", true),
        new RightNameEntry((int)EntryRights.RemovePage, "remove-page", true),
        new RightNameEntry((int)EntryRights.Freeze, "freeze-entry", true),
        new RightNameEntry((int)EntryRights.Annotate, "annotate", true),
        new RightNameEntry((int)EntryRights.SeeThroughRedactions, "see-through-redactions", true),
        new RightNameEntry((int)EntryRights.SeeAnnotations, "see-annotations", true),
        new RightNameEntry((int)EntryRights.SetReviewDate, "set-review-date", true),
        new RightNameEntry((int)EntryRights.WriteMetadata, "write-properties", false),
        new RightNameEntry((int)EntryRights.CreateFolder, "create-folder", true),
        new RightNameEntry((int)EntryRights.CreateDocument, "create-document", true),
        new RightNameEntry((int)EntryRights.SetEventDate, "set-event-date", true),
        new RightNameEntry((int)EntryRights.Close, "close-folder", true),
        new RightNameEntry((int)EntryRights.Delete, "delete", true),
        new RightNameEntry((int)EntryRights.ReadPermissions, "read-acl", false),
        new RightNameEntry((int)EntryRights.ChangePermissions, "write-acl", false),
        new RightNameEntry((int)EntryRights.TakeOwnership, "write-owner", true),
    };

    /// <summary>
    /// Fixes the column order for EntryRightsToString. Position i here must match the i-th
    /// three-letter code in the code string, so both lists have to be reordered together.
    /// </summary>
    private static readonly EntryRights[] EntryRightsOrder = new[]
    {
        EntryRights.Browse,
        EntryRights.Read, EntryRights.WriteContent, 
        EntryRights.AddPage, EntryRights.Delete, EntryRights.Rename,
        EntryRights.RemovePage, EntryRights.SeeAnnotations, EntryRights.Annotate,
        EntryRights.SeeThroughRedactions, EntryRights.WriteMetadata,
        EntryRights.CreateDocument, EntryRights.CreateFolder,
        EntryRights.ReadPermissions, EntryRights.ChangePermissions,
        EntryRights.TakeOwnership, EntryRights.SetReviewDate,
        EntryRights.Freeze, EntryRights.SetEventDate, EntryRights.Close,
    };

    /// <summary>
    ///   Initializes a new instance of the EntrySecurity class.
    /// </summary>
    public EntrySecurity()
      : base(true, true) // Audits and Access
    {
    }

    /// <summary>
    ///   Gets the enumeration type that represents the type of securable object that this object describes.
    /// </summary>
    /// <returns>A Type object that describes the enumeration type for this ObjectSecurity object.</returns>
    public override Type AccessRightType
    {
      get { return typeof(EntryRights); }
    }

    /// <summary>
    /// Gets effective rights of controlling user of this instance.
    /// </summary>
    public EntryRights EffectiveRights
    {
      get
      {
        // Casts the base mask straight to the enum. Bits with no named EntryRights member are
        // kept, not dropped.
        return (EntryRights)this.EffectiveRightsMask;
      }
    }

    /// <summary>
    ///   Creates an access rule object that uses this ObjectSecurity object's access right enumeration type.
    /// </summary>
    /// <param name="identityReference">An IdentityReference object that represents the security identity associated with the rule.</param>
    /// <param name="accessMask">The access mask associated with the rule.</param>
    /// <param name="isInherited">true if the rule is inherited from a parent container; otherwise false.</param>
    /// <param name="inheritanceFlags">The inheritance properties for the rule.</param>
    /// <param name="propagationFlags">The propagation properties for the rule.</param>
    /// <param name="type">The AccessControlType object for the rule.</param>
    /// <returns>An object that inherits from the AccessRule object.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="identityReference"/> is null.</exception>
    public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited,
                                                 InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags,
                                                 AccessControlType type)
    {
      if (identityReference == null)
      {
        throw new ArgumentNullException("identityReference");
      }

      // The int mask is cast without checks, so bits outside the EntryRights members pass through
      // into the rule.
      return new EntryAccessRule(identityReference, (EntryRights)accessMask, isInherited, inheritanceFlags, propagationFlags, type);
    }

    /// <summary>
    ///   Creates an access rule object that uses this ObjectSecurity object's access right enumeration type.
    /// </summary>
    /// <param name="acctReference">A AccountReference object that represents the account associated with the rule.</param>
    /// <param name="accessMask">The access mask associated with the rule.</param>
    /// <param name="isInherited">true if the rule is inherited from a parent container; otherwise false.</param>
    /// <param name="inheritanceFlags">The inheritance properties for the rule.</param>
    /// <param name="propagationFlags">The propagation properties for the rule.</param>
    /// <param name="type">The AccessControlType object for the rule.</param>
    /// <returns>An object that inherits from the AccessRule object.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="acctReference"/> is null.</exception>
    public override AccessRule AccessRuleFactory(AccountReference acctReference, int accessMask,
      bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
    {
      if (acctReference == null)
      {
        throw new ArgumentNullException("acctReference");
      }

      return new EntryAccessRule(acctReference, (EntryRights)accessMask, 
        isInherited, inheritanceFlags, propagationFlags, type);
    }

    /// <summary>
    ///   Gets the enumeration type that represents the type of access rules that this object describes.
    /// </summary>
    /// <returns>A Type object that represents an AccessRule-derived access rule.</returns>
    public override Type AccessRuleType
    {
      get { return typeof(EntryAccessRule); }
    }

    /// <summary>
    ///   Audit Rules are not supported.
    /// </summary>
    /// <exception cref="NotSupportedException">Always thrown.</exception>
    public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask,
      bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags)
    {
      // Audit rules are not supported, so this factory always throws, whatever arguments it is
      // given.
      throw new NotSupportedException();
    }

    /// <summary>
    ///   Audit Rules are not supported.
    /// </summary>
    /// <exception cref="NotSupportedException">Always thrown.</exception>
    public override Type AuditRuleType
    {
      get { throw new NotSupportedException(); }
    }

    /// <summary>
    ///   Adds an access rule with the specified access rights to 
    ///   this object's discretionary access control list (DACL).
    /// </summary>
    /// <param name="rule">The access rule to add.</param>
    /// <exception cref="InvalidOperationException">A Deny rule is already present for the specified trustee.</exception>
    public void AddAccessRule(EntryAccessRule rule)
    {
      if (rule == null)
      {
        throw new ArgumentNullException("rule");
      }
      base.AddAccessRule(rule);
    }

    /// <summary>
    ///   Removes all access rules in the access control list (ACL) that match the identity of the access rule.
    /// </summary>
    /// <param name="rule">The access rule to remove.</param>
    /// <exception cref="ArgumentNullException"><paramref name="rule"/> is null.</exception>
    public void RemoveAccessRuleAll(EntryAccessRule rule)
    {
      if (rule == null)
      {
        throw new ArgumentNullException("rule");
      }
      base.RemoveAccessRuleAll(rule);
    }

    /// <summary>
    ///   Removes all instances of an access rule. 
    ///   An ACE in the ACL is removed only if both its identity and its access mask 
    ///   match the specified EntryAccessRule object.
    /// </summary>
    /// <param name="rule">The access rule to remove.</param>
    /// <exception cref="ArgumentNullException"><paramref name="rule"/> is null.</exception>
    public void RemoveAccessRule(EntryAccessRule rule)
    {
      if (rule == null)
      {
        throw new ArgumentNullException("rule");
      }
      base.RemoveAccessRule(rule);
    }

    /// <summary>
    ///   Removes all instances of an access rule. 
    ///   An ACE in the ACL is removed only if both its identity and its access mask 
    ///   match the specified EntryAccessRule object.
    /// </summary>
    /// <param name="rule">The access rule to remove.</param>
    /// <exception cref="ArgumentNullException"><paramref name="rule"/> is null.</exception>
    public void RemoveAccessRuleSpecific(EntryAccessRule rule)
    {
      if (rule == null)
      {
        throw new ArgumentNullException("rule");
      }
      base.RemoveAccessRuleSpecific(rule);
    }

    /// <summary>
    ///   Removes all rules in the access control list (ACL) that exactly match the identity
    ///   of the access rule, and then adds the access rule to the ACL.
    /// </summary>
    /// <param name="rule">The access rule to reset.</param>
    /// <exception cref="ArgumentNullException"><paramref name="rule"/> is null.</exception>
    public void ResetAccessRule(EntryAccessRule rule)
    {
      if (rule == null)
      {
        throw new ArgumentNullException("rule");
      }
      base.ResetAccessRule(rule);
    }

    /// <summary>
    ///   Removes all rules with the same identity and qualifier as the given access rule
    ///   and adds the rule to the access control list (ACL).
    /// </summary>
    /// <param name="rule">The access rule to set.</param>
    /// <exception cref="ArgumentNullException"><paramref name="rule"/> is null.</exception>
    public void SetAccessRule(EntryAccessRule rule)
    {
      if (rule == null)
      {
        throw new ArgumentNullException("rule");
      }
      base.SetAccessRule(rule);
    }

    /// <summary>
    ///   Modifies the owner of the file or directory described by this EntrySecurity.
    /// </summary>
    /// <param name="identity">An IdentityReference that represents the identity of the new owner.</param>
    public void SetOwner(AccountReference identity)
    {
      if (identity == null)
      {
        throw new ArgumentNullException("identity");
      }
      // The owner is stored as a security identifier, so the account reference is converted before
      // it is handed to the base class.
      base.SetOwner(identity.ToSecurityIdentifier());
    }

    /// <summary>
    ///   Gets the primary group.
    /// </summary>
    /// <exception cref="NotSupportedException">Always thrown.</exception>
    public new IdentityReference GetGroup(Type targetType)
    {
      // Only the owner and access sections are supported. Any group query therefore always throws.
      throw new NotSupportedException("Only owner and access AccessControlSections are supported.");
    }

    /// <summary>
    ///   Modifies the primary group associated with the repository item described by 
    ///   this EntrySecurity object.
    /// </summary>
    /// <exception cref="NotSupportedException">Always thrown.</exception>
    public void SetGroup(AccountReference identity)
    {
      throw new NotSupportedException("Only owner and access AccessControlSections are supported.");
    }

    /// <summary>
    ///   Translates given entry rights to person-readable string.
    /// </summary>
    public static string EntryRightsToString(EntryRights rights)
    {
      // Each code in the string takes four characters, three letters plus a separator, and each
      // right appends exactly three characters. The full string length is 80 for 20 rights, more
      // than the 60 characters produced, so the builder never has to grow.
      var sb = new System.Text.StringBuilder("Brs|Rea|MCn|ADa|Del|Ren|DPg|SAn|Ann|Red|WMe|CrD|CrF|RAc|WAc|COw|SRD|Frz|EvT|Cls|".Length);
      for (var i = 0; i < EntryRightsOrder.Length; i++)
      {
        // A right counts only if all of its bits are set. A composite value with partial bits
        // shows as "---".
        if ((rights & EntryRightsOrder[i]) == EntryRightsOrder[i])
        {
          // Takes the three letters at position 4*i. For example, i = 4 gives Substring(16, 3),
          // which is "Del", matching Delete in EntryRightsOrder.
          sb.Append("Brs|Rea|MCn|ADa|Del|Ren|DPg|SAn|Ann|Red|WMe|CrD|CrF|RAc|WAc|COw|SRD|Frz|EvT|Cls|".Substring(4 * i, 3));
        }
        else
        {
          sb.Append("---");
        }
      }
      return sb.ToString();
    }

    internal override CommonAccessRule AccessRuleFactory(CommonAccessRuleBuilder builder)
    {
      // The textual rights from the builder are parsed into a mask, and the inherited-from source
      // is carried onto the new rule.
      return new EntryAccessRule(builder.Account, (EntryRights)ParseMask(builder.Rights),
        builder.IsInherited, builder.InheritanceFlags, builder.PropagationFlags, builder.AccessType)
      {
        Inherited = builder.InheritedFrom
      };
    }

    internal override RightNameEntry[] RightNameEntries
    {
      get { return EntryRightNames; }
    }
  }
}

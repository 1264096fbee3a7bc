using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents an abstraction of an access control rule for an entry in the repository.
    /// </summary>
    public sealed class EntryAccessRule : CommonAccessRule
    {
        /// <summary>
        /// Get a string containing the path to the entry from which the rights are inherited.
        /// </summary>
        public string InheritedFrom
        {
            // Returns base.Inherited as is; the value comes from the base class.
            get { return base.Inherited; }
        }

        /// <summary>
        /// Gets the rights conferred or denied by this access rule.
        /// </summary>
        /// <value>
        /// The rights conferred or denied by this access rule.
        /// </value>
        public EntryRights EntryRights
        {
            // A plain cast of the base AccessMask, so bits outside EntryRights pass through
            // unchanged.
            get { return (EntryRights)AccessMask; }
        }

        /// <summary>
        /// Gets the repository entry access scope of the access rule.
        /// </summary>
        /// <value>
        /// The repository entry access scope of the access rule.
        /// </value>
        public EntryAccessScope EntryAccessScope
        {
            // Derived from the flags each time it is read; flag pairs with no matching scope give
            // Int32.MaxValue.
            get { return EntryAccessRule.GetEntryAccessScope(this.InheritanceFlags, this.PropagationFlags); }
        }

        /// <summary>
        /// Initializes a new instance of the Obnevio.RepositoryAccess.EntryAccessRule class,
        /// specifying the user or group the rule applies to, an integer representing the rights to allow or deny, and whether to allow
        /// or deny those rights.
        /// </summary>
        /// <param name="identity">
        /// The Obnevio.RepositoryAccess.Account to which to apply this Obnevio.RepositoryAccess.EntryAccessRule.
        /// </param>
        /// <param name="entryRights">
        /// An integer representing rights mask to use for this <see cref="EntryAccessRule"/>.
        /// </param>
        /// <param name="type">
        /// One of the Obnevio.RepositoryAccess.AccessControlType values indicating whether to allow
        /// or deny access rights to the object referenced by the Obnevio.RepositoryAccess.EntryAccessRule.IdentityReferenceType.Value property.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="identity"/> is null.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// The access mask is not a value in Obnevio.RepositoryAccess.EntryRights enum.
        /// -or-
        /// The <paramref name="type"/> is not a value in System.Security.AccessControl.AccessControlType.
        /// </exception>
        public EntryAccessRule(IdentityReference identity, EntryRights entryRights, AccessControlType type)
            : base(identity, (int)entryRights, false, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, type)
        {
        }

        /// <summary>
        /// Initializes a new instance of the Obnevio.RepositoryAccess.EntryAccessRule class,
        /// specifying the user or group the rule applies to, an integer representing the rights to allow or deny, and whether to allow
        /// or deny those rights.
        /// </summary>
        /// <param name="identity">
        /// The Obnevio.RepositoryAccess.Account to which to apply this Obnevio.RepositoryAccess.EntryAccessRule.
        /// </param>
        /// <param name="entryRights">
        /// An integer representing rights mask to use for this <see cref="EntryAccessRule"/>.
        /// </param>
        /// <param name="type">
        /// One of the Obnevio.RepositoryAccess.AccessControlType values indicating whether to allow
        /// or deny access rights to the object referenced by the Obnevio.RepositoryAccess.EntryAccessRule.IdentityReferenceType.Value property.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="identity"/> is null.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// The access mask is not a value in Obnevio.RepositoryAccess.EntryRights enum.
        /// -or-
        /// The <paramref name="type"/> is not a value in System.Security.AccessControl.AccessControlType.
        /// </exception>
        public EntryAccessRule(AccountReference identity, EntryRights entryRights, AccessControlType type)
            : base(identity, (int)entryRights, false, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, type)
        {
        }

        /// <summary>
        /// Initializes a new instance of the Obnevio.RepositoryAccess.EntryAccessRule class,
        /// specifying the user or group the rule applies to, an integer representing the rights to allow or deny, the inheritance
        /// flags, the propagation flags, and whether to allow or deny the specified rights.
        /// </summary>
        /// <param name="identity">
        /// The Obnevio.RepositoryAccess.Account to which to apply this Obnevio.RepositoryAccess.EntryAccessRule.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="identity"/> is null.
        /// </exception>
        /// <param name="entryRights">
        /// An integer representing rights mask to use for this <see cref="EntryAccessRule"/>.
        /// </param>
        /// <param name="inheritanceFlags">
        /// A evaluation of System.Security.AccessControl.InheritanceFlags values indicating the inheritance flags.
        /// </param>
        /// <param name="propagationFlags">
        /// One of the System.Security.AccessControl.PropagationFlags values indicating inheritance behavior for
        /// access inherited from the parent container. Use None to propagate access to all child containers, or use
        /// InheritOnly for containers nested to a depth of one if the Obnevio.RepositoryAccess.EntryAccessRule.IdentityReferenceType.Value
        /// property is set to System.Security.AccessControl.InheritanceFlags.ContainerInherit or for objects in the parent container
        /// if the Obnevio.RepositoryAccess.EntryAccessRule.IdentityReferenceType.Value
        /// property is set to System.Security.AccessControl.InheritanceFlags.ObjectInherit.
        /// </param>
        /// <param name="type">
        /// One of the Obnevio.RepositoryAccess.AccessControlType values indicating whether to allow
        /// or deny access rights to the object referenced by the Obnevio.RepositoryAccess.EntryAccessRule.IdentityReferenceType.Value property.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="identity"/> is null.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// The <paramref name="accessMask"/> is not a value in Obnevio.RepositoryAccess.EntryRights enum.
        /// or
        /// The <paramref name="inheritanceFlags"/> parameter is not a value of <see cref="InheritanceFlags"/> enumeration.
        /// or
        /// The <paramref name="propagationFlags"/> parameter is not a value of <see cref="PropagationFlags"/> enumeration.
        /// or
        /// The <paramref name="type"/> parameter is not a value of <see cref="AccessControlType"/> enumeration.
        /// </exception>
        public EntryAccessRule(IdentityReference identity, EntryRights entryRights, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
            : base(identity, (int)entryRights, false, inheritanceFlags, propagationFlags, type)
        {
        }

        /// <summary>
        /// Initializes a new instance of the Obnevio.RepositoryAccess.EntryAccessRule class,
        /// specifying the user or group the rule applies to, an integer representing the rights to allow or deny, the inheritance
        /// flags, the propagation flags, and whether to allow or deny the specified rights.
        /// </summary>
        /// <param name="identity">
        /// The Obnevio.RepositoryAccess.Account to which to apply this Obnevio.RepositoryAccess.EntryAccessRule.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="identity"/> is null.
        /// </exception>
        /// <param name="entryRights">
        /// An integer representing rights mask to use for this <see cref="EntryAccessRule"/>.
        /// </param>
        /// <param name="inheritanceFlags">
        /// A evaluation of System.Security.AccessControl.InheritanceFlags values indicating the inheritance flags.
        /// </param>
        /// <param name="propagationFlags">
        /// One of the System.Security.AccessControl.PropagationFlags values indicating inheritance behavior for
        /// access inherited from the parent container. Use None to propagate access to all child containers, or use
        /// InheritOnly for containers nested to a depth of one if the Obnevio.RepositoryAccess.EntryAccessRule.IdentityReferenceType.Value
        /// property is set to System.Security.AccessControl.InheritanceFlags.ContainerInherit or for objects in the parent container
        /// if the Obnevio.RepositoryAccess.EntryAccessRule.IdentityReferenceType.Value
        /// property is set to System.Security.AccessControl.InheritanceFlags.ObjectInherit.
        /// </param>
        /// <param name="type">
        /// One of the Obnevio.RepositoryAccess.AccessControlType values indicating whether to allow
        /// or deny access rights to the object referenced by the Obnevio.RepositoryAccess.EntryAccessRule.IdentityReferenceType.Value property.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="identity"/> is null.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// The <paramref name="accessMask"/> is not a value in Obnevio.RepositoryAccess.EntryRights enum.
        /// or
        /// The <paramref name="inheritanceFlags"/> parameter is not a value of <see cref="InheritanceFlags"/> enumeration.
        /// or
        /// The <paramref name="propagationFlags"/> parameter is not a value of <see cref="PropagationFlags"/> enumeration.
        /// or
        /// The <paramref name="type"/> parameter is not a value of <see cref="AccessControlType"/> enumeration.
        /// </exception>
        public EntryAccessRule(AccountReference identity, EntryRights entryRights, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
            : base(identity, (int)entryRights, false, inheritanceFlags, propagationFlags, type)
        {
        }

        /// <summary>
        /// Initializes a new instance of the Obnevio.RepositoryAccess.EntryAccessRule class,
        /// specifying the user or group the rule applies to, an integer representing the rights to allow or
        /// deny, a Obnevio.RepositoryAccess.EntryAccessScope value that determines how the rule propagates, and whether to allow or deny the specified rights.
        /// </summary>
        /// <param name="identity">
        /// The Obnevio.RepositoryAccess.IdentityReference to which to apply this Obnevio.RepositoryAccess.EntryAccessRule.
        /// </param>
        /// <param name="entryRights">
        /// An integer representing rights mask to use for this <see cref="EntryAccessRule"/>.
        /// </param>
        /// <param name="scope">
        /// A Obnevio.RepositoryAccess.EntryAccessScope value that specifies how to propagate the rule.
        /// </param>
        /// <param name="type">
        /// One of the Obnevio.RepositoryAccess.AccessControlType values indicating whether to allow
        /// or deny access rights to the object referenced by the Obnevio.RepositoryAccess.EntryAccessRule.IdentityReferenceType.Value property.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="identity"/> is null.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// The access mask is not a value in Obnevio.RepositoryAccess.EntryRights enum.
        /// -or-
        /// The <paramref name="scope"/> parameter is not a value of <see cref="EntryAccessScope"/> enumeration.
        /// -or-
        /// The <paramref name="type"/> parameter is not a value of <see cref="AccessControlType"/> enumeration.
        /// </exception>
        public EntryAccessRule(IdentityReference identity, EntryRights entryRights, EntryAccessScope scope, AccessControlType type)
            : base(identity, (int)entryRights, false, GetInheritanceFlags(scope), GetPropagationFlags(scope), type)
        {
        }

        /// <summary>
        /// Initializes a new instance of the Obnevio.RepositoryAccess.EntryAccessRule class,
        /// specifying the user or group the rule applies to, an integer representing the rights to allow or
        /// deny, a Obnevio.RepositoryAccess.EntryAccessScope value that determines how the rule propagates, and whether to allow or deny the specified rights.
        /// </summary>
        /// <param name="identity">
        /// The Obnevio.RepositoryAccess.Account to which to apply this Obnevio.RepositoryAccess.EntryAccessRule.
        /// </param>
        /// <param name="entryRights">
        /// An integer representing rights mask to use for this <see cref="EntryAccessRule"/>.
        /// </param>
        /// <param name="scope">
        /// A Obnevio.RepositoryAccess.EntryAccessScope value that specifies how to propagate the rule.
        /// </param>
        /// <param name="type">
        /// One of the Obnevio.RepositoryAccess.AccessControlType values indicating whether to allow
        /// or deny access rights to the object referenced by the Obnevio.RepositoryAccess.EntryAccessRule.IdentityReferenceType.Value property.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="identity"/> is null.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// The access mask is not a value in Obnevio.RepositoryAccess.EntryRights enum.
        /// -or-
        /// The <paramref name="scope"/> parameter is not a value of <see cref="EntryAccessScope"/> enumeration.
        /// -or-
        /// The <paramref name="type"/> parameter is not a value of <see cref="AccessControlType"/> enumeration.
        /// </exception>
        public EntryAccessRule(AccountReference identity, EntryRights entryRights, EntryAccessScope scope, AccessControlType type)
            : base(identity, (int)entryRights, false, GetInheritanceFlags(scope), GetPropagationFlags(scope), type)
        {
        }

        /// <summary>
        /// Initializes a new instance of the Obnevio.RepositoryAccess.EntryAccessRule class,
        /// specifying the user or group the rule applies to, an integer representing the rights to allow or deny, a
        /// value indicating whether the rule is inherited from a parent scope, the inheritance flags,
        /// the propagation flags, and whether to allow or deny the specified rights.
        /// </summary>
        /// <param name="identity">
        /// The Obnevio.RepositoryAccess.IdentityReference to which to apply this Obnevio.RepositoryAccess.EntryAccessRule.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="identity"/> is null.
        /// </exception>
        /// <param name="entryRights">
        /// An integer representing rights mask to use for this <see cref="EntryAccessRule"/>.
        /// </param>
        /// <param name="isInherited">
        /// true to indicate that the Obnevio.RepositoryAccess.EntryAccessRule is inherited from a parent
        /// object; otherwise, false.
        /// </param>
        /// <param name="inheritanceFlags">
        /// A evaluation of System.Security.AccessControl.InheritanceFlags values indicating the inheritance flags.
        /// </param>
        /// <param name="propagationFlags">
        /// One of the System.Security.AccessControl.PropagationFlags values indicating inheritance behavior for
        /// access inherited from the parent container. Use None to propagate access to all child containers, or use
        /// InheritOnly for containers nested to a depth of one if the Obnevio.RepositoryAccess.EntryAccessRule.IdentityReferenceType.Value
        /// property is set to System.Security.AccessControl.InheritanceFlags.ContainerInherit or for objects in the parent container
        /// if the Obnevio.RepositoryAccess.EntryAccessRule.IdentityReferenceType.Value
        /// property is set to System.Security.AccessControl.InheritanceFlags.ObjectInherit.
        /// </param>
        /// <param name="type">
        /// One of the Obnevio.RepositoryAccess.AccessControlType values indicating whether to allow
        /// or deny access rights to the object referenced by the Obnevio.RepositoryAccess.EntryAccessRule.IdentityReferenceType.Value property.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="identity"/> is null.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// The <paramref name="accessMask"/> is not a value in Obnevio.RepositoryAccess.EntryRights enum.
        /// or
        /// The <paramref name="inheritanceFlags"/> parameter is not a value of <see cref="InheritanceFlags"/> enumeration.
        /// or
        /// The <paramref name="propagationFlags"/> parameter is not a value of <see cref="PropagationFlags"/> enumeration.
        /// -or-
        /// The <paramref name="type"/> parameter is not a value of <see cref="AccessControlType"/> enumeration.
        /// </exception>
        internal EntryAccessRule(IdentityReference identity, EntryRights entryRights, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
            : base(identity, (int)entryRights, isInherited, inheritanceFlags, propagationFlags, type)
        {
        }

        /// <summary>
        /// Initializes a new instance of the Obnevio.RepositoryAccess.EntryAccessRule class,
        /// specifying the user or group the rule applies to, an integer representing the rights to allow or deny, a
        /// value indicating whether the rule is inherited from a parent scope, the inheritance flags,
        /// the propagation flags, and whether to allow or deny the specified rights.
        /// </summary>
        /// <param name="identity">
        /// The Obnevio.RepositoryAccess.Account to which to apply this Obnevio.RepositoryAccess.EntryAccessRule.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="identity"/> is null.
        /// </exception>
        /// <param name="entryRights">
        /// An integer representing rights mask to use for this <see cref="EntryAccessRule"/>.
        /// </param>
        /// <param name="isInherited">
        /// true to indicate that the Obnevio.RepositoryAccess.EntryAccessRule is inherited from a parent
        /// object; otherwise, false.
        /// </param>
        /// <param name="inheritanceFlags">
        /// A evaluation of System.Security.AccessControl.InheritanceFlags values indicating the inheritance flags.
        /// </param>
        /// <param name="propagationFlags">
        /// One of the System.Security.AccessControl.PropagationFlags values indicating inheritance behavior for
        /// access inherited from the parent container. Use None to propagate access to all child containers, or use
        /// InheritOnly for containers nested to a depth of one if the Obnevio.RepositoryAccess.EntryAccessRule.IdentityReferenceType.Value
        /// property is set to System.Security.AccessControl.InheritanceFlags.ContainerInherit or for objects in the parent container
        /// if the Obnevio.RepositoryAccess.EntryAccessRule.IdentityReferenceType.Value
        /// property is set to System.Security.AccessControl.InheritanceFlags.ObjectInherit.
        /// </param>
        /// <param name="type">
        /// One of the Obnevio.RepositoryAccess.AccessControlType values indicating whether to allow
        /// or deny access rights to the object referenced by the Obnevio.RepositoryAccess.EntryAccessRule.IdentityReferenceType.Value property.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="identity"/> is null.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// The <paramref name="accessMask"/> is not a value in Obnevio.RepositoryAccess.EntryRights enum.
        /// or
        /// The <paramref name="inheritanceFlags"/> parameter is not a value of <see cref="InheritanceFlags"/> enumeration.
        /// or
        /// The <paramref name="propagationFlags"/> parameter is not a value of <see cref="PropagationFlags"/> enumeration.
        /// -or-
        /// The <paramref name="type"/> parameter is not a value of <see cref="AccessControlType"/> enumeration.
        /// </exception>
        internal EntryAccessRule(AccountReference identity, EntryRights entryRights, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
            : base(identity, (int)entryRights, isInherited, inheritanceFlags, propagationFlags, type)
        {
        }

        /// <summary>
        /// Each scope's flags must round-trip through GetEntryAccessScope, so a change here needs
        /// the matching change there.
        /// </summary>
        private static InheritanceFlags GetInheritanceFlags(EntryAccessScope scope)
        {
            switch (scope)
            {
                // DocumentsOnly and ImmediateDocuments both use ObjectInherit; only their
                // propagation flags set them apart.
                case EntryAccessScope.DocumentsOnly:
                    return InheritanceFlags.ObjectInherit;

                case EntryAccessScope.ThisEntry:
                    return InheritanceFlags.None;

                // Folders and FoldersOnly share ContainerInherit; InheritOnly marks FoldersOnly.
                case EntryAccessScope.Folders:
                case EntryAccessScope.FoldersOnly:
                    return InheritanceFlags.ContainerInherit;

                case EntryAccessScope.ImmediateDocuments:
                    return InheritanceFlags.ObjectInherit;

                case EntryAccessScope.Immediate:
                case EntryAccessScope.ImmediateChildren:
                case EntryAccessScope.NotThisEntry:
                case EntryAccessScope.All:
                    return InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            }
            // A scope value not handled above falls back to None, which reads back as ThisEntry.
            return InheritanceFlags.None;
        }

        /// <summary>
        /// Must stay paired with GetInheritanceFlags: for example ImmediateChildren gives both
        /// inherit flags with NoPropagateInherit | InheritOnly.
        /// </summary>
        private static PropagationFlags GetPropagationFlags(EntryAccessScope scope)
        {
            switch (scope)
            {
                case EntryAccessScope.DocumentsOnly:
                    return PropagationFlags.InheritOnly;

                // ThisEntry gets NoPropagateInherit with no inheritance flags; the reverse map
                // only checks inheritance flags for None, so it still reads back as ThisEntry.
                case EntryAccessScope.ThisEntry:
                    return PropagationFlags.NoPropagateInherit;

                case EntryAccessScope.Folders:
                    return PropagationFlags.None;

                case EntryAccessScope.FoldersOnly:
                    return PropagationFlags.InheritOnly;

                case EntryAccessScope.Immediate:
                    return PropagationFlags.NoPropagateInherit;

                case EntryAccessScope.ImmediateChildren:
                    return PropagationFlags.NoPropagateInherit | PropagationFlags.InheritOnly;

                case EntryAccessScope.ImmediateDocuments:
                    return PropagationFlags.NoPropagateInherit | PropagationFlags.InheritOnly;

                case EntryAccessScope.NotThisEntry:
                    return PropagationFlags.InheritOnly;

                case EntryAccessScope.All:
                    return PropagationFlags.None;
            }
            // An unknown scope falls back to None here and to InheritanceFlags.None, which
            // together read back as ThisEntry.
            return PropagationFlags.None;
        }

        /// <summary>
        /// Checks run in order; any inheritance of None means ThisEntry, whatever the propagation
        /// flags.
        /// </summary>
        private static EntryAccessScope GetEntryAccessScope(InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags)
        {
            if (inheritanceFlags == InheritanceFlags.None)
                return EntryAccessScope.ThisEntry;

            if (inheritanceFlags == InheritanceFlags.ContainerInherit && propagationFlags == PropagationFlags.None)
                return EntryAccessScope.Folders;

            if (inheritanceFlags == (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit) && propagationFlags == PropagationFlags.None)
                return EntryAccessScope.All;

            if (inheritanceFlags == (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit) && propagationFlags == PropagationFlags.InheritOnly)
                return EntryAccessScope.NotThisEntry;

            if (inheritanceFlags == InheritanceFlags.ContainerInherit && propagationFlags == PropagationFlags.InheritOnly)
                return EntryAccessScope.FoldersOnly;

            if (inheritanceFlags == InheritanceFlags.ObjectInherit && propagationFlags == PropagationFlags.InheritOnly)
                return EntryAccessScope.DocumentsOnly;

            if (inheritanceFlags == (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit) && propagationFlags == PropagationFlags.NoPropagateInherit)
                return EntryAccessScope.Immediate;

            if (inheritanceFlags == (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit) && propagationFlags == (PropagationFlags.NoPropagateInherit | PropagationFlags.InheritOnly))
                return EntryAccessScope.ImmediateChildren;

            if (inheritanceFlags == InheritanceFlags.ObjectInherit && propagationFlags == (PropagationFlags.NoPropagateInherit | PropagationFlags.InheritOnly))
                return EntryAccessScope.ImmediateDocuments;

            // Flag pairs with no scope give Int32.MaxValue instead of throwing, so callers have to
            // check for a value outside the enum.
            return (EntryAccessScope)Int32.MaxValue;
        }
    }
}

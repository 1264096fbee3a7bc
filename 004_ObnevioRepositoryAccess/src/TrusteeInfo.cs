using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Globalization;
using System.Xml;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents a trustee, which can be authenticated
    /// and provided Repository permissions.
    /// </summary>
    [Serializable()]
    public sealed class TrusteeInfo : ObnevioObject
    {

        [NonSerialized]
        private SecurityIdentifier sid;
        private string distinguishedName;
        private string friendlyName;
        private bool isUser;
        private bool auditMaskAssigned;
        private bool isSecured;
        private bool readonlyaccess;
        private TrusteeType tt;
        private DateTime lastLogin = DateTime.MinValue;
        private DateTime lastLogOut = DateTime.MinValue;
        private Privileges privileges;
        private FeatureRights featureRights;
        private AuditClasses successAuditMask;
        private AuditClasses failureAuditMask;
        private List<AssignedTag> tags;
        private List<AssignedTag> tagsToAssign;
        private List<AssignedTag> tagsToUnassign;
        private List<string> watermarks;
        private List<string> watermarksToRemove;
        private List<string> watermarksToAdd;
        private List<AccountReference> linkedAccounts;

        [NonSerialized]
        private TrusteeProperties setProps;

        /// <summary>
        /// Flags for which fields to query for TrusteeInfo objects when
        /// calling <see cref="TrusteeInfo.Refresh(TrusteeFields, bool)"/>.
        /// </summary>
        [Flags]
        public enum TrusteeFields
        {
            /// <summary>
            /// Indicates that the TrusteeInfo object's <see cref="TrusteeInfo.Sid"/> property
            /// shall be queried.
            /// </summary>
            Sid = 1,

            /// <summary>
            /// Indicates that the TrusteeInfo object's <see cref="TrusteeInfo.TrusteeType"/> property
            /// shall be queried.
            /// </summary>
            TrusteeType = 2,

            /// <summary>
            /// Indicates that the TrusteeInfo object's <see cref="TrusteeInfo.FeatureRights"/> property
            /// shall be queried.
            /// </summary>
            FeatureRights = 4,

            /// <summary>
            /// Indicates that the TrusteeInfo object's <see cref="TrusteeInfo.Privileges"/> property
            /// shall be queried.
            /// </summary>
            Privileges = 8,

            /// <summary>
            /// Indicates that the TrusteeInfo object's <see cref="TrusteeInfo.FailureAuditMask"/> and 
            /// <see cref="TrusteeInfo.SuccessAuditMask"/> properties shall be queried.
            /// </summary>
            AuditMasks = 16,

            /// <summary>
            /// Indicates that the TrusteeInfo object's <see cref="TrusteeInfo.AuditMaskAssigned"/> property
            /// shall be queried.
            /// </summary>
            AuditMaskAssigned = 32,

            /// <summary>
            /// Indicates that the TrusteeInfo object's <see cref="TrusteeInfo.ReadOnlyAccess"/> property
            /// shall be queried.
            /// </summary>
            ReadonlyAccess = 64,

            /// <summary>
            /// Indicates that the TrusteeInfo object's <see cref="TrusteeInfo.Tags"/> property
            /// shall be queried.
            /// </summary>
            Tags = 128,

            /// <summary>
            /// Indicates that the TrusteeInfo object's <see cref="TrusteeInfo.LastLogOn"/> property
            /// shall be queried.
            /// </summary>
            LastLogOn = 256,

            /// <summary>
            /// Indicates that the TrusteeInfo object's <see cref="TrusteeInfo.LastLogOut"/> property
            /// shall be queried.
            /// </summary>
            LastLogOut = 512,

            /// <summary>
            /// Indicates that the TrusteeInfo object's <see cref="TrusteeInfo.LinkedAccounts"/> property
            /// shall be queried.
            /// </summary>
            LinkedAccounts = 1024,

            /// <summary>
            /// Indicates that all properties of the TrusteeInfo object will be queried.
            /// </summary>
            All = Sid | TrusteeType | FeatureRights | Privileges | AuditMasks | AuditMaskAssigned | ReadonlyAccess | Tags | LastLogOn | LastLogOut | LinkedAccounts
        }

        /// <summary>
        /// These are bit flags recording which editable properties were changed locally since the
        /// last refresh or save. Refresh keeps the flagged values, and ToXml sends them.
        /// </summary>
        [Flags]
        private enum TrusteeProperties
        {
            Privileges = 0x01,
            FeatureRights = 0x02,
            AuditMask = 0x04,
            ReadonlyAccess = 0x20,
            AuditMaskAssigned = 0x40,
            Tags = 0x80
        }



        /// <summary>
        /// Whether this TrusteeInfo object has been modified.
        /// </summary>
        public override bool IsModified
        {
            // Modified means at least one tracked property is flagged. Pending tag and watermark
            // edits do not set flags, and Save sends them even when this is false.
            get
            {
                return (setProps != 0);
            }
        }

        /// <summary>
        /// Whether this TrusteeInfo is new.
        /// </summary>
        public override bool IsNew
        {
            get
            {
                // A trustee with no SID cannot be refreshed, saved or deleted. Save sets sid to
                // null after a delete, so a deleted trustee is new again.
                return (this.sid == null);
            }
        }

        /// <summary>
        /// Gets or sets whether the repository will audit the trustee. If this
        /// property is set to false, the SuccessAuditMask and FailureAuditMask
        /// properties will be cleared.
        /// </summary>
        public bool AuditMaskAssigned
        {
            get
            {
                return this.auditMaskAssigned;
            }
            set
            {
                if (value != this.auditMaskAssigned)
                {
                    if (!value)
                    {
                        // The masks are cleared through their property setters rather than the
                        // fields, so the AuditMask modification is recorded and saved along with
                        // AuditMaskAssigned.
                        this.SuccessAuditMask = AuditClasses.None;
                        this.FailureAuditMask = AuditClasses.None;
                    }
                    this.auditMaskAssigned = value;
                    this.NoteModification(TrusteeProperties.AuditMaskAssigned);
                }
            }
        }

        /// <summary>
        /// Gets the trustee's security identifier.
        /// </summary>
        public SecurityIdentifier Sid
        {
            get
            {
                return this.sid;
            }
        }

        /// <summary>
        /// Gets the trustee's type.
        /// </summary>
        public TrusteeType TrusteeType
        {
            get
            {
                return this.tt;
            }
        }


        /// <summary>
        /// Gets the trustee's linked LDAP user.
        /// </summary>
        public string LdapDistinguishedName
        {
            get
            {
                return this.distinguishedName ?? "";
            }
        }

        /// <summary>
        /// Gets the trustee's linked LDAP display name
        /// </summary>
        public string LdapFriendlyName
        {
            get
            {
                return this.friendlyName ?? "";
            }
        }

        /// <summary>
        /// Gets whether the trustee is an LDAP user.
        /// </summary>
        public bool IsLdapUser
        {
            get
            {
                return this.isUser;
            }
        }

        /// <summary>
        /// Gets whether the Repository contains any information regarding the
        /// group or user. If it doesn't, the TrusteeInfo can be saved to create
        /// one and provide the LF account with permissions.
        /// </summary>
        public bool IsSecured
        {
            get
            {
                return this.isSecured;
            }
        }

        /// <summary>
        /// Gets whether the TrusteeInfo represents a LF group or user..
        /// </summary>
        public bool IsObnevioAccount
        {
            get
            {
                return this.tt == RepositoryAccess.TrusteeType.ObnevioGroup || this.tt == RepositoryAccess.TrusteeType.ObnevioUser;
            }
        }

        /// <summary>
        /// Gets or sets the trustee's privileges. If the trustee has all privileges, this
        /// property will be set to the Privileges.All flag.
        /// </summary>
        /// <remarks>
        /// When retrieving combinations of Privileges, use the following procedure:
        /// <code>
        ///  if (trustee.HasAllPrivileges(Privileges.A | Privileges.B))
        ///  {
        ///     /* do work */
        ///  }
        /// </code>
        /// To set a combination of privileges, use the following procedure:
        /// <code>
        ///     trustee.Privileges = (Privileges.A | Privileges.B);
        /// </code>
        /// </remarks>
        public Privileges Privileges
        {
            get
            {
                return this.privileges;
            }
            set
            {
                if (value != this.privileges)
                {
                    this.privileges = value;
                    this.NoteModification(TrusteeProperties.Privileges);
                }
            }
        }

        /// <summary>
        /// Gets or sets the trustee's feature rights (Lserver Permissions). If the trustee
        /// has all FeatureRights, this property will be set to the FeatureRights.All flag.
        /// </summary>
        /// <remarks>
        /// When retrieving combinations of FeatureRights, use the following procedure:
        /// <code>
        ///  if (trustee.HasAllFeatureRights(FeatureRights.A | FeatureRights.B))
        ///  {
        ///     /* do work */
        ///  }
        /// </code>
        /// To set a combination of FeatureRights, use the following procedure:
        /// <code>
        ///     trustee.FeatureRights = (FeatureRights.A | FeatureRights.B);
        /// </code>
        /// </remarks>
        public FeatureRights FeatureRights
        {
            get
            {
                return this.featureRights;
            }
            set
            {
                if (value != this.featureRights)
                {
                    this.featureRights = value;
                    this.NoteModification(TrusteeProperties.FeatureRights);
                }
            }
        }

        /// <summary>
        /// Gets or sets the trustee's success auditmask. By default, the trustee will
        /// not be audited. In order to audit a trustee, set this property and 
        /// set the AuditMaskAssigned property to true.
        /// If the trustee has all audited classes, this property will be set to
        /// the AuditClasses.All flag
        /// </summary>
        /// <remarks>
        /// When retrieving combinations of audited trustee classes, use the following procedure:
        /// <code>
        ///  if ((trustee.SuccessAuditMask &amp; AuditClasses.A) == AuditClasses.A
        ///      || (trustee.SuccessAuditMask &amp; AuditClasses.B) == AuditClasses.B))
        ///  {
        ///     // do work
        ///  }
        /// </code>
        /// To set a combination of audited trustee classes, use the following procedure:
        /// <code>
        ///     trustee.SuccessAuditMask = (AuditClasses.A | AuditClasses.B);
        /// </code>
        /// </remarks>
        public AuditClasses SuccessAuditMask
        {
            get
            {
                return this.successAuditMask;
            }
            set
            {
                if (value != this.successAuditMask)
                {
                    this.successAuditMask = value;
                    this.NoteModification(TrusteeProperties.AuditMask);
                }
            }
        }

        public AuditClasses FailureAuditMask
        {
            get
            {
                return this.failureAuditMask;
            }
            set
            {
                if (value != this.failureAuditMask)
                {
                    this.failureAuditMask = value;
                    this.NoteModification(TrusteeProperties.AuditMask);
                }
            }
        }
        /// <summary>
        /// Gets or sets whether the trustee's access is read-only. 
        /// If value is set to true, a trustee will be set to read-only mode, regardless
        /// of whether it references a Repository group or user.
        /// </summary>
        public bool ReadOnlyAccess
        {
            get
            {
                return this.readonlyaccess;
            }
            set
            {
                if (value != this.readonlyaccess)
                {
                    this.readonlyaccess = value;
                    this.NoteModification(TrusteeProperties.ReadonlyAccess);
                }
            }
        }

        /// <summary>
        /// Gets the date of the user's last login in UTC. This property returns DateTime.MinValue
        /// when a login has never occurred.
        /// </summary>
        public DateTime LastLogOnUtc
        {
            get
            {
                return this.lastLogin;
            }
        }

        /// <summary>
        /// Gets the date of the user's last login in local time. This property returns DateTime.MinValue
        /// when a login has never occurred.
        /// </summary>
        public DateTime LastLogOn
        {
            get
                {
                    // DateTime.MinValue is returned unconverted, so the "never" value stays
                    // recognizable and is not shifted by a time zone offset.
                    if (this.lastLogin == DateTime.MinValue)
                        return this.lastLogin;
                    // Conversion uses the session's locale, so a Session must be attached whenever
                    // a real date is present.
                    return this.Session.GetSessionLocale().ToLocalTime(this.lastLogin);
                }
        }

        /// <summary>
        /// Gets the date of the user's last logout in UTC. This property returns DateTime.MinValue
        /// when a logout has never occurred.
        /// </summary>
        public DateTime LastLogOutUtc
        {
            get
            {
                return this.lastLogOut;
            }
        }

        /// <summary>
        /// Gets the date of the user's last logout in local time. This property returns DateTime.MinValue
        /// when a logout has never occurred.
        /// </summary>
        public DateTime LastLogOut
        {
            get
            {
                if (this.lastLogOut == DateTime.MinValue)
                    return this.lastLogOut;
                return this.Session.GetSessionLocale().ToLocalTime(this.lastLogOut);
            }
        }

        /// <summary>
        /// Gets all account references linked to this trustee. An account reference always represents
        /// an LF user and can be dereferenced in the Users node of a Repository.
        /// </summary>
        public AccountReferenceCollection LinkedAccounts
        {
            get
            {
                // A fresh collection is returned on each call, wrapping an empty list when linked
                // accounts were never retrieved.
                return new AccountReferenceCollection(this.linkedAccounts ?? new List<AccountReference>());
            }
        }
        #region Constructors
        /// <summary>
        /// Creates an empty TrusteeInfo.
        /// </summary>
        public TrusteeInfo()
        {
        }

        /// <summary>
        /// Internal constructor for Trustee.GetAllFromServer(Session). 
        /// </summary>
        /// <param name="sid">The trustee's security identifier.</param>
        /// <param name="session">The session the trustee belongs to.</param>
        internal TrusteeInfo(SecurityIdentifier sid, Session session) : base(session)
        {
            // For a SID that is an account SID but neither a Windows nor an LDAP SID, the trustee
            // type is the Repository user. The Windows check is not chained to this one, so for a
            // SID matching more than one test, the later match wins.
            if (AccountReference.IsAccountSid(sid))
            {
                this.tt = TrusteeType.ObnevioUser;
            }
            if (AccountReference.IsWindowsAccountSid(sid))
            {
                this.tt = TrusteeType.WindowsAccount;
            }
            else if (AccountReference.IsLdapAccountSid(sid))
            {
                this.tt = TrusteeType.LdapAccount;
            }
            this.sid = sid;
        }

        /// <summary>
        /// Intended for private use.
        /// Use TrusteeController.GetTrustee(SecurityIdentifier Sid) to instantiate a TrusteeInfo.
        /// </summary>
        internal TrusteeInfo(Session session) : base(session)
        {
        }
        #endregion

        /// <summary>
        /// Retrieves an attribute collection for the account. This method will block until all of
        /// the attributes have been retrieved.
        /// </summary>
        public TrusteeAttributeCollection GetAttributes()
        {
            return GetAttributes(null);
        }

        /// <summary>
        /// Retrieves an attribute collection for the account using the following filter.
        /// </summary>
        /// <param name="filter">Comma separated list of attribute names that will be returned.
        /// Set this filter to null to retrieve all attributes. 
        /// This method will block until all of the attributes have been retrieved.</param>
        public TrusteeAttributeCollection GetAttributes(string filter)
        {
            // The attribute query needs a live session. The SID is passed as it stands, and the
            // collection itself fetches the attributes.
            if (!this.IsConnected)
                throw new NoConnectionException();
            var attributes = new TrusteeAttributeCollection(this.sid, this.Session);
            attributes.Filter = filter;
            attributes.Refresh(false);
            return attributes;
        }

        /// <summary>
        /// Gets the collection of assigned tags for this trustee. If none
        /// are assigned or the account does not reference a group or user, 
        /// an empty AssignedTagCollection will be returned.
        /// </summary>
        public AssignedTagCollection Tags
        {
            get
            {
                // A fresh collection is returned on each call. An empty collection can mean either
                // no tags or tags not yet retrieved.
                return new AssignedTagCollection(this.tags ?? new List<AssignedTag>());
            }
        }

        /// <summary>
        /// Gets the watermark collection for this trustee. Some trustee's may not be registered in
        /// the Repository's watermarking database, in which case an empty collection will be returned.
        /// </summary>
        public WatermarkCollection GetWatermarks()
        {
            // Only Repository groups, Windows accounts and LDAP accounts are looked up in the
            // watermark store. Any other trustee type returns null, not an empty collection.
            if (this.tt != TrusteeType.ObnevioGroup && this.tt != TrusteeType.WindowsAccount
                && this.tt != TrusteeType.LdapAccount)
            {
                return null;
            }
            RetriveWatermarks();
            return new WatermarkCollection(this.watermarks);
        }

        /// <summary>
        /// Gets whether the trustee's failure audit mask contains all of the audit classes.
        /// </summary>
        public bool HasFailureAuditMask(AuditClasses auditmask)
        {
            return (this.FailureAuditMask & auditmask) == auditmask;
        }


        /// <summary>
        /// Gets whether the trustee's success audit mask contains all of the audit classes.
        /// </summary>
        public bool HasSuccessAuditMask(AuditClasses auditmask)
        {
            return (this.SuccessAuditMask & auditmask) == auditmask;
        }

        /// <summary>
        /// Gets whether the trustee possesses all of the specified privileges.
        /// </summary>
        public bool HasAllPrivileges(Privileges pr)
        {
            return (this.Privileges & pr) == pr;
        }


        /// <summary>
        /// Gets whether the trustee possesses any of the specified privileges.
        /// </summary>
        public bool HasAnyPrivileges(Privileges pr)
        {
            // An empty request counts as satisfied, so any-checks agree with the all-check, which
            // is also true for zero.
            return pr == 0 ? true : (this.Privileges & pr) != 0;
        }

        /// <summary>
        /// Gets whether the trustee possesses all of the specified featurerights.
        /// </summary>
        public bool HasAllFeatureRights(FeatureRights fr)
        {
            return (this.FeatureRights & fr) == fr;
        }

        /// <summary>
        /// Gets whether the trustee possesses any of the specified featurerights.
        /// </summary>
        public bool HasAnyFeatureRights(FeatureRights fr)
        {
            // An empty request counts as satisfied, so any-checks agree with the all-check, which
            // is also true for zero.
            return fr == 0 ? true : (this.FeatureRights & fr) != 0;
        }

        /// <summary>
        /// Assigns the tag info to the trustee when TrusteeInfo.Save is called.
        /// </summary>
        /// <remarks>
        /// <para>
        /// A TrusteeInfo object can be saved even if it's not yet been secured by specifying
        /// tags and other security info. If a property on the TrusteeInfo object has not been modified, the
        /// current property values in the Repository will not be overwritten.
        /// </para>
        /// <para>
        /// A tag assignment is idempotent. If the tag has already been 
        /// assigned to the account, calling AssignTag will have no effect.
        /// </para>
        /// </remarks>
        public void AssignTag(TagInfo tagInfo)
        {
            if (tagInfo == null)
                throw new ArgumentNullException("tagInfo");
            // Only a saved tag has a server ID that can be assigned.
            if (tagInfo.IsNew)
            {
                throw new ArgumentException("Tag must be saved before it can be assigned.", "tagInfo");
            }
            AssignTag(new AssignedTag(tagInfo.Id, tagInfo.Name, tagInfo.IsSecure));
        }

        /// <summary>
        /// Assigns the tag info to the trustee when TrusteeInfo.Save is called.
        /// </summary>
        /// <remarks>
        /// <para>
        /// A TrusteeInfo object can be saved even if it's not yet been secured by specifying
        /// tags and other security info. If a property on the TrusteeInfo object has not been modified, the
        /// current property values in the Repository will not be overwritten.
        /// </para>
        /// <para>
        /// A tag assignment is idempotent. If the tag has already been 
        /// assigned to the account, calling AssignTag will have no effect.
        /// </para>
        /// </remarks>
        public void AssignTag(AssignedTag tagReference)
        {
            // A null tags list means tags were never retrieved. For a secured trustee, an empty
            // list is started so the assignment can be queued. A new trustee has no SID to assign
            // against, so it throws.
            if (this.tags == null)
            {
                if (this.IsNew)
                    throw new InvalidOperationException();
                this.tags = new List<AssignedTag>();
            }
            else if (this.tags.Contains(tagReference))
                return;

            // Re-assigning a tag that is pending unassignment only cancels that unassignment.
            // Sending both requests to the server is avoided, and the tag is added back to the
            // local list.
            if (this.tagsToUnassign != null && this.tagsToUnassign.Remove(tagReference))
            {
                this.tags.Add(tagReference);
                return;
            }

            this.tags.Add(tagReference);
            if (this.tagsToAssign == null)
                this.tagsToAssign = new List<AssignedTag>();
            this.tagsToAssign.Add(tagReference);
        }

        /// <summary>
        /// Unassigns the tag info from the trustee when TrusteeInfo.Save is called.
        /// </summary>
        /// <remarks>
        /// <para>
        /// When unassigning tags from an account, the tags must first be retrieved and
        /// then specified for removal. If no call to TrusteeInfo.Refresh(true) is made
        /// before UnassignTag, an InvalidOperationException will be thrown.
        /// </para>
        /// </remarks>
        public bool UnassignTag(TagInfo tagInfo)
        {
            if (tagInfo == null)
                throw new ArgumentNullException("tagInfo");
            if (tagInfo.IsNew)
            {
                throw new ArgumentException("Tag must be saved before it can be unassigned.", "tagInfo");
            }

            return UnassignTag(new AssignedTag(tagInfo.Id, tagInfo.Name, tagInfo.IsSecure));
        }

        /// <summary>
        /// Unassigns the tag info from the trustee when TrusteeInfo.Save is called.
        /// </summary>
        /// <remarks>
        /// <para>
        /// When unassigning tags from an account, the tags must first be retrieved and
        /// then specified for removal. If no call to TrusteeInfo.Refresh(true) is made
        /// before UnassignTag, an InvalidOperationException will be thrown.
        /// </para>
        /// </remarks>
        public bool UnassignTag(AssignedTag tagReference)
        {
            // Unassigning requires the current tag set, because only tags known to be assigned can
            // be queued for removal. A new trustee has none, so it returns false instead of
            // throwing.
            if (this.tags == null)
            {
                if (this.IsNew)
                    return false;
                throw new System.InvalidOperationException("The set of tags must be retrieved first.");
            }
            if (tags.Remove(tagReference))
            {
                // Removing a tag that was only queued for assignment cancels the queued
                // assignment, and nothing is sent to the server.
                if (tagsToAssign != null && tagsToAssign.Remove(tagReference))
                {
                    return true;
                }

                if (tagsToUnassign == null)
                    tagsToUnassign = new List<AssignedTag>();
                tagsToUnassign.Add(tagReference);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds the given watermark to the trustee when TrusteeInfo.Save is called.
        /// </summary>
        /// <remarks>
        /// <para>
        /// A TrusteeInfo object can be saved even if it's not yet been secured 
        /// by specifying a watermark, index fields, and other security properties. 
        /// If a property on the TrusteeInfo object has not been modified, the
        /// current property values in the Repository will not be overwritten.
        /// </para>
        /// <para>
        /// Watermark addition/removal is idempotent. If the watermark already exists in
        /// a trustee's watermark collection, the second operation will have no effect.
        /// </para>
        /// </remarks>
        public void AddWatermark(string watermark)
        {
            if (watermark == null)
                throw new ArgumentNullException("watermark");
            // The current watermark list is loaded first so that duplicates are detected against
            // the server's set. After this call, watermarks is never null.
            RetriveWatermarks();
            if (this.watermarks.Contains(watermark))
                return;

            this.watermarks.Add(watermark);
            if (this.watermarksToAdd == null)
                this.watermarksToAdd = new List<string>();
            this.watermarksToAdd.Add(watermark);
        }

        /// <summary>
        /// Removes the given watermark to the trustee when TrusteeInfo.Save is called.
        /// </summary>
        /// <remarks>
        /// <para>
        /// A TrusteeInfo object can be saved even if it's not yet been secured 
        /// by specifying a watermark, index fields, and other security properties. 
        /// If a property on the TrusteeInfo object has not been modified, the
        /// current property values in the Repository will not be overwritten.
        /// </para>
        /// <para>
        /// Watermark addition/removal is idempotent. If the watermark already exists in
        /// a trustee's watermark collection, the second operation will have no effect.
        /// </para>
        /// </remarks>
        public bool RemoveWatermark(string watermark)
        {
            if (watermark == null)
                throw new ArgumentNullException("watermark");
            RetriveWatermarks();
            if (this.watermarks.Remove(watermark))
            {
                // Removing a watermark that was only queued for addition cancels that addition,
                // and nothing is sent.
                if (this.watermarksToAdd != null && this.watermarksToAdd.Remove(watermark))
                {
                    return true;
                }
                if (watermarksToRemove == null)
                    watermarksToRemove = new List<string>();
                this.watermarksToRemove.Add(watermark);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes a trustee from the Repository when Save is called. If the trustee is already secured,
        /// all of it's security information will be removed.
        /// </summary>
        public void Delete()
        {
            if (this.IsNew)
            {
                throw new System.InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
            }
            // The deletion happens only at Save. Refresh with keepChanges false cancels it.
            this.WillDelete = true;
        }

        /// <summary>
        /// Refreshes the properties of this trustee with the values from the Repository. The availability
        /// of properties depends on the kind of object that created the TrusteeInfo. A TrusteeInfo obtained directly
        /// from the TrusteeInfo.Create will not return any properties. All TrusteeInfos returned from Trustee.GetAll have 
        /// the Sid, IsSecured, and TrusteeType properties set. A fully initialized TrusteeInfo is returned from an object's
        /// GetTrustees(TrusteeInfo.TrusteeFields.All) method.
        /// </summary>
        /// <param name="keepChanges">Set this value to true to keep changes (PendingChanges.IsPending is true)
        /// made to this trustee.</param>
        public override void Refresh(bool keepChanges)
        {
            Refresh(TrusteeFields.All, keepChanges);
        }

        /// <summary>
        /// Refreshes the properties of this trustee with the values from the Repository. The availability
        /// of properties depends on the kind of object that created the TrusteeInfo. A TrusteeInfo object
        /// obtained directly from the TrusteeInfo.Create will not return any properties. Only the Sid property is
        /// set for TrusteeInfos returned from Trustee.GetAll. A fully initialized TrusteeInfo is returned from an object's
        /// GetTrustees(TrusteeInfo.TrusteeFields.All) method.
        /// </summary>
        /// <param name="fields">The fields to query</param>
        /// <param name="keepChanges">Set this value to true to keep changes (PendingChanges.IsPending is true)
        /// made to this trustee.</param>
        public void Refresh(TrusteeFields fields, bool keepChanges)
        {
            // Refreshing requires a SID to look up and a live connection. Both checks happen
            // before any server call.
            if (this.IsNew)
            {
                throw new System.InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
            }
            if (!this.IsConnected)
                throw new NoConnectionException();
            // The values are read into a separate instance so that locally modified properties can
            // be kept when keepChanges is true. Only the unmodified ones are copied over below.
            // Fields not requested in the fields argument keep that instance's defaults and are
            // still copied.
            var ti = new TrusteeInfo(this.sid, this.Session);
            Trustee.GetFromServer(ti, GetRefreshUrl(fields), this.Session);
            // When changes are discarded, the modification flags are reset before the copy below.
            // Every tracked property is then taken from the server, and pending tag edits are
            // dropped.
            if (!keepChanges)
            {
                this.WillDelete = false;
                this.setProps = (TrusteeProperties)0;
            }

            if (!this.IsPropertyModified(TrusteeProperties.Privileges))
                this.privileges = ti.privileges;
            if (!this.IsPropertyModified(TrusteeProperties.FeatureRights))
                this.featureRights = ti.featureRights;
            if (!this.IsPropertyModified(TrusteeProperties.AuditMask))
            {
                this.successAuditMask = ti.successAuditMask;
                this.failureAuditMask = ti.failureAuditMask;
            }
            if (!this.IsPropertyModified(TrusteeProperties.AuditMaskAssigned))
                this.auditMaskAssigned = ti.auditMaskAssigned;
            if (!this.IsPropertyModified(TrusteeProperties.ReadonlyAccess))
                this.readonlyaccess = ti.readonlyaccess;
            // Tags and the pending assign and unassign lists are replaced together. Keeping server
            // tags alongside old pending lists would make Save repeat or undo operations against a
            // different baseline.
            if (!this.IsPropertyModified(TrusteeProperties.Tags))
            {
                this.tags = ti.tags;
                this.tagsToAssign = this.tagsToUnassign = null;
            }
            // Logon times, secured state, linked accounts and identity are never tracked as
            // modifications, so they are always taken from the server regardless of keepChanges.
            this.lastLogin = ti.lastLogin;
            this.lastLogOut = ti.lastLogOut;
            this.isSecured = ti.isSecured;
            this.linkedAccounts = ti.linkedAccounts;

            //privileged properties being refreshed.
            this.tt = ti.tt;
            this.sid = ti.sid;
            this.isUser = ti.isUser;
            this.friendlyName = ti.friendlyName;
            this.distinguishedName = ti.distinguishedName;
            // The pending state is cleared only when nothing is left to save: no delete request
            // and no modified property.
            if (!WillDelete && this.setProps == 0)
                this.ClearPending();
        }

        /// <summary>
        /// Saves the modifications made to the trustee to the Repository.
        /// </summary>
        public override void Save()
        {
            if (IsNew)
            {
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
            }

            if (!IsConnected)
                throw new NoConnectionException();
            // A pending delete takes precedence over property changes. Clearing sid makes IsNew
            // true afterwards, so later Refresh, Save and Delete calls throw until the object is
            // identified again.
            if (WillDelete)
            {
                Trustee.DeleteSecurity(sid, Session);
                sid = null;
                isSecured = false;
            }
            else if (IsModified)
            {
                // Repository trustees are saved to their own trustee path keyed by SID. Windows
                // and LDAP accounts go through setacctsec, and the account reference carries their
                // SID and LDAP names.
                bool isFederatedSid = tt != TrusteeType.LdapAccount && tt != TrusteeType.WindowsAccount;
                var url = new HttpUrl(isFederatedSid ? "/+LF/trustee/" + sid.Value : "/+LF/setacctsec");
                Trustee.SaveToServer(this, new AccountReference(sid, distinguishedName, friendlyName, isUser, tt),
                        url, Session);
            }

            // Unassignments are sent before assignments, and watermark removals before additions.
            // Each pending list holds only net changes, because AssignTag and UnassignTag, and
            // AddWatermark and RemoveWatermark, cancel each other out before reaching these lists.
            if (tagsToUnassign != null && tagsToUnassign.Count > 0)
            {
                foreach (var tag in tagsToUnassign)
                {
                    Trustee.UnassignTag(new AccountReference(sid, distinguishedName, friendlyName, isUser, tt), tag.TagId, Session);
                }
            }

            if (tagsToAssign != null && tagsToAssign.Count > 0)
            {
                foreach (var tag in tagsToAssign)
                {
                    Trustee.AssignTag(new AccountReference(sid, distinguishedName, friendlyName, isUser, tt), tag.TagId, Session);
                }
            }

            if (watermarksToRemove != null && watermarksToRemove.Count > 0)
            {
                foreach (var watermark in watermarksToRemove)
                {
                    Trustee.RemoveWatermark(sid, watermark, Session);
                }
            }
            if (watermarksToAdd != null && watermarksToAdd.Count > 0)
            {
                foreach (var watermark in watermarksToAdd)
                {
                    Trustee.AddWatermark(sid, watermark, Session);
                }
            }

            // After a save, all pending lists and modification flags are reset. The local tags and
            // watermarks collections are kept as the new baseline.
            this.tagsToAssign = this.tagsToUnassign = null;
            this.watermarksToRemove = this.watermarksToAdd = null;
            this.setProps = 0;
            ClearPending();
        }

        #region Internal Functions
        /// <summary>
        /// The endpoint depends on the trustee type. Windows and LDAP accounts pass the SID as a
        /// query value, and other trustees put it in the path. Requires a non-null sid.
        /// </summary>
        private HttpUrl GetRefreshUrl(TrusteeFields fields)
        {
            HttpUrl url = null;

            if (this.tt == TrusteeType.WindowsAccount)
            {
                url = new HttpUrl("/+LF/winacct");
                url.InsertQuery("sid", this.sid.Value);
            }
            else if (this.tt == TrusteeType.LdapAccount)
            {
                url = new HttpUrl("/+LF/ldapacct");
                url.InsertQuery("sid", this.sid.Value);
            }
            else
            {
                url = new HttpUrl("/+LF/trustee");

                url.AddPathComponent(this.sid.Value);
            }
            url.InsertQuery("fields", Trustee.GetFragmentFromFields(fields));
            return url;
        }

        /// <summary>
        /// Returns watermarks for the new TrusteeInfo.
        /// </summary>
        private void RetriveWatermarks()
        {
            // Watermarks are fetched at most once, on first use. A new trustee has no SID, so it
            // starts with an empty list instead of querying the server.
            if (this.watermarks == null)
            {
                if (this.IsNew)
                {
                    this.watermarks = new List<string>();
                }
                else
                {
                    string url = "/+LF/watermark?sid=" + this.sid.Value;
                    // The cast assumes GetWatermarksFromServer returns a List<string>. Any other
                    // collection type throws InvalidCastException here.
                    this.watermarks = (List<string>)Trustee.GetWatermarksFromServer(new HttpUrl(url), this.Session);
                }
            }
        }

        /// <summary>
        /// Instantiates a TrusteeInfo object from XML properties
        /// returned from the list and propfind methods. Unmentioned
        /// properties are unchanged.
        /// </summary>
        internal void FromXml(XmlReader reader)
        {
            string nodeType;

            nodeType = reader.LocalName;

            // The outer element decides the account kind. Windows and LDAP accounts carry their
            // identity as attributes. A trustee element by itself marks the account as secured.
            // Child elements then override any of these values.
            switch (nodeType)
            {
                case "winacct":
                    tt = TrusteeType.WindowsAccount;
                    if (reader.MoveToFirstAttribute())
                    {
                        do
                        {
                            if (reader.LocalName == "sid")
                            {
                                sid = new SecurityIdentifier(reader.Value);
                            }
                        } while (reader.MoveToNextAttribute());
                    }
                    break;
                case "ldapacct":
                    tt = TrusteeType.LdapAccount;
                    if (reader.MoveToFirstAttribute())
                    {
                        do
                        {
                            if (reader.LocalName == "sid")
                            {
                                sid = new SecurityIdentifier(reader.Value);
                            }
                            else if (reader.LocalName == "distinguishedname")
                            {
                                distinguishedName = reader.Value;
                            }
                            else if (reader.LocalName == "name")
                            {
                                friendlyName = reader.Value;
                            }
                            else if (reader.LocalName == "isuser")
                            {
                                isUser = reader.Value == "1";
                            }
                        } while (reader.MoveToNextAttribute());
                    }
                    break;
                case "trustee":
                    isSecured = true;
                    break;
            }
            // Child elements are read until the end tag of the same name as the starting element.
            // Elements outside the repository namespace are skipped, and properties that are
            // absent keep their current values.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                {
                    if (reader.LocalName == "sid")
                    {
                        sid = new SecurityIdentifier(reader.ReadString());
                    }
                    else if (reader.LocalName == "tt")
                    {
                        // Any tt value other than "group" is treated as a Repository user.
                        tt = reader.ReadString() == "group" ? TrusteeType.ObnevioGroup : TrusteeType.ObnevioUser;
                    }
                    else if (reader.LocalName == "priv")
                    {
                        this.privileges = (Privileges)XmlUtil.ToUInt32(reader.ReadString());
                    }
                    else if (reader.LocalName == "uif")
                    {
                        this.featureRights = (FeatureRights)XmlUtil.ToUInt32(reader.ReadString());
                    }
                    else if (reader.LocalName == "auditmaskassigned")
                    {
                        this.auditMaskAssigned = (reader.ReadString() == "T");
                    }
                    else if (reader.LocalName == "auditmask")
                    {
                        // An empty or missing mask is read as zero, which clears both audit masks.
                        uint winaudits = 0;
                        string mask = reader.ReadString();
                        if (!string.IsNullOrEmpty(mask))
                            winaudits = XmlUtil.ToUInt32(mask);
                        // The server packs both audit masks into one value with interleaved bits.
                        // Success classes sit on the even bits (mask 0x55555555) and failure
                        // classes on the odd bits, so shifting right by one aligns failure with
                        // the same class values. For example, 0x9 gives success 0x1 and failure
                        // 0x4.
                        this.successAuditMask = (AuditClasses)(winaudits & 0x55555555);
                        this.failureAuditMask = (AuditClasses)((winaudits >> 1) & 0x55555555);
                    }
                    else if (reader.LocalName == "readonlyaccess")
                    {
                        this.readonlyaccess = reader.ReadString() == "T";
                    }
                    else if (reader.LocalName == "lastlogon")
                    {
                        // Dates are parsed with the invariant culture and converted to UTC. A
                        // value that cannot be parsed becomes DateTime.MinValue, which the
                        // LastLogOn and LastLogOut properties treat as "never".
                        if (!DateTime.TryParse(reader.ReadString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out this.lastLogin))
                            this.lastLogin = DateTime.MinValue;
                    }
                    else if (reader.LocalName == "lastlogout")
                    {
                        if (!DateTime.TryParse(reader.ReadString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out this.lastLogOut))
                            this.lastLogOut = DateTime.MinValue;
                    }
                    else if (reader.LocalName == "issecured")
                    {
                        this.isSecured = reader.ReadString() == "T";
                    }
                    else if (reader.LocalName == "linkedaccts")
                    {
                        // An empty linkedaccts element still replaces the list with an empty one.
                        // This separates "no linked accounts" from "not retrieved" (null).
                        this.linkedAccounts = new List<AccountReference>();
                        if (!reader.IsEmptyElement)
                        {
                            while (reader.Read())
                            {
                                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                                {
                                    // Only account elements become references. Other elements in
                                    // the namespace are skipped, and the loop ends at the closing
                                    // linkedaccts tag.
                                    if (reader.LocalName == "winacct" || reader.LocalName == "ldapacct" ||
                                        reader.LocalName == "trustee")
                                    {
                                        this.linkedAccounts.Add(new AccountReference(reader));
                                    }
                                    continue;
                                }
                                if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "linkedaccts")
                                {
                                    break;
                                }
                            }
                        }
                    }
                    else if (reader.LocalName == "tags")
                    {
                        // An empty tags element yields an empty list, not null. This matters
                        // because AssignTag and UnassignTag treat null as "not retrieved".
                        this.tags = new List<AssignedTag>();
                        if (!reader.IsEmptyElement)
                        {
                            while (reader.Read())
                            {
                                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/" && reader.LocalName == "tag")
                                {
                                    // An attribute missing from a tag element keeps its default:
                                    // id 0, an empty name, and not secure.
                                    int id = 0;
                                    string name = "";
                                    bool secure = false;
                                    if (reader.MoveToFirstAttribute())
                                    {
                                        do
                                        {
                                            if (reader.LocalName == "id")
                                            {
                                                id = XmlConvert.ToInt32(reader.Value);
                                            }
                                            else if (reader.LocalName == "name")
                                            {
                                                name = reader.Value;
                                            }
                                            else if (reader.LocalName == "secure")
                                            {
                                                secure = reader.Value == "1";
                                            }
                                        } while (reader.MoveToNextAttribute());
                                    }
                                    this.tags.Add(new AssignedTag(id, name, secure));
                                    continue;
                                }
                                if (reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/" && reader.LocalName == "tags")
                                    break;
                            }
                        }
                    }
                    continue;
                }
                if (reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/" && reader.LocalName == nodeType)
                    break;
            }
        }

        /// <summary>
        /// Writes the trustee's modified properties for a save. Windows and LDAP accounts are
        /// wrapped in a col element holding the account element. The wrapper is then closed by the
        /// second WriteEndElement.
        /// </summary>
        internal void ToXml(XmlWriter writer, bool allProps, AccountReference acctRef)
        {
            bool wroteExtraElement = false;
            //Specify the sid, ldapuid, and winacct properties if applicable.
            if (acctRef != null)
            {
                //Magic namespace is to avoid adding namespace prefix as child elements are implied to use
                //the parent node's namespace.
                if (acctRef.TrusteeType == RepositoryAccess.TrusteeType.WindowsAccount)
                {
                    writer.WriteStartElement("LF", "col", "http://obnevio.com/namespaces/cr/");
                    writer.WriteAttributeString("xmlns", "D", null, "DAV:");
                    writer.WriteStartElement("winacct", "http://obnevio.com/namespaces/cr/");
                    writer.WriteAttributeString("sid", acctRef.ToSecurityIdentifier().Value);
                    wroteExtraElement = true;
                }
                else if (acctRef.TrusteeType == RepositoryAccess.TrusteeType.LdapAccount)
                {
                    writer.WriteStartElement("LF", "col", "http://obnevio.com/namespaces/cr/");
                    writer.WriteAttributeString("xmlns", "D", null, "DAV:");
                    writer.WriteStartElement("ldapacct", "http://obnevio.com/namespaces/cr/");
                    writer.WriteAttributeString("sid", acctRef.ToSecurityIdentifier().Value);
                    writer.WriteAttributeString("distinguishedname", acctRef.AccountName);
                    wroteExtraElement = true;
                }
                else
                {
                    writer.WriteStartElement("LF", "trustee", "http://obnevio.com/namespaces/cr/");
                }
            }
            else
            {
                writer.WriteStartElement("LF", "trustee", "http://obnevio.com/namespaces/cr/");
            }

            // Privileges, AuditMaskAssigned and the audit mask are written only when modified,
            // even when allProps is true. FeatureRights and ReadOnlyAccess are also written
            // whenever allProps is set.
            if (IsPropertyModified(TrusteeProperties.Privileges))
                writer.WriteElementString("priv", "http://obnevio.com/namespaces/cr/", XmlConvert.ToString((uint)this.privileges));
            if (allProps || IsPropertyModified(TrusteeProperties.FeatureRights))
                writer.WriteElementString("uif", "http://obnevio.com/namespaces/cr/", XmlConvert.ToString((uint)this.featureRights));
            if (allProps || IsPropertyModified(TrusteeProperties.ReadonlyAccess))
                writer.WriteElementString("readonlyaccess", "http://obnevio.com/namespaces/cr/", this.readonlyaccess ? "T" : "F");
            if (IsPropertyModified(TrusteeProperties.AuditMaskAssigned))
                writer.WriteElementString("auditmaskassigned", "http://obnevio.com/namespaces/cr/", this.auditMaskAssigned ? "T" : "F");
            // The packed mask is also sent when only AuditMaskAssigned changed. Turning auditing
            // off clears both masks in the setter, and that zeroed mask has to reach the server
            // along with the flag.
            if (this.IsPropertyModified(TrusteeProperties.AuditMask) || this.IsPropertyModified(TrusteeProperties.AuditMaskAssigned))
            {
                // This is the inverse of the packing in FromXml: failure moves onto the odd bits
                // and success stays on the even bits. For example, failure 0x4 and success 0x1
                // give (0x4 << 1) | 0x1 = 0x9. Each mask is expected to use only even bits, or the
                // two would overlap.
                uint audits = ((uint)FailureAuditMask << 1) | (uint)SuccessAuditMask;
                writer.WriteElementString("auditmask", "http://obnevio.com/namespaces/cr/", XmlConvert.ToString(audits));
            }
            writer.WriteEndElement();
            // This closes the col wrapper opened for Windows and LDAP accounts, after the inner
            // account element was closed above.
            if (wroteExtraElement)
                writer.WriteEndElement();
        }

        /// <summary>
        /// Records the change and marks the object as pending, so IsModified and the base class's
        /// pending state agree.
        /// </summary>
        private void NoteModification(TrusteeProperties property)
        {
            this.setProps |= property;
            this.SetPending();
        }
        #endregion
        
        /// <summary>
        /// True when any bit of the given value is set. For a multi-bit value, this means any of
        /// those bits, not all of them.
        /// </summary>
        private bool IsPropertyModified(TrusteeProperties property)
        {
            return ((this.setProps & property) != 0);
        }
    }
}

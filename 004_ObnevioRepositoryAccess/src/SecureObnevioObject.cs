namespace Obnevio.RepositoryAccess {
    using System;
    using System.IO;
    using System.Security.Principal;
    using Obnevio.RepositoryAccess.Properties;

    /// <summary>
	/// Represents abstract base class of all Obnevio objects that have security. Not meant for public consumption.
	/// </summary>
	[Serializable]
	public abstract class SecureObnevioObject : ObnevioObject
	{
        /// <summary>
        /// The security associated with this Obnevio object.
        /// </summary>
        [NonSerialized]
        internal ObnevioObjectSecurity security = null;

        /// <summary>
        /// True if the security has been changed locally yet. 
        /// </summary>
        [NonSerialized]
        internal bool securityChanged = false;

        /// <summary>
        /// Called from the base constructors, so overrides run before the derived class's own
        /// constructor body.
        /// </summary>
        internal abstract ObnevioObjectSecurity CreateNewSecurity();

        /// <summary>
        /// Constructs a URI that references this security
        /// </summary>
        internal abstract HttpUrl GetSecurityUri();

        /// <summary>
        /// Dirty flags for the cached security. When true, the next access fetches from the server.
        /// Both start true, and neither is serialized.
        /// </summary>
        [NonSerialized]
        internal bool updateSecurity = true;
        [NonSerialized]
        internal bool updateEffectiveRights = true;

		/// <summary>
		/// Initializes a new instance of the class.
		/// </summary>
		protected internal SecureObnevioObject()
			: base() {
            // Every instance starts with a blank security object, which is returned as is while
            // the object is new or disconnected.
            security = CreateNewSecurity();
		}

		/// <summary>
		/// Initializes a new instance of the class with the session.
		/// </summary>
		/// <param name="session">The session this object will use.</param>
		protected internal SecureObnevioObject(Session session)
			: base(session) {
            security = CreateNewSecurity();
		}

        /// <summary>
        /// Determines if the object has changes that have not been saved yet.
        /// </summary>
        /// <returns>
        /// True if the object has changes that have not been saved yet; otherwise false.
        /// </returns>
        public override bool IsModified {
            // Only security changes count here. Derived classes override this to add their own
            // property changes.
            get {
                return securityChanged;
            }
        }

        /// <summary>
        /// The current user's rights are fetched once and then cached until a refresh, a save or a
        /// new security object marks them stale.
        /// </summary>
        internal int GetEffectiveMask() {
			if (IsNew)
				throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected)
				throw new NoConnectionException();
            // The effective mask doesn't need to be refreshed only if we already have one
			if (updateEffectiveRights) {
				// This fills only the current-user rights section of the existing security object.
				ObnevioObjectSecurity.GetSecurityFromServer(security, GetSecurityUri(), LFRightsSections.CurrentUserRights, this.Session);
                updateEffectiveRights = false;
            }
            return security.EffectiveRightsMask;
        }

        /// <summary>
        /// Asks the server for another account's rights each time, with no caching. The true
        /// argument selects the ACL display mask.
        /// </summary>
        internal int GetAclDisplayMask(AccountReference lfAcct) {
			if (IsNew)
				throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected)
				throw new NoConnectionException();
            if (lfAcct == null)
                throw new ArgumentNullException("lfAcct");
            return ObnevioObjectSecurity.GetOtherTrusteeRights(security, GetSecurityUri(), lfAcct, true, this.Session);
        }

        internal int GetAclDisplayMask(IdentityReference ident) {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
            if (!IsConnected)
                throw new NoConnectionException();
            if (ident == null)
                throw new ArgumentNullException("ident");
            // Translate throws for an identity that cannot be mapped to a SID.
            SecurityIdentifier sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
			return GetAclDisplayMask(new AccountReference(sid, this.Session));
		}

		internal int GetEffectiveMask(IdentityReference ident) {
			if (IsNew)
				throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected)
				throw new NoConnectionException();
            if (ident == null)
                throw new ArgumentNullException("ident");
            SecurityIdentifier sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
			return GetEffectiveMask(new AccountReference(sid, this.Session));
		}

        /// <summary>
        /// The false argument selects the effective rights instead of the ACL display mask.
        /// </summary>
        internal int GetEffectiveMask(AccountReference lfAcct) {
			if (IsNew)
				throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected)
				throw new NoConnectionException();
            if (lfAcct == null)
                throw new ArgumentNullException("lfAcct");
			return ObnevioObjectSecurity.GetOtherTrusteeRights(security, GetSecurityUri(), lfAcct, false, this.Session);
        }

        internal ObnevioObjectSecurity GetSecurity() {
			// New or disconnected objects return their local security without contacting the
			// server.
			if (IsNew || !IsConnected)
				return security;
			if (updateSecurity) {
				// A new object is fetched, so references handed out earlier keep the old state and
				// are not changed in place.
				security = CreateNewSecurity();
				ObnevioObjectSecurity.GetSecurityFromServer(security, GetSecurityUri(), LFRightsSections.Common, this.Session);
				// The common fetch also supplies effective rights, so both flags are cleared
				// together.
				updateEffectiveRights = updateSecurity = false;
			}
			return security;
		}

		/// <summary>
		/// Replacing the security marks it as changed and keeps it from being overwritten by a
		/// fetch. Effective rights become stale until the next GetEffectiveMask.
		/// </summary>
		internal void SetSecurity(ObnevioObjectSecurity newSecurity) {
            if (newSecurity == null)
                throw new ArgumentNullException("newSecurity");
            security = newSecurity;
			updateSecurity = false;
            updateEffectiveRights = true;
            // This flag alone is set, and SetPending is not called, so the session is not told
            // about the change here.
            securityChanged = true;
        }

        /// <summary>
        /// Updates this object to the latest information from the repository.
        /// </summary>
        /// <param name="keepChanges">
        /// <b>true</b> if the local state changes to this object should be preserved if the object is no longer accessible in the repository;
        /// <b>false</b> if the local changes should be discarded.
        /// </param>
        /// <exception cref="NoSuchEntryException">Thrown if this object no longer exists in the repository.</exception>
        /// <exception cref="IOException">Thrown when there was an error communicating to the repository.</exception>
        /// <seealso cref="Save"/>
        /// <seealso cref="IsModified"/>
        public override void Refresh(bool keepChanges) {
            // Effective rights are always refetched after a refresh, whether or not changes are
            // kept.
            updateEffectiveRights = true;
            if (!keepChanges)
                securityChanged = false;
            // If we're keeping most recent security, key off securityChanged to determine if should
            // get from server; don't just reinit because someone got an instance of security and then
            // refreshed.
            updateSecurity = !securityChanged;
        }

		/// <summary>
		/// Saves any local state changes to the repository and updates this object to reflect the repository state. 
        /// </summary>
        /// <exception cref="NoConnectionException">Thrown when there is no repository connection established.</exception>
        /// <exception cref="IOException">Thrown when there was an error communicating to the repository.</exception>
		/// <seealso cref="Refresh(bool)"/>
		public override void Save() {
			// Saves only when security changed. After saving, both caches are marked stale so the
			// next read reflects the server.
			if (securityChanged) {
				ObnevioObjectSecurity.SaveSecurityToServer(security, GetSecurityUri(), GetToken(), this.Session);
				updateSecurity = updateEffectiveRights = true;
                securityChanged = false;
            }
		}

		/// <summary>
		/// Null by default. Derived classes may supply a token to send along with the security
		/// save.
		/// </summary>
		internal virtual string GetToken() {
			return null;
		}
	}
}

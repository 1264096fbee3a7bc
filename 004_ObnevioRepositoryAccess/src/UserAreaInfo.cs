namespace Obnevio.RepositoryAccess {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Security.Principal;
    using System.Text;
    using System.Xml;
    using FolderUtil = Obnevio.RepositoryAccess.Folder;
    using Obnevio.RepositoryAccess.Properties;
    using SearchUtil = Obnevio.RepositoryAccess.Search;
    using SID = System.Security.Principal.SecurityIdentifier;
    using UserAreaUtil = Obnevio.RepositoryAccess.UserArea;

    /// <summary>
    /// Represents a user area.
    /// </summary>
    [Serializable]
    public sealed class UserAreaInfo : ObnevioObject {
        /// <summary>
        /// These bits record which properties changed locally. All and AllWritable cover only Id
        /// and Name, not Entries.
        /// </summary>
        [Flags]
		private enum UserAreaProperties { Id = 0x1, Name = 0x2, Entries = 0x4, All = Id | Name, AllWritable = Name };

		private string name;
		private SID owner;
		/// <summary>
		/// These lists are deltas against the server, not the full membership. An ID is never in
		/// both lists at once.
		/// </summary>
		private List<int> entriesToAdd, entriesToRemove; // lists for values actually changed
		/// <summary>
		/// Not serialized, so a deserialized copy reports no local changes.
		/// </summary>
		[NonSerialized] private UserAreaProperties setProps; // has been changed locally but not saved

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        public UserAreaInfo() {
		}

		/// <summary>
		/// Initializes a new instance of the class associated with a session.
		/// </summary>
		/// <param name="session">A instance of the Session.</param>
		public UserAreaInfo(Session session)
			: base(session) {
		}

		/// <summary>
		/// An owner SID makes every request address the user area of that account, through a sid
		/// query parameter in GetUri.
		/// </summary>
		internal UserAreaInfo(SID sid, Session session)
			: this(session) {
            owner = sid;
		}

		/// <summary>
		/// Identifies an existing user area by ID. No property is marked as modified.
		/// </summary>
		internal UserAreaInfo(int userAreaId, Session session)
            : base(session) {
            Id = userAreaId;
        }
        
		/// <summary>
		/// Setting the field directly avoids marking the name as modified, so this describes an
		/// existing area by name rather than a new one.
		/// </summary>
		internal UserAreaInfo(string userAreaName, Session session)
            : base(session) {
			name = userAreaName;
		}

        /// <summary>
        /// Initializes a new instance of the class created from an existing User Area.
        /// </summary>
        /// <param name="info">An existing User Area.</param>
		public UserAreaInfo(UserAreaInfo info) {
			// The copy goes through the public members, so every copied value counts as a local
			// change and the copy becomes pending. The ID and owner are not copied, so the removal
			// list is made here, where RemoveEntry would refuse it on a new area.
			if (!string.IsNullOrEmpty(info.name))
				Name = info.name;
			if (info.entriesToAdd != null && info.entriesToAdd.Count > 0) {
				foreach (int entryId in info.entriesToAdd)
					AddEntry(entryId);
			}
			if (info.entriesToRemove != null && info.entriesToRemove.Count > 0) {
				entriesToRemove = new List<int>();
				foreach (int entryId in info.entriesToRemove)
					RemoveEntry(entryId);
			}
		}

		/// <summary>
		/// Gets a value indicating if this has been modified.
		/// </summary>
		public override bool IsModified {
			// Entries changes count as modified as well, since the check looks at all bits set in
			// setProps.
			get { return setProps != 0; }
		}

        /// <summary>
        /// Gets a value indicating if this is new.
        /// </summary>
		public override bool IsNew {
			// Having no ID means new unless the name came from the server unmodified. A name set
			// locally on an area with no ID describes an area to create.
			get { return Id == 0 && (string.IsNullOrEmpty(name) || IsPropertyModified(UserAreaProperties.Name)); }
		}
        
        /// <summary>
		/// Gets a number indicating the user area ID.
		/// </summary>
		public int Id {
            get;
            internal set;
		}

        /// <summary>
		/// Gets or sets the name of the user area.
		/// </summary>
        /// <exception cref="ArgumentException">
        /// Thrown when the name is an empty string.
        /// </exception>
		public string Name {
			// Null until the area is named or fetched.
			get { return name; }
            set {
				// Null and empty names are both rejected, so a named area never goes back to
				// having no name.
				if (string.IsNullOrEmpty(value))
					throw new ArgumentException(Resources.EIC_INVALID_NAME, "value");
				// Assigning the same name again does not mark the area as modified.
				if (name != value) {
					name = value;
					NoteModification(UserAreaProperties.Name);
				}
			}
		}

        /// <summary>
		/// Adds a repository entry, by ID, to the user area.
		/// </summary>
		/// <param name="entryId">The entry ID.</param>
		public void AddEntry(int entryId) {
			// Entry IDs start at 1, so zero and negative values are rejected.
			if (entryId < 1)
				throw new ArgumentOutOfRangeException("entryId");
			// Adding an entry that was queued for removal only cancels that removal. Nothing is
			// queued, and no modification flag is set.
			if (entriesToRemove != null && entriesToRemove.Remove(entryId))
				return; // add cancels remove!
			// Duplicate adds are ignored, so each ID appears in the add list at most once.
			if (entriesToAdd == null)
				entriesToAdd = new List<int>();
			else if (entriesToAdd.Contains(entryId))
				return;
			entriesToAdd.Add(entryId);
			NoteModification(UserAreaProperties.Entries);
		}

		/// <summary>
		/// Adds an entry to the user area.
		/// </summary>
		/// <param name="entry">The <see cref="EntryInfo"/> of the entry.</param>
		public void AddEntry(EntryInfo entry) {
			if (entry == null)
				throw new ArgumentNullException("entry");
			// An entry that has not been saved has no server ID to add yet, so the call is
			// ignored.
			if (entry.IsNew)
				return; // No-Op
			AddEntry(entry.Id);
		}

        /// <summary>
		/// Removes an entry, by ID, from the user area.
		/// </summary>
		/// <param name="entryId">The entry ID.</param>
		public void RemoveEntry(int entryId) {
			if (entryId < 1)
				throw new ArgumentOutOfRangeException("entryId");
			// Removing an entry that was queued for addition only cancels that addition.
			if (entriesToAdd != null && entriesToAdd.Remove(entryId))
				return; // remove cancels add!
			// A removal list is refused on a new area, which has no entries on the server yet. The
			// check runs only when the list is first created.
			if (entriesToRemove == null) {
				if (IsNew)
					throw new InvalidOperationException();
				entriesToRemove = new List<int>();
			}
			else if (entriesToRemove.Contains(entryId))
				return;
			// Each ID appears in the remove list at most once.
			entriesToRemove.Add(entryId);
			NoteModification(UserAreaProperties.Entries);
		}

		/// <summary>
		/// Removes an entry from the user area.
		/// </summary>
		/// <param name="entry">The <see cref="EntryInfo"/> of the entry.</param>
		public void RemoveEntry(EntryInfo entry) {
			if (entry == null)
				throw new ArgumentNullException("entry");
			// An unsaved entry cannot be a member of the area, so the call is ignored.
			if (entry.IsNew)
				return; // No-Op
			RemoveEntry(entry.Id);
		}

        /// <summary>
        /// Retrieves a credential-safe user area entry listing of this user area with the specified settings.
        /// </summary>
        /// <param name="settings">The settings for the listing.</param>
        /// <returns>
        /// The entry listing that represents the entries of this user area.
        /// </returns>
        /// <exception cref="ArgumentNullException">Thrown when the listing settings is null.</exception>
        /// <exception cref="NoConnectionException">Thrown when there is no connection to the repository.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the user area is new.</exception>
        public UserAreaEntryListing GetEntryListing(EntryListingSettings settings) {
			// Listings are only available for an area the server already knows, through a
			// connected session.
			if (settings == null)
				throw new ArgumentNullException("settings");
			if (!IsConnected)
				throw new NoConnectionException();
			if (IsNew)
				throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
			return new UserAreaEntryListing(this, settings, this.Session);
		}

        /// <summary>
        /// Retrieves a credential-safe user area entry listing of this user area with the specified settings.
        /// </summary>
        /// <param name="settings">The settings for the listing.</param>
        /// <param name="preload">The number of entries to initialize the listing with.</param>
        /// <returns>
        /// The entry listing that represents the entries of this user area.
        /// </returns>
        /// <exception cref="ArgumentNullException">Thrown when the listing settings is null.</exception>
        /// <exception cref="NoConnectionException">Thrown when there is no connection to the repository.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the user area is new.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when the preload number is not greater than 0.</exception>
        public UserAreaEntryListing GetEntryListing(EntryListingSettings settings, int preload) {
            // The checks run in a different order from the overload above, so with several bad
            // inputs the exception type can differ.
            if (!IsConnected)
                throw new NoConnectionException();
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
            if (settings == null)
                throw new ArgumentNullException("settings");
            // Preload must be at least 1.
            if (preload < 1)
                throw new ArgumentOutOfRangeException("preload");
            return new UserAreaEntryListing(this, settings, preload, this.Session);
        }

		/// <summary>
		/// Deletes the user area from the repository during the next batch commit.
		/// </summary>
		public void Delete() {
            // An area the server does not know cannot be deleted. Nothing is sent until Save runs.
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
            WillDelete = true;
		}

        /// <summary>
		/// Refreshes the user area in this instance from the repository.
		/// </summary>
		/// <param name="keepChanges"><b>true</b> to keep unsaved changes; otherwise, <b>false</b>.</param>
		public override void Refresh(bool keepChanges) {
			// Fetches a fresh copy by ID and then merges it. Fields that were changed locally keep
			// their local values.
			if (IsNew)
				throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected)
				throw new NoConnectionException();
			UserAreaInfo newInfo = new UserAreaInfo(Id, this.Session);
			UserAreaUtil.GetFromServer(newInfo, GetUri(), this.Session);
			// clear what changes we were keeping
			if (!keepChanges) {
				// Discarding changes also cancels a pending deletion.
				WillDelete = false;
				setProps = 0;
			}
            // update the fields we have not changed
			if (!IsPropertyModified(UserAreaProperties.Name))
				name = newInfo.name;
			// Unless entry edits are being kept, the queued adds and removes are dropped, since
			// membership is not held locally otherwise.
			if (!IsPropertyModified(UserAreaProperties.Entries))
				entriesToAdd = entriesToRemove = null;
			// If we just did a refresh that kept changes, there is the chance that we could have changed the ID
			// and the old one doesn't exist anymore.  So we take the new ID always to ensure safety.
			Id = newInfo.Id;
			// cleanup if refreshed to existing and not changed
			if (!WillDelete && setProps == 0)
				ClearPending();
		}

		/// <summary>
		/// Saves the changes on the repository.
		/// </summary>
        /// <exception cref="NoConnectionException">Thrown when there is no connection to the repository.</exception>
		public override void Save() {
			// Deleting takes priority over any property changes. Afterwards the ID is cleared and
			// every property is marked as set, so a later Save would recreate the area from its
			// name.
			if (!IsConnected)
				throw new NoConnectionException();
			if (WillDelete) {
				UserAreaUtil.DeleteFromServer(GetUri(), this.Session);
                Id = 0;
				setProps = UserAreaProperties.All;
			}
			else if (IsNew || IsModified) {
				// The create or update flag is computed before the call, while setProps still
				// describes the local changes.
				UserAreaUtil.SaveToServer(this, GetUri(), IsNew, this.Session);
				setProps = 0;
				entriesToAdd = entriesToRemove = null;
			}
			else // nothing to do, don't clear pending flag in case it was the session that was pending
				return;
			// Reached only after a delete or a save has gone through. If the server call throws,
			// the object stays pending.
			ClearPending();
        }

        internal void ToXml(XmlWriter writer) {
			// Emits a userarea element with its name. The entry deltas are written as
			// space-separated ID lists inside userareaop.
			writer.WriteStartElement("LF", "userarea", XmlUtil.LfNamespace);
			writer.WriteAttributeString("name", Name);
			// A null list yields null and an empty list yields an empty string. Both leave out
			// their element.
			string addEntry = IdsToString(entriesToAdd);
			string delEntry = IdsToString(entriesToRemove);
			if (!string.IsNullOrEmpty(addEntry) || !string.IsNullOrEmpty(delEntry)) {
				writer.WriteStartElement("LF", "userareaop", XmlUtil.LfNamespace);
				if (!string.IsNullOrEmpty(addEntry))
					writer.WriteElementString("addentry", XmlUtil.LfNamespace, addEntry);
				if (!string.IsNullOrEmpty(delEntry))
					writer.WriteElementString("delentry", XmlUtil.LfNamespace, delEntry);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Reads the attributes of the element the reader is positioned on. The reader is left on
		/// the last attribute.
		/// </summary>
		internal void FromXml(XmlReader reader, bool create) {
			while (reader.MoveToNextAttribute()) {
				if (reader.LocalName == "id")
					Id = Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
				else if (reader.LocalName == "name") {
					// In the create response, the name attribute is parsed as the new ID and not
					// as the name.
					if (create)
						Id = Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
					else
						name = reader.Value;
				}
			}
		}

		#region Private Members

		/// <summary>
		/// Every tracked change also registers the object as pending with its session.
		/// </summary>
		private void NoteModification(UserAreaProperties property) {
			setProps |= property;
			SetPending();
		}

		private bool IsPropertyModified(UserAreaProperties property) {
			return ((setProps & property) != 0);
		}

		/// <summary>
		/// For example, the list [3, 17, 42] gives "3 17 42". Invariant culture keeps the digits
		/// free of local formatting.
		/// </summary>
		private static string IdsToString(List<int> entriesId) {
			if (entriesId == null)
				return null;
			StringBuilder idList = new StringBuilder();
			for (int i = 0; i < entriesId.Count; i++) {
				if (i != 0)
					idList.Append(' ');
				idList.Append(entriesId[i].ToString(CultureInfo.InvariantCulture));
			}
			return idList.ToString();
		}

		/// <summary>
		/// The ID takes precedence over the name when both are present.
		/// </summary>
		private HttpUrl GetUri() {
			HttpUrl uri = null;
			if (Id != 0)
				uri = UserAreaUtil.GetUri(Id);
			else if (!string.IsNullOrEmpty(name))
				uri = UserAreaUtil.GetUri(name);
			else // can't happen since we're dealing with new
				throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
			// Adds the owner's SID as a query parameter, so requests address that account's user
			// area.
			if (owner != null)
				uri.InsertQuery("sid", owner.ToString());		return uri;
		}

		#endregion
    }
}

using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Xml;
using System.Globalization;
using System.Collections.ObjectModel;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// Abstract base class, defines the basic properties of a Obnevio
	/// repository entry.
	/// </summary>
	[Serializable]
	public abstract class EntryInfo : SecureObnevioObject, IDisposable
	{
		///<exclude/>
		public abstract void Create(FolderInfo parent, string name, EntryNameOption options);

		internal string code_ = "";
		internal EntryLock entryLock;
		internal string elecExtension = "";
		internal string elecMime = "";
		internal string filterexpr = "";
		internal int recordFolderId_;
		internal int targetId;
		internal int pageCount_;
		private string language_ = "";
		internal int seclevel;
		internal int currentVer;
		internal System.DateTime elecLastModified;
		internal long elecSize;
		private string owner = "";
		internal bool inheritfilter_;
		internal bool isCheckedOut;
		internal bool autoversionChild;
		internal EntryInfo.LockTypeColumn lockType;
		internal string comment_ = "";
		[NonSerialized] private bool updateFieldsValues = true; // should we update our fields value from the server?

		/// <summary>
		/// Property shows if any modifications on this
		///  object has not been saved to the server (even with Save() method)
		/// </summary>
		/// <value>Value type is boolean.</value>
		public override bool IsModified
		{
			// setProps tracks local property edits. The base class covers other pending state,
			// such as security changes.
			get { return setProps != 0 || base.IsModified; }
		}

		///<exclude/>
		public override bool IsNew
		{
			// Id 0 means the entry does not exist on the server. Save also sets it after a delete.
			get { return Id == 0; }
		}

		/// <summary>
		///Gets the entry ID of the document
		/// </summary>
		/// <value>Value type is int.</value>
		public int Id
		{
			get;
			internal set;
		}

		/// <summary>
		/// Gets the Globally Unique ID for the document
		/// </summary>
		/// <value>Value type is <see cref="T:System.Guid"/>.</value>
		public System.Guid Uuid
		{
			get;
			internal set;
		}

		/// <summary>
		/// Gets or sets the entry type.
		/// </summary>
		/// <value>Value type is <see cref="T:Obnevio.RepositoryAccess.EntryType"/>.</value>
		public EntryType EntryType
		{
			get;
			internal set;
		}

		/// <summary>
		/// Returns if this instance represents a folder or a record series.
		/// </summary>
		public bool IsContainer
		{
			get { return EntryType == EntryType.Folder || EntryType == EntryType.RecordSeries; }
		}

		/// <summary>
		/// Returns if this instance represents a document or a shortcut.
		/// </summary>
		public bool IsLeaf
		{
			get { return EntryType == EntryType.Document || EntryType == EntryType.Shortcut; }
		}

		private string path;

		/// <summary>
		/// Gets current path of the instance.
		/// </summary>
		/// <value>Value type is string.</value>
		public string Path
		{
			get { return path; }
			internal set { path = value; }
		}

		private string name;

		/// <summary>
		/// Gets the name of the document.
		/// </summary>
		/// <value>A string containing the entry's name.</value>
		public string Name
		{
			get { return name; }
			internal set { name = value; }
		}

		private string template;

		/// <summary>
		/// Get or set the name of the template (file format) this entry is based on.
		/// </summary>
		/// <value>Value type is string.</value>
		public string TemplateName
		{
			get { return template; }
			internal set { template = value; }
		}

		private string volume;

		/// <summary>
		/// Get or set the volume name this entry resides on.
		/// </summary>
		/// <value>Value type is string.</value>
		public string VolumeName
		{
			get { return volume; }
			internal set { volume = value; }
		}

		internal EntryType linktype;
		private bool indexed;

		/// <summary>
		/// Get if this entry is part of the index.
		/// </summary>
		/// <value>Value type is boolean.</value>
		public bool IsIndexed
		{
			get { return indexed; }
			internal set { indexed = value; }
		}
		private bool isnotindexable;

		/// <summary>
		/// Get or set the exclusion status of an entry or its containing container
		/// </summary>
		/// <value>Value type is boolean.</value>
		public bool IsNotIndexable
		{
			get { return isnotindexable; }
			set
			{
				if (value != isnotindexable)
				{
					NotePropertyModified(EntryProperties.IsNotIndexable);
					isnotindexable = value;
				}
			}
		}
		/// <summary>
		/// Returns the creation time of the current Instance (in UTC).
		/// </summary>
		/// <value>Value type is <see cref="T:System.DateTime"/>.</value>
		public System.DateTime CreationTimeUtc
		{
			get;
			internal set;
		}

		/// <summary>
		/// Returns the creation time of the current Instance.
		/// </summary>
		/// <value>Value type is <see cref="T:System.DateTime"/>.</value>
		public System.DateTime CreationTime
		{
			get
			{
				// MinValue means "not set" and is returned unchanged, so it is never shifted into
				// another time zone.
				if (CreationTimeUtc == System.DateTime.MinValue)
				{
					return CreationTimeUtc;
				}
				return Session.GetSessionLocale().ToLocalTime(CreationTimeUtc);
			}
		}

		/// <summary>
		/// Returns the time when the requested entry has been modified during last save (in UTC).
		/// </summary>
		/// <remarks>The precision on LastModifiedTimeUtc is in seconds - i.e. the milliseconds portion of the returned time is always zero.</remarks>
		/// <value>Value type is <see cref="T:System.DateTime"/>.</value>
		public System.DateTime LastModifiedTimeUtc
		{
			get;
			internal set;
		}


		/// <summary>
		/// Returns the time when the requested entry has been modified during last save.
		/// </summary>
		/// <remarks>The precision on LastModifiedTime is in seconds - i.e. the milliseconds portion of the returned time is always zero.</remarks>
		/// <value>Value type is <see cref="T:System.DateTime"/>.</value>
		public System.DateTime LastModifiedTime
		{
			get
			{
				if (LastModifiedTimeUtc == System.DateTime.MinValue)
				{
					return LastModifiedTimeUtc;
				}
				return Session.GetSessionLocale().ToLocalTime(LastModifiedTimeUtc);
			}
		}

		/// <summary>
		/// Gets the username of the creator.
		/// </summary>
		/// <value>Value type is string.</value>
		public string Creator
		{
			get;
			internal set;
		}

		/// <summary>
		/// Gets the username of the owner.
		/// </summary>
		/// <value>Value type is string.</value>
		public string Owner
		{
			get { return owner; }
		}

		/// <summary>
		/// Gets the SecurityIdentifier corresponding to the owner's username.
		/// </summary>
		/// <value>Value type is <see cref="T:System.Security.Principal.SecurityIdentifier"/>.</value>
		public SecurityIdentifier OwnerSid
		{
			get
			{
				// The placeholder is used when the server did not provide an owner SID.
				if (ownerSid == null) ownerSid = new SecurityIdentifier("S-1-0-0");
				return ownerSid;
			}
			set
			{
				// This compares by reference. Setting an equal SID held in a different object
				// still marks the owner as modified.
				if (value != ownerSid)
				{
					NotePropertyModified(EntryProperties.Owner);
					ownerSid = value;
				}
			}
		}
		[NonSerialized]
		internal SecurityIdentifier ownerSid;
		[NonSerialized]
		internal SecurityIdentifier checkedOutBy;
		/// <summary>
		/// Get or set the entry's optional comment string.
		/// </summary>
		/// <value>Value type is string.</value>
		public string Comment
		{
			get { return comment_; }
			set
			{
				if (value == null) throw new ArgumentNullException("value");
				if (value != comment_)
				{
					NotePropertyModified(EntryProperties.Comment);
					comment_ = value;
				}
			}
		}

		/// <summary>
		/// Get or set the IDC language code of the object's language.
		/// </summary>
		/// <value>Value type is string.</value>
		public string Language
		{
			get { return language_; }
			set
			{
				if (value == null) throw new ArgumentNullException("value");
				if (value != language_)
				{
					NotePropertyModified(EntryProperties.Language);
					language_ = value;
				}
			}
		}

		/// <summary>
		/// Get or set the object's classification level number.
		/// </summary>
		/// <value>Value type is int.</value>
		public int ClassificationLevel
		{
			get { return seclevel; }
			set
			{
				if (value < 0) throw new ArgumentOutOfRangeException("value");
				if (value != seclevel)
				{
					NotePropertyModified(EntryProperties.ClassificationLevel);
					seclevel = value;
				}
			}
		}

		/// <summary>
		/// Get the last concurency token for the entry.
		/// </summary>
		/// <value>Value type is string.</value>
		public string ETag
		{
			get;
			internal set;
		}

		internal enum LockTypeColumn
		{
			None = 0,
			Temporary = 1,
			Persistent = 2
		}
		/// <summary>
		/// These are bit flags that combine into setProps. All is the union of every bit up to
		/// 0x4000.
		/// </summary>
		[Flags]
		internal enum EntryProperties:long
		{
			Mimetype = 1,
			Extension = 2,
			Field = 4,
			Template = 8,
			Code = 16,
			Comment = 32,
			FilterExpression = 64,
			InheritFilter = 128,
			Name = 256,
			Language = 512,
			IsNotIndexable = 1024,
			Owner = 2048,
			ClassificationLevel = 4096,
			AutoVersionChildren = 8192,
			EdocLastModified = 0x4000,
			All = 0x7FFF
		};
		[NonSerialized]
		internal EntryProperties setProps;
		[NonSerialized] private List<BadFieldValue> badfieldVals;

		#region Constructor

		/// <summary>
		/// Initializes a new instance of the <see cref="EntryInfo"/> class.
		/// </summary>
		/// <param name="path">The path of the entry.</param>
		/// <param name="entryId">The entry id.</param>
		internal EntryInfo(string path, int entryId)
		{
			this.Path = path;
			Id = entryId;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="EntryInfo"/> class.
		/// </summary>
		/// <param name="session">The session.</param>
		protected EntryInfo(Session session) { mySession = session; }

		/// <summary>
		/// Initializes a new instance of the <see cref="EntryInfo"/> class.
		/// </summary>
		/// <param name="source">The entry info.</param>
		protected internal EntryInfo(EntryInfo source)
		{
			Id = source.Id;
			Uuid = source.Uuid;
			EntryType = source.EntryType;

			Path = source.Path;
			Name = source.Name;

			CreationTimeUtc = source.CreationTimeUtc;
			LastModifiedTimeUtc = source.LastModifiedTimeUtc;
			TemplateName = source.TemplateName;
			VolumeName = source.VolumeName;

			pageCount_ = source.pageCount_;
			recordFolderId_ = source.recordFolderId_;
			code_ = source.code_;
		}
		#endregion
		#region "Get/Set Field values members"

		/// <summary>
		/// Gets the field value.
		/// </summary>
		/// <param name="fieldName">Name of the field which want to lookup.</param>
		public object GetFieldValue(string fieldName)
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			FieldValueCollection fv;
			fv = GetFieldValues();
			if (fv.ContainsField(fieldName))
			{
				return fv[fieldName];
			}
			else
			{
				throw new ObjectNotFoundException(Properties.Resources.EIC_FIELD_NAME_NOT_EXIST);
			}
		}

		/// <summary>
		/// Gets the field values.
		/// </summary>
		public FieldValueCollection GetFieldValues()
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();

			// Field values are fetched once and then cached. A separate copy is kept as the server
			// baseline, so local edits to the returned collection do not change the baseline Save
			// compares against.
			if (updateFieldsValues)
			{
				fvs = Entry.GetFieldValueFromServer(GetUri(), Session);
				serverFvs = new FieldValueCollection(fvs);
				updateFieldsValues = false;
			}
			return fvs;
		}

		private FieldValueCollection fvs;
		private FieldValueCollection serverFvs;
		private FieldValueCollection diffFvs;

		/// <summary>
		/// Gets the bad field values.
		/// </summary>
		public ReadOnlyCollection<BadFieldValue> GetBadFieldValues()
		{
			if (badfieldVals == null) badfieldVals = new List<BadFieldValue>();
			return badfieldVals.AsReadOnly();
		}

		/// <summary>
		/// Sets the field values.
		/// </summary>
		/// <param name="fieldValues">The field values.</param>
		public void SetFieldValues(FieldValueCollection fieldValues)
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			if (fieldValues == null) throw new ArgumentNullException("fieldValues");
			if (EntryType == EntryType.Shortcut) throw new InvalidOperationException("Field values may not be set on shortcuts.");

			// The collection is kept by reference. Changes made to it later by the caller are also
			// sent on Save. Bad field values from an earlier save are cleared.
			fvs = fieldValues;
			NotePropertyModified(EntryProperties.Field);
			updateFieldsValues = false;
			badfieldVals = null;
		}

		internal void NotePropertyModified(EntryProperties prop)
		{
			setProps |= prop;
			SetPending();
		}

		private bool IsPropertyModified(EntryProperties prop)
		{
			return ((setProps & prop) != 0);
		}

		#endregion

		/// <summary>
		/// Assigns the template.
		/// </summary>
		/// <param name="templateName">Name of the template.</param>
		public void SetTemplate(string templateName)
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			if (templateName == null) throw new ArgumentNullException("templateName");
			if (this.EntryType == EntryType.Shortcut) throw new InvalidOperationException("Cannot assign a template to a shortcut.");
			if (TemplateName != templateName)
			{
				NotePropertyModified(EntryProperties.Template);
				TemplateName = templateName;
			}
		}
		/// <summary>
		/// Assigns the template and field values.
		/// </summary>
		/// <param name="templateName">Name of the template.</param>
		/// <param name="fieldValues">Collection of field values.</param>
		public void SetTemplate(string templateName, FieldValueCollection fieldValues)
		{
			// The shortcut and null checks run before either part is applied, so a rejected call
			// changes neither the template nor the field values.
			if (fieldValues == null) throw new ArgumentNullException("fieldValues");
			if (EntryType == EntryType.Shortcut) throw new InvalidOperationException("Field values may not be set on shortcuts.");
			if (templateName == null) throw new ArgumentNullException("templateName");
			if (this.EntryType == EntryType.Shortcut) throw new InvalidOperationException("Cannot assign a template to a shortcut.");
			SetTemplate(templateName);
			SetFieldValues(fieldValues);
		}
		/// <summary>
		/// Removes the template assigned to the entry. This method removes all data fields too.
		/// </summary>
		public void RemoveTemplate()
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			if (this.EntryType == EntryType.Shortcut) throw new InvalidOperationException("UnAssignTemplate");
			// An empty template name marks the template as removed. The server drops the fields
			// along with it.
			SetTemplate("");
		}
		#region Dispose Instance Support

		/// <summary>
		/// Release the current record instance in memory.
		/// </summary>
		public void Dispose()
		{
			// Dispose only releases a lock that this session holds. Unsaved changes are dropped
			// without warning.
			if (!IsNew && IsConnected && IsLocked)
			{
				Entry.Unlock(Id, entryLock.LockToken, Session);
				RemoveLock();
			}
		}
		/// <summary>
		/// Schedule the Delete of entry on next call to UpdateEntry().
		/// </summary>
		/// <remarks>
		/// This method schedule the current entry delete on next call to UpdateEntry().
		/// To delete an entry, you must connect to the repository with a user having
		/// sufficient privileges. Changes will not be committed until the UpdateEntry()
		/// method is invoked. If you have locked an entry, you must
		/// call Unlock() to release the entry.
		/// </remarks>
		public void Delete()
		{
			WillDelete = true;
		}
		#endregion

		#region Refresh Instance

		/// <summary>
		/// Refresh the Properties of the instance.
		/// </summary>
		/// <param name="keepChanges">
		/// If true, the pending changes will not lost. Otherwise, replaced
		/// with the current value of the server.
		/// </param>
		/// <remarks>
		/// This method re-reads this instance's properties from server
		/// without having to do a search again or connecting to the server
		/// again. This method has no effect to a deleted entry.
		/// </remarks>
		public override void Refresh(bool keepChanges)
		{
			if (!IsConnected) throw new NoConnectionException();

			EntryInfo other;
			HttpUrl uri = null;
			if (Id > 0)
			{
				uri = this.GetUri();
			}
			else if (!string.IsNullOrEmpty(path))
			{
				uri = Entry.GetUri(path);
			}
			else
			{
				throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			}
			// A shortcut is fetched as itself (-1). Any other entry is fetched with links resolved
			// (0). This keeps the instance the same kind it was before the refresh.
			if (EntryType == EntryType.Shortcut)
			{
				// retrieve a shortcut instance of entry
				other = Entry.GetFromServer(uri, -1, Session);
			}
			else
			{
				// retrieve a resolved-link instance of entry
				other = Entry.GetFromServer(uri, 0, Session);
			}

			// Discarding changes clears the dirty mask first. Every guarded copy below then takes
			// the server value, and a pending delete is cancelled.
			if (!keepChanges)
			{ //* need refresh everything *//
				WillDelete = false;
				setProps = 0;
			}

			// Each property whose bit is still set keeps its local value. With keepChanges those
			// edits survive the refresh, and everything else is taken from the server.
			if (!IsPropertyModified(EntryProperties.ClassificationLevel))
				seclevel = other.seclevel;
			if (!IsPropertyModified(EntryProperties.Code))
				code_ = other.code_;
			if (!IsPropertyModified(EntryProperties.Comment))
				comment_ = other.comment_;
			if (!IsPropertyModified(EntryProperties.Extension))
				elecExtension = other.elecExtension;
			if (!IsPropertyModified(EntryProperties.FilterExpression))
				filterexpr = other.filterexpr;
			if (!IsPropertyModified(EntryProperties.InheritFilter))
				inheritfilter_ = other.inheritfilter_;
			if (!IsPropertyModified(EntryProperties.IsNotIndexable))
				isnotindexable = other.isnotindexable;
			if (!IsPropertyModified(EntryProperties.Language))
				language_ = other.language_;
			if (!IsPropertyModified(EntryProperties.EdocLastModified))
				elecLastModified = other.elecLastModified;
			if (!IsPropertyModified(EntryProperties.Mimetype))
				elecMime = other.elecMime;
			if (!IsPropertyModified(EntryProperties.Owner))
				owner = other.owner;
			if (!IsPropertyModified(EntryProperties.Template))
				template = other.template;
			// Field values are not copied here. The next GetFieldValues call re-reads them, unless
			// local edits are pending.
			if (!IsPropertyModified(EntryProperties.Field))
				updateFieldsValues = true;
			if (!IsPropertyModified(EntryProperties.AutoVersionChildren))
				autoversionChild = other.autoversionChild;

			// Values that cannot be edited are always overwritten from the server, whatever
			// keepChanges is.
			targetId = other.targetId;

			linktype = other.linktype;
			Id = other.Id;
			volume = other.volume;
			Uuid = other.Uuid;
			CreationTimeUtc = other.CreationTimeUtc;
			LastModifiedTimeUtc = other.LastModifiedTimeUtc;
			indexed = other.indexed;
			recordFolderId_ = other.recordFolderId_;
			elecSize = other.elecSize;
			Creator = other.Creator;
			if (!IsPropertyModified(EntryProperties.Owner))
				ownerSid = other.ownerSid;
			checkedOutBy = other.checkedOutBy;
			currentVer = other.currentVer;
			isCheckedOut = other.isCheckedOut;
			pageCount_ = other.pageCount_;
			ETag = other.ETag;
			name = other.name;
			path = other.path;
			lockType = other.lockType;
			// keep in sync with entrylocks
			if (EntryLock != null) entryLock.Path = path;

			base.Refresh(keepChanges);
			// The object is only marked clean when nothing is left to save. Kept local edits or a
			// pending delete leave it pending.
			if (!WillDelete && setProps == 0) ClearPending();
		}
		#endregion

		#region Update Instance

		/// <summary>
		/// Save the entry with the changes made to the current instance.
		/// </summary>
		/// <remarks>
		/// This method sends any changes in this instance's properties
		/// to the server, where they are saved in the repository.
		/// To edit an entry, you must connect to the repository with a user having
		/// sufficient privileges. Changes will not be committed until the UpdateEntry()
		/// method is invoked. If you have locked an entry, you must
		/// call Unlock() to release the entry.
		/// </remarks>
		public override void Save()
		{
			if (this.IsNew) throw new InvalidOperationException();
			if (!IsConnected) throw new NoConnectionException();

			// With Delete() scheduled, Save only deletes. Properties set locally are not sent, and
			// the id is cleared afterwards, so any further call that needs the URI throws.
			if (WillDelete)
			{
				Entry.DeleteFromServer(GetUri(), LockToken, false, Session);
				RemoveLock();
				Id = 0; // can no longer be referenced
			}
			else
			{
				// remove any field values that match the server
				if (IsPropertyModified(EntryProperties.Field))
				{
					if (serverFvs == null)
					{
						serverFvs = Entry.GetFieldValueFromServer(GetUri(), Session);
					}

					bool keepMatchingFromOldTemplate;
					if (IsPropertyModified(EntryProperties.Template))
					{
						// the template was changed: fields that match the server-side settings should be removed from the update request
						keepMatchingFromOldTemplate = false;
					}
					else
					{
						// otherwise, we should keep fields that match the server settings, because they might be needed so that the same template is assigned
						keepMatchingFromOldTemplate = true;
					}
					// When the template stays the same, fields that match the server are kept in
					// the request, and only a new template drops them. For example, changing 3
					// fields on an unchanged template still sends the matching fields. Changing
					// the template sends only the fields that differ.
					diffFvs = fvs.Diff(serverFvs, keepMatchingFromOldTemplate);

					// If the difference turns out to be empty, the Field bit is cleared. When that
					// leaves no bits set, nothing is sent to the server at all.
					if (!diffFvs.IsModified)
					{
						// none of the local data fields were changed: sending the <set> for property equivalent with DAV:namespace would fail
						setProps &= ~EntryProperties.Field;
					}

					// The server snapshot is dropped, so the next save compares against freshly
					// fetched values.
					serverFvs = null;
				}

				// All covers every bit up to 0x4000, so this matches whenever any property is
				// dirty.
				if (IsPropertyModified(EntryProperties.All))
				{
					MultiStatusException ex = Entry.SaveToServer(this, GetUri(), LockToken, Session);
					if (ex != null)
					{
						// On failure, only the errors in the fields namespace are collected as bad
						// field values. The list is reset on every failed save, and the exception
						// is rethrown. setProps stays as it was, so the same changes can be saved
						// again.
						if (badfieldVals == null)
							badfieldVals = new List<BadFieldValue>();
						else
							badfieldVals.Clear();
						for (int i = 0; i < ex.ExtraErrorCount; i++)
						{
							var err = ex.GetExtraError(i);
							if (err != null && err.Namespace == "http://obnevio.com/namespaces/cr/fields/")
							{
								badfieldVals.Add(new BadFieldValue(err, this.Session));
							}
						}
						throw ex;
					}
				}


				// After a successful save nothing is dirty, and field values will be re-read from
				// the server on next access.
				setProps = 0;
				updateFieldsValues = true;

				base.Save();
			}
			ClearPending();
		}
		#endregion

		#region Copy & Move & Rename & Migrate

		/// <summary>
		/// Copies the entry to a new location.
		/// </summary>
		/// <param name="newPath">The new path to the location where entry copied to.</param>
		/// <returns>The entry id of the new instance.</returns>
		public int CopyTo(string newPath)
		{
			return CopyTo(newPath, EntryNameOption.None);
		}

		/// <summary>
		/// Copies the entry to a new location.
		/// </summary>
		/// <param name="newPath">The new path to the location where entry copied to.</param>
		/// <param name="options">Options to control what happens with conflicting folders.</param>
		/// <returns>The entry id of the new instance.</returns>
		public int CopyTo(string newPath, EntryNameOption options)
		{
			return CopyTo(newPath, "", options);
		}

		/// <summary>
		/// Copies the entry their children to a new location.
		/// </summary>
		/// <param name="newPath">The new path to the location where entry copied to.</param>
		/// <param name="targetVol">The name of the new volume containing the copied entry.</param>
		/// <param name="options">Options to control what happens with conflicting folders.</param>
		/// <returns>The entry id of the new instance.</returns>
		public int CopyTo(string newPath, string targetVol, EntryNameOption options)
		{
			if (IsNew)
			{
				throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			}
			if (!IsConnected)
			{
				throw new NoConnectionException();
			}
			// Paths must be absolute, that is, start with "\". The last path segment must be a
			// valid entry name.
			if (newPath == null || !newPath.StartsWith("\\", StringComparison.Ordinal))
			{
				throw new ArgumentException("Entry path is invalid.", "newPath");
			}
			if (!Entry.IsValidEntryName(EntryPath.GetEntryName(newPath)))
			{
				throw new ArgumentException("Entry name is invalid.", "newPath");
			}
			if (targetVol == null) {
				throw new ArgumentNullException("targetVol");
			}
			int entryId;
			Entry.SendCopyRequest(GetUri(), Entry.GetUri(newPath), targetVol, options, out entryId, false, Session);
			return entryId;
		}

		/// <summary>
		/// Copies the entry their children to a new location.
		/// </summary>
		/// <param name="newPath">The new path to the location where entry copied to.</param>
		/// <param name="options">Options to control what happens with conflicting folders.</param>
		/// <param name="entryId">The id for the new child entry.</param>
		/// <returns>Represent a long operation.</returns>
		public LongOperation CopyToAsync(string newPath, EntryNameOption options, out int entryId)
		{
			return CopyToAsync(newPath, "", options, out entryId);
		}

		/// <summary>
		/// Copies the entry their children to a new location.
		/// </summary>
		/// <param name="newPath">The new path to the location where entry copied to.</param>
		/// <param name="targetVol">The name of the new volume containing the copied entry.</param>
		/// <param name="options">Options to control what happens with conflicting folders.</param>
		/// <param name="entryId">The id for the new child entry.</param>
		/// <returns>Represent a long operation.</returns>
		public LongOperation CopyToAsync(string newPath, string targetVol, EntryNameOption options, out int entryId)
		{
			if (IsNew)
			{
				throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			}
			if (!IsConnected)
			{
				throw new NoConnectionException();
			}
			if (newPath == null || !newPath.StartsWith("\\", StringComparison.Ordinal))
			{
				throw new ArgumentException("Entry path is invalid.", "newPath");
			}
			if (!Entry.IsValidEntryName(EntryPath.GetEntryName(newPath)))
			{
				throw new ArgumentException("Entry name is invalid.", "newPath");
			}
			return Entry.SendCopyRequest(GetUri(), Entry.GetUri(newPath), targetVol, options, out entryId, true, Session);
		}

		/// <summary>
		/// Moves the entry.
		/// </summary>
		/// <param name="newPath">The new path to the location where the entry should be moved to.</param>
		public void MoveTo(string newPath)
		{
			MoveTo(newPath, EntryNameOption.None);
		}

		/// <summary>
		/// Moves the entry.
		/// </summary>
		/// <param name="newPath">The new path to the location where the entry should be moved to.</param>
		/// <param name="options">Option used to control the operation.</param>
		public void MoveTo(string newPath, EntryNameOption options)
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			// The server returns the final path. With EntryNameOption options it can differ from
			// newPath, so the name is taken from the returned path. Any lock is dropped after the
			// move.
			Path = Entry.SendMoveRequest(this, newPath, options, Session);
			Name = EntryPath.GetEntryName(Path);
			RemoveLock();
			// Overwrite can replace an existing entry at the destination. The id is cleared so
			// that Refresh looks the entry up by its new path and picks up whatever id is stored
			// there.
			if ((options & EntryNameOption.Overwrite) == EntryNameOption.Overwrite)
			{
				// local id will no longer match path - may refer to entry at destination path or no entry at all
				this.Id = 0;
				this.Refresh(true);
			}
		}

		/// <summary>
		/// Moves the entry to a new location.
		/// </summary>
		/// <param name="newParent">The destination folder.</param>
		/// <param name="options">The option for operation.</param>
		/// <remarks>The destination folder must be on the same volume as the current entry.</remarks>
		public void MoveTo(FolderInfo newParent, EntryNameOption options)
		{
			MoveTo(newParent, Name, options);
		}
		/// <summary>
		/// Moves the entry to a new location.
		/// </summary>
		/// <param name="newParent">The destination folder.</param>
		/// <param name="newName">The new name to use at the destination.</param>
		/// <param name="options">The option for operation.</param>
		/// <remarks>The destination folder must be on the same volume as the current entry.</remarks>
		public void MoveTo(FolderInfo newParent, string newName, EntryNameOption options)
		{
			if (newParent == null) {
				throw new ArgumentNullException("newParent");
			}
			if (newParent.IsNew) {
				throw new ArgumentException("Parent folder is not found", "newParent");
			}
			if (newName == null) {
				throw new ArgumentNullException("newName");
			}
			if (!Entry.IsValidEntryName(newName)) {
				throw new ArgumentException("The new entry name is invalid.", "newName");
			}
			string newPath = EntryPath.Make(newParent.Path, newName);
			MoveTo(newPath, options);
		}

		/// <summary>
		/// Renames the entry.
		/// </summary>
		/// <param name="newName">The new name.</param>
		public void RenameTo(string newName)
		{
			RenameTo(newName, EntryNameOption.None);
		}

		/// <summary>
		/// Renames the entry.
		/// </summary>
		/// <param name="newName">The new name.</param>
		/// <param name="options">The option to control the operation.</param>
		public void RenameTo(string newName, EntryNameOption options)
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			if (!Entry.IsValidEntryName(newName)) throw new ArgumentException("New name is invalid.", "newName");
			// A rename is a move within the same parent folder.
			var newPath = EntryPath.Make(EntryPath.GetFolderPath(this.path), newName);
			this.MoveTo(newPath, options);
		}

		/// <summary>
		/// Migrates the entry and all contained entries to the specified volume.
		/// </summary>
		/// <param name="volumeName">The name of the volume where the entry should be migrated to.</param>
		public void MigrateTo(string volumeName)
		{
			// The single-argument form migrates only the entry itself (depth Zero), even though
			// the summary mentions contained entries.
			MigrateTo(volumeName, EntryDepth.Zero);
		}

		/// <summary>
		/// Migrates the entry and all contained entries to the specified volume.
		/// </summary>
		/// <param name="volumeName">The name of the volume where the entry should be migrated to.</param>
		/// <param name="depth">The depth of the operation.</param>
		public void MigrateTo(string volumeName, EntryDepth depth)
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			if (this.EntryType == EntryType.Shortcut) throw new InvalidOperationException(Properties.Resources.ERR9068);
			Entry.SendMigrateRequest(GetUri(), volumeName, LockToken, depth, false, Session);
			// The local volume name changes as soon as the request has been sent. For the async
			// form that happens before the operation has finished.
			this.VolumeName = volumeName;
		}

		/// <summary>
		/// Migrates the entry and all contained entries to the specified volume.
		/// </summary>
		/// <param name="volumeName">The name of the volume where the entry should be migrated to.</param>
		/// <param name="depth">The depth of the operation.</param>
		/// <returns>The long operation.</returns>
		public LongOperation MigrateToAsync(string volumeName, EntryDepth depth)
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			if (this.EntryType == EntryType.Shortcut) throw new InvalidOperationException(Properties.Resources.ERR9068);
			LongOperation operation = Entry.SendMigrateRequest(GetUri(), volumeName, LockToken, depth, true, Session);
			this.VolumeName = volumeName;
			return operation;
		}
		#endregion

		#region Tags
		/// <summary>
		/// Gets all tag assigned to the entry.
		/// </summary>
		/// <remarks>You need Assign tag privilege to get tags</remarks>
		/// <returns>An <seealso cref="EntryTagCollection"/>.</returns>
		public EntryTagCollection GetAssignedTags()
		{
			// for retrieving information
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			return Entry.GetAssignTagByEntry(GetUri(), Session);
		}

		/// <summary>
		/// Assigns a tag to the entry.
		/// </summary>
		/// <param name="tag">The tag.</param>
		/// <param name="comment">The comment.</param>
		/// <remarks>You can assign a tag only if privilege: Assign Tag is set.</remarks>
		public EntryTag AssignTag(TagInfo tag, string comment)
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			// A tag that has not been saved yet is rejected with the same exception as a null tag.
			if (tag == null || tag.IsNew) throw new ArgumentNullException("tag");
			if (comment == null) throw new ArgumentNullException("comment");
			if (EntryType == EntryType.Shortcut) throw new InvalidOperationException("Tags may not be assigned to shortcuts.");

			EntryTag ret = new EntryTag();
			ret.Description = tag.Description;
			ret.EntryId = Id;
			ret.TagId = tag.Id;
			ret.IsSecure = tag.IsSecure;
			ret.Comment = comment;

			// Assign tag
			HttpUrl uri = this.GetUri();
			uri.InsertQuery("tagid", tag.Id);
			Entry.AssignTagByEntry(uri, comment, this.LockToken, ret, this.Session);
			return ret;
		}

		/// <summary>
		/// Unassigns a tag from the entry.
		/// </summary>
		/// <param name="tagId">The tag id.</param>
		public bool UnassignTag(int tagId)
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			if (tagId < 1) throw new ArgumentOutOfRangeException("tagId");
			if (EntryType == EntryType.Shortcut) throw new InvalidOperationException("Tags may not be removed from shortcuts.");

			HttpUrl uri = this.GetUri();
			uri.InsertQuery("tagid", tagId);
			return Entry.UnassignTagByEntry(uri, this.LockToken, this.Session);
		}
		#endregion

		#region Link

		/// <summary>
		/// Gets entry links for the entry. The memory image does not automatically reflect
		/// the current link information. Please call Refresh after
		/// you added or removed links via this object.
		/// </summary>
		public EntryLinkCollection GetEntryLinks()
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			return EntryLink.GetEntryLinksByEntry(GetUri(), Session);
		}

		/// <summary>
		/// Create entry link from the current entry to the target entry.
		/// </summary>
		/// <param name="target">
		/// An EntryInfo object that represents the target entry that the current
		/// object will link to.
		/// </param>
		/// <param name="linkTypeId">
		/// Link type id of the link
		/// </param>
		/// <param name="description">
		/// A short text description of the link.
		/// </param>
		/// <remarks>
		/// This method creates a new instance of an object in the repository. The
		/// new object is based on the source object and the given parameters.
		/// To create an entry link, you must connect to the repository with
		/// a user having sufficient privileges.
		/// </remarks>
		public EntryLinkInfo CreateLinkTo(EntryInfo target, int linkTypeId, string description)
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			if (target == null) throw new ArgumentNullException("target");
			if (target.IsNew) throw new ArgumentException("The Target object must reference to an existing target.", "target");
			if (linkTypeId < 1) throw new ArgumentOutOfRangeException("linkTypeId");
			if (description == null) throw new ArgumentNullException("description");
			EntryLinkInfo ret = new EntryLinkInfo();
			ret.SourcePath = this.Path;
			ret.SourceId = this.Id;
			ret.TargetId = target.Id;
			ret.TargetPath = target.Path;
			ret.EntryLinkTypeId = linkTypeId;
			ret.description_ = description;
			return EntryLink.Create(GetUri(), ret, Session);
		}

		/// <summary>
		/// Removes an entry link.
		/// </summary>
		/// <param name="targetId">
		/// The target entry number of entry whose entry-link will be destroyed.
		/// </param>
		/// <param name="entryLinkId">
		/// The unique entry link id of the entry link to be destroyed.
		/// </param>
		/// <remarks> To remove an Entry Link, you must log in
		/// with a user having sufficient privileges and check ownership
		/// condition of the entry.
		/// </remarks>
		public void RemoveLinkTo(int targetId, int entryLinkId)
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			EntryLink.SendDeleteRequest(Id, entryLinkId, targetId, Session);
		}

		#endregion

		/// <summary>
		/// Gets a list of shortcuts to the current entry.
		/// </summary>
		public ReadOnlyCollection<int> GetShortcuts()
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			// A shortcut never has shortcuts pointing to it, so an empty list is returned without
			// asking the server.
			if (EntryType == EntryType.Shortcut) return new ReadOnlyCollection<int>(new List<int>());
			using (var req = Session.CreateRequest(GetUri()))
			{
				req.Method = "PROPFIND";
				req.ContentType = "application/xml; charset=\"utf-8\"";
				// Depth 0 makes the server report the shortcuts property for this entry only. A 207
				// multistatus reply is expected.
				req.Headers.Add("Depth", "0");
				XmlWriter writer = XmlWriter.Create(req.GetRequestStream());
				writer.WriteStartElement("D", "propfind", "DAV:");
				writer.WriteAttributeString("xmlns", "LF", null, "http://obnevio.com/namespaces/cr/");
				writer.WriteStartElement("prop", "DAV:");
				writer.WriteStartElement("shortcuts", "http://obnevio.com/namespaces/cr/");
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteEndElement();
				// close the writer to flush the stream
				writer.Close();

				using (var rsp = Session.SendRequest(req))
				{
					if ((int)rsp.StatusCode != 207) throw ProtocolUtil.DecodeError(rsp);
					List<int> ret = new List<int>();
					XmlReader reader = rsp.GetResponseStream().GetStdReader();
					// A reply without a shortcuts element counts as malformed. A shortcuts element
					// with no entries gives an empty list.
					if (!reader.ReadToFollowing("shortcuts", "http://obnevio.com/namespaces/cr/"))
					{
						reader.Close();
						throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
					}
					while (reader.ReadToFollowing("entry", "http://obnevio.com/namespaces/cr/"))
					{
						ret.Add(XmlConvert.ToInt32(reader.GetAttribute("tocid")));
					}
					reader.Close();
					return ret.AsReadOnly();
				}
			}
		}

		#region Entry Security

		/// <summary>
		/// Gets the containing folder.
		/// </summary>
		public FolderInfo GetParentFolder()
		{
			// The root folder is its own parent. The cast assumes the root entry is a FolderInfo.
			if (this.Path == "\\") return (FolderInfo)this;
			else
			{
				EntryPath entryPath = new EntryPath(this.Path);
				return Folder.GetFolderInfo(entryPath.BasePath, Session);
			}
		}

		/// <summary>
		/// Gets the access control list.
		/// </summary>
		public EntrySecurity GetAccessControl()
		{
			return (EntrySecurity)GetSecurity();
		}

		/// <summary>
		/// Sets the access control list.
		/// </summary>
		/// <param name="newSecurity">The entry rights.</param>
		public void SetAccessControl(EntrySecurity newSecurity)
		{
			SetSecurity(newSecurity);
		}

		/// <summary>
		/// Gets the rights that the current session has on this entry.
		/// </summary>
		/// <returns>The rights that the user has on the entry.</returns>
		public EntryRights GetEffectiveRights()
		{
			return (EntryRights)GetEffectiveMask();
		}

		/// <summary>
		/// Gets the rights that the specified user has on this entry.
		/// </summary>
		/// <param name="ident">The identity whose rights are to be returned.</param>
		/// <returns>The rights that the specified user has on the entry.</returns>
		public EntryRights GetEffectiveRights(IdentityReference ident)
		{
			return (EntryRights)GetEffectiveMask(ident);
		}

		/// <summary>
		/// Gets the rights that the specified user has on this entry.
		/// </summary>
		/// <param name="lfAcct">The user Id of the user whose rights are to be returned. 
		/// To specify the logged-in user's rights, pass in AccountId.CurrentUser.</param>
		/// <returns>The rights that the specified user has on the entry.</returns>
		public EntryRights GetEffectiveRights(AccountReference lfAcct)
		{
			return (EntryRights)GetEffectiveMask(lfAcct);
		}

		/// <summary>
		/// Returns the effective rights that the specified user should have for
		/// the entry, as determined by their security ID (SID) as reported on the client.
		/// </summary>
		/// <param name="ident">The identity whose effective rights are to be returned.</param>
		/// <returns>The effective rights that the user should have on this entry.</returns>
		public EntryRights GetAclDisplayRights(IdentityReference ident)
		{
			return (EntryRights)GetAclDisplayMask(ident);
		}

		/// <summary>
		/// Returns the effective rights that the specified user should have for
		/// the entry, as determined by their security ID (SID) as reported on the client.
		/// </summary>
		/// <param name="lfAcct">The user Id of the user whose rights are to be returned. 
		/// To specify the logged-in user's rights, pass in AccountId.CurrentUser.</param>
		/// <returns>The effective rights that the user should have on this entry.</returns>
		public EntryRights GetAclDisplayRights(AccountReference lfAcct)
		{
			return (EntryRights)GetAclDisplayMask(lfAcct);
		}
		#endregion

		internal override string GetToken()
		{
			return LockToken;
		}

		#region Lock

		/// <summary>
		/// Gets the lock on the entry.
		/// </summary>
		/// <value>An <seealso cref="EntryLock"/> object representing the lock on the entry.</value>
		public EntryLock EntryLock
		{
			// The lock is looked up lazily in the session's lock cache by id. Finding an active
			// lock marks the lock type as Temporary.
			get
			{
				if (entryLock == null)
				{
					entryLock = Session.GetLockForId(Id);
					if (entryLock != null && entryLock.IsActive) lockType = LockTypeColumn.Temporary;
				}
				return entryLock;
			}
		}

		/// <summary>
		/// Get boolean representing whether the entry is locked or not.
		/// </summary>
		/// <value>
		/// A boolean representing whether the entry was locked.
		/// </value>
		public bool IsLocked
		{
			get
			{
				return !(EntryLock == null);
			}
		}

		/// <summary>
		/// Locks the entry.
		/// </summary>
		/// <param name="type">The type of lock to apply.</param>
		public virtual void Lock(LockType type)
		{
			if (IsNew) throw new InvalidOperationException("New objects don't support this operation.");
			if (!IsConnected) throw new NoConnectionException();
			// An existing cached lock is reused. A new lock object is only created when there is
			// none.
			EntryLock l = this.EntryLock;
			if (l == null)
			{
				l = new EntryLock(this.Id, this.Path, this.Session);
			}

			l.Lock(type);
			this.entryLock = l;
			this.lockType = LockTypeColumn.Temporary;
		}

		/// <summary>
		/// Locks the entry.
		/// </summary>
		/// <param name="type">The type of lock to apply.</param>
		public void LockWithCheck(LockType type)
		{
			if (IsNew) throw new InvalidOperationException("New objects don't support this operation.");
			if (!IsConnected) throw new NoConnectionException();
			EntryLock l = this.EntryLock;
			if (l == null)
			{
				l = new EntryLock(this.Id, this.Path, this.Session);
			}
			// The lock is only granted if the entry still matches the ETag this instance holds, so
			// a stale instance cannot lock an entry that has changed since.
			l.LockWithCheck(type, ETag);
			this.entryLock = l;
			this.lockType = LockTypeColumn.Temporary;
		}

		/// <summary>
		/// Unlocks the entry.
		/// </summary>
		public virtual void Unlock()
		{
			// An entry that holds no token is not unlocked on the server, but its local lock state
			// is still cleared.
			if (!string.IsNullOrEmpty(LockToken))
				Entry.Unlock(Id, LockToken, Session);
			RemoveLock();
		}

		/// <summary>
		/// The lock taken on this instance.
		/// </summary>
		public virtual string LockToken
		{
			get
			{
				if (EntryLock != null) return entryLock.LockToken;
				return null;
			}
		}
		#endregion

		#region Implement XLF protocol support
		internal static void PrepareReportXml(XmlWriter writer, bool isFollow)
		{
			writer.WriteStartElement("LF", "browse", "http://obnevio.com/namespaces/cr/");
			writer.WriteStartElement("LF", "columns", "http://obnevio.com/namespaces/cr/");
			writer.WriteElementString("LF", "column_id", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_name", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_path", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_entrytype", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_linktype", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_modified", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_created", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_uuid", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_isindexed", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_volume", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_propset", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_record_folder_id", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_series_code", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_extension", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_elecsize", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_mimetype", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_filterexpr", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_inheritfilter", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_language", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_classlevel", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_etag", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_linkto", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_creator_name", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_notindexable", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_owner_name", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_owner_sid", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_comment", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_lock_type", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_checked_out_by_sid", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_maxrev", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_forcedvercontrol", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_checked_out", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_numpages", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteElementString("LF", "column_edoclastmod", "http://obnevio.com/namespaces/cr/", null);
			writer.WriteEndElement();
			// default depth is 0
			writer.WriteElementString("depth", "http://obnevio.com/namespaces/cr/", "0");
			writer.WriteElementString("followshortcut", "http://obnevio.com/namespaces/cr/", isFollow ? "T" : "F");
			writer.WriteEndElement();
		}
		/// <summary>
		/// Builds one entry object from a report row. Every column is optional, so each local
		/// starts at the default that applies when its column is missing. The entry type decides
		/// which subclass is created. Columns may arrive in any order, so all of them are gathered
		/// first and the object is created only after the loop.
		/// </summary>
		internal static void FromReportValues(List<ColumnValue> result, ref EntryInfo info, Session session)
		{
			// gets type first and instance the corresponding Entry descendant
			int entryId = 0;
			string entryName = null;
			string path = null;
			System.Guid uuid = default(System.Guid);
			// The type defaults to Folder. A row that has no EntryType column therefore produces a
			// FolderInfo.
			EntryType entryType = EntryType.Folder;
			EntryType linkType = EntryType.Folder;
			DateTime createdDateUtc = DateTime.MinValue;
			DateTime lastModifiedDateUtc = DateTime.MinValue;
			DateTime edocLastModifiedUtc = DateTime.MinValue;
			string templateName = "";
			string volumeName = "";
			bool isindexed = false;
			bool notindexable = false;
			bool inheritfilter = false;
			bool isCheckedOut = false;
			bool isForceChild = false;
			int entryLinkTo = 0;
			int recordFolderId = 0;
			int classLevel = 0;
			int maxRev = 0;
			int pagecount = 0;
			string code = null;
			long elecSize = 0;
			string creator = "";
			string mimetype = "";
			string filterexpr = "";
			string ownername = "";
			string comment = "";
			string extension = "";
			string language = "";
			// -1 marks a row with no ETag column. It turns into a null ETag further down, so it is
			// not confused with a real value of 0.
			long etagvalue = -1;
			SecurityIdentifier currentLockSid = null;
			SecurityIdentifier currentOwnerSid = null;
			EntryInfo.LockTypeColumn ltype = EntryInfo.LockTypeColumn.None;

			int i;
			for (i = 0; i < result.Count; i++)
			{
				switch (result[i].id)
				{
					case ColumnID.Id: entryId = (int)result[i].value; break;
					case ColumnID.Name: entryName = result[i].value.ToString(); break;
					case ColumnID.Path: path = result[i].value.ToString(); break;
					case ColumnID.Uuid: uuid = (System.Guid)result[i].value; break;
					case ColumnID.EntryType: entryType = (EntryType)result[i].value; break;
					case ColumnID.LinkType: linkType = (EntryType)result[i].value; break;
					case ColumnID.LastModifiedDate: lastModifiedDateUtc = (DateTime)result[i].value; break;
					case ColumnID.CreatedDate: createdDateUtc = (DateTime)result[i].value; break;
					case ColumnID.EdocLastModified: edocLastModifiedUtc = (DateTime)result[i].value; break;
					case ColumnID.TemplateName: templateName = result[i].value.ToString(); break;
					case ColumnID.VolumeName: volumeName = result[i].value.ToString(); break;
					case ColumnID.IsIndexed: isindexed = (bool)result[i].value; break;
					case ColumnID.RecordFolderId:
						recordFolderId = (int)result[i].value;
						break;
					case ColumnID.SeriesCode:
						code = (string)result[i].value;
						break;
					case ColumnID.ElecFileSize:
						elecSize = (long)result[i].value;
						break;
					case ColumnID.Extension:
						extension = result[i].value.ToString();
						break;
					case ColumnID.MimeType:
						mimetype = result[i].value.ToString();
						break;
					// Filter columns are only taken when the session holds the FilterExpressions
					// privilege. Otherwise filterexpr stays "" and inheritfilter stays false, even
					// if the server sent values.
					case ColumnID.FilterExpression:
						if ((session.Privileges & Privileges.FilterExpressions) != Privileges.FilterExpressions)
						{
							break;
						}
						filterexpr = result[i].value.ToString();
						break;
					case ColumnID.InheritFilter:
						if ((session.Privileges & Privileges.FilterExpressions) != Privileges.FilterExpressions)
						{
							break;
						}
						inheritfilter = (bool)result[i].value;
						break;
					case ColumnID.Language:
						language = result[i].value.ToString();
						break;
					case ColumnID.LinkTo:
						entryLinkTo = (int)result[i].value;
						break;
					case ColumnID.CreatorName:
						creator = (string)result[i].value;
						break;
					case ColumnID.OwnerName:
						ownername = (string)result[i].value;
						break;
					// The SID arrives as a binary buffer. Any value that is not a byte array
					// leaves currentOwnerSid null, so OwnerSid later falls back to its
					// placeholder.
					case ColumnID.OwnerSid:
						byte[] sidBuf = null;
						// Only connected sessions can return the OwnerSid.
						if (result[i].value is byte[])
						{
							sidBuf = (byte[])(result[i].value);
							currentOwnerSid = new SecurityIdentifier(sidBuf, 0);
						}
						break;
					case ColumnID.Comment:
						comment = (string)result[i].value;
						break;
					case ColumnID.IsNotIndexable:
						notindexable = (bool)result[i].value;
						break;
					case ColumnID.ClassificationLevel:
						// A null classification level is read as 0. The property setter accepts
						// that value because it only rejects negatives.
						classLevel = result[i].value == null ? 0 : (int)result[i].value;
						break;
						
					case ColumnID.LockType:
						// The column holds a boxed int. It is unboxed as int first, because a
						// boxed int cannot be unboxed directly to the enum.
						ltype = (EntryInfo.LockTypeColumn)(int)result[i].value;
						break;
					case ColumnID.CheckedOutBySid:
						// Only connected sessions can return the CheckedOutBySid.
						if (result[i].value is byte[])
						{
							byte[] bySidBuf = (byte[])(result[i].value);
							currentLockSid = new SecurityIdentifier(bySidBuf, 0);
						}
						break;
					case ColumnID.PageCount:
						pagecount = (int)result[i].value;
						break;
					case ColumnID.LatestRevision:
						maxRev = (int)result[i].value;
						break;
					case ColumnID.IsCheckedOut:
						isCheckedOut = (bool)result[i].value;
						break;
					case ColumnID.ETag:
						etagvalue = (long)result[i].value;
						break;
					case ColumnID.ForcedChildrenVersion:
						isForceChild = (bool)result[i].value;
						break;
				}
			}
			// Only Folder, Shortcut and RecordSeries have their own classes. Every other type
			// becomes a DocumentInfo that keeps the exact type, so subtypes are not collapsed into
			// Document.
			switch (entryType)
			{
				// create an instance of corresponding class
				case EntryType.Folder:
					info = new FolderInfo(session);
					break;
				case EntryType.Shortcut:
					info = new ShortcutInfo(session);
					break;
				case EntryType.RecordSeries:
					info = new RecordSeriesInfo(session);
					break;
				default:
					info = new DocumentInfo(session);
					info.EntryType = entryType; break; // set document, document subtype, or record type
			}

			// set info
			info.mySession = session;

			info.targetId = entryLinkTo;

			info.Id = entryId;
			info.TemplateName = templateName;
			info.VolumeName = volumeName;
			info.Uuid = uuid;
			info.CreationTimeUtc = createdDateUtc;
			info.LastModifiedTimeUtc = lastModifiedDateUtc;
			info.IsIndexed = isindexed;
			info.recordFolderId_ = recordFolderId;
			info.code_ = code;
			info.elecLastModified = edocLastModifiedUtc;
			info.elecMime = mimetype;
			info.elecExtension = extension;
			info.elecSize = elecSize;
			info.inheritfilter_ = inheritfilter;
			info.filterexpr = filterexpr;
			info.language_ = language;
			info.Creator = creator;
			info.owner = ownername;
			info.ownerSid = currentOwnerSid;
			info.isnotindexable = notindexable;
			info.comment_ = comment;
			info.linktype = linkType;
			info.seclevel = classLevel;
			info.checkedOutBy = currentLockSid;
			info.currentVer = maxRev;
			info.isCheckedOut = isCheckedOut;
			info.elecSize = elecSize;
			info.lockType = ltype;
			info.pageCount_ = pagecount;
			// The numeric ETag is turned back into a string with the invariant culture. The result
			// stays stable whatever the current culture is, for example 42 becomes "42".
			info.ETag = etagvalue == -1 ? null : etagvalue.ToString(CultureInfo.InvariantCulture);
			info.autoversionChild = isForceChild;

			// Id 1 is treated as the root. It gets the path "\" and an empty name, whatever the
			// row says, so the root never ends up with a doubled separator from joining path and
			// name.
			if (info.Id == 1)
			{
				info.Path = "\\";
				info.Name = "";
			}
			else
			{
				info.Name = entryName;
				// The path column holds the parent folder. The full path is that folder joined
				// with the entry name.
				info.Path = EntryPath.Make(path, entryName);
			}
		}
		/// <summary>
		/// Writes a PROPPATCH body. Only properties whose bit is set in setProps go into
		/// &lt;set&gt;. Removed field values go into &lt;remove&gt;. Both sections are always
		/// written, even when they are empty.
		/// </summary>
		internal void WritePropertiesToXml(XmlWriter writer)
		{
			writer.WriteStartElement("D", "propertyupdate", "DAV:");
			writer.WriteAttributeString("xmlns", "LF", null, "http://obnevio.com/namespaces/cr/");
			writer.WriteAttributeString("xmlns", "F", null, "http://obnevio.com/namespaces/cr/fields/");
			writer.WriteStartElement("set", "DAV:");
			writer.WriteStartElement("prop", "DAV:");

			if (IsPropertyModified(EntryProperties.Extension))
				writer.WriteElementString("extension", "http://obnevio.com/namespaces/cr/", elecExtension);

			if (IsPropertyModified(EntryProperties.Mimetype))
				writer.WriteElementString("edocmime", "http://obnevio.com/namespaces/cr/", elecMime);

			if (IsPropertyModified(EntryProperties.EdocLastModified))
			{
				// The "r" format gives an RFC1123 string in the invariant culture. It does not
				// convert to UTC: the value is formatted exactly as stored.
				string edoclast = this.elecLastModified.ToString("r", CultureInfo.InvariantCulture);
				writer.WriteElementString("edoclastmod", "http://obnevio.com/namespaces/cr/", edoclast);
			}

			if (IsPropertyModified(EntryProperties.Comment))
				writer.WriteElementString("comment", "DAV:", comment_);

			if (IsPropertyModified(EntryProperties.Language))
				writer.WriteElementString("language", "http://obnevio.com/namespaces/cr/", language_);

			if (IsPropertyModified(EntryProperties.ClassificationLevel))
				writer.WriteElementString("levelnum", "http://obnevio.com/namespaces/cr/", XmlConvert.ToString(seclevel));

			if (IsPropertyModified(EntryProperties.IsNotIndexable))
				writer.WriteElementString("isnotindexable", "http://obnevio.com/namespaces/cr/", this.IsNotIndexable ? "T" : "F");

			if (IsPropertyModified(EntryProperties.Template))
				writer.WriteElementString("pset", "http://obnevio.com/namespaces/cr/", this.TemplateName);

			if (IsPropertyModified(EntryProperties.Owner))
			{
				string href = ProtocolUtil.GetServerHref(Session) + "/sid/" + this.OwnerSid.Value;
				writer.WriteStartElement("D", "owner", "DAV:");
				writer.WriteElementString("D", "href", "DAV:", href);
				writer.WriteEndElement();
			}

			// diffFvs exists only after Save has computed the difference. Calling this before Save
			// leaves the field values out, even when the Field bit is set.
			if (IsPropertyModified(EntryProperties.Field) && diffFvs != null)
				diffFvs.ToXml(writer);

			if (IsPropertyModified(EntryProperties.Code))
				writer.WriteElementString("code", "http://obnevio.com/namespaces/cr/", code_);

			// The combined mask matches if either bit is set. The filter expression and the
			// inherit flag are always sent together in one element, so changing one of them
			// re-sends both.
			if (IsPropertyModified(EntryProperties.FilterExpression | EntryProperties.InheritFilter))
			{
				writer.WriteStartElement("LF", "filterexpr", "http://obnevio.com/namespaces/cr/");
				writer.WriteAttributeString("inheritfilter", inheritfilter_ ? "T" : "F");
				writer.WriteString(filterexpr);
				writer.WriteEndElement();
			}

			if (IsPropertyModified(EntryProperties.AutoVersionChildren))
				writer.WriteElementString("LF", "forcedvercontrol", "http://obnevio.com/namespaces/cr/", autoversionChild ? "T" : "F");

			writer.WriteEndElement();
			writer.WriteEndElement();

			writer.WriteStartElement("remove", "DAV:");
			writer.WriteStartElement("prop", "DAV:");
			if (IsPropertyModified(EntryProperties.Field) && diffFvs != null)
				diffFvs.RemovedToXml(writer);
			writer.WriteEndElement();
			writer.WriteEndElement();

			writer.WriteEndElement();
		}
		#endregion
		#region Implement Low-Level XLF support
		/// <summary>
		/// Drops the lock from the session cache as well as from this instance, so the EntryLock
		/// getter will not find it again. Only a Temporary lock type is reset: a Persistent type
		/// stays as it was.
		/// </summary>
		internal void RemoveLock()
		{
			Session.RemoveEntryLock(Id);
			entryLock = null;
			if (this.lockType == LockTypeColumn.Temporary)
			{ // only persistent locks will survive RemoveLock
				this.lockType = LockTypeColumn.None;
			}
		}
		/// <summary>
		/// Entries are always addressed by id, never by path. Calling this on an entry with Id 0,
		/// which includes one that Save has just deleted, throws.
		/// </summary>
		internal HttpUrl GetUri()
		{
			if (Id > 0)
			{
				return Entry.GetUri(Id, 0);
			}
			else
			{
				throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			}
		}
		#endregion

		internal override ObnevioObjectSecurity CreateNewSecurity()
		{
			return new EntrySecurity();
		}
		internal override HttpUrl GetSecurityUri()
		{
			return GetUri();
		}

		public void Cutoff()
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			using (var req = Session.CreateRequest(this.GetUri()))
			{
				req.Method = "XLFCUTOFF";
				if (!string.IsNullOrEmpty(LockToken)) req.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(LockToken));
				using (var rsp = Session.SendRequest(req))
				{
					if ((int)rsp.StatusCode != 204) throw ProtocolUtil.DecodeError(rsp);
				}
			}
		}

		public void UnCutoff()
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			using (var req = Session.CreateRequest(this.GetUri()))
			{
				req.Method = "XLFUNCUTOFF";
				if (!string.IsNullOrEmpty(LockToken)) req.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(LockToken));
				using (var rsp = Session.SendRequest(req))
				{
					if ((int)rsp.StatusCode != 204) throw ProtocolUtil.DecodeError(rsp);
				}
			}
		}

		public void ConfirmTransfer(int transferId)
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			if (transferId < 1) throw new ArgumentOutOfRangeException("transferId");
			using (var req = Session.CreateRequest(this.GetUri()))
			{
				req.Method = "XLFTRANSFER";
				req.Headers.Add("X-LF-TransferID", transferId.ToString(CultureInfo.InvariantCulture));
				if (!string.IsNullOrEmpty(LockToken)) req.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(LockToken));
				using (var rsp = Session.SendRequest(req))
				{
					if ((int)rsp.StatusCode != 204) throw ProtocolUtil.DecodeError(rsp);
				}
			}
		}

		public void ConfirmFinalDisposition()
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			using (var req = Session.CreateRequest(this.GetUri()))
			{
				req.Method = "XLFDISPOSE";
				if (!string.IsNullOrEmpty(LockToken)) req.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(LockToken));
				using (var rsp = Session.SendRequest(req))
				{
					if ((int)rsp.StatusCode != 204) throw ProtocolUtil.DecodeError(rsp);
				}
			}
		}

		public DateTime CalculateNextReviewDate(DateTime baseDate)
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			using (var req = Session.CreateRequest(this.GetUri()))
			{
				req.Method = "XLFCALCREVIEWDATE";
				req.ContentType = "application/xml; charset=\"utf-8\"";
				if (!string.IsNullOrEmpty(LockToken)) req.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(LockToken));
				XmlWriter writer = XmlWriter.Create(req.GetRequestStream());
				writer.WriteStartElement("LF", "basedate", "http://obnevio.com/namespaces/cr/");
				writer.WriteValue(baseDate.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture));
				writer.WriteEndElement();
				writer.Close();
				using (var rsp = Session.SendRequest(req))
				{
					if ((int)rsp.StatusCode != 200) throw ProtocolUtil.DecodeError(rsp);
					XmlReader reader = rsp.GetResponseStream().GetStdReader();
					if (!reader.ReadToFollowing("reviewdate", "http://obnevio.com/namespaces/cr/"))
					{
						throw new MalformedDataException();
					}
					// Dates without an offset are read as local time. The value is returned as the
					// server wrote it.
					return DateTime.Parse(reader.ReadString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
				}
			}
		}

		public DateTime CalculateDispositionEligibilityDate(DateTime cutoffDate) 
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			using (var req = Session.CreateRequest(this.GetUri()))
			{
				req.Method = "XLFCALCDISPELIG";
				req.ContentType = "application/xml; charset=\"utf-8\"";
				if (!string.IsNullOrEmpty(LockToken)) req.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(LockToken));
				XmlWriter writer = XmlWriter.Create(req.GetRequestStream());
				writer.WriteStartElement("LF", "cutoffdate", "http://obnevio.com/namespaces/cr/");
				writer.WriteValue(cutoffDate.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture));
				writer.WriteEndElement();
				writer.Close();
				using (var rsp = Session.SendRequest(req))
				{
					if ((int)rsp.StatusCode != 200) throw ProtocolUtil.DecodeError(rsp);
					XmlReader reader = rsp.GetResponseStream().GetStdReader();
					if (!reader.ReadToFollowing("finalelig", "http://obnevio.com/namespaces/cr/"))
					{
						throw new MalformedDataException();
					}
					return DateTime.Parse(reader.ReadString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
				}
			}
		}


		public DateTime CalculateDispositionEligibilityDate(IEnumerable<KeyValuePair<int, DateTime>> eventDates)
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			if (eventDates == null) throw new ArgumentNullException("eventDates");
			using (var req = Session.CreateRequest(this.GetUri()))
			{
				req.Method = "XLFCALCDISPELIG";
				req.ContentType = "application/xml; charset=\"utf-8\"";
				if (!string.IsNullOrEmpty(LockToken)) req.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(LockToken));
				XmlWriter writer = XmlWriter.Create(req.GetRequestStream());
				writer.WriteStartElement("LF", "eventtypes", "http://obnevio.com/namespaces/cr/");
				// Elements are written as the sequence is enumerated, so an empty sequence is only
				// detected afterwards. The request is then never sent.
				int count = 0;
				foreach (var kvp in eventDates)
				{
					writer.WriteStartElement("LF", "eventtype", "http://obnevio.com/namespaces/cr/");
					writer.WriteAttributeString("eventtypeid", kvp.Key.ToString(CultureInfo.InvariantCulture));
					writer.WriteAttributeString("eventdate", kvp.Value.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture));
					writer.WriteEndElement();
					count++;
				}
				if (count == 0) throw new ArgumentException("The eventDates collection cannot be empty.", "eventDates");
				writer.WriteEndElement();
				writer.Close();
				using (var rsp = Session.SendRequest(req))
				{
					if ((int)rsp.StatusCode != 200) throw ProtocolUtil.DecodeError(rsp);
					XmlReader reader = rsp.GetResponseStream().GetStdReader();
					if (!reader.ReadToFollowing("finalelig", "http://obnevio.com/namespaces/cr/"))
					{
						throw new MalformedDataException();
					}
					return DateTime.Parse(reader.ReadString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
				}
			}
		}

		public RepositoryAccess.Records.TransferDate[] CalculateTransferDates(DateTime cutoffDate)
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			using (var req = Session.CreateRequest(this.GetUri()))
			{
				req.Method = "XLFCALCXFERDATES";
				req.ContentType = "application/xml; charset=\"utf-8\"";
				if (!string.IsNullOrEmpty(LockToken)) req.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(LockToken));
				XmlWriter writer = XmlWriter.Create(req.GetRequestStream());
				writer.WriteStartElement("LF", "cutoffdate", "http://obnevio.com/namespaces/cr/");
				writer.WriteValue(cutoffDate.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture));
				writer.WriteEndElement();
				writer.Close();
				using (var rsp = Session.SendRequest(req))
				{
					if ((int)rsp.StatusCode != 200) throw ProtocolUtil.DecodeError(rsp);
					XmlReader reader = rsp.GetResponseStream().GetStdReader();
					if (!reader.ReadToFollowing("transfers", "http://obnevio.com/namespaces/cr/"))
					{
						throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
					}
					string countAttr = reader.GetAttribute("transfer-count");
					if (string.IsNullOrEmpty(countAttr))
					{
						throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
					}
					// The array is sized from transfer-count. If there are fewer transfer elements
					// than that, the remaining slots stay null.
					RepositoryAccess.Records.TransferDate[] tds = new RepositoryAccess.Records.TransferDate[XmlConvert.ToInt32(countAttr)];
					int counter = 0;
					while (reader.ReadToFollowing("transfer", "http://obnevio.com/namespaces/cr/"))
					{
						tds[counter] = new RepositoryAccess.Records.TransferDate()
						{
							TransferId = XmlConvert.ToInt32(reader.GetAttribute("id")),
							TransferNumber = XmlConvert.ToInt32(reader.GetAttribute("transfernum")),
							Date = DateTime.Parse(reader.GetAttribute("transferdate"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal)
						};
						counter++;
					}
					return tds;
				}
			}
		}

		public RepositoryAccess.Records.TransferDate[] CalculateTransferDates(IEnumerable<KeyValuePair<int, DateTime>> eventDates)
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			if (eventDates == null) throw new ArgumentNullException("eventDates");
			using (var req = Session.CreateRequest(this.GetUri()))
			{
				req.Method = "XLFCALCXFERDATES";
				req.ContentType = "application/xml; charset=\"utf-8\"";
				if (!string.IsNullOrEmpty(LockToken)) req.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(LockToken));
				XmlWriter writer = XmlWriter.Create(req.GetRequestStream());
				writer.WriteStartElement("LF", "eventtypes", "http://obnevio.com/namespaces/cr/");
				int count = 0;
				foreach (var kvp in eventDates)
				{
					writer.WriteStartElement("LF", "eventtype", "http://obnevio.com/namespaces/cr/");
					writer.WriteAttributeString("eventtypeid", kvp.Key.ToString(CultureInfo.InvariantCulture));
					writer.WriteAttributeString("eventdate", kvp.Value.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture));
					writer.WriteEndElement();
					count++;
				}
				if (count == 0) throw new ArgumentException("The eventDates collection cannot be empty.", "eventDates");
				writer.WriteEndElement();
				writer.Close();
				using (var rsp = Session.SendRequest(req))
				{
					if ((int)rsp.StatusCode != 200) throw ProtocolUtil.DecodeError(rsp);
					XmlReader reader = rsp.GetResponseStream().GetStdReader();
					if (!reader.ReadToFollowing("transfers", "http://obnevio.com/namespaces/cr/"))
					{
						throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
					}
					string countAttr = reader.GetAttribute("transfer-count");
					if (string.IsNullOrEmpty(countAttr))
					{
						throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
					}
					RepositoryAccess.Records.TransferDate[] tds = new RepositoryAccess.Records.TransferDate[XmlConvert.ToInt32(countAttr)];
					int counter = 0;
					while (reader.ReadToFollowing("transfer", "http://obnevio.com/namespaces/cr/"))
					{
						tds[counter] = new RepositoryAccess.Records.TransferDate()
						{
							TransferId = XmlConvert.ToInt32(reader.GetAttribute("id")),
							TransferNumber = XmlConvert.ToInt32(reader.GetAttribute("transfernum")),
							Date = DateTime.Parse(reader.GetAttribute("transferdate"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal)
						};
						counter++;
					}
					return tds;
				}
			}
		}

		public DateTime CalculateTransferEligibility(int transferId)
		{
			if (IsNew) throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected) throw new NoConnectionException();
			if (transferId < 1) throw new ArgumentOutOfRangeException("transferId");
			// This call addresses a fixed server URL with the entry and transfer ids as query
			// values, not the entry's own URI. It expects 204 with the date in a header.
			HttpUrl url = new HttpUrl("/+LF/xferelig");
			url.InsertQuery("entryID", Id);
			url.InsertQuery("xferID", transferId);
			using (var req = Session.CreateRequest(url))
			{
				req.Method = "GET";
				using (var rsp = Session.SendRequest(req))
				{
					if ((int)rsp.StatusCode != 204) throw ProtocolUtil.DecodeError(rsp);
					string header = rsp.GetResponseHeader("X-LF-EligibilityDate");
					if (string.IsNullOrEmpty(header))
					{
						throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
					}
					// The header is read as year-month-day. For example, "2024-03-15" becomes 15
					// March 2024 at midnight, with an unspecified DateTimeKind.
					string[] tokens = header.Split(new[] { '-' });
					if (tokens.Length != 3)
					{
						throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
					}
					return new DateTime(
						int.Parse(tokens[0], CultureInfo.InvariantCulture),
						int.Parse(tokens[1], CultureInfo.InvariantCulture),
						int.Parse(tokens[2], CultureInfo.InvariantCulture)
					);
				}
			}
		}
		#region IDisposable Members

		/// <summary>
		/// The explicit interface implementation forwards to the public Dispose, so both paths
		/// release the lock the same way.
		/// </summary>
		void IDisposable.Dispose()
		{
			this.Dispose();
		}

		#endregion
	}
}

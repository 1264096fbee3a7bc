/*
 * Provides the common base for annotations on a document page: it holds the shared fields, records
 * pending edits, and saves or deletes them on the server through the Annotation helper. Every
 * property setter calls SetModified, which rejects edits once Version is nonzero. Save then
 * deletes, creates or updates the annotation and clears the pending state. The page is identified
 * by either a page ID or a 1-based page number, and RefreshPage looks up whichever one is missing
 * from a PageInfo. FromAttribute and CopyFrom load state from the server, while ToXml writes it
 * out through the WriteAttributes and WriteElements hooks that subclasses extend.
 */
using System;
using System.Xml;
using System.Security.Principal;
using System.Globalization;

namespace Obnevio.RepositoryAccess
{
	[Serializable]
	public abstract class AnnotationBase : ObnevioObject
	{
		private bool isProtected_;
		private bool isPrivate_;
		private string customData_;
		private string lockToken;
		/// <summary>
		/// Not serialized, so a deserialized copy starts out with no pending modification.
		/// </summary>
		[NonSerialized]
		internal bool isModified;
		[NonSerialized]
		AnnotationAccessControlType accessType;
		[NonSerialized]
		PageInfo pg;
		private string comment_ = ""; // can't be null
		private long pageId_;
		private int pagenumber_;  /* 1-based, -1 means last one */
		private int zOrder_;

		protected AnnotationBase()
		{
		}

		protected AnnotationBase(int entryid, int pagenum, Session session)
			: base(session)
		{
			EntryId = entryid;
			pagenumber_ = pagenum;
		}

		protected AnnotationBase(int entryid, long pageid, Session session)
			: base(session)
		{
			EntryId = entryid;
			PageId = pageid;
		}

		/// <summary>
		/// Each setter in this class funnels through here, so any edit on an object with a nonzero
		/// Version throws InvalidOperationException instead of being recorded.
		/// </summary>
		protected internal void SetModified()
		{
			if (IsReadOnly)
				throw new InvalidOperationException("ReadOnly Objects don't support this operation.");
			isModified = true;
			SetPending();
		}


		/// <summary>
		/// Returns true if this annotation object is new.
		/// </summary>
		public override bool IsNew
		{
			// A zero ItemId means the server has not assigned an identity yet; Delete rejects such
			// objects and ToXml writes a tempid for them instead of an id.
			get { return ItemId == 0; }
		}


		/// <summary>
		/// Indicates whether the pending changes in this object have been modified.
		/// </summary>
		public override bool IsModified
		{
			get { return isModified; }
		}


		public int EntryId { get; internal set; }


		public int Version { get; internal set; }


		/// <summary>
		/// Any nonzero Version makes the object read-only, so SetModified, Save and
		/// MoveAnnotationTo all refuse to act on it.
		/// </summary>
		public bool IsReadOnly { get { return !(Version == 0); } }


		public AnnotationType AnnotationType { get; protected internal set; }


		public long PageId
		{
			get
			{
				// Looks up the ID only when a page number is known but the ID is not. For example,
				// an object built with pagenum 3 resolves the ID on first read. If there is no
				// authenticated session, RefreshPage does nothing and 0 is returned.
				if (pageId_ == 0 && pagenumber_ != 0)
					RefreshPage(true);
				return pageId_;
			}
			internal set
			{
				/* since isModified is only valid for non-new Annotations,
				 * which is read-only, no need to check setability here */
				pageId_ = value;
			}
		}

		public int PageNumber
		{
			get
			{
				if (pagenumber_ == 0) // don't wipe out PageNumber if retrieved by DocumentAccessor.
					RefreshPage(true);
				return pagenumber_;
			}
			internal set
			{
				/* since isModified is only valid for non-new Annotations,
				 * which is read-only, no need to check setability here */
				pagenumber_ = value;
			}
		}


		public int ItemId { get; protected internal set; }


		public SecurityIdentifier Creator { get; private set; }


		public System.DateTime Created
		{
			get
			{
				// DateTime.MinValue marks an unset timestamp; it is returned as is rather than
				// converted to session-local time.
				if (CreatedUtc == DateTime.MinValue)
					return CreatedUtc;
				else
					return this.Session.GetSessionLocale().ToLocalTime(CreatedUtc);
			}
		}


		public System.DateTime CreatedUtc { get; private set; }


		public System.DateTime LastModified
		{
			get
			{
				if (LastModifiedUtc == DateTime.MinValue)
					return LastModifiedUtc;
				else
					return this.Session.GetSessionLocale().ToLocalTime(LastModifiedUtc);
			}
		}


		public System.DateTime LastModifiedUtc { get; private set; }


		public bool IsProtected
		{
			get { return isProtected_; }
			set
			{
				if (value != isProtected_)
				{
					isProtected_ = value;
					SetModified();
				}
			}
		}


		public bool IsPrivate
		{
			get { return isPrivate_; }
			set
			{
				if (value != isPrivate_)
				{
					isPrivate_ = value;
					SetModified();
				}
			}
		}


		public string Comment
		{
			get { return comment_; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");

				if (value != comment_)
				{
					comment_ = value;
					SetModified();
				}
			}
		}


		public string CustomData
		{
			get { return customData_; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");

				if (value != customData_)
				{
					customData_ = value;
					SetModified();
				}
			}
		}


		public int ZOrder
		{
			get { return zOrder_; }
			set
			{
				if (value != zOrder_)
				{
					zOrder_ = value;
					SetModified();
				}
			}
		}


		public AnnotationAccessControlType AccessType
		{
			get { return accessType; }
			set
			{
				if (accessType != value)
				{
					accessType = value;
					SetModified();
				}
			}
		}


		/// <summary>
		/// Only flags the annotation; the server delete happens in the next Save.
		/// </summary>
		public void Delete()
		{
			if (IsNew)
				throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			else
				WillDelete = true;
		}


		public override void Save()
		{
			if (!IsConnected)
				throw new NoConnectionException();

			if (IsReadOnly)
				throw new InvalidOperationException("ReadOnly Objects don't support this operation.");

			// After the server delete, ItemId is reset to 0 so that the object reports IsNew
			// again.
			if (WillDelete)
			{
				HttpUrl uri = GetUri();
				uri.InsertQuery("ann", ItemId);
				uri.InsertQuery("l", 0); /* don't care about links */
				uri.InsertQuery("pgid", PageId);
				Annotation.DeleteFromServer(uri, LockToken, Session);

				ItemId = 0;
			}
			else if (IsNew || IsModified)
			{
				Annotation.SaveToServer(GetUri(), PageId, this, LockToken, IsNew, Session);
			}
			// Pending state is cleared on every path that gets this far, including when there was
			// nothing to send.
			ClearPending();
			isModified = false;
		}


		/// <summary>
		/// Moves this annotation to a different page of a different entry. 
		/// This method can be used to change the entry or the page number
		/// of this annotation.
		/// </summary>
		/// <param name="targetPage">
		/// the page this annotation should be moved to.
		/// The session used for the target page must allow save because
		/// this method requires edit access to the target page.
		/// </param>
		public void MoveAnnotationTo(PageInfo targetPage)
		{
			if (this.Session == null || !this.Session.IsAuthenticated)
				throw new NoConnectionException();

			if (IsReadOnly)
				throw new InvalidOperationException("ReadOnly Objects don't support this operation.");

			if (ItemId < 1)
				throw new InvalidOperationException("ItemId is invalid.");

			if (targetPage == null)
				throw new ArgumentNullException("targetPage");

			if (targetPage.IsNew)
				throw new ArgumentException("The target page has not been saved.", "targetPage");

			// The target entry's lock token, if this session holds one, is sent alongside the
			// source lock token; otherwise null is sent.
			EntryLock targetLock = this.Session.GetLockForId(targetPage.EntryId);
			HttpUrl uri = GetUri();
			uri.InsertQuery("ann", ItemId);
			uri.InsertQuery("l", 0); /* don't care about links */
			uri.InsertQuery("pgid", PageId);

			// The server returns the item ID the annotation has after the move, which replaces the
			// old one.
			ItemId = Annotation.MoveAnnotation(uri, targetPage, EntryId, this.LockToken,
				(targetLock == null) ? null : targetLock.LockToken, Session);

			PageId = targetPage.PageId;
			EntryId = targetPage.EntryId;
			// Clearing the cached page, page number and lock token makes PageNumber and LockToken
			// resolve again against the new entry the next time they are read.
			pg = null;
			pagenumber_ = 0;
			lockToken = null;
		}

		internal HttpUrl GetUri()
		{
			return Entry.GetUri(EntryId, Version);
		}


		internal void ToXml(XmlWriter writer, int tmpId, LFVersion lfVer)
		{
			// A new annotation has no ItemId, so the caller-supplied tmpId identifies it within
			// the request.
			writer.WriteStartElement("LF", "ann", XmlUtil.LfNamespace);
			if (IsNew)
				writer.WriteAttributeString("tempid", tmpId.ToString(CultureInfo.InvariantCulture));
			else
				writer.WriteAttributeString("id", ItemId.ToString(CultureInfo.InvariantCulture));
			WriteAttributes(writer, lfVer);
			WriteElements(writer, lfVer);
			writer.WriteEndElement();
		}


		internal virtual void FromXml(XmlReader reader)
		{ }


		internal void FromAttribute(XmlReader reader)
		{
			if (reader.NodeType != XmlNodeType.Attribute)
				return;
			if (reader.LocalName == "id")
				ItemId = XmlConvert.ToInt32(reader.Value);
			else if (reader.LocalName == "pagenum")
				PageNumber = XmlConvert.ToInt32(reader.Value) + 1; /* protocol uses 0-base, we use 1-base */
			else if (reader.LocalName == "created")
				this.CreatedUtc = DateTime.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
			else if (reader.LocalName == "sid")
				Creator = new SecurityIdentifier(reader.Value);
			else if (reader.LocalName == "private")
				isPrivate_ = (reader.Value != "0");
			else if (reader.LocalName == "protect")
				isProtected_ = (reader.Value != "0");
			else if (reader.LocalName == "lastmodified")
				this.LastModifiedUtc = DateTime.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
			else if (reader.LocalName == "comment")
				comment_ = reader.Value;
			else if (reader.LocalName == "customdata")
				this.customData_ = reader.Value;
			else if (reader.LocalName == "zorder")
				zOrder_ = XmlConvert.ToInt32(reader.Value);
			else if (reader.LocalName == "accesstype")
				accessType = (AnnotationAccessControlType)XmlConvert.ToInt32(reader.Value);
		}


		internal virtual void WriteAttributes(XmlWriter writer, LFVersion lfVer)
		{
			writer.WriteAttributeString("accesstype", ((int)AccessType).ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("anntype", ((int)this.AnnotationType).ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("protect", IsProtected ? "T" : "F");  // T or F
			writer.WriteAttributeString("private", IsPrivate ? "T" : "F");  // T or F
			// Servers older than LF_83 have no zorder attribute. A zero z-order is simply omitted
			// for them, but a nonzero one throws so the value is not silently dropped.
			if (lfVer < LFVersion.LF_83)
			{
				if (zOrder_ != 0)
					throw new UnsupportedFeatureException(LFVersion.LF_83, "zorder");
			}
			else
				writer.WriteAttributeString("zorder", zOrder_.ToString(CultureInfo.InvariantCulture));
		}


		internal virtual void WriteElements(XmlWriter writer, LFVersion lfVer)
		{
			writer.WriteElementString("comment", XmlUtil.LfNamespace, Comment);
			writer.WriteElementString("customdata", XmlUtil.LfNamespace, customData_);
		}


		/// <summary>
		/// Does nothing without an authenticated session, or when neither an entry ID nor any page
		/// identity is known. A cached pg is reused only if it carries both a page number and a
		/// page ID; with keepChanges false it is reloaded. Otherwise the lookup uses pageId_ when
		/// the page number is unknown, and the page number when it is known. Both values are then
		/// copied back from pg.
		/// </summary>
		void RefreshPage(bool keepChanges)
		{
			if (this.Session == null || !this.Session.IsAuthenticated)
				return;
			if (EntryId == 0 || (pageId_ == 0 && pagenumber_ == 0))
				return;
			if (pg == null || pg.PageNumber == 0 || pg.PageId == 0)
			{
				if (pagenumber_ == 0)
					pg = Document.GetPageInfo(EntryId, pageId_, Session);
				else
					pg = Document.GetPageInfo(EntryId, pagenumber_, Session);
			}
			else if (!keepChanges)
				pg.Refresh(false);
			pageId_ = pg.PageId;
			pagenumber_ = pg.PageNumber;
		}

		protected string LockToken
		{
			get
			{
				// Tries the session's entry lock first, then GetPLockTokenForId. If neither gives
				// a token, an empty string is cached so the lookup is not repeated until Refresh
				// clears it.
				if (lockToken == null)
				{
					EntryLock info = Session.GetLockForId(EntryId);
					if (info != null)
						lockToken = info.LockToken;
					else
						lockToken = this.Session.GetPLockTokenForId(EntryId);
					if (lockToken == null)
						lockToken = "";
				}
				return lockToken;
			}
		}

		public override void Refresh(bool keepChanges)
		{
			/* We don't do fancy diff merging, so we don't have to worry
			 * about keepChanges */
			pg = null;
			// The page number is dropped only when a page ID is known, so PageNumber can look it
			// up again by ID. When the page number is the only identity, it is kept.
			if (pageId_ != 0)
			{
				/* This is a best-effort.  It's not required to be
				 * accurate, because page manipulation will require
				 * a separate call.
				 */
				pagenumber_ = 0;
			}

			lockToken = null;
		}


		protected internal virtual void CopyFrom(AnnotationBase src)
		{
			// The page number and timestamps are always taken from src. The editable fields are
			// copied only when there are no unsaved local edits, so reloading never overwrites
			// pending changes.
			PageNumber = src.pagenumber_;
			this.CreatedUtc = src.CreatedUtc;
			Creator = src.Creator;
			this.LastModifiedUtc = src.LastModifiedUtc;
			if (!IsModified)
			{
				isPrivate_ = src.isPrivate_;
				isProtected_ = src.isProtected_;
				comment_ = src.comment_;
				customData_ = src.customData_;
				zOrder_ = src.zOrder_;
				accessType = src.accessType;
			}
		}
	}
}

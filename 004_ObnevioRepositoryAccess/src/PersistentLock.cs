using System;
using System.Security.Principal;
using System.Xml;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents a persistent lock.
    /// </summary>
    [Serializable]
    public sealed class PersistentLock
        : ObnevioObject
    {
        /// <summary>
        /// Not serialized: SecurityIdentifier is not serializable, so after deserialization Owner
        /// is null until Refresh or FromXml sets it again.
        /// </summary>
        [NonSerialized]
        private SecurityIdentifier owner;

        private string comment;

        [Flags]
        enum PersistentLockProperties
        {
            Comment = 0x1
        }

        /// <summary>
        /// Bit set of locally changed, unsaved properties. Zero means nothing is pending, which is
        /// what IsModified reports.
        /// </summary>
        private PersistentLockProperties setProps = 0x0;
        private DateTime creationTimestamp_;

        /// <summary>
        /// The Obnevio user that owns the persistent lock.
        /// </summary>
        public IdentityReference Owner
        {
            get { return owner; }
        }

        /// <summary>
        /// Gets the ID of a document entry.
        /// </summary>
        /// <remarks>
        /// If the document has not been indexed, this value will be zero.
        /// </remarks>
        public int EntryId { get; private set; }

        /// <summary>
        /// Plain text describing the type of entry, exactly as it appeared when you added or imported the document into Obnevio. 
        /// Usually this is the MIME type for the document.
        /// </summary>
        public string EntryMimeType { get; private set; }

        /// <summary>
        /// The extension of the document. 
        /// </summary>
        /// <remarks>
        /// This value is never null, so if the document does not have an extension this property will simply be empty.
        /// </remarks>
        public string EntryExtension { get; private set; }

        /// <summary>
        /// Time when the lock was created.
        /// </summary>
        /// <remarks>
        /// This property will be <see cref="DateTime.MinValue"/> if the value is not known. 
        /// For example, retrieving lcoks will not retrieve creation times, you must use <see cref="PersistentLock.Refresh"/> to get creation time from the server.
        /// </remarks>
        /// <seealso cref="CreationTimestamp"/>
        public DateTime CreationTimestampUtc
        {
            get { return creationTimestamp_; }
        }

        /// <summary>
        /// Time when the entry lock was created.
        /// </summary>
        /// <seealso cref="CreationTimestampUtc"/>
        public DateTime CreationTimestamp
        {
            get
            {
                // MinValue means the time is unknown and is returned as is, so callers can test
                // for it without it being shifted by the session's time zone.
                if (creationTimestamp_ == DateTime.MinValue)
                    return creationTimestamp_;
                else
                    return Session.GetSessionLocale().ToLocalTime(creationTimestamp_);
            }
        }

        /// <summary>
        /// Comment specified when the persistent lock was created
        /// </summary>
        public string Comment
        {
            get { return comment; }
            set
            {
                // Null is rejected so the comment field only becomes null through the constructors
                // or server data, never through this setter.
                if (value == null)
                    throw new ArgumentNullException("value");

                // Assigning the current value does not mark the lock modified, so Save sends no
                // request for it.
                if (value != comment)
                {
                    NoteModification(PersistentLockProperties.Comment);
                    comment = value;
                }
            }
        }

        /// <summary>
        /// Gets whether any properties have been changed but not persisted to the server.
        /// </summary>
        public override bool IsModified
        {
            get
            {
                return setProps != 0;
            }
        }

        /// <summary>
        /// Gets whether the persistent lock is new and has not yet been created the server.
        /// </summary>
        public override bool IsNew
        {
            get
            {
                // Zero is the value for a document that has not been indexed, so a lock built
                // without an entry ID counts as new and cannot be refreshed, saved or deleted.
                return EntryId == 0;
            }
        }

        /// <summary>
        /// Returns whether the PersistentLock is still locked by this client.
        /// </summary>
        public bool IsActive
        {
            get
            {
                /*
                 * This could never return true under these circumstances:
                 *   1) lck is a lock that was previously retrieved via a listing operation
                 *   2) lck is a lock that was previously saved
                 *   3) lck was read externally and deserialized
                 * That is okay because this PersistentLock was successfully obtained by this
                 * client and shares its session context appropriately.
                 *
                 * Note that an active lock is not necessarily connected.
                 */
                return !string.IsNullOrEmpty(LockToken);
            }
        }

        /// <summary>
        /// Gets access to the document associated with this persistent lock.
        /// </summary>
        /// <remarks>
        /// If a document could not be found in the repository for this persistent lock's ID, 
        /// this method will throw a <see cref="NoSuchEntryException"/>.
        /// </remarks>
        /// <returns>Document represented by the persistent lock.</returns>
        public DocumentInfo GetDocumentInfo()
        {
            return Document.GetDocumentInfo(EntryId, Session);
        }

        /// <summary>
        /// Gets access to the document associated with this persistent lock with information specified by <paramref name="listingSettings"/>.
        /// </summary>
        /// <param name="listingSettings">Optional <see cref="EntryListingSettings"/> that specifies 
        /// the metadata to fill when using the returned document listing. <see langword="Null"/> to get only basic info.</param>
        /// <exception cref="NoSuchEntryException">If a document could not be found in the repository for this persistent lock's entry ID.</exception>
        /// <returns>Access to the document within the service.</returns> 
        public SingleEntryListing GetEntryListing(EntryListingSettings listingSettings)
        {
            // Checked here so a missing connection fails before the listing object is built.
            if (!IsConnected)
                throw new NoConnectionException();

            return new SingleEntryListing(EntryId, listingSettings, Session);
        }

        /// <summary>
        /// Releases the persistent lock on the server.
        /// </summary>
        /// <remarks>
        /// A persistent lock can only be deleted if it was explicitly obtained by this client, or it was obtained
        /// in some other way and then made active be being deserialized.
        /// </remarks>
        public void Delete()
        {
            // Delete only marks the lock. The unlock request goes out on the next Save.
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
            if (!IsActive)
                throw new InvalidOperationException(ObnevioResource.LookupObnevioErrorMessage(ObnevioResource.ERR_NO_LOCK));

            WillDelete = true;
        }

        /// <summary>
        /// Updates the persistent lock from the server.
        /// </summary>
        /// <param name="keepChanges">
        /// Whether you want to keep any changes that have been made locally. If <see langword="false"/>,
        /// any local changes will be lost.
        /// </param>
        /// <remarks>
        /// If this item is new (it has never been saved to the server), this method will throw a
        /// <see cref="InvalidOperationException"/>.
        /// </remarks>
        public override void Refresh(bool keepChanges)
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (!IsConnected)
                throw new NoConnectionException();

            // The server copy is fetched before any local state is reset, so if the request fails
            // the object is left as it was.
            PersistentLock serverData = Document.GetPLockFromServer(GetUri(), Session);

            // Discarding changes clears the delete mark and every modified bit before the merge,
            // so the server comment then overwrites the local one.
            if (!keepChanges)
            {
                WillDelete = false;
                setProps = 0;
            }

            /* Note that we can't use IsModified for this check because if WillDelete is true the
             * object might no longer be modified */
            if (!IsPropertyModified(PersistentLockProperties.Comment))
            {
                comment = serverData.comment;
            }

            LockToken = serverData.LockToken;
            owner = serverData.owner;
            creationTimestamp_ = serverData.creationTimestamp_;
            EntryExtension = serverData.EntryExtension;
            EntryMimeType = serverData.EntryMimeType;

            // Pending is cleared only when no delete and no edit is still waiting. Otherwise the
            // object stays pending for Save.
            if (!WillDelete && setProps == 0)
                ClearPending();
        }

        /// <summary>
        /// Update the server from the object's values if there are any pending property modifications.
        /// </summary>
        /// <remarks>The scope of changes attempted is limited to changes to the comment.</remarks>
        public override void Save()
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
            if (!IsActive)
                throw new InvalidOperationException(ObnevioResource.LookupObnevioErrorMessage(ObnevioResource.ERR_NO_LOCK));
            if (!IsConnected)
                throw new NoConnectionException();

            // A pending delete wins over a comment edit. The lock is released, and the edited
            // comment is dropped when setProps is reset below.
            if (WillDelete)
            {
                Entry.Unlock(EntryId, LockToken, Session);
                // A null token makes IsActive false, so a second Save or Delete on this object
                // throws.
                LockToken = null;
            }
            else if (IsModified)
            {
                using (var req = Session.CreateRequest(Entry.GetUri(EntryId)))
                {
                    req.Method = "LOCK";
                    req.ContentType = "application/xml; charset=\"utf-8\"";
                    // The update is guarded by the current lock token, so it only succeeds while
                    // this client still holds the lock.
                    req.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(LockToken));
                    var aw = XmlWriter.Create(req.GetRequestStream());
                    aw.WriteElementString("LF", "comment", "http://obnevio.com/namespaces/cr/", Comment);
                    // The writer is closed before the response is requested so the whole body is
                    // flushed into the request stream.
                    aw.Close();

                    using (var resp = Session.SendRequest(req))
                    {
                        // Only status 200 counts as success. Any other status, including other 2xx
                        // codes, is turned into an error.
                        if ((int)resp.StatusCode != 200)
                            throw ProtocolUtil.DecodeError(resp);
                    }
                }
            }

            // Reset after both branches, so after a successful Save nothing counts as modified.
            setProps = 0;
            ClearPending();
        }

        /// <summary>
        /// The lock token for this lock. This value can be saved for long term persistence of the lock.
        /// </summary>
        /// <remarks>
        /// This value will be <see langword="null"/> if the lock has been released.
        /// </remarks>
        public string LockToken { get; internal set; }

        internal PersistentLock(Session session) : base(session) { }

        internal PersistentLock(DocumentInfo info, string comment, Session session)
            : base(session)
        {
            EntryId = info.Id;
            EntryExtension = info.Extension;
            EntryMimeType = info.MimeType;
            this.comment = comment;
            // A lock being created is owned by the current session user. Other constructors take
            // the owner from the server.
            this.owner = session.UserIdentity;
        }

        internal PersistentLock(EntryLockListingRow lockData, Session session)
            : base(session)
        {
            LockToken = lockData.LockToken;
            owner = lockData.Sid;
            EntryId = lockData.EntryId;
            EntryExtension = lockData.Extension;
            EntryMimeType = lockData.MimeType;
            comment = lockData.Comment;
            creationTimestamp_ = lockData.CreationTime;
        }

        internal PersistentLock(int entryId, Session session)
            : base(session)
        {
            EntryId = entryId;
        }

        internal void Lock(string etag)
        {
            using (var req = Session.CreateRequest(Entry.GetUri(EntryId)))
            {
                req.Method = "LOCK";
                req.ContentType = "application/xml; charset=\"utf-8\"";
                // Depth 0 with an infinite timeout asks for a lock on this entry alone that does
                // not expire by itself.
                req.Headers.Add("Depth", "0");
                req.Headers.Add("Timeout", "Infinite");
                // When an etag is given it is sent as a precondition, so the lock is refused if
                // the document changed since that etag was read.
                if (!string.IsNullOrEmpty(etag))
                    req.Headers.Add("If-Unmodified-Since", etag);

                EntryLock.WriteLockBody(req.GetRequestStream(), LockType.Exclusive, Comment, etag, Session);

                using (var resp = Session.SendRequest(req))
                {
                    if ((int)resp.StatusCode != 200)
                        throw ProtocolUtil.DecodeError(resp);

                    // An empty body or a missing Lock-Token header is treated as malformed even
                    // when the status is 200.
                    if (resp.ContentLength == 0)
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

                    if (!resp.Headers.ContainsKey("Lock-Token"))
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

                    string locktoken = resp.Headers["Lock-Token"];
                    Int32 index = locktoken.LastIndexOf(':');
                    // The header must be wrapped in angle brackets and contain a colon. The token
                    // is the part after the last colon, without the closing bracket.
                    if (index == -1 || !locktoken.StartsWith("<") || !locktoken.EndsWith(">"))
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

                    // For example "<opaquelocktoken:abc>" has its last colon at index 16, so
                    // Substring(17, 21 - 16 - 2 = 3) gives "abc".
                    LockToken = locktoken.Substring(index + 1, locktoken.Length - index - 2);

                    // Parse server date
                    string date = resp.Headers["Date"];
                    // The server's Date header is used as the creation time and is normalized to
                    // UTC. Without it the time stays unknown (MinValue).
                    if (!string.IsNullOrEmpty(date))
                        creationTimestamp_ = DateTime.Parse(date, 
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AdjustToUniversal);
                    else
                        creationTimestamp_ = DateTime.MinValue;
                }
            }
        }

        private bool IsPropertyModified(PersistentLockProperties property)
        {
            // True only when every bit of the given flag is set.
            return ((setProps & property) == property);
        }
        private void NoteModification(PersistentLockProperties property)
        {
            setProps |= property;
            // Adjust pending state whenever any properties changed
            SetPending();
        }

        internal void FromXml(XmlReader reader)
        {
            // An element with no attributes leaves every field unchanged.
            if (!reader.MoveToFirstAttribute())
                return;
            do
            {
                // Unknown attributes are ignored. A malformed sid, tocid or created value throws,
                // and fields already set stay set.
                if (reader.LocalName == "locktoken")
                    LockToken = reader.Value;
                else if (reader.LocalName == "sid")
                    owner = new SecurityIdentifier(reader.Value);
                else if (reader.LocalName == "tocid")
                    EntryId = XmlConvert.ToInt32(reader.Value);
                else if (reader.LocalName == "mime")
                    EntryMimeType = reader.Value;
                else if (reader.LocalName == "extension")
                    EntryExtension = reader.Value;
                else if (reader.LocalName == "comment")
                    comment = reader.Value;
                else if (reader.LocalName == "created")
                {
                    creationTimestamp_ = DateTime.Parse(reader.Value,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal);
                }
            }
            while (reader.MoveToNextAttribute());
        }

        private HttpUrl GetUri()
        {
            // Path of the server's persistent-lock record for this entry. The entry ID is appended
            // as the last path component.
            var uri = new HttpUrl("/+LF/plock");
            uri.AddPathComponent(EntryId);
            return uri;
        }
    }
}

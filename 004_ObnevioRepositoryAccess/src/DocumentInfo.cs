using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.IO;
using System.Text.RegularExpressions;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Records;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Contains information about a Document.
    /// </summary>
    [System.Serializable]
    public sealed class DocumentInfo : EntryInfo, IDocumentContents
    {

        #region "Internal Implemenation"

        /// <summary>
        /// Matches a name ending in a dot and one to four letters or digits, with at least one
        /// character before the dot. "report.pdf" and "archive.tar.gz" match, so GetLocalName keeps
        /// them as they are. "notes" and "draft.backup" do not match, because "backup" has six
        /// characters after the dot. ".cfg" does not match either, since nothing comes before its
        /// dot.
        /// </summary>
        static readonly Regex reDocWithExt =
            new Regex(@".\.[A-Za-z0-9]{1,4}$",
                RegexOptions.Singleline
                | RegexOptions.Compiled);

        internal PersistentLock persistLock;
        #endregion

        #region "Constructors"

        /// <summary>
        /// Creates an instance of a <see cref="DocumentInfo"/> object that represents a blank
        /// document object. This is known as a 'new' object. The document can be populated
        /// with meta-data. To create this document in the repository, call the
        /// <see cref="DocumentInfo.Create(FolderInfo,string,EntryNameOption)"/>() method.
        /// </summary>
        /// <param name="session">A valid <see cref="Session"/> object</param>
        /// <exception cref="Obnevio.RepositoryAccess.LogonFailedException">
        /// Thrown if the session argument is an invalid <see cref="Session"/> object.</exception>
        public DocumentInfo(Session session)
            : base(session)
        {
            // The entry type must be Document before the object is created or sent anywhere.
            EntryType = EntryType.Document;
        } // ctor DocumentInfo()

        /// <summary>
        /// Creates an instance of a <see cref="DocumentInfo"/> object that represents
        /// an existng document entry in the repository using the specified ID.
        /// </summary>
        /// <param name="docId">The ID of the document.</param>
        /// <param name="session">A valid <see cref="Session"/> object.</param>
        /// <exception cref="Obnevio.RepositoryAccess.LogonFailedException">
        /// Thrown if the session argument is an invalid <see cref="Session"/> object.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// Thrown if docId is not greater than 0.
        /// </exception>
        public DocumentInfo(int docId, Session session)
            : this(null, docId, session)
        { }

        /// <summary>
        /// An id of 0 marks an object known only by path. Methods that need a positive id throw for
        /// such objects.
        /// </summary>
        internal DocumentInfo(string path, Session session) : this(path,0,session) {}
        internal DocumentInfo(string path, int docId, Session session)
            : base(session)
        {
            // Path and Id are set together here. The public constructor passes a null path, so
            // only the id identifies the document.
            Path=path;
            Id=docId;
            EntryType = EntryType.Document;
        } // ctor DocumentInfo()

        #endregion "Constructors"

        #region "Properties"

        /// <summary>
        /// Gets the lock token associated with this document
        /// </summary>
        /// <value>The lock token.</value>
        public override string LockToken
        {
            get
            {
                // While the document is persistently locked and the lock object is loaded, that
                // lock's token is what page, edoc and alternate edoc requests send. Otherwise the
                // base token is used.
                if (IsPersistentlyLocked && persistLock != null)
                    return persistLock.LockToken;

                // This is also used when lockType says Persistent but persistLock is null, for
                // example after the lock type was set from the server but before Refresh loaded
                // the lock.
                return base.LockToken;
            }
        }

        /// <summary>
        /// Gets the size, in bytes, of the electronic document associated
        /// with this document.
        /// </summary>
        public long ElecDocumentSize { get { return elecSize; } }

        /// <summary>
        /// Gets or sets the file extension of this document's electronic document,
        /// not including the '.' character.
        /// </summary>
        /// <value>
        /// The document's file extension.
        /// </value>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if a null value is specified.
        /// </exception>
        /// <remarks>
        /// <para>
        /// The file extension should match the content of the electronic document.
        /// </para>
        /// <para>
        /// Modifying this property only updates the value of this object; it does
        /// not change the extension of the electronic document associated with
        /// the document. Also, this property is ignored if the object is not new
        /// and no electronic document is associated with the document. This
        /// property has no effect on other objects that may represnt the same
        /// document.  Use the <see cref="ObnevioWriteStream"/> class
        /// to change the content of the electronic document.
        /// </para>
        /// <para>
        /// Set this property to the empty string to remove the file extension.
        /// </para>
        /// </remarks>
        public string Extension
        {
            get { return elecExtension; }
            set {
                // Null is rejected, but an empty string is accepted and clears the extension.
                if (value == null)
                    throw new ArgumentNullException("value");

                // The property is only flagged as changed when the value differs, so setting the
                // same extension again does not cause it to be sent.
                if (elecExtension != value)
                {
                    elecExtension = value;
                    this.setProps |= EntryProperties.Extension;
                }
            }
        }

        /// <summary>
        /// Gets or sets the Coordinated Universal Time (UTC) of the date and
        /// time the electronic document associated with this document was last
        /// modified.
        /// </summary>
        public DateTime ElecDocumentLastModifiedUtc
        {
            get
            {
                return elecLastModified;
            }
            set
            {
                // The comparison runs against the value as passed in, before conversion, and only
                // a differing value marks the property as changed.
                if (elecLastModified != value)
                {
                    // The value is stored in UTC. A Local or Unspecified kind is converted by
                    // DateTime.ToUniversalTime.
                    elecLastModified = value.ToUniversalTime();
                    this.setProps |= EntryInfo.EntryProperties.EdocLastModified;
                }
            }
        }

        /// <summary>
        /// Gets or sets the local time of the date and
        /// time the electronic document associated with this document was last
        /// modified.  The time is based on the Session's RegionalSetting,
        /// which defaults to the server's settings.
        /// </summary>
        /// <seealso cref="Session.RegionalSetting"/>
        public DateTime ElecDocumentLastModified
        {
            get
            {
                // DateTime.MinValue is the unset marker. It is returned as is, because shifting it
                // by a negative offset would underflow or turn the marker into a real time.
                if (ElecDocumentLastModifiedUtc == DateTime.MinValue)
                {
                    return ElecDocumentLastModifiedUtc; // handle boundary conditions
                }

                return Session.GetSessionLocale().ToLocalTime(ElecDocumentLastModifiedUtc);
            }
            set
            {
                // MinValue maps to MinValue in the setter too, so unset stays unset in both
                // directions. Other values are converted using the session locale, not the
                // machine's zone.
                ElecDocumentLastModifiedUtc = value != DateTime.MinValue ? Session.GetSessionLocale().ToUniversalTime(value) : DateTime.MinValue;
            }
        }

        /// <summary>
        /// Indicates if the document contains an electronic document (a file).
        /// </summary>
        public bool IsElectronicDocument { get { return elecMime.Length != 0; } }

        /// <summary>
        /// Indicates if this document is also a record.
        /// </summary>
        /// <value>True if the document is a record; otherwise, false.</value>
        public bool IsRecord { get { return recordFolderId_ != 0; } }

        /// <summary>
        /// Gets or sets the MIME type of the associated electronic document.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if a null value.
        /// </exception>
        /// <remarks>
        /// The mimetype should match the content of the electronic document.
        /// Modifying this property only updates the value of this object; it does
        /// not change the type of the electronic document associated with
        /// the document. Also, this property is ignored if the object is not new and no
        /// electronic document is associated
        /// with the document. This property has no effect on other objects that may
        /// represent the same document.  Use the <see cref="ObnevioWriteStream"/>
        /// object to change the content of the electronic document.
        /// </remarks>
        public string MimeType
        {
            get { return elecMime; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                else
                {
                    // As with Extension, an equal value leaves the changed-property flags
                    // untouched.
                    if (value != elecMime)
                    {
                        elecMime = value;
                        this.setProps |= EntryInfo.EntryProperties.Mimetype;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the number of pages in the document. If the document
        /// represents an empty (pageless) electronic document or if there
        /// is no electronic document this property returns 0.
        /// </summary>
        /// <value>
        /// The total number of pages in the electronic document. Returns 0
        /// if no pages are found.
        /// </value>
        public int PageCount { get { return pageCount_; } }

        /// <summary>
        /// Gets a <see cref="Obnevio.RepositoryAccess.PageSet"/> that represents all the pages
        /// in this electronic document.
        /// </summary>
        /// <value>
        /// All the pages in the electronic document.
        /// </value>
        /// <seealso cref="Obnevio.RepositoryAccess.PageSet"/>
        /// <seealso cref="Obnevio.RepositoryAccess.PageRange"/>
        public PageSet AllPages
        {
            get
            {
                // For 5 pages this is the single range 1 to 5. A pageless document gets an empty
                // set, so every non-empty subset check against it fails.
                if (pageCount_ != 0)
                    return new PageSet(new PageRange(1, pageCount_));

                return new PageSet();
            }
        }

        /// <summary>
        /// Gets the persistent lock object that is associated with this document, if
        /// any.  Persistent locks are locks created by
        /// calling <see cref="LockPersistently(string)"/>.
        /// </summary>

        public PersistentLock PersistentLock { get { return persistLock; } }
        
        /// <summary>
        /// Gets a value indicating whether the document is 'persistently' locked.
        /// Persistent locks are locks created by
        /// calling <see cref="LockPersistently(string)"/>.
        /// </summary>
        public bool IsPersistentlyLocked { get { return this.lockType == LockTypeColumn.Persistent; } }

        /// <summary>
        /// Returns true, if this document has been checked out; otherwise false.
        /// </summary>
        public bool IsCheckedOut { get { return isCheckedOut; } }

        /// <summary>
        /// Gets the current version of this document.
        /// </summary>
        public int CurrentVersion { get { return currentVer; } }

        /// <summary>
        /// Gets the user name account that has the document checked out.
        /// </summary>
        public SecurityIdentifier CheckedOutBy { get { return checkedOutBy; } }

        /// <summary>
        /// Returns true, if the document is under version control; otherwise false.
        /// </summary>
        public bool IsUnderVersionControl { get { return (CurrentVersion != 0 ? true : false); } }

        #endregion

        #region "Methods"

        /// <summary>
        /// Creates a new document in the specified folder using the specified name.
        /// </summary>
        /// <param name="parent">The <see cref="FolderInfo"/> object that represents the
        /// folder that will contain the document that will be created.</param>
        /// <param name="name">The name of the document to be created.</param>
        /// <param name="options">The action to be taken if the specified name already exists within
        /// the specified folder object.</param>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">
        /// Thrown if this object has any persistent locks.</exception>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if this method is called and the object is not a 'new' object.
        /// </exception>
        /// <remarks>
        /// This does not set the <see cref="DocumentInfo.MimeType"/> and the <see cref="DocumentInfo.Extension"/>
        /// properties.
        /// <para>
        /// Once the document is created, it is locked momentarily.  To add an electronic document
        /// or rendition to the document, use the <see cref="DocumentInfo.WriteEdoc"/> method.
        /// </para></remarks>
        public override void Create(FolderInfo parent, string name, EntryNameOption options)
        {
            if (IsNew == false)
                throw new InvalidOperationException("Only new objects support this operation");

            if (this.IsConnected == false)
                throw new NoConnectionException();

            if (parent == null)
                throw new ArgumentNullException("parent");

            if (parent.IsNew)
                throw new ArgumentException("Document cannot be created under invalid folder.", "parent");

            if (Entry.IsValidEntryName(name) == false)
                throw new ArgumentException("Document name is invalid.", "name");

            // Name, volume and path are set on this object before the call below, because
            // MakeDocFolderWithLock reads them from here.
            Name = name;
            // The new document takes its volume from the parent folder in this overload.
            VolumeName = parent.VolumeName;
            Path = EntryPath.Make(parent.Path, name);

            // The options decide what happens when the name already exists in the folder.
            Entry.MakeDocFolderWithLock(this, options);
        }

        /// <summary>
        /// Creates a new document in the specified folder using the specified name.
        /// </summary>
        /// <param name="parent">The <see cref="FolderInfo"/> object that represents the
        /// folder that will contain the document that will be created.</param>
        /// <param name="name">The name of the document to be created.</param>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="options">The action to be taken if the specified name already exists within
        /// the specified folder object.</param>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">
        /// Thrown if this object has any persistent locks.</exception>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if this method is called and the object is not a 'new' object.
        /// </exception>
        /// <remarks>
        /// This does not set the <see cref="DocumentInfo.MimeType"/> and the <see cref="DocumentInfo.Extension"/>
        /// properties.
        /// <para>
        /// Once the document is created, it is locked momentarily.  To add an electronic document
        /// or rendition to the document, use the <see cref="DocumentInfo.WriteEdoc"/> method.
        /// </para>
        /// </remarks>
        public void Create(FolderInfo parent, string name, string volumeName, EntryNameOption options)
        {
            if (IsNew == false)
                throw new InvalidOperationException("Only new objects support this operation");

            if (this.IsConnected == false)
                throw new NoConnectionException();

            if (parent == null)
                throw new ArgumentNullException("parent");

            if (parent.IsNew)
                throw new ArgumentException("Document cannot be created under invalid folder.", "parent");

            // The same validity check is used as in the other overloads, though its message only
            // mentions null or empty names.
            if (Entry.IsValidEntryName(name) == false)
                throw new ArgumentException("Document name cannot be null or empty.", "name");

            Name = name;
            // Unlike the parent-only overload, the caller's volume name is used as given, even if
            // it differs from the parent's.
            VolumeName = volumeName;
            Path = EntryPath.Make(parent.Path, name);

            Entry.MakeDocFolderWithLock(this, options);
        }

        /// <summary>
        /// Creates a new document in the specified folder using the specified name.
        /// </summary>
        /// <param name="path">The path of the document to be created.</param>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="options">The action to be taken if the specified name already exists within
        /// the specified folder object.</param>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">
        /// Thrown if this object has any persistent locks.</exception>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if this method is called and the object is not a 'new' object.
        /// </exception>
        /// <remarks>
        /// This does not set the <see cref="DocumentInfo.MimeType"/> and the <see cref="DocumentInfo.Extension"/>
        /// properties.
        /// <para>
        /// Once the document is created, it is locked momentarily.  To add an electronic document
        /// or rendition to the document, use the <see cref="DocumentInfo.WriteEdoc"/> method.
        /// </para>
        /// </remarks>
        public void Create(string path, string volumeName, EntryNameOption options)
        {
            if (IsNew == false)
                throw new InvalidOperationException("Only new objects support this operation");

            if (this.IsConnected == false)
                throw new NoConnectionException();

            // Only rooted paths beginning with a backslash are accepted. A relative or null path
            // throws before any state changes.
            if(path == null || !path.StartsWith("\\"))
                throw new ArgumentException("The path is invalid.", "path");

            // The path is normalized before splitting, so Name is taken from the normalized form.
            Path = EntryPath.Normalize(path);

            string parent;
            string name;
            EntryPath.Split(Path, out parent, out name);

            Name = name;
            // The parent part from the split is not used. The folder is implied by the path
            // itself.
            VolumeName = volumeName;

            Entry.MakeDocFolderWithLock(this, options);
        }


        /// <summary>
        /// Updates the properties of this object to reflect the current values in
        /// the repository.
        /// </summary>
        /// <param name="keepChanges">If true, any changes made to this object will not be replaced
        /// with values from the server; otherwise all properties will be updated to
        /// reflect values on the server.
        /// </param>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if this object has not been created in the repository.</exception>
        /// <seealso cref="EntryInfo.Refresh"/>
        /// <seealso cref="EntryInfo.IsConnected"/>
        /// <seealso cref="DocumentInfo.PersistentLock"/>
        public override void Refresh(bool keepChanges)
        {
            // The base refresh runs first, so the persistent-lock check below reads the lock type
            // as the base refresh left it.
            base.Refresh(keepChanges);

            // A fresh PersistentLock is loaded whenever the document is persistently locked,
            // replacing any object from an earlier call. Without a persistent lock the field is
            // cleared, so a stale token is never reused.
            if (this.IsPersistentlyLocked)
            {
                persistLock = new PersistentLock(Id, Session);
                persistLock.Refresh(false);
            }
            else
                persistLock = null;
        }

        /// <summary>
        /// Adds a page to the end of the electronic document, returning a PageInfo object.
        /// </summary>
        /// <returns>A new <see cref="PageInfo"/> for the page added.</returns>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">
        /// Thrown if this object is not locked.</exception>
        /// <exception cref="ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>
        /// <exception cref="PageLimitExceededException">
        /// Thrown if the maximum number of pages is exceeded.</exception>
        public PageInfo AppendPage()
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            // The new page number is taken from the cached count before the request, so the count
            // must reflect the server for the page to land at the end. With 4 pages, page 5 is
            // inserted.
            var newPageNum = this.PageCount + 1;

			Document.InsertPage(GetUri(), newPageNum, this.LockToken, this.Session);
            // The count is bumped only after the insert succeeds. GetPageInfo below validates
            // against AllPages, so it must include the new page.
            pageCount_++;

            return GetPageInfo(newPageNum);
        }

        /// <summary>
        /// Copies the specified pages to the destination document.
        /// </summary>
        /// <param name="pageRange">The pages to copy.</param>
        /// <param name="destination">The destination document</param>
        /// <param name="destPageNum">The position of the first copy of the
        /// page in the destination document.</param>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">
        /// Thrown if the destination document is not locked.</exception>
        /// <exception cref="ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>
        /// <exception cref="PageLimitExceededException">
        /// Thrown if the maximum number of pages is exceeded.</exception>
        public void CopyPagesTo(PageRange pageRange, DocumentInfo destination, int destPageNum)
        {
            CopyPagesTo(new PageSet(pageRange), destination, destPageNum);
        }

        /// <summary>
        /// Copies the specified pages to the destination document.
        /// </summary>
        /// <param name="pageRange">The pages to copy.</param>
        /// <param name="destination">The destination document</param>
        /// <param name="destPageNum">The position of the first copy of the
        /// page in the destination document.</param>
        /// <param name="copyAnnotations">Whether or not copy annotations when copy the pages.</param>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">
        /// Thrown if the destination document is not locked.</exception>
        /// <exception cref="ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>
        /// <exception cref="PageLimitExceededException">
        /// Thrown if the maximum number of pages is exceeded.</exception>
        public void CopyPagesTo(PageRange pageRange, DocumentInfo destination, int destPageNum, bool copyAnnotations)
        {
            if (pageRange == null)
                throw new ArgumentNullException("pageRange");
            CopyPagesTo(new PageSet(pageRange), destination, destPageNum, copyAnnotations);
        }

        /// <summary>
        /// Copies the specified pages to the destination document.
        /// </summary>
        /// <param name="pageSet">PageSet to be copied</param>
        /// <param name="destination">The destination document</param>
        /// <param name="destPageNum">The position of the first copy of the
        /// page in the destination document.</param>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">
        /// Thrown if the destination document is not locked.</exception>
        /// <exception cref="ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>
        /// <exception cref="PageLimitExceededException">
        /// Thrown if the maximum number of pages is exceeded.</exception>
        public void CopyPagesTo(PageSet pageSet, DocumentInfo destination, int destPageNum)
        {
            CopyPagesTo(pageSet, destination, destPageNum, true);
        }

        /// <summary>
        /// Copies the specified pages to the destination document.
        /// </summary>
        /// <param name="pageSet">PageSet to be copied</param>
        /// <param name="destination">The destination document</param>
        /// <param name="destPageNum">The position of the first copy of the
        /// page in the destination document.</param>
        /// <param name="copyAnnotations">Whether or not copy annotations when copy the pages.</param>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">
        /// Thrown if the destination document is not locked.</exception>
        /// <exception cref="ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>
        /// <exception cref="PageLimitExceededException">
        /// Thrown if the maximum number of pages is exceeded.</exception>
        public void CopyPagesTo(PageSet pageSet, DocumentInfo destination, int destPageNum, bool copyAnnotations)
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            if (pageSet == null)
                throw new ArgumentNullException("pageSet");

            if (destination == null)
                throw new ArgumentNullException("destination");

            if (destination.IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            // Page numbers are 1-based, and the upper bound keeps destPageNum + 1 from overflowing
            // in later arithmetic.
            if (destPageNum < 1 || destPageNum > Int32.MaxValue - 1)
                throw new ArgumentOutOfRangeException("destPageNum");

            // AllPages is empty when PageCount is 0. On a pageless source, any set that names a
            // page fails here.
            if (pageSet.IsSubsetOf(this.AllPages) == false)
                throw new ArgumentOutOfRangeException("pageSet");

            // Insertion points run from 1 to destination.PageCount + 1. With a 3-page destination,
            // 4 appends after the last page and 5 is rejected.
            if (destPageNum > destination.PageCount + 1)
                throw new ArgumentOutOfRangeException("destPageNum");

            // An empty set returns before any request is sent, and no page counts change.
            if (pageSet.RangeCount < 1)
                return;

            HttpUrl srcUri = GetUri();
            // The source pages go in the "pg" query as the PageSet's string form. The destination
            // URI carries the single insertion position.
            srcUri.InsertQuery("pg", pageSet.ToString());

            HttpUrl destUri = Entry.GetUri(destination.Path);
            destUri.InsertQuery("pg", destPageNum);

			// Copying passes no source lock token; only the destination token is sent. This
			// matches the doc comment, which only requires the destination to be locked.
			Document.SendCopyMovePageRequest(
				srcUri,
				destUri,
				this.GetUri(),
				Entry.GetUri(destination.Path),
                "XCOPYPAGE",
				null,
				destination.LockToken,
                copyAnnotations,
                this.Session);

            // The destination's cached count is only raised after the request returns. If the
            // server call throws, both counts stay as they were. Other DocumentInfo objects for
            // the same document are not updated.
            destination.pageCount_ += pageSet.GetTotalPageCount();
        }

        /// <summary>
        /// Deletes the specified page and its related annotations from the image stream.
        /// </summary>
        /// <param name="pageNum">The number of the page to remove.</param>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">
        /// Thrown if this object is not locked.</exception>
        /// <exception cref="ObjectNotFoundException">
        /// Thrown if the object does not exist in the repository.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// Thrown if the page number is not within the valid range of pages that exist
        /// in this electronic document.</exception>
        public void DeletePage(int pageNum)
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            // Single-page deletes use the same bounds as the other page APIs. The actual upper
            // limit against PageCount is enforced by DeletePages.
            if (pageNum < 1 || pageNum > Int32.MaxValue - 1)
                throw new ArgumentOutOfRangeException("pageNum");

            PageSet pageSet = new PageSet();
            pageSet.AddPage(pageNum);

            DeletePages(pageSet);
        }

        /// <summary>
        /// Deletes the specified pages and the annotations related to the pages.
        /// </summary>
        /// <param name="pageSet">A PageSet containing the pages to remove.</param>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">
        /// Thrown if this object is not locked.</exception>
        /// <exception cref="ObjectNotFoundException">
        /// Thrown if the object does not exist in the repository.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// Thrown if the page number is not within the valid range of pages that exist
        /// in this electronic document.</exception>
        public void DeletePages(PageSet pageSet)
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            if (pageSet == null)
                throw new ArgumentNullException("pageSet");

            // The pages must all exist locally: with PageCount 5, a set holding page 6 throws
            // before any request.
            if (pageSet.IsSubsetOf(AllPages) == false)
                throw new ArgumentOutOfRangeException("pageSet");

            // An empty set sends nothing and leaves the count alone.
            if (pageSet.RangeCount == 0)
                return;

            Document.DeletePageFromServer(GetUri(),
                pageSet,
                this.LockToken,
                this.Session);

            // The cached count drops by the number of pages in the set only after the server
            // deletes them. Deleting pages 2 to 4 from a 10-page document leaves 7.
            pageCount_ -= pageSet.GetTotalPageCount();
        }

        /// <summary>
        /// Deletes the specified pages and the annotations related to the pages.
        /// </summary>
        /// <param name="pageRange">A PageRange containing the pages to remove.</param>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">
        /// Thrown if this object is not locked.</exception>
        /// <exception cref="ObjectNotFoundException">
        /// Thrown if the object does not exist in the repository.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// Thrown if the page number is not within the valid range of pages that exist
        /// in this electronic document.</exception>
        public void DeletePages(PageRange pageRange)
        {
            if (pageRange == null)
                throw new ArgumentNullException("pageRange");

            DeletePages(new PageSet(pageRange));
        }
        /// <summary>
        /// Gets a <see cref="Obnevio.RepositoryAccess.Records.RecordProperties">record properties</see>
        /// object that represent the properties of record 
        /// associated with this entry. 
        /// </summary>
        /// <returns>A RecordProperties object representing
        /// the record properties associated with this
        /// entry.</returns>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>
        public RecordProperties GetRecordProperties()
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

			// Only documents with a non-zero record folder id are records.
			if(!this.IsRecord)
				throw new InvalidOperationException("Operation only valid for records.");

            // Record properties are loaded fresh on each call. IsRecord depends on the cached
            // record folder id, so a stale object can refuse here.
            RecordProperties r = new RecordProperties(Id, Session);
            r.Refresh(false);
            return r;
        }

        /// <summary>
        /// Gets the version group for the included document
        /// </summary>
        /// <exception cref="ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>

        public VersionGroup TryGetVersionGroup()
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            var url = GetUri();
            // The vgroupid query value 0 asks for the version group of this document.
            url.InsertQuery("vgroupid", 0);

            VersionGroup vg = Document.GetVersionGroupFromServer(url,
                 Session);

            return vg;
        }


        /// <summary>
        /// Inserts a blank page at a specified position in the electronic document.
        /// </summary>
        /// <param name="newPageNumber">The position of the page to insert.</param>
        /// <returns>The <see cref="PageInfo"/> representing the page added.</returns>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">Thrown if this object is not locked.</exception>
        /// <exception cref="ObjectNotFoundException">Thrown if this object is not exist.</exception>
        /// <exception cref="PageLimitExceededException">Thrown if the maximum number of pages is reached.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// Thrown if the new page number is not within the range of the
        /// electronic document.
        /// </exception>
        public PageInfo InsertPage(int newPageNumber)
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            if (newPageNumber < 1 || newPageNumber > Int32.MaxValue - 1)
                throw new ArgumentOutOfRangeException("newPageNumber");

            // Insert positions run from 1 to PageCount + 1. The value PageCount + 1 behaves like
            // AppendPage.
            if (newPageNumber > (PageCount + 1))
                throw new ArgumentOutOfRangeException("newPageNumber");

			Document.InsertPage(GetUri(),
                    newPageNumber,
                    this.LockToken,
                    Session);

            // The increment must come before GetPageInfo, whose subset check would otherwise
            // reject the new last page.
            pageCount_++;
            return GetPageInfo(newPageNumber);
        }

        /// <summary>
        /// Acquires a lock on this object. Once the lock is acquired, this object
        /// must be 'unlocked' via the <see cref="DocumentInfo.Unlock"/> method.
        /// </summary>
        /// <param name="type">A value from LockType.</param>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">
        /// Thrown if this object is already locked.</exception>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>
        /// <exception cref="InvalidOperationException">
        /// Thrown if this object is new.</exception>
        /// <seealso cref="Obnevio.RepositoryAccess.LockType"/>
        ///
        public override void Lock(LockType type)
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            // A persistent lock blocks a temporary one. Call Unlock with the persistent token
            // first.
            if (IsPersistentlyLocked)
                throw new LockedObjectException(ObnevioResource.LFCR_E_ENTRY_PLOCKED);

            base.Lock(type);
        }

        /// <summary>
        /// Removes the temporary lock from the document.
        /// </summary>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">
        /// Thrown if this object is not already locked.
        /// </exception>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.
        /// </exception>
        public override void Unlock()
        {
            // The base unlock runs first. If it throws, lockType and persistLock keep their
            // values, so the object still reports the lock it holds.
            base.Unlock();
            // Only a persistent lock type is cleared here. A temporary lock type is left for the
            // base unlock to handle.
            if( this.lockType == LockTypeColumn.Persistent )
                this.lockType = LockTypeColumn.None;

            // The lock object is dropped in every case that reaches here, so LockToken falls back
            // to the base token.
            persistLock = null;
        }

        /// <summary>
        /// <para>
        /// Lock persistently, using the supplied text as a comment for the lock.
        /// If a temporary lock is in effect, the lock will be removed before the
        /// document is locked persistently.
        /// </para>
        /// <para>
        /// Persistent locks require special handling and cannot be unlocked when
        /// calling <see cref="DocumentInfo.Unlock"/>. An attempt to do so
        /// will cause an exception to be thrown. Check the value of
        /// LockType for a LockType value of Persistent.
        /// To unlock a persistent lock, the lock token in the returned persistent lock
        /// object must be set in the object and then call
        /// <see cref="DocumentInfo.Unlock"/> as usual.
        /// </para>
        /// </summary>
        /// <param name="comment">Text comment for the persistent lock.</param>
        /// <returns>A new <see cref="PersistentLock"/> representing the persistent lock.</returns>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">
        /// Thrown if this object is already locked persisently.</exception>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if the comment parameter is null.</exception>
        /// <seealso cref="DocumentInfo.IsPersistentlyLocked"/>
        public PersistentLock LockPersistently(string comment)
        {
            return LockInternal(comment, null);
        }

        /// <summary>
        /// <para>Lock persistently, using the supplied text as a comment for the lock.
        /// If a temporary lock is in effect, the lock will be removed before the
        /// document is locked persistently.
        /// </para>
        /// <para>
        /// Persistent locks require special handling and cannot be unlocked when
        /// calling <see cref="DocumentInfo.Unlock"/>. An attempt to do so
        /// will cause an exception to be thrown. Check the value of
        /// LockType for a LockType value of Persistent.
        /// To unlock a persistent lock, the lock token in the returned persistent lock
        /// object must be set in the object and then call
        /// <see cref="DocumentInfo.Unlock"/> as usual.
        /// </para>
        /// </summary>
        /// <param name="comment">Text comment for the persistent lock.</param>
        /// <returns>A new <see cref="PersistentLock"/> representing the persistent lock.</returns>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">
        /// Thrown if this object is already locked persisently.</exception>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>
        /// <seealso cref="DocumentInfo.IsPersistentlyLocked"/>
        public PersistentLock LockPersistentlyWithCheck(string comment)
        {
            return LockInternal(comment, ETag);
        }

        /// <summary>
        /// Moves the specified pages to a new loaction in this document or another
        /// specified document.
        /// </summary>
        /// <param name="pageRange">The pages to move.</param>
        /// <param name="destination">The destination document. This document can be the same
        /// document as this object, though in that case the destPageNum cannot
        /// have a value within the pageRange.</param>
        /// <param name="destPageNum">The page location in the destination document.</param>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">
        /// Thrown if this object is not locked.</exception>
        /// <exception cref="ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>
        /// <exception cref="PageLimitExceededException">
        /// Thrown if the maximum number of pages is exceeded in the destination document.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// Thrown if the page range or destination page number is not valid.</exception>
        public void MovePagesTo(PageRange pageRange, DocumentInfo destination, int destPageNum)
        {
            if (pageRange == null)
                throw new ArgumentNullException("pageRange");

            MovePagesTo(new PageSet(pageRange), destination, destPageNum);
        }

        /// <summary>
        /// Moves the specified pages to a new loaction in this document or another
        /// specified document.
        /// </summary>
        /// <param name="pageSet">A <see cref="PageSet"/> object representing the pages to move.</param>
        /// <param name="destination">The destination document. This document can be the same
        /// document as this object, though in that case the destPageNum cannot
        /// have a value within the pageRange.</param>
        /// <param name="destPageNum">The page location in the destination document.</param>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">
        /// Thrown if this object is not locked.</exception>
        /// <exception cref="ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>
        /// <exception cref="PageLimitExceededException">
        /// Thrown if the maximum number of pages is exceeded in the destination document.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// Thrown if the page range or destination page number is not valid.</exception>
        public void MovePagesTo(PageSet pageSet, DocumentInfo destination, int destPageNum)
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            if (pageSet == null)
                throw new ArgumentNullException("pageSet");

            if (destination == null)
                throw new ArgumentNullException("destination");

            if (destination.IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (destPageNum < 1 || destPageNum > Int32.MaxValue - 1)
                throw new ArgumentOutOfRangeException("destPageNum");

            // The subset check runs before the empty-set early return, so an empty set on any
            // document passes through to the return below.
            if (pageSet.IsSubsetOf(AllPages) == false)
                throw new ArgumentOutOfRangeException("pageSet");

            if (destPageNum > destination.PageCount + 1)
                throw new ArgumentOutOfRangeException("destPageNum");

            if (pageSet.RangeCount == 0)
                return;

            HttpUrl srcUri = GetUri();
            srcUri.InsertQuery("pg", pageSet.ToString());

            HttpUrl destUri = Entry.GetUri(destination.Path);
            destUri.InsertQuery("pg", destPageNum);

			// A move changes both documents, so the source lock token and the destination lock
			// token are both sent. Annotations are always moved with the pages.
			Document.SendCopyMovePageRequest(
				srcUri,
				destUri,
				this.GetUri(),
				Entry.GetUri(destination.Path),
                "XMOVEPAGE",
				this.LockToken,
				destination.LockToken,
                true,
                this.Session);

            // Both counts change only after the server accepts the move. When destination is this
            // same object, the subtraction and addition cancel out, leaving PageCount unchanged.
            pageCount_ -= pageSet.GetTotalPageCount();
            destination.pageCount_ += pageSet.GetTotalPageCount();
        }

		/// <summary>
		/// Opens a stream to read the electronic document content.
		/// </summary>
		/// <param name="byteRange">The desired byterange of the edoc to be read. A null reference will request the entire edoc.</param>
		/// <param name="contentType">The ContentType for this edoc.</param>
		/// <returns>A read only stream containing the electronic document associated with this document.</returns>
		/// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
		/// Thrown if this object does not exist in the repository.</exception>
		public ObnevioReadStream ReadEdoc(StreamRange byteRange, out string contentType)
		{

			if (IsNew)
				throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

			if (this.IsConnected == false)
				throw new NoConnectionException();

			// A null byteRange asks for the whole edoc. The content type is read from the opened
			// stream, so it reflects what the server sent.
			var stream = new ObnevioReadStream(GetUri(), byteRange, Session);

			contentType = stream.ContentType;
			return stream;
		}

        /// <summary>
        /// Gets a read-only object for accessing alternate electronic documents
        /// associated with this document.
        /// </summary>
        /// <returns>A read only object for accessing alternate electronic documents
        /// associated with this document.</returns>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>
        [Obsolete("please use GetAlternateEdocs()")]
        public AlternateEdocReader GetAlternateEdocReader()
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();


            // 0 is passed as the second argument, the same as in GetAlternateEdocs.
            return new AlternateEdocReader(Id, 0, this.Session);
        }


        /// <summary>
        ///Creates an instance of a <see cref="AlternateEdoc"/> object in the document.
        /// </summary>
        /// <param name="altEdocName">The name of the alternate electronic document.</param>
        /// <returns>The created <see cref="AlternateEdoc"/>.</returns>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if the document does not exist in the repository.</exception>
        public AlternateEdoc CreateAlternateEdoc(string altEdocName)
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            // A null or empty name is rejected before any request is built.
            if (String.IsNullOrEmpty(altEdocName))
                throw new ArgumentException("Alternate edoc name cannot be null or empty.", "altEdocName");

            // The alternate edoc object is built locally and then created on the server. If the
            // server call throws, the object is not returned.
            AlternateEdoc aobj = new AlternateEdoc(this.Id, altEdocName, 0, this.Session);
            aobj.Save();
            return aobj;
        }

        /// <summary>
        /// Opens a stream to write content to the electronic document.
        /// </summary>
        /// <param name="contentType">The content type of the stream.</param>
        /// <param name="size">The size of the stream. The size must match the resulting size
        /// of the stream used to write the content.</param>
        /// <returns>A write-only stream to update the electronic document.</returns>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">
        /// Thrown if this object is not already locked.</exception>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// Thrown is the 'size' parameter has a negative value.</exception>
        public Stream WriteEdoc(string contentType, long size)
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            if (contentType == null)
                throw new ArgumentNullException("contentType");

            // A size of 0 is allowed and produces an empty edoc. The stream must then receive
            // exactly this many bytes.
            if (size < 0)
                throw new ArgumentOutOfRangeException("size");

            // The local size and MIME type are updated as soon as the stream is opened, before any
            // bytes are written. IsElectronicDocument becomes true for any non-empty contentType,
            // even if the write later fails.
            elecSize = size;
            elecMime = contentType;

            return new ObnevioWriteStream(GetUri(),
                contentType,
                size,
                LockToken,
                Session);
        }

        /// <summary>
        /// Indexes the document for full-text searching. Documents may be manually indexed
        /// via the Obnevio Windows client or the Repository Access API. Documents configured
        /// to be automatically indexed will be done so in the background, but some types
        /// of text edoc content cannot be automatically indexed due to memory requirements.
        /// </summary>
        /// <exception cref="ObnevioRepositoryException">
        /// Thrown if the document that this object refers to does not exist in the repository.</exception>
        public void Index()
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            // Indexing is requested by document id on a fixed path, not through the entry URI.
            HttpUrl url = new HttpUrl("/+LF/index/doc");
            url.InsertQuery("id", Id);

			Document.SendIndexRequest(url, this.Session);
        }

        /// <summary>
        /// Gets a collection of watermarks currently associated with this document.
        /// </summary>
        /// <returns>The tagged watermark collection currently associated with this document.</returns>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if the document does not exist in the repository.</exception>
        public TagWatermarkCollection GetTagWatermarks()
        {
			if (IsNew)
				throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            HttpUrl url = GetUri();
            url.InsertQuery("tag", "watermarks");

            return Document.GetTagWatermarksFromServer(url, Session);
        }

        /// <summary>
        /// Deletes the electronic document associated with this document.
        /// </summary>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">
        /// Thrown if the document is not already locked.</exception>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>
        public void DeleteEdoc()
        {
			if (IsNew)
				throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            // The server is only contacted when the cached size is non-zero. Local fields are
            // cleared either way, so the object reports no edoc afterwards.
            if (elecSize != 0)
                Document.DeleteEdocFromServer(GetUri(), LockToken, Session);

            // Clearing the MIME type makes IsElectronicDocument false.
            elecExtension = "";
            elecMime = "";
            elecSize = 0;
        }

        /// <summary>
        /// Deletes an alternate electronic document.
        /// </summary>
        /// <param name="altEdocName">The name of the alternate electronic document to be deleted.</param>
        /// <exception cref="Obnevio.RepositoryAccess.LockedObjectException">Thrown if the document is not already locked.</exception>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">Thrown if this object does not exist in the repository.</exception>
        /// <exception cref="System.ArgumentException">Thrown if the name is null or empty.</exception>
        public void DeleteAlternateEdoc(string altEdocName)
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
            
            if (this.IsConnected == false)
                throw new NoConnectionException();

            if (String.IsNullOrEmpty(altEdocName))
                throw new ArgumentException("Alternate edoc name cannot be null or empty.", "altEdocName");

            HttpUrl url = GetUri();
            // The alternate edoc is selected by name in the query of the document's URI, and the
            // document's lock token is sent with the request.
            url.InsertQuery("altedoc", altEdocName);

            Document.DeleteAltEdocFromServer(url,
                this.LockToken,
                this.Session);
        }

        /// <summary>
        /// Returns the version history for this document.
        /// </summary>
        /// <returns>The document's version history.</returns>
        public VersionHistory GetVersionHistory()
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            HttpUrl url = new HttpUrl("/+LF/history");
            // History is addressed by document id. A non-positive id throws even on an object that
            // is not new.
            if (Id > 0)
                url.AddPathComponent(Id);
            else
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            return Document.GetVersionHistory(url, Id, Session);
        }

        /// <summary>
        /// Gets a reader for the difference information between two versions of this
        /// document.
        /// </summary>
        /// <param name="version1">The first version to compare.</param>
        /// <param name="version2">The second version to compare.</param>
        /// <returns>The differences between the two versions of the document.</returns>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if the specified document does not have versioning turned on or
        /// one of the specified versions does not exist.</exception>
        public DocumentDifferenceReport GetVersionDifferences(int version1, int version2)
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            // The versions are passed through unchecked; the report fails if versioning is off or
            // a version is missing.
            return new DocumentDifferenceReport(Id, version1, version2, Session);
        }

        /// <summary>
        /// Gets a reader for the difference information between two versions of this
        /// document.
        /// </summary>
        /// <param name="pageNumber">Number of the page to compare for difference</param>
        /// <param name="version1">The first version to compare.</param>
        /// <param name="version2">The second version to compare.</param>
        /// <returns>The differences between the two versions of the page.</returns>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if the specified document does not have versioning turned on or
        /// one of the specified versions does not exist.</exception>
        public PageDifferenceReport GetVersionDifferences(int pageNumber, int version1, int version2)
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            return new PageDifferenceReport(Id, pageNumber, version1, version2, Session);
        }

        /// <summary>
        /// Gets a reader for the difference information between two versions of this
        /// document.
        /// </summary>
        /// <param name="pageId1">Id of the first page to compare for difference</param>
        /// <param name="pageId2">Id of the second page to compare for difference</param>
        /// <param name="version1">The first version to compare.</param>
        /// <param name="version2">The second version to compare.</param>
        /// <returns>The differences between the two versions of the pages.</returns>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if the specified document does not have versioning turned on or
        /// one of the specified versions does not exist.</exception>
        public PageDifferenceReport GetVersionDifferences(long pageId1, long pageId2, int version1, int version2)
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            // Page ids are 64-bit values, unlike page numbers, and identify pages across versions.
            return new PageDifferenceReport(Id, pageId1, pageId2, version1, version2, Session);
        }

        /// <summary>
        /// This checks the integrity of the pages the electronic document associated with this object.
        /// </summary>
        /// <returns>An object that allows you to view results from this check.</returns>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if the document does not exist in the repository.</exception>
        public DocumentChecksumReport VerifyChecksums()
        {
            // No new or connection check is done here. The report object gets this document as it
            // is.
            return new DocumentChecksumReport(this);
        }

        /// <summary>
        /// Checks out the document.
        /// </summary>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">Thrown if the
        /// document does not exist, was removed, or is not under version control.</exception>
        /// <exception cref="InvalidOperationException">This Thrown if the document has already
        /// been checked out.</exception>
        public void CheckOut()
        {
            if (this.IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            // A document has to be under version control before it can be checked out.
            // CurrentVersion 0 means it is not.
            if (this.IsUnderVersionControl == false)
                throw new InvalidOperationException("The document must be put under version control first.");

            if (this.IsCheckedOut == true)
                throw new InvalidOperationException("The document is already checked out.");

            Document.SendVersionControl(
                GetUri(),
                "CHECKOUT",
                null,
                this.Session);

            isCheckedOut = true;
            // The checked-out-by value is set locally from the session identity translated to a
            // SecurityIdentifier, without rereading the server.
            checkedOutBy = (SecurityIdentifier)Session.UserIdentity.Translate(typeof(SecurityIdentifier));
        }

        /// <summary>
        /// Checks in the document and removes the checkout lock.
        /// </summary>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">Thrown if the
        /// document does not exist, was removed, or is not under version control.</exception>
        /// <exception cref="InvalidOperationException">Thrown if the document has not been checked out.</exception>
        public void CheckIn()
        {
            CheckIn(CheckInOptions.None);
        }

        /// <summary>
        /// Checks in the document and removes the checkout lock.
        /// </summary>
        /// <param name="options">A value of <see cref="CheckInOptions"/>.</param>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">Thrown if the
        /// document does not exist, was removed, or is not under version control.</exception>
        /// <exception cref="InvalidOperationException">Thrown if the document has not been checked out.</exception>
        public void CheckIn(CheckInOptions options)
        {
            if (this.IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            if (this.IsCheckedOut == false)
                throw new InvalidOperationException("The document must be checked out first.");

            // KeepCheckedOut is tested as a flag bit, so it can be combined with other
            // CheckInOptions values.
            bool isKeep = ((options & CheckInOptions.KeepCheckedOut) == 0 ? false : true);

            // The server returns the new version number, which replaces the cached one even when
            // the document stays checked out.
            currentVer = Document.SendCheckInRequest(GetUri(), isKeep, this.Session);

            // Keeping the document checked out leaves isCheckedOut and checkedOutBy as they were.
            if( isKeep == false )
            {
                checkedOutBy = null;
                this.isCheckedOut = false;
            }
        }

        /// <summary>
        /// Undoes the check out on the document, cancelling out any changes made since the
        /// document was checked out.
        /// </summary>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">Thrown if the
        /// document does not exist, was removed, or is not under version control.</exception>
        /// <exception cref="InvalidOperationException">Thrown if the document has not been
        /// checked out by the user.</exception>
        public void UndoCheckOut()
        {
            if (this.IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            if (isCheckedOut == false)
                throw new InvalidOperationException("The document must be checked out first.");

            Document.SendVersionControl(
                GetUri(),
                "UNCHECKOUT",
                null,
                this.Session);

            // The local checkout state is cleared only after the server accepts UNCHECKOUT.
            checkedOutBy = null;
            this.isCheckedOut = false;
        }

        /// <summary>
        /// Reverts to a previous version of the document.
        /// </summary>
        /// <param name="version">The version number to revert to.</param>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">Thrown if the
        /// document does not exist, was removed, or is not under version control.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if the version number if less than 1.</exception>
        public void Revert(int version)
        {
            if (this.IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            // Version numbers start at 1. Only the lower bound is checked here; the server rejects
            // versions that do not exist.
            if (version < 1)
                throw new ArgumentOutOfRangeException("version");

            // The URI is built from the id and version rather than from the path.
            var url = Entry.GetUri(this.Id, version);
            Document.SendVersionControl(url, "UPDATE", null, this.Session);

            // After a revert the local state shows the document as checked out by the current
            // user.
            isCheckedOut = true;
            checkedOutBy = Session.UserIdentity;
        }

        /// <summary>
        /// Puts the document under version control. This method has no effect if the document is
        /// already under version control.
        /// </summary>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">Thrown if the
        /// document does not exist or was removed.</exception>
        /// <remarks>Only electronic documents can be put under version control.</remarks>
        /// <exception cref="InvalidOperationException">Thrown if the document does not
        /// have an electronic document.</exception>
        public void PutUnderVersionControl()
        {
			if (this.IsNew)
				throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            // A document already under version control sends nothing, which makes repeat calls
            // harmless.
            if (this.IsUnderVersionControl == false)
            {
                Document.SendVersionControl(GetUri(), "VERSION-CONTROL", this.LockToken, this.Session);
                // Version 1 is cached locally so IsUnderVersionControl turns true without a
                // refresh.
                currentVer = 1;
            }
        }

        #endregion // methods

        #region "Interface specific implementation"


        private PersistentLock LockInternal(string comment, string etag)
        {
            if (comment == null)
                throw new ArgumentNullException("comment");

            // A temporary lock is released first, so the document is never asked to hold both
            // kinds at once. If the persistent lock then fails, the temporary lock stays released.
            if (this.lockType == LockTypeColumn.Temporary)
                Unlock();

            // A null etag, as passed by LockPersistently, locks without a version check.
            // LockPersistentlyWithCheck passes the current ETag, so the server can refuse if the
            // document changed since it was read.
            persistLock = new PersistentLock(this, comment,Session);
            persistLock.Lock(etag);

            // lockType is only switched after the server lock succeeds. If Lock throws,
            // IsPersistentlyLocked stays false and LockToken still comes from the base.
            this.lockType = LockTypeColumn.Persistent;
            return persistLock;
        }

        /// <summary>
        /// This is a convenience overload provided to assist programming against either abstract entry object types (FolderInfo or DocumentInfo)
        /// </summary>
		public AlternateEdoc GetAlternateEdoc(string altEdocName)
        {
			if (IsNew)
				throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
			if (IsConnected == false)
				throw new NoConnectionException();
			if (string.IsNullOrEmpty(altEdocName))
				throw new ArgumentException("Alternate edoc name cannot be null or empty.", "altEdocName");

			// This looks the alternate edoc up by document id and name. The name is checked before
			// the call.
			return Document.GetAlternateEdoc(Id, altEdocName, Session);
        }

        /// <summary>
        /// This is a convenience overload provided to assist programming against either abstract entry object types (FolderInfo or DocumentInfo)
        /// </summary>
        public AlternateEdocReader GetAlternateEdocs()
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (IsConnected == false)
                throw new NoConnectionException();

            return new AlternateEdocReader(Id, 0, this.Session);
        }

        /// <summary>
        /// Gets the annotations in the document. The returned objects are all
        /// subinstances of <see cref="Annotation"/>.
        /// </summary>
        /// <returns>The collection of annotations.</returns>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>

        public System.Collections.Generic.ICollection<AnnotationBase> GetAnnotations()
        {
            if (this.IsNew == true)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            return Annotation.GetForDocument(this.Id, this.Session);
        }

        /// <summary>
        /// This gets the file name that should be used when this document is saved to
        /// a local file.
        /// </summary>
        /// <returns>File name, including extension, if the electronic document is not null.
        /// Otherwise returns the document name.</returns>
        public string GetLocalName()
        {
            string fname;
            // An empty extension, or a name that already looks like it carries one, leaves Name
            // unchanged. For example, Name "notes" with Extension "txt" gives "notes.txt", but
            // Name "scan.tif" with Extension "pdf" stays "scan.tif".
            if (string.IsNullOrEmpty(Extension) || reDocWithExt.IsMatch(Name))
                fname = Name;
            else
                fname = Name + "." + Extension;

            return fname;
        }

        /// <summary>
        /// Gets an XML manifest representing signatures stored on the document.
        /// </summary>
        /// <returns>The XML manifest for the DocumentInfo's respective signatures.</returns>
        public byte[] GetManifest()
        {
            // A null selection asks for the manifest of all signatures on the document.
            return DocumentSignature.GetManifest(GetUri(), null, Session);
        }

        /// <summary>
        /// Gets an XML manifest representing signatures stored on the document.
        /// </summary>
        /// <param name="targetSigs">A strongly typed selection of DocumentSignatureInfo elements.
        /// The signatures in the subset must be the same signatures that are actually
        /// stored on the latest version of the document.</param>
        /// <returns>The XML manifest for the DocumentInfo's respective signatures.</returns>
        public byte[] GetManifest(IEnumerable<DocumentSignatureInfo> targetSigs)
        {
            // The selected signatures must match those stored on the latest version.
            return DocumentSignature.GetManifest(GetUri(), targetSigs, Session);
        }

        /// <summary>
        /// This gets the PageInfo for a specific page in the electronic document.
        /// </summary>
        /// <param name="pageNum">Page number.</param>
        /// <returns><see cref="PageInfo"/>.</returns>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if this object or the page does not exist in the repository.</exception>
        public PageInfo GetPageInfo(int pageNum)
        {
            // A one-page set is built from the number. An out-of-range page number throws
            // ArgumentOutOfRangeException from GetPageInfos rather than the error below.
            var reader = GetPageInfos(new PageSet((IEnumerable<int>)new int[] { pageNum }));

            PageInfo result = null;

            if (reader.Read())
                result = reader.Item;

            // The reader is closed before the null check, so it is released even when no item was
            // read. An exception from Read skips the Close.
            reader.Close();

            // An empty read means the server returned no info for a page the local count says
            // exists.
            if (result == null)
                throw new ObnevioRepositoryException(ErrorCodes.PageNotFound);

            return result;
        }

        /// <summary>
        /// This method retrieves a tool that allows you to read information for
        /// specific pages from the document.
        /// </summary>
        /// <returns>A <see cref="PageInfoReader"/> to access document information
        /// for the pages specified.</returns>
        public PageInfoReader GetPageInfos()
        {
            return GetPageInfos(AllPages);
        }


        /// <summary>
        /// This method retrieves a tool that allows you to read information for
        /// specific pages from the document.
        /// </summary>
        /// <param name="pageRange">The PageRange you are interested in. </param>
        /// <returns>A <see cref="PageInfoReader"/> to access document information
        /// for the pages specified.</returns>
        public PageInfoReader GetPageInfos(PageRange pageRange)
        {
            return GetPageInfos(new PageSet(pageRange));
        }

        /// <summary>
        /// This method retrieves a tool that allows you to read information for
        /// specific pages from the document.
        /// </summary>
        /// <param name="pageSet">A PageSet valid for the page range(s) you are interested in. </param>
        /// <returns>A <see cref="PageInfoReader"/> to access document information
        /// for the pages specified.</returns>
        public PageInfoReader GetPageInfos(PageSet pageSet)
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            if (pageSet == null)
                throw new ArgumentNullException("pageSet");

            if (pageSet.IsSubsetOf(this.AllPages) == false)
                throw new ArgumentOutOfRangeException("pageSet");

            // An empty set returns null instead of a reader. GetPageInfos() on a pageless document
            // therefore yields null, and callers must check for it.
            if (pageSet.RangeCount == 0)
                return null;

            // Only positive ids reach the server. An id of 0 or less still throws, even on an
            // object that is not new.
            if (Id > 0)
                return new PageInfoReader(Id,0,pageSet,Session);

            throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
        }

        /// <summary>
        /// Gets a list of the signatures for this document object.
        /// </summary>
        /// <returns>A DocumentSignatureInfoCollection object representing all signatures
        /// applied to this document.</returns>
        public DocumentSignatureInfoCollection GetSignatures()
        {
            // The signatures are looked up by id without the new or connection checks that other
            // methods make.
            return DocumentSignature.GetSignatures(this.Id, Session);
        }

        /// <summary>
        /// This gets the statisics of a document.
        /// </summary>
        /// <returns><see cref="DocumentStatistics"/>.</returns>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>
        public DocumentStatistics GetStatistics()
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            // Statistics are requested from the entry URI, after the usual new and connection
            // checks.
            return new DocumentStatistics (GetUri(), this.Session);
        }

        /// <summary>
        /// This method retrieves thumbnail regions for specific pages from the image.
        /// Thumbnail regions are enumerable via a reader.
        /// </summary>
        /// <param name="pageRange">The PageRange you are interested in. </param>
        /// <returns>A <see cref="ThumbnailReader"/> to access thumbnails of the pages specified.</returns>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>
        public ThumbnailReader GetThumbnails(PageRange pageRange)
        {
            return GetThumbnails(new PageSet(pageRange));
        }

        /// <summary>
        /// This method retrieves thumbnail regions for specific pages from the image.
        /// Thumbnail regions are enumerable via a reader.
        /// </summary>
        /// <param name="pageSet">A PageSet valid for the page range(s) you are interested in. </param>
        /// <returns>A <see cref="ThumbnailReader"/> to access thumbnails of the pages specified.</returns>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>
        public ThumbnailReader GetThumbnails(PageSet pageSet)
        {
            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            // pageSet is not null-checked here. A null set fails inside IsSubsetOf rather than
            // with ArgumentNullException.
            if (pageSet.IsSubsetOf(this.AllPages) == false)
                throw new ArgumentOutOfRangeException("pageSet");

            // Thumbnails are addressed by document id under a fixed path, not by the entry path.
            HttpUrl url = new HttpUrl("/+LF/thumbnails");
            url.AddPathComponent(Id);

            return new ThumbnailReader(url, pageSet, Session);
        }

        /// <summary>
        /// Gets a <see cref="ITokenSubstitutionContext"/> for this IDocumentContents
        /// </summary>
        /// <returns>A <see cref="ITokenSubstitutionContext"/></returns>
        public ITokenSubstitutionContext GetTokenSubstitutionContext()
        {
            return TokenSubstituter.GetDefaultContext(this);
        }

        /// <summary>
        /// Gets a IDocumentContents object for the latest revision
        /// </summary>
        /// <returns>A <see cref="IDocumentContents"/> object</returns>
        public IDocumentContents GetLatestVersion()
        {
            // This object already is the latest revision, so it returns itself.
            return this;
        }

        /// <summary>
        /// Opens a stream to read the electronic document content.
        /// </summary>
        /// <param name="contentType">The ContentType for this edoc.</param>
        /// <returns>A read only stream containing the electronic document associated with this document.</returns>
        /// <exception cref="Obnevio.RepositoryAccess.ObjectNotFoundException">
        /// Thrown if this object does not exist in the repository.</exception>
        public ObnevioReadStream ReadEdoc(out string contentType)
        {

            if (IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (this.IsConnected == false)
                throw new NoConnectionException();

            // This overload always asks for the whole edoc.
            var stream = new ObnevioReadStream(this.GetUri(), Session);

            contentType = stream.ContentType;
            return stream;

        }

        /// <summary>
        /// Sign the document.
        /// </summary>
        /// <param name="signature">A DocumentSignatureInfo containing the signature.</param>
        public void Sign(DocumentSignatureInfo signature)
        {
            if(signature == null)
                throw new ArgumentNullException("signature");

            // The caller's signature object is changed in place. Its entry id becomes this
            // document's id, and version 0 is set before saving.
            signature.EntryId = this.Id;
            signature.Version = 0;

            DocumentSignature.SaveToServer(GetUri(), signature, Session);
        }
        #endregion "Interface specific implementation"
    }
}

using System;
using System.Security.Principal;
using System.Xml;

namespace Obnevio.RepositoryAccess.Discussions
{
    /// <summary>
    /// Provides access to a discussion.
    /// </summary>
    public class DiscussionInfo : SecureObnevioObject
    {
        /// <summary>
        /// Bits of DiscussionProperties changed since the last Refresh or Save. They drive
        /// IsModified, decide which local values Refresh keeps, and are skipped by serialization.
        /// </summary>
        [NonSerialized]
        private DiscussionProperties setProps;

        private string title;
        private string description;

        /// <summary>
        /// Base constructor.
        /// </summary>
        /// <param name="discussionId">The discussion Id.</param>
        /// <param name="session">The repository session.</param>
        public DiscussionInfo(int discussionId, Session session) : base(session) 
        {
            // Id set and FolderId left 0; GetUri then addresses the existing discussion.
            this.Id = discussionId;
        }

        /// <summary>
        /// Creates a new DiscussionInfo object within a folder.
        /// </summary>
        /// <param name="folder">Folder containing the discussion.</param>
        public DiscussionInfo(FolderInfo folder)
            : base(folder.Session)
        {
            // The folder must already be stored. Id stays 0, so Save creates the discussion under
            // this folder.
            if (folder.Id < 1)
                throw new ArgumentException(Properties.Resources.EIC_NOT_IDENTIFIED, "folder");
            this.FolderId = folder.Id;
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="source">The object whose data will be copied.</param>
        public DiscussionInfo(DiscussionInfo source)
        {
            // Copies only title, description and folder. Id stays 0, so the copy is new. The
            // setters mark the copied values modified, which makes Save send them.
            if (!String.IsNullOrEmpty(source.title))
                this.Title = source.title;
            this.FolderId = source.FolderId;
            if (!String.IsNullOrEmpty(source.description))
                this.Description = source.description;
        }

        /// <summary>
        /// Constructor for inherited objects only.
        /// </summary>
        /// <param name="session">The repository session.</param>
        internal DiscussionInfo(Session session) : base(session) 
        { }

        /// <summary>
        /// Returns true when the discussion has unstored changes.
        /// </summary>
        public override bool IsModified
        {
            // Any set bit, or pending changes in the base, counts as modified.
            get { return setProps != 0 || base.IsModified; }
        }

        /// <summary>
        /// Whether this discussion is not on the server yet.
        /// </summary>
        public override bool IsNew
        {
            // Id 0 means the discussion is not on the server; it is then created in its folder.
            get { return Id == 0; }
        }

        /// <summary>
        /// Gets the Id of the discussion.
        /// </summary>
        public int Id { get; internal set; }

        /// <summary>
        /// Gets or sets the title of the discussion.
        /// </summary>
        public string Title
        {
            get { return this.title; }
            set
            {
                // Assigning an equal string records no modification.
                if (value != this.title)
                {
                    this.title = value;
                    NoteModification(DiscussionProperties.Title);
                }
            }
        }

        /// <summary>
        /// Gets or sets the description of the discussion.
        /// </summary>
        public string Description
        {
            get { return this.description; }
            set
            {
                if (value != this.description)
                {
                    this.description = value;
                    NoteModification(DiscussionProperties.Description);
                }
            }
        }

        /// <summary>
        /// Gets the name of the creator of the discussion.
        /// </summary>
        public string CreatorName { get; private set; }

        /// <summary>
        /// Gets the creator's SID.
        /// </summary>
        public SecurityIdentifier CreatorSid { get; private set; }
 
        /// <summary>
        /// Gets the name of the owner of this discussion.
        /// </summary>
        public string OwnerName { get; private set; }

        /// <summary>
        /// Gets the owner's SID.
        /// </summary>
        public SecurityIdentifier OwnerSid { get; private set; }

        /// <summary>
        /// Gets the number of topics linked to this discussion.
        /// </summary>
        public int TopicCount { get; private set; }

        /// <summary>
        /// Gets the Id of the folder containing the discussion.
        /// </summary>
        public int FolderId { get; private set; }

        /// <summary>
        /// Returns the effective permissions on the discussion for the requesting user.
        /// </summary>
        /// <returns>The flags reflecting the effective rights.</returns>
        public DiscussionRights GetEffectiveRights()
        {
            return (DiscussionRights)GetEffectiveMask();
        }


        /// <summary>
        /// Returns the effective rights for a given user.
        /// </summary>
        /// <param name="ident">The security identity.</param>
        /// <returns>The flags reflecting the effective rights.</returns>
        public DiscussionRights GetEffectiveRights(IdentityReference ident)
        {
            return (DiscussionRights)GetEffectiveMask(ident);
        }

        /// <summary>
        /// Returns the effective rights for a given user.
        /// </summary>
        /// <param name="lfAcct">The repository account.</param>
        /// <returns>The rights.</returns>
        public DiscussionRights GetEffectiveRights(AccountReference lfAcct)
        {
            return (DiscussionRights)GetEffectiveMask(lfAcct);
        }

        /// <summary>
        /// Retrieves the security information for the discussion.
        /// </summary>
        /// <returns>The security object read from the server.</returns>
        public DiscussionSecurity GetAccessControl()
        {
            return (DiscussionSecurity)this.GetSecurity();
        }

        /// <summary>
        /// Applies new discussion security rights.
        /// </summary>
        /// <param name="newRights">The new rights to be applied.</param>
        public void SetAccessControl(DiscussionSecurity newRights)
        {
            SetSecurity(newRights);
        }

        /// <summary>
        /// Gets a reader for all discussion watches currently set by the user.
        /// </summary>
        /// <returns>A DiscussionWatchReader.</returns>
        public DiscussionWatchReader GetMyWatches()
        {
            // Filters watches by the current user's identity; GetAllWatches omits the value.
            if (!IsConnected)
                throw new NoConnectionException();
            HttpUrl uri = this.GetUri();
            uri.InsertQuery("watch", this.Session.UserIdentity.Value);
            return new DiscussionWatchReader(uri, this.Session);

        }

        /// <summary>
        /// Gets a reader for all discussion watches currently set by any user.
        /// </summary>
        /// <returns>A DiscussionWatchReader.</returns>
        public DiscussionWatchReader GetAllWatches()
        {
            if (!IsConnected)
                throw new NoConnectionException();
            HttpUrl uri = this.GetUri();
            uri.InsertQuery("watch");
            return new DiscussionWatchReader(uri, this.Session);
        }
        
        /// <summary>
        /// Gets a reader object for topics contained in this discussion.
        /// </summary>
        /// <param name="sortDir">The sort direction.</param>
        /// <param name="beginIndex">The index of first item in the range.</param>
        /// <param name="endIndex">The index of last item in the range.</param>
        /// <returns>A TopicInfoReader for the specified range of Topic objects.</returns>
        public TopicInfoReader GetTopics(SortDirection sortDir, int beginIndex, int endIndex)
        {
            // The query needs a stored Id.
            if (this.IsNew)
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            if (!this.IsConnected)
                throw new NoConnectionException();

            HttpUrl uri = new HttpUrl("/+LF/topic");
            uri.InsertQuery("discussionid", this.Id);
            // The range indexes are passed through unchecked.
            uri.InsertQuery("bidx", beginIndex);
            uri.InsertQuery("eidx", endIndex);
            uri.InsertQuery("sortasc", sortDir == SortDirection.Ascending ? "1" : "0");
            return new TopicInfoReader(uri, this.Session);
        }

        #region ObnevioObject methods

        /// <summary>
        /// Retrieves the discussion data from the server.
        /// </summary>
        /// <param name="keepChanges">False to discard changes to attributes.</param>
        public override void Refresh(bool keepChanges)
        {
            if (!IsConnected)
                throw new NoConnectionException();

            // Loaded into a separate object, so each property below can choose between the local
            // and the server value.
            DiscussionInfo source = new DiscussionInfo(this.Id, this.Session);
            Discussion.GetFromServer(source, GetUri(), this.Session);

            // Restore settings where properties were not changed.
            if (!keepChanges)
            {
                // Without keepChanges, clearing the bits makes every property below take the
                // server value.
                this.WillDelete = false;
                this.setProps = 0; // Discard all changes.
            }

            // Locally modified properties keep their local value.
            if (!IsPropertyModified(DiscussionProperties.Title))
                title = source.title;
            if (!IsPropertyModified(DiscussionProperties.Description))
                description = source.description;

            // Refresh read-only values.
            FolderId = source.FolderId;
            // Read-only values always come from the server.
            CreatorName = source.CreatorName;
            CreatorSid = source.CreatorSid;
            OwnerName = source.OwnerName;
            OwnerSid = source.OwnerSid;
            TopicCount = source.TopicCount;

            base.Refresh(keepChanges);

            // Clear pending flag, if nothing to be saved.
            if (!this.WillDelete && this.setProps == 0)
                this.ClearPending();
        }

        /// <summary>
        /// Saves changes to the discussion to the Repository.
        /// </summary>
        public override void Save()
        {
            if (!IsConnected)
                throw new NoConnectionException();

            // A pending delete wins over pending edits.
            if (this.WillDelete)
            {
                Discussion.DeleteFromServer(GetUri(), this.Session);
                // Id 0 makes the object new again; GetUri then falls back to the folder.
                this.Id = 0;

            }
            else if (IsNew || IsModified)
            {
                // Sanity check, we should not post a POST with no properties set.
                if (IsNew || IsPropertyModified(DiscussionProperties.All))
                    Discussion.SaveToServer(this, GetUri(), IsNew, this.Session);

                // Reset bits to indicate changes no longer
                // pending on the property.
                setProps = 0;
                // Runs after the change bits are cleared.
                base.Save();
            }
            else return; // nothing pending

            // Reached only after a delete or a save; the nothing-pending path returns above.
            ClearPending();
        }

        #endregion

        #region IModifiable members

        /// <summary>
        /// Sets internal bits indicating a property has changed since last refresh.
        /// </summary>
        /// <param name="property">The property that changed.</param>
        private void NoteModification(DiscussionProperties property)
        {
            // Bits accumulate until Save or a non-keeping Refresh clears them.
            this.setProps |= property;
            SetPending();
        }

        /// <summary>
        /// Test if a property has been modified since last refresh.
        /// </summary>
        /// <param name="property">The property to test.</param>
        /// <returns>True if the property has been modified, otherwise false.</returns>
        private bool IsPropertyModified(DiscussionProperties property)
        {
            return (this.setProps & property) != 0;
        }

        #endregion

        #region Xml serialization and deserialization methods

        /// <summary>
        /// Assigns backing fields directly, so loading sets no modification bits. Unknown elements
        /// are skipped. Reading stops at the end of the discussion element or at the end of input.
        /// </summary>
        internal void FromXml(XmlReader reader)
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element
                    && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                {
                    if (reader.LocalName == "id")
                        Id = XmlConvert.ToInt32(reader.ReadString());
                    else if (reader.LocalName == "tocid")
                        FolderId = XmlConvert.ToInt32(reader.ReadString());
                    else if (reader.LocalName == "name")
                        title = reader.ReadString();
                    else if (reader.LocalName == "ownername")
                        OwnerName = reader.ReadString();
                    else if (reader.LocalName == "ownersid")
                        OwnerSid = new SecurityIdentifier(reader.ReadString());
                    else if (reader.LocalName == "creatorname")
                        CreatorName = reader.ReadString();
                    else if (reader.LocalName == "creatorsid")
                        CreatorSid = new SecurityIdentifier(reader.ReadString());
                    else if (reader.LocalName == "descrip")
                        description = reader.ReadString();
                    else if (reader.LocalName == "topiccount")
                        TopicCount = XmlConvert.ToInt32(reader.ReadString());
                }
                else if (reader.NodeType == XmlNodeType.EndElement
                    && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/"
                    && reader.LocalName == "discussion")
                {
                    // Reached the end of this Discussion node. Bail out.
                    break;
                }
            }
        }

        /// <summary>
        /// Converts this discussion to XML and writes it out to the XmlWriter stream.
        /// </summary>
        /// <param name="writer">The stream writer.</param>
        /// <param name="allProps">Can be ignored.</param>
        internal void ToXml(XmlWriter writer, bool allProps)
        {
            // Only the title, as the name attribute, and the description are sent; null becomes an
            // empty string.
            writer.WriteStartElement("LF", "discussion", "http://obnevio.com/namespaces/cr/");
            writer.WriteAttributeString("name", this.title ?? "");
            writer.WriteElementString("LF", "descrip", "http://obnevio.com/namespaces/cr/", this.description ?? "");
            writer.WriteEndElement();
        }

        /// <summary>
        /// Gets the URI to this discussion.
        /// </summary>
        /// <returns>The URI.</returns>
        private HttpUrl GetUri()
        {
            // A stored discussion uses its own URI. A new one posts to its folder's entry URI with
            // a discussion query. Without either Id, it throws.
            if (this.Id != 0)
                return Discussion.GetUri(this.Id);
            if (this.FolderId != 0)
            {
                HttpUrl uri = Entry.GetUri(FolderId);
                uri.InsertQuery("discussion", null);
                return uri;
            }
            throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
        }

        #endregion

        #region SecureObnevioObject methods
        /// <summary>
        /// Must be a DiscussionSecurity for the cast in GetAccessControl to succeed.
        /// </summary>
        internal override ObnevioObjectSecurity CreateNewSecurity()
        {
            return new DiscussionSecurity();
        }

        internal override HttpUrl GetSecurityUri()
        { 
            return this.GetUri(); 
        }
        #endregion

        /// <summary>
        /// Flag-unique values for storing property flags.
        /// </summary>
        [Flags]
        private enum DiscussionProperties
        {
            /// <summary>
            /// Distinct bits so several can be combined in setProps; All tests for any change.
            /// </summary>
            Title = 0x0001,
            Description = 0x0002,
            All = Title | Description
        }
    }
}

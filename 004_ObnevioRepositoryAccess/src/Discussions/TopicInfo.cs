using System;
using System.Security.Principal;
using System.Xml;
using XR = Obnevio.RepositoryAccess.Properties.Resources;

namespace Obnevio.RepositoryAccess.Discussions
{
    /// <summary>
    /// Provides information about a discussion topic and its accompanying ACL and watches.
    /// </summary>
    public class TopicInfo: SecureObnevioObject
    {
        /// <summary>
        /// Bit flags recording which editable properties have pending changes. All is the union of
        /// both, used to test whether any property needs saving.
        /// </summary>
        [Flags]
        enum TopicProperties
        {
            Title = 0x0001,
            Locked = 0x0002,
            All = 0x0003
        }

        /// <summary>
        /// Pending-change flags and creation-only data are excluded from serialization, so a
        /// deserialized copy has no pending property edits.
        /// </summary>
        [NonSerialized]
        TopicProperties setProps;

        string title;
        bool locked;

        /// <summary>
        /// The first comment and its attachments are sent only when the topic is created, and Save
        /// clears them afterwards.
        /// </summary>
        [NonSerialized]
        CommentAttachment[] attach;
        [NonSerialized]
        string firstcomment;

        /// <summary>
        /// Constructs a connected topic object.
        /// </summary>
        /// <param name="topicId">The identifier for this topic.</param>
        /// <param name="session">The session associated with this object.</param>
        public TopicInfo(int topicId, Session session): base(session)
        {
            Id = topicId;
        }

        /// <summary>
        /// Constructs a disconnected topic object.
        /// </summary>
        /// <param name="dicussionId">The identifier of the discussion containing the topic.</param>
        /// <param name="comment">The text of the first comment of the topic.</param>
        /// <param name="attachments">The attachments of the first comment.</param>
        /// <param name="session">The session associated with this object.</param>
        public TopicInfo(int dicussionId, string comment, CommentAttachment[] attachments, Session session): base(session)
        {
            DiscussionId = dicussionId;
            firstcomment = comment;
            attach = attachments;
        }

        /// <summary>
        /// Constructs a disconnected topic object.
        /// </summary>
        /// <param name="source">The source from which the title and status are derived.</param>
        public TopicInfo(TopicInfo source)
        {
            // The copy has Id 0, so it is new. Going through the setters below marks the copied
            // values as modified, so a save writes them.
            DiscussionId = source.DiscussionId;
            firstcomment = source.firstcomment;
            attach = source.attach;

            // The Title setter rejects null, so a null or empty source title is left unset.
            if (!string.IsNullOrEmpty(source.title))
                Title = source.title;

            // The IsLocked setter notes a change only when the value differs, so an unlocked
            // source adds no pending flag.
            IsLocked = source.locked;
        }

        internal TopicInfo(Session session): base(session)
        {
        }


   #region Structural properties - unmodifiable

        /// <summary>
        /// Whether this object has changes pending to save.
        /// </summary>
        public override bool IsModified
        {
            // A pending title or lock change counts as modified, as do pending changes held by the
            // base class, such as security.
            get { return setProps != 0 || base.IsModified; }
        }

        /// <summary>
        /// Whether this object represents a new entry not initially on the server.
        /// </summary>
        public override bool IsNew
        {
            // Id 0 means the topic is not on the server. Save resets Id to 0 after a delete, so a
            // deleted object reads as new again.
            get { return Id == 0; }
        }

        /// <summary>
        /// The numeric identifier for the topic.
        /// </summary>
        public int Id { get; internal set; }

        /// <summary>
        /// The identifier for the discussion
        /// </summary>
        public int DiscussionId { get; private set; }

        /// <summary>
        /// The name of the user or group who created the topic.
        /// </summary>
        public string CreatorName { get; private set; }

        /// <summary>
        /// The Windows SID of the user or group who created the topic.
        /// </summary>
        public SecurityIdentifier CreatorSid { get; private set; }

        /// <summary>
        /// The name of the user or group who owns the topic.
        /// </summary>
        public string OwnerName { get; private set; }

        /// <summary>
        /// The Windows SID of the user or group who owns the topic.
        /// </summary>
        public SecurityIdentifier OwnerSid { get; private set; }

        /// <summary>
        /// The time the first comment in this topic was made.
        /// </summary>
        public DateTime FirstCommentTime { get; private set; }

        /// <summary>
        /// The number of replies in this topic.
        /// </summary>
        public int ReplyCount { get; private set; }

        /// <summary>
        /// The time the last comment in this topic was made.
        /// </summary>
        public DateTime LastPostingTime { get; private set; }

        /// <summary>
        /// The name of the last person or group to make a comment in this topic.
        /// </summary>
        public string LastCommenterName { get; private set; }

        /// <summary>
        /// The Windows SID of the last person or group to make a comment in this topic.
        /// </summary>
        public SecurityIdentifier LastCommenterSid { get; private set; }

        #endregion

        #region Administrative properties - modifiable

        /// <summary>
        /// Provides or sets a human-friendly name for the topic.
        /// </summary>
        public string Title
        {
            get { return title; }
            set
            {
                // Null is rejected, but an empty title is allowed. Assigning the current value
                // marks nothing as modified.
                if (value == null)
                    throw new ArgumentNullException("value");
                if (value != title)
                {
                    title = value;
                    NoteModification(TopicProperties.Title);
                }
            }
        }

        /// <summary>
        /// Whether the topic is locked to new entries.
        /// </summary>
        public bool IsLocked
        {
            get { return locked; }
            set
            {
                if (value != locked)
                {
                    locked = value;
                    NoteModification(TopicProperties.Locked);
                }
            }
        }

        #endregion

        /// <summary>
        /// Gets the effective access rights of the current user for this topic.
        /// </summary>
        /// <returns>The effective access rights of the current user.</returns>
        public TopicRights GetEffectiveRights()
        {
            return (TopicRights)GetEffectiveMask();
        }

        /// <summary>
        /// Gets the effective access rights of the specified user or group for this topic.
        /// </summary>
        /// <param name="ident">The identity for which access rights are sought.</param>
        /// <returns>The effective access rights of the queried identity.</returns>
        public TopicRights GetEffectiveRights(IdentityReference ident)
        {
            return (TopicRights)GetEffectiveMask(ident);
        }

        /// <summary>
        /// Gets the effective access rights of the specified user or group for this topic.
        /// </summary>
        /// <param name="lfAcct">The Obnevio identity for which access rights are sought.</param>
        /// <returns>The effective access rights of the queried identity.</returns>
        public TopicRights GetEffectiveRights(AccountReference lfAcct)
        {
            return (TopicRights)GetEffectiveMask(lfAcct);
        }

        /// <summary>
        /// Gets the ACL of the topic.
        /// </summary>
        /// <returns>An object representing the ACL of the topic.</returns>
        public TopicSecurity GetAccessControl()
        {
            return (TopicSecurity)GetSecurity();
        }

        /// <summary>
        /// Replaces the ACL of the topic.
        /// </summary>
        /// <param name="newRights">The new ACL.</param>
        public void SetAccessControl(TopicSecurity newRights)
        {
            SetSecurity(newRights);
        }

        /// <summary>
        /// Gets the list of watches for the topic by the current caller.
        /// </summary>
        /// <returns>A reader that will return all the watches for the current user
        /// for the topic.</returns>
        public DiscussionWatchReader GetMyWatches()
        {
            // The watch query carries the current user's SID string, limiting the result to that
            // user's watches.
            if (!IsConnected)
                throw new NoConnectionException();

            HttpUrl uri = GetUri();
            uri.InsertQuery("watch", Session.UserIdentity.Value);
            return new DiscussionWatchReader(uri, Session);
        }

        /// <summary>
        /// Gets the complete list of watches for the topic.
        /// </summary>
        /// <returns>A reader that will return all the watches for the all users
        /// for the topic.  The caller must have the AddAnyWatch right to receive
        /// the list.</returns>
        public DiscussionWatchReader GetAllWatches()
        {
            if (!IsConnected)
                throw new NoConnectionException();

            HttpUrl uri = GetUri();
            // A watch query with no value asks for the watches of every user.
            uri.InsertQuery("watch");
            return new DiscussionWatchReader(uri, Session);
        }

        /// <summary>
        /// Gets the list of comments for the topic.
        /// </summary>
        /// <param name="sortDir">The direction in which the comments should be sorted.</param>
        /// <param name="beginIndex">The zero-based index of the first comment in the list to return.
        /// To retrieve all available comments, specify 0.</param>
        /// <param name="endIndex">The zero-based index of the last comment in the list to return.
        /// To retrieve all available comments, specify 0.</param>
        /// <returns>A reader that will return the desired comments.</returns>
        public CommentInfoReader GetComments(SortDirection sortDir, int beginIndex, int endIndex)
        {
            // The identity check comes first, so a new topic fails as not identified even when it
            // is disconnected.
            if (IsNew)
                throw new InvalidOperationException(XR.EIC_NOT_IDENTIFIED);
            if (!IsConnected)
                throw new NoConnectionException();

            HttpUrl uri = new HttpUrl("/+LF/comment");
            uri.InsertQuery("topicid", Id);
            uri.InsertQuery("bidx", beginIndex);
            uri.InsertQuery("eidx", endIndex);
            // The server expects "1" for ascending order; any other direction is sent as "0".
            uri.InsertQuery("sortasc", sortDir == SortDirection.Ascending ? "1" : "0");
            return new CommentInfoReader(uri, Session);
        }

        /// <summary>
        /// Reverts any changes pending on the object, and loads fresh values from the server.
        /// </summary>
        public override void Refresh(bool keepChanges)
        {
            if (IsNew)
                throw new InvalidOperationException(XR.EIC_NOT_IDENTIFIED);
            if (!IsConnected)
                throw new NoConnectionException();

            // Loads into a temporary object, so this object's pending edits survive until they are
            // merged below.
            TopicInfo topic = new TopicInfo(Id, Session);
            Topic.GetFromServer(topic, topic.GetUri(), Session);

            // Without keepChanges, pending deletes and property edits are dropped before the
            // merge, so the server values below overwrite everything.
            if (!keepChanges)
            {
                WillDelete = false;
                setProps = 0;
            }

            // A title or lock change still pending (kept by keepChanges) keeps its local value
            // instead of the server value.
            if (!IsPropertyModified(TopicProperties.Title))
                title = topic.title;

            if (!IsPropertyModified(TopicProperties.Locked))
                locked = topic.locked;

            CreatorName = topic.CreatorName;
            CreatorSid = topic.CreatorSid;
            OwnerName = topic.OwnerName;
            OwnerSid = topic.OwnerSid;
            ReplyCount = topic.ReplyCount;
            FirstCommentTime = topic.FirstCommentTime;
            LastCommenterName = topic.LastCommenterName;
            LastCommenterSid = topic.LastCommenterSid;
            LastPostingTime = topic.LastPostingTime;
            DiscussionId = topic.DiscussionId;

            // The base class refreshes its own state first; the pending marker is cleared only if
            // nothing at all remains pending.
            base.Refresh(keepChanges);

            if (!WillDelete && setProps == 0)
                ClearPending();
        }

        /// <summary>
        /// Saves any pending changes to the object.
        /// </summary>
        public override void Save()
        {
            if (!IsConnected)
                throw new NoConnectionException();

            // A pending delete takes precedence over any other pending edit, which is then not
            // sent.
            if (WillDelete)
            {
                Discussion.DeleteFromServer(GetUri(), Session);
                Id = 0;
            }
            else if (IsNew || IsModified)
            {
                if (IsNew)
                {
                    // Creation sends the first comment and its attachments. They are dropped
                    // afterwards so a later save cannot resend them.
                    Topic.SaveToServer(this, GetUri(), true, Session);
                    firstcomment = null;
                    attach = null;
                }

                // The creation payload carries no lock state, so a new topic with pending edits is
                // saved a second time to apply them.
                if (IsPropertyModified(TopicProperties.All))
                    Topic.SaveToServer(this, GetUri(), false, Session);
                // The property flags are reset before the base save, so they are already cleared
                // if that save throws.
                setProps = 0;

                base.Save();
            }
            else
                return;
            // Reached only after a delete or a save; an unchanged object returns early and keeps
            // its pending marker as is.
            ClearPending();
        }

        void NoteModification(TopicProperties property)
        {
            setProps |= property;
            SetPending();
        }

        /// <summary>
        /// Gets whether the given property has changes pending.
        /// </summary>
        /// <param name="property">The property to check for possible changes.</param>
        /// <returns>Whether the property has changes pending.</returns>
        bool IsPropertyModified(TopicProperties property)
        {
            return (setProps & property) != 0;
        }

        /// <summary>
        /// Initializes the object from an XML node.
        /// </summary>
        /// <param name="reader">The reader with points to the start-element node
        /// of the topic.</param>
        internal void FromXml(XmlReader reader)
        {
            // Reads child elements until the end of the topic element, and unknown names are
            // skipped. Times use the RFC 1123 "r" pattern adjusted to UTC, and islocked is true
            // only for "1".
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace)
                {
                    if (reader.LocalName == "id")
                        Id = XmlConvert.ToInt32(reader.ReadString());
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
                    else if (reader.LocalName == "lastcommentername")
                        LastCommenterName = reader.ReadString();
                    else if (reader.LocalName == "lastcommentersid")
                        LastCommenterSid = new SecurityIdentifier(reader.ReadString());
                    else if (reader.LocalName == "firstcommenttime")
                        FirstCommentTime = DateTime.ParseExact(reader.ReadString(), "r", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);
                    else if (reader.LocalName == "lastcommenttime")
                        LastPostingTime = DateTime.ParseExact(reader.ReadString(), "r", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);
                    else if (reader.LocalName == "islocked")
                        locked = reader.ReadString() == "1";
                    else if (reader.LocalName == "discussionid")
                        DiscussionId = XmlConvert.ToInt32(reader.ReadString());
                    else if (reader.LocalName == "replycount")
                        ReplyCount = XmlConvert.ToInt32(reader.ReadString());
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == XmlUtil.LfNamespace
                    && reader.LocalName == "topic")
                    break;
            }
        }

        /// <summary>
        /// Persist the topic on the server.
        /// </summary>
        /// <param name="writer">The XML writer.</param>
        /// <param name="create">True to create a new topic;
        /// False to save changes to an existing topic.</param>
        internal void ToXml(XmlWriter writer, bool create)
        {
            // The title is always written, with null sent as empty. Creation adds the discussion
            // id, the attachments (null entries skipped) and the first comment. An update adds
            // only the lock state.
            writer.WriteStartElement("LF", "topic", XmlUtil.LfNamespace);
            writer.WriteAttributeString("name", title ?? "");
            if (create)
            {
                writer.WriteAttributeString("discussionid",
                    DiscussionId.ToString(System.Globalization.CultureInfo.InvariantCulture));

                writer.WriteStartElement("LF", "attachments", XmlUtil.LfNamespace);
                if (attach != null)
                    foreach (CommentAttachment a in attach)
                        if (a != null)
                        {
                            writer.WriteStartElement("LF", "attachment", XmlUtil.LfNamespace);
                            writer.WriteAttributeString("tocid",
                                a.DocumentId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            writer.WriteAttributeString("descrip",
                                a.Description ?? "");
                            writer.WriteEndElement();
                        }
                writer.WriteEndElement();

                writer.WriteElementString("LF", "text", XmlUtil.LfNamespace,
                    this.firstcomment ?? "");
            }
            else
            {
                writer.WriteAttributeString("islocked", IsLocked ? "1" : "0");
            }
            writer.WriteEndElement();
        }

        HttpUrl GetUri()
        {
            // A new topic posts to the topic collection; an existing one uses its own URI.
            if (Id != 0)
                return Topic.GetUri(Id);
            return new HttpUrl("/+LF/topic");
        }

        #region ObnevioObjectSecurity members

        internal override ObnevioObjectSecurity CreateNewSecurity()
        {
            return new TopicSecurity();
        }

        internal override HttpUrl GetSecurityUri()
        {
            return GetUri();
        }

        #endregion
    }
}

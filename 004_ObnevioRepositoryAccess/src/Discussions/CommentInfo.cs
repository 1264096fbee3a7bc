using System;
using Obnevio.HttpClient;
using System.Collections.Generic;
using System.Xml;
using System.Security.Principal;
using Obnevio.RepositoryAccess;
using System.Globalization;

namespace Obnevio.RepositoryAccess.Discussions
{
    /// <summary>
    /// Represents a comment posted in a Discussions topic.
    /// </summary>
    public class CommentInfo : ObnevioObject
    {
        string body;

        /// <summary>
        /// Not serialized, so a deserialized copy reports no pending changes.
        /// </summary>
        [NonSerialized] CommentProperties setProps;

        /// <summary>
        /// Body and attachments are tracked separately so a refresh can keep one local change and
        /// take the server value of the other.
        /// </summary>
        [Flags]
        private enum CommentProperties
        {
            Body = 2,
            Attachment = 1,
        }

        /// <summary>
        /// Initializes a CommentInfo that refers to the comment with the specified ID.
        /// </summary>
        /// <param name="commentId">The ID of the comment to retrieve from the server.</param>
        /// <param name="session">The session in which to retrieve the information from the server.</param>
        public CommentInfo(int commentId, Session session)
            : base(session)
        {
            Id = commentId;
        }
        /// <summary>
        /// Initializes a new CommentInfo.
        /// </summary>
        /// <param name="topicId">The ID of the topic which the comment is posted to.</param>
        /// <param name="inReplyTo">The ID of the comment that this comment should be in reply to, or zero if it is a root comment.</param>
        /// <param name="session">The session in which to create the comment on save.</param>
        public CommentInfo(int topicId, int inReplyTo, Session session)
            : base(session)
        {
            TopicId = topicId;
            InReplyTo = inReplyTo;
        }

        internal CommentInfo(Session session) : base(session) { }

        /// <summary>
        /// Creates a new object which is a copy of the source object. The new object is not connected and does not share any pending changes with the source object.
        /// </summary>
        public CommentInfo(CommentInfo source)
        {
            // Copying goes through Body and AddAttachment, so the new object is marked modified
            // for the copied content.
            if (!string.IsNullOrEmpty(source.body))
                Body = source.body;
            if (source.attachments != null)
            {
                foreach (CommentAttachment c in source.attachments)
                {
                    AddAttachment(c);
                }
            }
            TopicId = source.TopicId;
            // The Id is not copied, so the copy is new and is created as a new comment on save.
            this.InReplyTo = source.InReplyTo;
        }



        /// <summary>
        /// Returns true if the object has local changes which have not been committed by Save.
        /// </summary>
        public override bool IsModified
        {
            get
            {
                return (setProps != 0);
            }
        }
        /// <summary>
        /// Returns true if the object has not been saved to the server yet.
        /// </summary>
        public override bool IsNew
        {
            get { return this.Id == 0; }
        }

        /// <summary>
        /// Gets the ID of this comment, or zero if it has not been posted yet.
        /// </summary>
        public int Id
        {
            get;
            internal set;
        }
        public DateTime PostedTime
        {
            get;
            private set;
        }
        public DateTime LastEditedTime
        {
            get;
            private set;
        }
        public string AuthorName
        {
            get;
            private set;
        }
        public SecurityIdentifier AuthorSid
        {
            get;
            private set;
        }
        public int InReplyTo
        {
            get;
            private set;
        }
        /// <summary>
        /// Gets or sets the text body of the comment.
        /// </summary>
        public string Body
        {
            get
            {
                return body;
            }
            set
            {
                // Setting an equal value does not mark the comment modified.
                if (value != body)
                {
                    body = value;
                    NoteModification(CommentProperties.Body);
                }
            }
        }

        /// <summary>
        /// Gets the ID of the topic to which this comment was posted.
        /// </summary>
        public int TopicId
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the ID of the discussion containing the topic that this comment was posted to.
        /// </summary>
        public int DiscussionId
        {
            get;
            private set;
        }

        public CommentAttachment[] Attachments
        {
            get
            {
                // A copy is returned, so changes to the array do not affect the comment.
                if (attachments != null)
                    return attachments.ToArray();
                else
                    return new CommentAttachment[0];
            }
        }
        /// <summary>
        /// Adds a reference to a document.
        /// </summary>
        /// <returns>Returns false if the document already exists in the list.</returns>
        public bool AddAttachment(DocumentInfo doc, string description)
        {
            if (doc == null)
                throw new ArgumentNullException("doc");

            return AddAttachment(new CommentAttachment() { DocumentId = doc.Id, Description = description, FileSize = doc.ElecDocumentSize });
        }
        /// <summary>
        /// Adds a reference to a document. You must set the DocumentId and Description properties of the CommentAttachment.
        /// </summary>
        /// <returns>Returns false if the document already exists in the list.</returns>
        public bool AddAttachment(CommentAttachment newAttach)
        {
            // A null attachment is ignored and returns false here, while InsertAttachment throws
            // for null.
            if (newAttach == null)
                return false;
            if (attachments == null)
                attachments = new List<CommentAttachment>();

            // Unique by document id: adding an attachment whose document id is already present is
            // refused and nothing is marked modified.
            foreach (CommentAttachment c in attachments)
            {
                // make sure attachments are unique
                if (c.DocumentId == newAttach.DocumentId)
                    return false;
            }
            attachments.Add(newAttach);

            NoteModification(CommentProperties.Attachment);
            return true;
        }
        /// <summary>
        /// Inserts a reference to a document.
        /// </summary>
        public void InsertAttachment(int index, DocumentInfo doc, string description)
        {
            if (doc == null)
                throw new ArgumentNullException("doc");

            InsertAttachment(index, new CommentAttachment() { DocumentId = doc.Id, Description = description, FileSize = doc.ElecDocumentSize });
        }
        /// <summary>
        /// Inserts a reference to a document. You must set the DocumentId and Description properties of the CommentAttachment.
        /// </summary>
        public void InsertAttachment(int index, CommentAttachment newAttach)
        {
            if (newAttach == null)
                throw new ArgumentNullException("newAttach");

            if (attachments == null)
                attachments = new List<CommentAttachment>();

            // Unlike AddAttachment, insertion does not check for duplicate document ids.
            attachments.Insert(index, newAttach);
            NoteModification(CommentProperties.Attachment);
        }
        /// <summary>
        /// Removes the attachment at the specified zero-based index.
        /// </summary>
        public void RemoveAttachmentAt(int index)
        {
            // Ensures a list exists; RemoveAt on an empty list then throws
            // ArgumentOutOfRangeException for any index.
            if (attachments == null)
                attachments = new List<CommentAttachment>();

            attachments.RemoveAt(index);
            NoteModification(CommentProperties.Attachment);
        }
        /// <summary>
        /// Removes the attachment of the specified document ID.
        /// </summary>
        /// <returns>Returns true if at least one attachment was removed.</returns>
        public bool RemoveAttachment(int docId)
        {
            if (attachments == null)
                attachments = new List<CommentAttachment>();

            // Removes every attachment with that document id, and marks the comment modified only
            // when at least one was removed.
            int count = attachments.RemoveAll((CommentAttachment rule) => { return rule.DocumentId == docId; });
            if (count > 0)
                NoteModification(CommentProperties.Attachment);
            return count > 0;
        }

        /// <summary>
        /// Retrieves the current state of the object from the server. If keepChanges is true, the changes which have not been saved on the client will be kept. Otherwise, those changes will be dropped.
        /// </summary>
        public override void Refresh(bool keepChanges)
        {
            if (!IsConnected)
                throw new NoConnectionException();

            // Reads into a temporary object so the local modification flags decide which fields
            // are replaced.
            CommentInfo temp = new CommentInfo(Id, Session);
            Comment.GetFromServer(temp, GetUri(), Session);

            // discard client-side changes
            if (!keepChanges)
            {
                WillDelete = false;
                setProps = 0;
            }

            if (!IsPropertyModified(CommentProperties.Attachment))
                attachments = temp.attachments;
            if (!IsPropertyModified(CommentProperties.Body))
                body = temp.body;

            // Server-controlled values always replace local ones.
            Id = temp.Id;
            AuthorName = temp.AuthorName;
            AuthorSid = temp.AuthorSid;
            PostedTime = temp.PostedTime;
            LastEditedTime = temp.LastEditedTime;
            DiscussionId = temp.DiscussionId;
            TopicId = temp.TopicId;

            // dirty flag
            if (!WillDelete && setProps == 0)
                ClearPending();
        }
        /// <summary>
        /// Saves the changes on the client back to the server.
        /// </summary>
        public override void Save()
        {
            if (!IsConnected)
                throw new NoConnectionException();
            // After deletion Id is reset to 0, so the object becomes new again and a later save
            // would create it.
            if (WillDelete)
            {
                Discussion.DeleteFromServer(GetUri(), Session);
                Id = 0;
                ClearPending();
                return;
            }
            else if (IsNew)
                Comment.SaveToServer(this, GetUri(), true, Session);
            else if (IsModified)
                Comment.SaveToServer(this, GetUri(), false, Session);
            else
            {
                // Nothing to save: no request is sent.
                return;
            }
            setProps = 0;
            ClearPending();
        }


        List<CommentAttachment> attachments;

        void NoteModification(CommentProperties property)
        {
            setProps |= property;
            SetPending();
        }

        bool IsPropertyModified(CommentProperties property)
        {
            return (setProps & property) != 0;
        }

        internal void FromXml(XmlReader reader)
        {
            while (reader.Read())
            {
                // Reads until the end of the comment element; only child elements in the protocol
                // namespace are interpreted.
                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace)
                {
                    if (reader.LocalName == "id")
                        Id = XmlConvert.ToInt32(reader.ReadString());
                    else if (reader.LocalName == "creatorname")
                        AuthorName = reader.ReadString();
                    else if (reader.LocalName == "creatorsid")
                        AuthorSid = new SecurityIdentifier(reader.ReadString());
                    else if (reader.LocalName == "postedtime")
                        PostedTime = DateTime.ParseExact(reader.ReadString(), "r", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);
                    else if (reader.LocalName == "editedtime")
                        LastEditedTime = DateTime.ParseExact(reader.ReadString(), "r", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);
                    else if (reader.LocalName == "discussionid")
                        DiscussionId = XmlConvert.ToInt32(reader.ReadString());
                    else if (reader.LocalName == "topicid")
                        TopicId = XmlConvert.ToInt32(reader.ReadString());
                    else if (reader.LocalName == "attachments")
                    {
                        // An attachments element always replaces the list, and an empty element
                        // leaves it empty.
                        attachments = new List<CommentAttachment>();

                        // An empty element has no end tag, so the inner loop would otherwise read
                        // past it.
                        if (reader.IsEmptyElement)
                            continue;

                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "attachments" && reader.NamespaceURI == XmlUtil.LfNamespace)
                                break;

                            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "attachment" && reader.NamespaceURI == XmlUtil.LfNamespace)
                            {
                                CommentAttachment att = new CommentAttachment();
                                att.FromXml(reader);
                                attachments.Add(att);
                            }
                        }
                    }

                    else if (reader.LocalName == "text")
                        body = reader.ReadString();
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == XmlUtil.LfNamespace && reader.LocalName == "comment")
                    break;
            }
        }

        internal void ToXml(XmlWriter writer, bool create)
        {
            writer.WriteStartElement("LF", "comment", XmlUtil.LfNamespace);
            if (attachments != null && attachments.Count > 0)
            {
                writer.WriteStartElement("LF", "attachments", XmlUtil.LfNamespace);
                foreach (CommentAttachment attachment in attachments)
                {
                    // Null entries are skipped when writing.
                    if (attachment != null)
                    {
                        writer.WriteStartElement("LF", "attachment", XmlUtil.LfNamespace);

                        writer.WriteAttributeString("tocid", attachment.DocumentId.ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("descrip", attachment.Description ?? "");

                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
            }
            // The text element is always written, even when the body is null.
            writer.WriteElementString("LF", "text", XmlUtil.LfNamespace, body);

            writer.WriteEndElement();
        }

        private HttpUrl GetUri()
        {
            // A posted comment is addressed by its id; a new one is posted to the comment
            // collection with its topic id, which must be positive.
            if (Id > 0)
                return Comment.GetUri(Id);
            else
            {
                HttpUrl url = new HttpUrl("/+LF/comment");
                if (TopicId > 0)
                    url.InsertQuery("topicid", TopicId);
                else
                    throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
                return url;
            }
        }
    }
}

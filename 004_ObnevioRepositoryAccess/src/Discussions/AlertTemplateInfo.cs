using System;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Activity;
using System.Xml;
using Obnevio.RepositoryAccess;

namespace Obnevio.RepositoryAccess.Discussions
{
    /// <summary>
    /// Alert Template object allows a user to retrieve, create, delete, and update an
    /// alert template for a folder. Discussions must be enabled for the given folder.
    /// </summary>
    public class AlertTemplateInfo : ObnevioObject
    {
        private string name;
        private string subject;
        private string body;

        /// <summary>
        /// Bit flags, one per user-settable field, so several pending edits can be tracked at once;
        /// All (0x07) is the union of Name, Subject and Body.
        /// </summary>
        [Flags]
        private enum ATemplateProperties
        {
            Name = 0x01,
            Subject = 0x02,
            Body = 0x04,

            All = 0x07
        }

        /// <summary>
        /// Records which fields the client changed since the last save or refresh; zero means
        /// nothing is pending.
        /// </summary>
        [NonSerialized]
        private ATemplateProperties setProps;

        /// <summary>
        /// Create the object, but do not save to the server. Use this method when the remote template
        /// object will not yet exist.
        /// </summary>
        /// <param name="parentFolder">Folder containing the template.</param>
        public AlertTemplateInfo(FolderInfo parentFolder)
            : base(parentFolder.Session)
        {
            // Id stays zero, so the object counts as new and the first Save posts to the folder
            // rather than updating.
            this.FolderId = parentFolder.Id;
        }

        /// <summary>
        /// Creates the object for an existing alert template of the given folder.
        /// </summary>
        /// <param name="discussionAlertTemplateId">discussion alert template id</param>
        /// <param name="folderId">folder id</param>
        /// <param name="session">session</param>
        public AlertTemplateInfo(int discussionAlertTemplateId, int folderId, Session session)
            : base(session)
        {
            Id = discussionAlertTemplateId;
            this.FolderId = folderId;
        }

        internal AlertTemplateInfo(Session session)
            : base(session)
        {

        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="source"></param>
        public AlertTemplateInfo(AlertTemplateInfo source)
        {
            // Only non-empty values go through the setters, so the copy is marked modified exactly
            // for the fields it carries; Id is not copied, so the copy is always new.
            if (!String.IsNullOrEmpty(source.name))
            {
                Name = source.name;
            }
            if (!String.IsNullOrEmpty(source.subject))
            {
                Subject = source.subject;
            }
            if (!String.IsNullOrEmpty(source.body))
            {
                Body = source.body;
            }
            this.FolderId = source.FolderId;
        }

        // The discussion alert Template is modified if any of the
        // properties are set
        public override bool IsModified
        {
            get
            {
                // Any set flag counts, even when the value was set back to what the server holds.
                return setProps != 0;
            }

        }

        public override bool IsNew
        {
            get
            {
                // Zero marks a template that has not been created on the server; GetUri then
                // builds a post address without an id.
                return Id == 0;
            }
        }

        // The discussion alert template Id 
        public int Id
        {
            get;
            internal set;
        }

        // The folder Id that the discussion alert template belongs to 
        public int FolderId
        {
            get;
            internal set;
        }

        // This is the name of the template as displayed to the user
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                // Assigning an equal value does not mark the field dirty, so it will not block the
                // server value on Refresh.
                if (name != value)
                {
                    name = value;
                    NoteModification(ATemplateProperties.Name);
                }
            }
        }

        // This is the subject line of the email message to be sent
        public string Subject
        {
            get
            {
                return subject;
            }
            set
            {
                if (subject != value)
                {
                    subject = value;
                    NoteModification(ATemplateProperties.Subject);
                }
            }
        }

        // This is the body of the email Message to be sent
        public string Body
        {
            get
            {
                return body;
            }
            set
            {
                if (body != value)
                {
                    body = value;
                    NoteModification(ATemplateProperties.Body);
                }
            }
        }

        public override void Refresh(bool keepChanges)
        {
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }

            // A fresh object with no flags set takes in every server field without touching this
            // instance's pending edits.
            AlertTemplateInfo serverAlertTemplateInfo = new AlertTemplateInfo(Id, this.FolderId, this.Session);
            AlertTemplate.GetFromServer(serverAlertTemplateInfo, this.GetUri(), this.Session);

            // Dropping local edits must happen before the merge below, so every field then takes
            // the server value.
            if (!keepChanges)
            {
                WillDelete = false;
                setProps = 0;
            }

            // Which Property did the client last change? If the client did not modify a setProp,
            // then the client needs to replace it with the servers value.

            if (!IsPropertyModified(ATemplateProperties.Body))
            {
                body = serverAlertTemplateInfo.body;
            }

            if (!IsPropertyModified(ATemplateProperties.Name))
            {
                name = serverAlertTemplateInfo.name;
            }

            if (!IsPropertyModified(ATemplateProperties.Subject))
            {
                subject = serverAlertTemplateInfo.subject;
            }

            // Server decides to which folder they reside in. Processes it same
            // as if the client does a save during a refresh
            FolderId = serverAlertTemplateInfo.FolderId;

            // The id is always taken from the server, which also fixes the identity of an object
            // created with only a folder id.
            Id = serverAlertTemplateInfo.Id;

            // clear out pending status if not doing anything else
            if (!WillDelete && setProps == 0)
            {
                ClearPending();
            }

        }

        public override void Save()
        {
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }

            // Delete wins over any pending edits; resetting Id to zero makes the object count as
            // new again.
            if (WillDelete)
            {
                AlertTemplate.DeleteFromServer(this.GetUri(), this.Session);
                Id = 0;
            }
            else if (IsNew || IsModified)
            {
                // Every set flag lies within All, so for a modified object this test always passes
                // and the server call always runs.
                if (IsNew || IsPropertyModified(ATemplateProperties.All))
                {
                    AlertTemplate.SaveToServer(this, this.GetUri(), IsNew, this.Session);
                }
                // Flags are cleared only after the server call returns, so a failed save keeps the
                // edits for a retry.
                setProps = 0;
            }
            // else no need to save
            else
            {
                return;
            }

            // if we haven't thrown, we've sucessfully saved to/deleted from server.
            ClearPending();
        }

        // This method returns an uri for the appropriate resource.
        private HttpUrl GetUri()
        {
            // Without a positive folder id there is no resource to address, so an exception is
            // thrown instead of building a bad URI.
            if (FolderId > 0)
            {
                HttpUrl discussionsTemplateUri = Entry.GetUri(FolderId);

                // Includes an ID (for put or delete)
                if (Id > 0)
                {
                    discussionsTemplateUri.InsertQuery("atempl", Id);
                }
                // Does not, corresponding to a destination folder ID instead (for posts)
                else
                {
                    discussionsTemplateUri.InsertQuery("atempl");
                }

                return discussionsTemplateUri;
            }
            else
            {
                throw new InvalidOperationException(global::Obnevio.RepositoryAccess.Properties.Resources.EIC_NOT_IDENTIFIED);
            }

        }

        internal void FromXml(XmlReader reader)
        {
            // Reads child elements until the closing alertempl tag, leaving the reader just after
            // this template for the next one.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && XmlUtil.LfNamespace == reader.NamespaceURI)
                {
                    if (reader.LocalName == "id")
                    {
                        Id = XmlConvert.ToInt32(reader.ReadString());
                    }
                    else if (reader.LocalName == "tocid")
                    {
                        FolderId = XmlConvert.ToInt32(reader.ReadString());
                    }
                    else if (reader.LocalName == "name")
                    {
                        name = reader.ReadString();
                    }
                    else if (reader.LocalName == "subject")
                    {
                        subject = reader.ReadString();
                    }
                    else if (reader.LocalName == "text")
                    {
                        body = reader.ReadString();
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement && XmlUtil.LfNamespace == reader.NamespaceURI && reader.LocalName == "alertempl")
                {
                    break;
                }
            }
        }

        /// <summary>
        /// allProps is not used; all three fields are always written, with null sent as an empty
        /// string.
        /// </summary>
        internal void ToXml(XmlWriter writer, bool allProps)
        {
            // Name and subject go as attributes, while the body goes as a child element named
            // text.
            writer.WriteStartElement("LF", "alertempl", XmlUtil.LfNamespace);
            writer.WriteAttributeString("name", name ?? ""); 
            writer.WriteAttributeString("subject", subject ?? "");
            writer.WriteElementString("LF", "text", XmlUtil.LfNamespace, body ?? "");
            writer.WriteEndElement();
        }

        // Notes that one of the items has changed, and therefore, the object needs to be saved.
        private void NoteModification(ATemplateProperties property)
        {
            setProps |= property;
            SetPending();
        }

        // Allows us to note that a particular property has changed, so that when we Refresh the
        // object, we pay attention to what the server is sending us.
        private bool IsPropertyModified(ATemplateProperties property)
        {
            return ((setProps & property) != 0);
        }
    }
}

using System;
using System.Xml;
using Obnevio.RepositoryAccess.Discussions;
using HttpClient = global::Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess.Discussions
{
    /// <summary>
    /// This class contains the properties of a comment template.
    /// </summary>
    /// <seealso cref="RepositoryAccess.Discussions.Discussion"/>
    /// <seealso cref="RepositoryAccess.Discussions.DiscussionInfo"/>
    public partial class CommentTemplateInfo : ObnevioObject
    {
        /// <summary>
        /// These bit flags record which properties were set locally, so Refresh and Save can tell
        /// modified fields from server values.
        /// </summary>
        [Flags]
        private enum CommentTemplateProperties
        {
            Name = 0x1,
            Body = 0x2
        }

        /// <summary>
        /// NonSerialized keeps the change flags out of serialized copies.
        /// </summary>
        [NonSerialized]
        private CommentTemplateProperties setProps = 0;

        private string name;
        private string body;

        /// <summary>
        /// Constructs a CommentTemplateInfo object attached to an existing comment template
        /// on the repository.
        /// </summary>
        /// <param name="commentTemplateId">
        /// The ID of the comment template.
        /// </param>
        /// <param name="folderId">
        /// The ID of the folder to which the discussion and comment template belong.
        /// </param>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <seealso cref="RepositoryAccess.Discussions.Discussion"/>
        /// <seealso cref="RepositoryAccess.Discussions.DiscussionInfo"/>
        public CommentTemplateInfo (int commentTemplateId, int folderId, Session session)
            : base (session)
        {
            Id = commentTemplateId;
            FolderId = folderId;
        }
        
        /// <summary>
        /// Constructs a CommentTemplateInfo object for a new comment template that is to be
        /// created on the repository.
        /// </summary>
        /// <param name="parentFolder">The FolderInfo object of the folder where the new
        /// discussion will reside. The discussion and comment template share the same
        /// folder.</param>
        /// <seealso cref="RepositoryAccess.Discussions.Discussion"/>
        /// <seealso cref="RepositoryAccess.Discussions.DiscussionInfo"/>
        /// <exception cref="ArgumentNullException">Thrown when parentFolder is null.</exception>
        public CommentTemplateInfo (FolderInfo parentFolder)
        {
            if (parentFolder == null)
                throw new ArgumentNullException("parentFolder");
            Session = parentFolder.Session;
            FolderId = parentFolder.Id;
        }

        /// <summary>
        /// Used for objects that are filled later by FromXml.
        /// </summary>
        internal CommentTemplateInfo (Session session)
            : base(session)
        { }

        /// <summary>
        /// Constructs a CommentTemplateInfo object allowing the caller to specify the properties of
        /// a new or revised comment template.  The new comment template will contain the properties
        /// of the source comment template.
        /// </summary>
        /// <param name="source">The CommentTemplateInfo object that acts as a source for the new comment template info object.</param>
        public CommentTemplateInfo (CommentTemplateInfo source)
        {
            if (!string.IsNullOrEmpty(source.body))
                Body = source.body;
            if (!string.IsNullOrEmpty(source.name))
                Name = source.name;
            FolderId = source.FolderId;
        }

        #region Public Properties

        /// <summary>
        /// Gets the ID of the comment template.
        /// <example>
        /// If the comment template is the second comment, the Id property will return 2.
        /// </example>
        /// </summary>
        /// <returns>An integer representing the comment template ID, which is the comment order.</returns>
        public int Id { get; internal set; }

        /// <summary>
        /// Gets the ID of the comment template's parent folder.
        /// </summary>
        public int FolderId { get; private set; }

        /// <summary>
        /// Gets or sets the name of the comment template.
        /// </summary>
        public string Name
        {
            get { return name; }
            set
            {
                // The flag is raised only when the value actually changes, so assigning the same
                // value does not mark the object dirty.
                if (name != value)
                {
                    name = value;
                    NoteModification(CommentTemplateProperties.Name);
                }
            }
        }

        /// <summary>
        /// Gets or sets the body of the comment.
        /// </summary>
        public string Body
        {
            get { return body; }
            set
            {
                if (body != value)
                {
                    body = value;
                    NoteModification(CommentTemplateProperties.Body);
                }
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Updates this object with values from the repository.
        /// </summary>
        /// <param name="keepChanges">
        /// Whether to retain the modifications made to this object prior to refreshing from the repository.
        /// </param>
        /// <exception cref="NoConnectionException">Thrown when the method is called and this object is not connected to a Obnevio Server.</exception>
        /// <remarks>
        /// If true, the method will only overwrite the local values that have not been modified.
        /// </remarks>
        public override void Refresh (bool keepChanges)
        {
            if (!IsConnected)
                throw new NoConnectionException();
            // A fresh object receives the server values, so this object is not partly overwritten
            // if the fetch fails.
            CommentTemplateInfo val = new CommentTemplateInfo(Id, FolderId, Session);
            CommentTemplate.GetFromServer(val, GetUri(), Session);
            if (!keepChanges)
            {
                // Without keepChanges, pending deletes and local edits are dropped before the
                // merge, so every field takes the server value.
                WillDelete = false;
                setProps = 0;
            }
            if (!IsPropertyModified(CommentTemplateProperties.Body))
                body = val.body;
            if (!IsPropertyModified(CommentTemplateProperties.Name))
                name = val.name;
            FolderId = val.FolderId;
            Id = val.Id;
            // The object is marked clean only when nothing local remains to save.
            if (!WillDelete && setProps == 0)
                ClearPending();
        }

        /// <summary>
        /// Saves this comment template to the repository.
        /// </summary>
        /// <exception cref="NoConnectionException">Thrown when the method is called and this object is not connected to a Obnevio Server.</exception>
        public override void Save ()
        {
            if (!IsConnected)
                throw new NoConnectionException();
            if (WillDelete)
            {
                CommentTemplate.DeleteFromServer(GetUri(), Session);
                // Id is reset to 0 after a delete, so later GetUri calls address the collection
                // rather than the removed template.
                Id = 0;
            }
            else if (IsNew || IsModified)
            {
                CommentTemplate.SaveToServer(this, GetUri(), IsNew, Session);
                // A successful save clears the change flags; ClearPending below then marks the
                // whole object clean.
                setProps = 0;
            }
            else
                return;
            ClearPending();
        }
        #endregion

        #region Private Methods

        private void NoteModification (CommentTemplateProperties property)
        {
            setProps |= property;
            SetPending();
        }

        private bool IsPropertyModified (CommentTemplateProperties property)
        {
            return ((setProps & property) != 0);
        }

        #endregion

        internal void FromXml (System.Xml.XmlReader reader)
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element &&
                    reader.NamespaceURI == XmlUtil.LfNamespace)
                {
                    // Elements are assigned directly to the fields, so parsing does not raise
                    // modification flags.
                    switch (reader.LocalName)
                    {
                        case "id": Id = XmlConvert.ToInt32(reader.ReadString());  break;
                        case "tocid": FolderId = XmlConvert.ToInt32(reader.ReadString());  break;
                        case "name": name = reader.ReadString();  break;
                        case "text": body = reader.ReadString();  break;
                    }
					// continue skips the end-element test; ReadString leaves the reader on the end
					// tag, which the next Read moves past.
					continue;
                }
                // Parsing stops at the closing "commentempl" element so the outer reader can
                // continue with the next item.
                if (reader.NodeType == XmlNodeType.EndElement &&
                    reader.NamespaceURI == XmlUtil.LfNamespace &&
                    reader.LocalName == "commentempl")
                {
                    break;
                }
            }
        }

        internal void ToXml (System.Xml.XmlWriter writer, bool allProps)
        {
            // The name is written as an attribute and the body as a "text" element; allProps is
            // not used here.
            writer.WriteStartElement("LF", "commentempl", XmlUtil.LfNamespace);
            writer.WriteAttributeString("name", name);
            writer.WriteElementString("LF", "text", XmlUtil.LfNamespace, body);
            writer.WriteEndElement();
        }

        private HttpUrl GetUri ()
        {
            // FolderId must be at least 1, because the template URL is built from its folder
            // entry.
            if (FolderId < 1)
                throw new InvalidOperationException(RepositoryAccess.Properties.Resources.EIC_NOT_IDENTIFIED);
            HttpUrl uri = Entry.GetUri(FolderId);
            // A positive Id addresses one template, for example ?ctempl=3; otherwise the bare
            // "ctempl" query addresses the collection, which is used when creating.
            if (Id > 0)
                uri.InsertQuery("ctempl", Id);
            else
                uri.InsertQuery("ctempl");
            return uri;
        }
    }
}

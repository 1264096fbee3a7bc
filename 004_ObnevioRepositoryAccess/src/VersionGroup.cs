using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml;

using Obnevio.HttpClient;
using System.Net;
using Obnevio.RepositoryAccess.Properties;
namespace Obnevio.RepositoryAccess
{
    //-----------------------------------------------------------------------
    /// \ingroup CS_DocumentClasses
    /// <summary>
    /// Represents a single document version within a version group.
    /// </summary>
    /// \see VersionGroup
    [Serializable()]
    public class VersionGroupEntry
    {
        private int docId;
        private String docNote;
        private int docVer;

        /// <summary>
        /// Gets the ID of the entry.
        /// </summary>
        public int EntryId
        {
            get
            {
                return docId;
            }
        }
        /// <summary>
        /// Gets the note for this entry.
        /// </summary>
        public String Note
        {
            get
            {
                return (docNote == null ? "" : docNote);
            }
        }
        /// <summary>
        /// Gets the version of this entry.
        /// </summary>
        public int Version
        {
            get
            {
                return docVer;
            }
        }
        /// <summary>
        /// Creates a new <b>VersionGroupEntry</b>.
        /// </summary>
        /// <param name="version">The new entry version.</param>
        /// <param name="note">The change note.</param>
        /// <param name="entryId">The entry's ID</param>
        public VersionGroupEntry(int version, String note, int entryId)
        {
            this.docId = entryId;
            this.docNote = note;
            this.docVer = version;
            // A freshly built entry has no pending state; callers mark it new or deleted as
            // needed.
            this.isNew = this.isModified = this.willDelete = false;
        }

        /// <summary>
        /// Comparison for List.Sort that puts higher versions first; for versions 3 and 5 it
        /// returns 2, so 5 sorts ahead of 3.
        /// </summary>
        internal static int LastestVersionFirst(VersionGroupEntry x, VersionGroupEntry y)
        {
            return y.Version - x.Version;
        }

        private Boolean isModified;
        private Boolean willDelete;
        private Boolean isNew;

        internal bool IsModified { get { return this.isModified; } }
        internal Boolean WillDelete { get { return this.willDelete; } }
        internal Boolean IsNew { get { return this.isNew; } }
        internal void SetNew()
        {
            this.isNew = true;
        }
        internal void SetModified()
        {
            this.isModified = true;
        }

        internal void Delete()
        {
            this.willDelete = true;
        }
        internal void ClearPending()
        {
            this.isNew = this.isModified = this.willDelete = false;
        }
    }

    /// <summary>
    /// Represents a Group of Versioned Document Entries
    /// </summary>
    /// <seealso cref="VersionGroupEntry"/>
    [Serializable()]
    public sealed class VersionGroup : ObnevioObject
    {
        private List<VersionGroupEntry> versions = new List<VersionGroupEntry>(8);
        /// <summary>
        /// Gets the ID that the repository uses for the version group.
        /// </summary>
        public int Id { get; private set; }
        /// <summary>
        /// Gets the number of versions in the version group.
        /// </summary>
        public int VersionCount
        {
            get
            {
                // Entries marked for deletion stay in the list until Save and are left out of
                // every public view.
                return (this.versions.FindAll(rule => !rule.WillDelete)).Count;
            }
        }
        /// <summary>
        /// Gets the highest version number in the version group.
        /// </summary>
        public int MaxVersion
        {
            get
            {
                // Sorting in place reorders the shared list, so after this call the first entry
                // not marked for deletion holds the highest version and the last such entry the
                // lowest. MinVersion relies on the same sort, and an empty group gives 0.
                versions.Sort(VersionGroupEntry.LastestVersionFirst);
                int i = versions.FindIndex(rule => !rule.WillDelete);
                if (i != -1)
                {
                    return versions[i].Version;
                }
                else
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// Gets the lowest version number in the version group.
        /// </summary>
        public int MinVersion
        {
            get
            {
                versions.Sort(VersionGroupEntry.LastestVersionFirst);
                int i = versions.FindLastIndex(rule => !rule.WillDelete);
                if (i != -1)
                {
                    return versions[i].Version;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating that the object either
        /// has changes to be saved, or is new.
        /// </summary>
        public override Boolean IsModified
        {
            // This counts entries that are marked for deletion, flagged modified or new.
            get { return versions.FindAll(rule => rule.WillDelete || rule.IsModified || rule.IsNew).Count != 0; }
        }

        /// <summary>
        /// Gets the versions in the group.
        /// </summary>
        public VersionGroupEntry[] Versions
        {
            get
            {
                versions.Sort(VersionGroupEntry.LastestVersionFirst);
                List<VersionGroupEntry> entryList = versions.FindAll(rule => !rule.WillDelete);
                return entryList.ToArray();
            }
        }

        /// <summary>
        /// Gets a value indicating that this object has
        /// not been saved to the repository.
        /// </summary>
        public override Boolean IsNew { get { return Id == 0; } }


        /// <summary>
        /// Creates a new version group for the given session.
        /// </summary>
        public VersionGroup(Session session)
            : base(session)
        {
        }
        /// <summary>
        /// Returns an initialized version group.
        /// </summary>
        /// <param name="id">The group's id in the repository.</param>
        /// <param name="session">The repository session.</param>
        internal VersionGroup(int id, Session session)
        {
            mySession = session;
            this.Id = id;
            // Loads entries from the server at construction, so this constructor needs a connected
            // session and a nonzero id.
            this.Refresh(false);
        }
        /// <summary>
        /// If a version group contains an item for the requested version number, the
        /// version is returned.
        /// </summary>
        /// <param name="version">The version number.</param>
        /// <returns>The ID of the version.</returns>
        public int GetEntryIdFromVersion(int version)
        {
            if (version < 1)
            {
                throw new ArgumentOutOfRangeException("version");
            }
            foreach (VersionGroupEntry rule in versions)
            {
                if (!rule.WillDelete && rule.Version == version)
                {
                    return rule.EntryId;
                }
            }
            // 0 means no live entry has that version; valid versions start at 1.
            return 0;
        }
        /// <summary>
        /// Gets the version number of the specifed document entry.
        /// </summary>
        /// <param name="entryId">The ID for the entry.</param>
        /// <param name="note">The change note of the entry.</param>
        /// <returns>The version number of the entry.</returns>
        public int GetVersionFromEntryId(int entryId, out String note)
        {
            if (entryId < 1)
            {
                throw new ArgumentOutOfRangeException("entryId");
            }
            foreach (VersionGroupEntry rule in versions)
            {
                if (!rule.WillDelete && rule.EntryId == entryId)
                {
                    note = rule.Note;
                    return rule.Version;
                }
            }
            note = null;
            return 0;
        }
        /// <summary>
        /// Removes the given version from the version group.
        /// </summary>
        /// <param name="version">The version you wish to remove.</param>
        /// <returns><b>true</b> if the version was found and marked for deletion.</returns>
        public Boolean RemoveVersion(int version)
        {
            if (version < 1)
            {
                throw new ArgumentOutOfRangeException("version");
            }
            // This search also matches entries already marked for deletion, not only live ones.
            int i = versions.FindIndex(rule => rule.Version == version);
            if (i == -1) return false;
            // An entry never sent to the server is simply dropped, with nothing left to delete
            // remotely, and the call returns false.
            if (versions[i].IsNew)
            {
                versions.RemoveAt(i);
                return false;
            }
            versions[i].Delete();
            SetPending();
            return true;
        }
        /// <summary>
        /// Associates a document with this version group.
        /// </summary>
        /// <param name="entryId">The 'document' to group.</param>
        /// <param name="version">The 'version' of this document.</param>
        /// <param name="note">A 'note' that is associated with this version, perhaps describing changes from the previous version.</param>
        public void SetDocumentVersion(int entryId, int version, String note)
        {
            if (entryId < 1)
            {
                throw new ArgumentOutOfRangeException("entryId");
            }
            if (version < 1)
            {
                throw new ArgumentOutOfRangeException("version");
            }

            VersionGroupEntry entry = new VersionGroupEntry(version, note, entryId);
            entry.SetNew();

            // One entry per version number: setting an existing version replaces that entry with a
            // new one, including an entry marked for deletion.
            int index = versions.FindIndex(rule => rule.Version == version);
            if (index == -1)
            {
                versions.Add(entry);
            }
            else
            {
                versions[index] = entry;
            }
            SetPending();
        }
        /// <summary>
        /// Deletes the version group from the repository. This method
        /// Will delete all version group entries associated with the group.
        /// </summary>
        public void Delete()
        {
            if (this.IsNew)
            {
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
            }
            // Only marks the group; the server delete happens in Save.
            this.WillDelete = true;
        }

        /// <summary>
        /// Refreshes the version group in the repository.
        /// </summary>
        /// <param name="keepChanges">
        /// The method is reinitialized with values
        /// in the repository. When this value is <b>true</b>, any changes made to existing
        /// entries in the object are retained.
        /// </param>
        public override void Refresh(Boolean keepChanges)
        {
            if (this.IsNew)
            {
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
            }

            if (!IsConnected)
            {
                throw new NoConnectionException();
            }

            // Fetched before clearing local state, so a failed request leaves the current entries
            // untouched.
            int[] serverList = GetVersionGroupEntriesFromServer();

            if (!keepChanges)
            {
                versions.Clear();
            }
            else
            {
                // Keeps entries with pending local changes. Server entries whose id is still held
                // locally are not fetched again below, so those local values win.
                versions.RemoveAll(rule => !rule.WillDelete && !rule.IsModified && !rule.IsNew);
            }
            foreach (int entryId in serverList)
            {
                if (versions.FindIndex(rule => rule.EntryId == entryId) == -1)
                {
                    String note;
                    // One extra request per entry not held locally, to read its version number and
                    // note.
                    int version = GetItemFromServer(entryId, out note);
                    versions.Add(new VersionGroupEntry(version, note, entryId));
                }
            }
            // Pending state is cleared only when no deletion and no entry changes remain.
            if ((!WillDelete) && (!IsModified))
            {
                ClearPending();
            }
        }

        /// <summary>
        /// Saves the version group to the repository. If the item is flagged for
        /// deletion, the item is removed from the repository, though the object
        /// is still valid.
        /// </summary>
        public override void Save()
        {
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }
            if (WillDelete)
            {
                // The server delete happens first, so if it throws, the local entries and Id are
                // kept.
                DeleteFromServer();
                versions.Clear();
                // Id 0 makes IsNew true again, so the object can be saved as a new group.
                this.Id = 0;
            }
            else if ((IsModified) || (IsNew))
            {
                foreach (VersionGroupEntry entry in versions)
                {
                    if (entry.WillDelete)
                    {
                        // Each entry is sent separately, and an exception part way stops the loop
                        // with the flags still set, so a later Save sends the remaining entries
                        // again.
                        DeleteItemFromServer(entry);
                    }
                    else if ((entry.IsNew) || (entry.IsModified))
                    {
                        SaveItemToServer(entry.Version, entry);
                    }
                }
                //cull and remove
                for (int i = versions.Count - 1; i >= 0; i--)
                {
                    if (versions[i].WillDelete)
                    {
                        versions.RemoveAt(i);
                    }
                    else
                    {
                        versions[i].ClearPending();
                    }
                }
            }
            ClearPending();

        }
        private void DeleteItemFromServer(VersionGroupEntry item)
        {
            using (HttpRequest request = Session.CreateRequest(GetUri(item.EntryId)))
            {
                request.Method = "DELETE";
                using (HttpResponse response = Session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }
                }
            }
        }

        private int[] GetVersionGroupEntriesFromServer()
        {
            List<int> hList = new List<int>();
            using (HttpRequest request = Session.CreateRequest(GetUri()))
            {
                request.Method = "GET";
                using (HttpResponse response = Session.SendRequest(request))
                {
                    // Created is accepted alongside OK, as in the other GET and PUT handlers here.
                    if ((response.StatusCode != HttpStatusCode.OK) && (response.StatusCode != HttpStatusCode.Created))
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }
                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    bool container = reader.ReadToFollowing("versiongroup", "http://obnevio.com/namespaces/cr/");
                    if (container)
                    {
                        while (reader.Read())
                        {
                            if ((reader.NodeType == XmlNodeType.Element) && (reader.NamespaceURI == "http://obnevio.com/namespaces/cr/") && (reader.LocalName == "vergroupentries"))
                            {
                                // Collects every entry element up to the matching end tag; each
                                // tocid attribute must parse as Int32, or XmlConvert throws.
                                while (reader.Read())
                                {
                                    if ((reader.NodeType == XmlNodeType.EndElement) && (reader.NamespaceURI == "http://obnevio.com/namespaces/cr/") && (reader.LocalName == "vergroupentries"))
                                    {
                                        break;
                                    }
                                    else if ((reader.NodeType == XmlNodeType.Element) && (reader.LocalName == "entry") && (reader.NamespaceURI == "http://obnevio.com/namespaces/cr/"))
                                    {
                                        // Each tocid becomes an entry id passed to
                                        // GetItemFromServer by Refresh.
                                        hList.Add(XmlConvert.ToInt32(reader.GetAttribute("tocid")));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return hList.ToArray();
        }

        private void DeleteFromServer()
        {
            using (HttpRequest request = Session.CreateRequest(GetUri()))
            {
                request.Method = "DELETE";
                using (HttpResponse response = Session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }
                }
            }
        }

        private void SaveItemToServer(int vNum, VersionGroupEntry item)
        {
            using (HttpRequest request = Session.CreateRequest(GetUriById(item.EntryId)))
            {
                request.Method = "PUT";
                request.ContentType = "application/xml; charset=\"utf-8\"";
                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                writer.WriteStartElement("LF", "docversion", "http://obnevio.com/namespaces/cr/");
                writer.WriteAttributeString("xmlns", "D", null, "DAV:");
                // For a group not yet saved, the group id is sent in the body; the server's reply
                // is then read below to get the id.
                if (IsNew)
                {
                    // While IsNew holds, this.Id is 0, so the value written is always 0.
                    writer.WriteElementString("vgroupid", "http://obnevio.com/namespaces/cr/", this.Id.ToString(CultureInfo.InvariantCulture));
                }
                // Note returns an empty string for a null note, so the element is always written.
                writer.WriteElementString("notes", "http://obnevio.com/namespaces/cr/", item.Note);
                writer.WriteElementString("docversionnumber", "http://obnevio.com/namespaces/cr/", vNum.ToString(CultureInfo.InvariantCulture));

                writer.WriteEndElement();
                // The writer must be closed before sending, so the XML body is flushed into the
                // request stream.
                writer.Close();
                using (HttpResponse response = Session.SendRequest(request))
                {
                    if ((response.StatusCode != HttpStatusCode.OK) && (response.StatusCode != HttpStatusCode.Created))
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }
                    if (IsNew)
                    {
                        XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                        if (reader.ReadToFollowing("versiongroup", "http://obnevio.com/namespaces/cr/"))
                        {
                            // The first entry saved for a new group sets Id, after which IsNew is
                            // false and later entries in the same Save use the normal form.
                            this.Id = XmlConvert.ToInt32(reader.GetAttribute("id"));
                        }
                    }
                }
            }
        }

        private int GetItemFromServer(int entryId, out String note)
        {
            int vnum = 0;
            note = null;
            using (HttpRequest request = Session.CreateRequest(GetUri(entryId)))
            {
                request.Method = "GET";
                using (HttpResponse response = Session.SendRequest(request))
                {
                    if ((response.StatusCode != HttpStatusCode.OK) && (response.StatusCode != HttpStatusCode.Created))
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }

                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    // Scans the whole response and keeps the last docversionnumber and notes it
                    // meets; a missing version gives 0, a missing note gives null.
                    while (!reader.EOF)
                    {
                        if (reader.NodeType == XmlNodeType.Element && (reader.NamespaceURI == "http://obnevio.com/namespaces/cr/"))
                        {
                            if (reader.LocalName == "docversionnumber")
                            {
                                // ReadString leaves the reader past the text, and the Read below
                                // then moves one node further.
                                vnum = XmlConvert.ToInt32(reader.ReadString());
                            }
                            else if (reader.LocalName == "notes")
                            {
                                note = reader.ReadString();
                            }
                        }
                        reader.Read();
                    }
                    reader.Close();
                }
            }
            return vnum;
        }
        private HttpUrl GetUri()
        {
            return new HttpUrl("/+LF/vergroup?id=" + this.Id.ToString(CultureInfo.InvariantCulture));
        }
        private static HttpUrl GetUri(int entryId)
        {
            // Per-entry reads and deletes use vgroupid=0, while saves use GetUriById with the
            // group's own id.
            return new HttpUrl("/+LF/entry/" + entryId.ToString(CultureInfo.InvariantCulture) + "?vgroupid=0");
        }
        private HttpUrl GetUriById(int entryId)
        {
            return new HttpUrl("/+LF/entry/" + entryId.ToString(CultureInfo.InvariantCulture) + "?vgroupid=" + this.Id.ToString(CultureInfo.InvariantCulture));
        }
    }

    //-----------------------------------------------------------------------
    /// <summary>
    /// The exception that is thrown when an object was not found
    /// on the repository.
    /// </summary>
    [Serializable()]
    public class ObjectNotFoundException : ObnevioRepositoryException
    {
        /// <summary>
        /// Creates a new instance with no specific error.
        /// </summary>
        public ObjectNotFoundException()
            : base()
        {
        }
        /// <summary>
        /// Creates a new instance with the given error code.
        /// </summary>
        /// <param name="errorCode">Specific error code.</param>
        public ObjectNotFoundException(int errorCode)
            : base(errorCode)
        {
        }
        /// <summary>
        /// Creates a new instance with the given message.
        /// </summary>
        /// <param name="message">Specific error message.</param>
        public ObjectNotFoundException(String message)
            : base(message)
        {
        }
        /// <summary>
        /// Creates a new instance with a given error code and message.
        /// </summary>
        /// <param name="errorCode">Specific error code.</param>
        /// <param name="message">Specific error message.</param>
        public ObjectNotFoundException(int errorCode, String message)
            : base(errorCode, message)
        {
        }
        /// <summary>
        /// Creates a new instance with a given message and inner exception.
        /// </summary>
        /// <param name="message">The error message to display.</param>
        /// <param name="inner">The inner error that occurred.</param>
        public ObjectNotFoundException(String message, Exception inner)
            : base(message, inner)
        {
        }
        /// <summary>
        /// Creates a new instance from serialized data.
        /// </summary>
        /// <param name="info">The serialized object data.</param>
        /// <param name="context">The serialization context.</param>
        protected ObjectNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

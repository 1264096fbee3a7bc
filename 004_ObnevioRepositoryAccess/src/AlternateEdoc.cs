using System;
using System.IO;
using Obnevio.HttpClient;
using System.Xml;
using Obnevio.RepositoryAccess;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents a reference to an Alternate E-doc in a document.
    /// </summary>
    [Serializable]
    public sealed class AlternateEdoc : ObnevioObject
    {
        string lockToken;

        int entryId;
        int version;

        /// <summary>
        /// Tracks which properties were changed locally and not yet saved; only MimeType is ever
        /// noted in the code shown.
        /// </summary>
        [Flags]
        enum AltEdocProperties
        {
            MimeType = 1,
            FilePath = 2,
            Name = 4,
            FileSize = 8,
            All = MimeType | FilePath | Name | FileSize,
        }

        [NonSerialized] AltEdocProperties setProps;
        string mimeType = "";
        string filepath;
        string name;
        long fileSize;
        /// <summary>
        /// Not serialized, so a deserialized instance reports IsNew until saved or refreshed.
        /// </summary>
        [NonSerialized] bool exist;

        internal AlternateEdoc(int entryId, string name, int version, Session session)
            : base(session)
        {
            this.entryId = entryId;
            this.name = name;
            this.version = version;
        }

        /// <summary>
        /// Retrieves the current state of the object from the server. If keepChanges is true, the changes which have not been saved on the client will be kept. Otherwise, those changes will be dropped.
        /// </summary>
        public override void Refresh(bool keepChanges)
        {
            if (!IsConnected)
                throw new NoConnectionException();

            // Reads into a temporary copy so that locally modified values are not overwritten
            // before the modified flags are checked.
            AlternateEdoc serverCopy = new AlternateEdoc(entryId, name, version, Session);
            Document.GetAlternateEdocFromServer(GetUri(), serverCopy, Session);
            exist = true;

            // discard client-side changes
            if (!keepChanges)
            {
                WillDelete = false;
                setProps = 0;
            }

            // A locally modified MIME type survives a refresh with keepChanges; name, size and
            // path are always taken from the server.
            if (!IsPropertyModified(AltEdocProperties.MimeType))
                mimeType = serverCopy.mimeType;

            // refresh readonly properties
            name = serverCopy.name;
            fileSize = serverCopy.fileSize;
            filepath = serverCopy.filepath;

            // clear
            if (!WillDelete && setProps == 0)
                ClearPending();
        }

        /// <summary>
        /// Marks the object to have it deleted on the server the next time Save is called.
        /// </summary>
        public void Delete()
        {
            if (IsNew)
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            WillDelete = true;
        }
        /// <summary>
        /// Saves all the local changes to this alternate e-doc back to the server.
        /// </summary>
        public override void Save()
        {
            if (!IsConnected)
                throw new NoConnectionException();

            // Deletion takes priority over any pending property changes.
            if (WillDelete)
            {
                Document.DeleteAltEdocFromServer(GetUri(), LockToken, Session);
                exist = false;
            }
            else
            {
                // Creation happens first so that the following property patch targets an existing
                // alternate e-doc.
                if (IsNew)
                {
                    Document.CreateAlternateEdocToServer(this, Session);
                    exist = true;
                }
                if (IsModified)
                    SaveToServer();

                setProps = 0;
            }

            ClearPending();
        }

        /// <summary>
        /// Gets a stream object to the electronic content of the document.
        /// </summary>
        public System.IO.Stream ReadContent()
        {
            if (!IsConnected)
                throw new NoConnectionException();

            return new ObnevioReadStream(GetUri(), Session);
        }
        /// <summary>
        /// Gets a stream object to which new e-doc content of the specified length and MimeType can be written.
        /// </summary>
        public System.IO.Stream WriteContent(string mimeType, long size)
        {
            if (!IsConnected)
                throw new NoConnectionException();
            if (mimeType == null)
                throw new ArgumentNullException("mimeType");
            if (size <= 0)
                throw new ArgumentOutOfRangeException("size");

            // The field is set directly without marking it modified, so the MIME type is sent with
            // the content stream, not by a later PROPPATCH.
            this.mimeType = mimeType;
            return new ObnevioWriteStream(GetUri(), mimeType, size, LockToken, Session);
        }

        #region Protocol

        internal void SaveToServer()
        {
            using (HttpRequest req = Session.CreateRequest(GetUri()))
            {
                req.Method = "PROPPATCH";
                // The lock token, when one is held, is sent in an If header so the server accepts
                // the change on a locked entry.
                if (!string.IsNullOrEmpty(LockToken))
                {
                    req.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(LockToken));
                }
                req.ContentType = "application/xml; charset=\"utf-8\"";
                XmlWriter writer = XmlWriter.Create(req.GetRequestStream());
                ToXml(writer);
                writer.Close();

                using (HttpResponse res = Session.SendRequest(req))
                {
                    if ((int)res.StatusCode != 200)
                        throw ProtocolUtil.DecodeError(res);
                }
            }
        }

        /// <summary>
        /// Only modified properties are written as attributes; an unmodified MIME type produces an
        /// empty altedoc element.
        /// </summary>
        internal void ToXml(XmlWriter writer)
        {
            writer.WriteStartElement("altedoc", XmlUtil.LfNamespace);
            if (IsPropertyModified(AltEdocProperties.MimeType))
                writer.WriteAttributeString("altedocmime", mimeType);
            writer.WriteEndElement();
        }
        internal void FromXml(XmlReader reader)
        {
            // Values missing from the response become empty or zero instead of keeping stale data;
            // a locally modified MIME type is kept.
            filepath = "";
            fileSize = 0;

            if (!IsPropertyModified(AltEdocProperties.MimeType))
                mimeType = "";

            if (!reader.MoveToFirstAttribute())
                return;

            do
            {
                if (reader.LocalName == "filepath")
                    filepath = reader.Value;
                else if (reader.LocalName == "altedocname")
                    name = reader.Value;
                else if (reader.LocalName == "altedocmime")
                    mimeType = reader.Value;
                else if (reader.LocalName == "altedocsize")
                    fileSize = XmlConvert.ToInt64(reader.Value);
            } while (reader.MoveToNextAttribute());
        }

        internal HttpUrl GetUri()
        {
            // Both a positive entry id and a non-empty name are required to address the alternate
            // e-doc.
            if (entryId <= 0 || string.IsNullOrEmpty(name))
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            HttpUrl url = Entry.GetUri(entryId, Version);
            // The alternate e-doc is addressed as the entry URL plus an altedoc query holding its
            // name.
            url.InsertQuery("altedoc", name);
            return url;
        }

        public int EntryId
        {
            get { return entryId; }
        }

        void NoteModification(AltEdocProperties prop)
        {
            setProps |= prop;
            SetPending();
        }

        bool IsPropertyModified(AltEdocProperties prop)
        {
            return (prop & setProps) != 0;
        }

        #endregion

        internal string LockToken
        {
            get
            {
                // Looked up once and cached: first the session lock, then the persistent lock
                // token, and an empty string when neither exists, so the lookup is not repeated.
                if (lockToken == null)
                {
                    EntryLock theLock = Session.GetLockForId(entryId);
                    if (theLock != null)
                        lockToken = theLock.LockToken;
                    else
                        lockToken = Session.GetPLockTokenForId(entryId);
                    if (lockToken == null)
                        lockToken = "";
                }
                return lockToken;
            }
        }
        #region properties

        public int Version
        {
            get { return version; }
        }

        /// <summary>
        /// Returns true if the AlternateEdoc has no data (size is zero).
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return FileSize == 0;
            }
        }
        /// <summary>
        /// Only version 0 can be changed; any other version is treated as read-only.
        /// </summary>
        public bool IsReadOnly
        {
            get { return Version != 0; }
        }
        /// <summary>
        /// Returns the internet content type of the AlternateEdoc, such as "application/pdf" or "text/plain".
        /// </summary>
        public string MimeType
        {
            get { return mimeType; }
        }
        /// <summary>
        /// Gets the filename of this alternate edoc.
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }
            internal set
            {
                name = value;
            }
        }
        public string FilePath
        {
            get { return filepath; }
        }
        /// <summary>
        /// Get the size of the content of the alternate edoc in bytes.
        /// </summary>
        public long FileSize
        {
            get { return fileSize; }
        }

        /// <summary>
        /// Returns true if the object has local changes which have not been committed by Save.
        /// </summary>
        public override bool IsModified
        {
            get { return setProps != 0; }
        }
        /// <summary>
        /// Returns true if the object has not been saved to the server yet.
        /// </summary>
        public override bool IsNew
        {
            get { return !exist; }
        }
        #endregion
    }
}

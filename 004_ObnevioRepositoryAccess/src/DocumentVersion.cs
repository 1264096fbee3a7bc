using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Principal;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents a specific elec. doc. of an existing Obnevio document.
    /// </summary>
    [Serializable]
    public sealed class DocumentVersion :
        IDocumentContents
    {
        /// <summary>
        /// Only pending property changes are tracked here; the flags are not serialized, so a
        /// deserialized object reports no pending changes.
        /// </summary>
        [NonSerialized]
        DocumentVersionProperties setProps;

        List<string> labels = new List<string>(8);
        string comment;

        List<string> subjects = new List<string>(8);

        [NonSerialized]
        Session mySession;
        /// <summary>
        /// Cached by GetLatestVersion after the first server lookup and kept in serialized state.
        /// </summary>
        DocumentInfo latestRev;

        /// <summary>
        /// Each flag marks one property that Save must write back; only the comment is tracked.
        /// </summary>
        [Flags]
        enum DocumentVersionProperties
        {
            Comment = 1,
        }

        /// <summary>
        /// Constructs a <see cref="DocumentVersion"/>.
        /// </summary>
        /// <param name="entryId">A Obnevio entry ID.</param>
        /// <param name="version">A Obnevio entry version.</param>
        /// <param name="session">Session to a Obnevio repository</param>
        public DocumentVersion(int entryId, int version, Session session)
        {
            EntryId = entryId;
            Version = version;
            mySession = session;
        }

        /// <summary>
        /// Constructs a <see cref="DocumentVersion"/>.
        /// </summary>
        /// <param name="entryId">A Obnevio entry ID.</param>
        /// <param name="label">Any label assigned to this version of Obnevio document.
        /// Labels are case sensitive </param>
        /// <param name="session">Session to a Obnevio repository</param>
        public DocumentVersion(int entryId, string label, Session session)
        {
            // Built this way, Version is 0 and the label is the only identifier until Refresh
            // takes the version number from a lookup by this label; GetUri refuses to build a
            // version URL before that.
            EntryId = entryId;
            labels.Add(label);
            mySession = session;
        }

        /// <summary>
        /// Gets the session through which this <see cref="DocumentVersion"/> object was constructed.
        /// </summary>
        public Session Session
        {
            get { return mySession; }
        }

        /// <summary>
        /// Gets the entry ID of the document.
        /// </summary>
        public int EntryId { get; private set; }

        /// <summary>
        /// Gets the version number of this <see cref="DocumentVersion"/>.
        /// </summary>
        public int Version { get; private set; }

        /// <summary>
        /// Gets a boolean indicating whether or not this <see cref="DocumentVersion"/> object has any
        /// pending property changes.
        /// </summary>
        public bool IsModified
        {
            get
            {
                return (setProps != 0);
            }
        }

        /// <summary>
        /// Gets the size in bytes of the electronic document of this Obnevio document version.
        /// </summary>
        public long ElecDocumentSize { get; private set; }

        /// <summary>
        /// Gets the electronic document file extemsion.
        /// </summary>
        public string Extension { get; private set; }

        /// <summary>
        /// Gets the electronic document mime-type.
        /// </summary>
        public string MimeType { get; private set; }

        /// <summary>
        /// Gets the UTC time that corresponds to the last modified time 
        /// recorded in the underlying file system for the electronic document of this 
        /// Obnevio document version.
        /// </summary>
        public DateTime ElecDocumentLastModifiedUtc { get; private set; }

        /// <summary>
        /// Gets a read-only <see cref="ICollection&lt;&gt;"/> of strings containing labels of this
        /// Obnevio <see cref="DocumentVersion"/>.
        /// </summary>
        public ICollection<string> Labels
        {
            get { return labels.AsReadOnly(); }
        }

        /// <summary>
        /// Gets a read-only <see cref="ICollection&lt;&gt;"/> of strings containing the subjects of 
        /// the signatures applied to this <see cref="DocumentVersion"/>.
        /// </summary>
        public ICollection<string> SignerSubjects
        {
            get { return subjects.AsReadOnly(); }
        }

        /// <summary>
        /// Gets or sets a value indicating the comment associated with this <see cref="DocumentVersion"/>.
        /// </summary>
        public string Comment
        {
            get
            {
                return comment;
            }
            set
            {
                // Setting the same value again leaves the object unmodified, so Save sends
                // nothing.
                if (value != comment)
                {
                    comment = value;
                    NoteModification(DocumentVersionProperties.Comment);
                }
            }
        }

        /// <summary>
        /// Gets the local time for the time at which this <see cref="DocumentVersion"/> was created.
        /// </summary>
        public DateTime CreateDate
        {
            get
            {
                // MinValue means no creation time was read; it is returned as is rather than
                // converted to local time.
                if (CreateDateUtc == DateTime.MinValue)
                    return DateTime.MinValue;

                return mySession.GetSessionLocale().ToLocalTime(CreateDateUtc);
            }
        }

        /// <summary>
        /// Gets the UTC datetime for the time at which this <see cref="DocumentVersion"/> was created.
        /// </summary>
        public DateTime CreateDateUtc { get; private set; }

        /// <summary>
        /// Gets the <see cref="SecurityIdentifier"/> for the user who created this 
        /// <see cref="DocumentVersion"/>.
        /// </summary>
        public SecurityIdentifier CreatorSid { get; private set; }

        /// <summary>
        /// Gets the user name of the user who created this <see cref="DocumentVersion"/>.
        /// </summary>
        public string Creator { get; private set; }

        /// <summary>
        /// Gets a value indicating if the object is connected to the repository.
        /// </summary>
        public bool IsConnected
        {
            // Deserialized objects have no session because it is not serialized, so they report as
            // not connected.
            get { return mySession != null && mySession.IsAuthenticated; }
        }

        /// <summary>
        /// Gets a boolean indicating if this version of this Obnevio document is deleted.
        /// </summary>
        public bool IsExpunged { get; private set; }

        /// <summary>
        /// Gets the name of the template with which this <see cref="DocumentVersion"/> was stored.
        /// </summary>
        public string TemplateName { get; private set; }

        /// <summary>
        /// Gets the Difference report for this <see cref="DocumentVersion"/>.
        /// </summary>
        public DocumentDifferenceReport ChangeReport { get; private set; }

        /// <summary>
        /// Adds a label to this <see cref="DocumentVersion"/>.
        /// </summary>
        /// <param name="label">The label.</param>
        /// <param name="onConflict"><see cref="LabelConflictStrategy"/> to be applied when a 
        /// label with the same name already exists.</param>
        public void AddLabel(string label, LabelConflictStrategy onConflict)
        {
            if (label == null)
                throw new ArgumentNullException("label");

            using (HttpClient.HttpRequest request = mySession.CreateRequest(GetUri()))
            {
                request.Method = "LABEL";
                request.ContentType = "application/xml; charset=\"utf-8\"";
                request.Headers.Add("Depth", "0");

                XmlWriter w = XmlWriter.Create(request.GetRequestStream());
                w.WriteStartElement("D", "label", "DAV:");
                // With the Add strategy the server is asked to add the label, otherwise to set
                // it.
                w.WriteStartElement(onConflict == LabelConflictStrategy.Add ? "add" : "set", "DAV:");
                w.WriteElementString("label-name", "DAV:", label);
                w.WriteEndElement();
                w.WriteEndElement();
                w.Close();

                using (HttpClient.HttpResponse response = mySession.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                }
            }

            // The local list is updated only after the server accepts the change. With Add a
            // duplicate is added locally only if the server accepted it; otherwise an existing
            // label is not listed twice.
            if (onConflict == LabelConflictStrategy.Add || !labels.Contains(label))
                labels.Add(label);
        }

        /// <summary>
        /// Removes a label from this Obnevio document.
        /// </summary>
        /// <param name="label">The label.</param>
        public void RemoveLabel(string label)
        {
            if (label == null)
                throw new ArgumentNullException("label");

            using (HttpClient.HttpRequest request = mySession.CreateRequest(GetUri()))
            {
                request.Method = "LABEL";
                request.ContentType = "application/xml; charset=\"utf-8\"";
                request.Headers.Add("Depth", "0");

                XmlWriter w = XmlWriter.Create(request.GetRequestStream());
                w.WriteStartElement("D", "label", "DAV:");
                w.WriteStartElement("remove", "DAV:");
                w.WriteElementString("label-name", "DAV:", label);
                w.WriteEndElement();
                w.WriteEndElement();
                w.Close();

                using (HttpClient.HttpResponse response = mySession.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                }
            }

            // Only the first matching label is removed from the local list.
            labels.Remove(label);
        }

        /// <summary>
        /// Clears all labels of this <see cref="DocumentVersion"/> of an Obnevio document.
        /// </summary>
        public void ClearLabels()
        {
            using (HttpClient.HttpRequest request = mySession.CreateRequest(GetUri()))
            {
                request.Method = "LABEL";
                request.ContentType = "application/xml; charset=\"utf-8\"";
                request.Headers.Add("Depth", "0");

                XmlWriter w = XmlWriter.Create(request.GetRequestStream());
                w.WriteStartElement("D", "label", "DAV:");
                // A remove element with no label name asks the server to clear every label.
                w.WriteStartElement("remove", "DAV:");
                w.WriteEndElement();
                w.WriteEndElement();
                w.Close();

                using (HttpClient.HttpResponse response = mySession.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                }
            }

            labels.Clear();
        }

        /// <summary>
        /// Deletes this version of a Obnevio document, and marks it as deleted. This operation does not destroy the data 
        /// in the document version. 
        /// </summary>
        /// <param name="note">A comment for the audit trail.</param>
        public void Delete(string note)
        {
            if (note == null)
                throw new ArgumentNullException("note");

            DeleteFromServer(note);

            // The flag is set only after the server accepts the delete, since DeleteFromServer
            // throws on any other status.
            IsExpunged = true;
        }

        /// <summary>
        /// Updates this <see cref="DocumentVersion"/> object with the latest information from the server.
        /// </summary>
        public void Refresh()
        {
            // Fetching into a throwaway object means a failed request leaves this object's values
            // unchanged; the properties are copied over only on success. It is built the way this
            // object was: by its label while Version is 0.
            DocumentVersion d = Version == 0 && labels.Count > 0 ? new DocumentVersion(EntryId, labels[0], Session) : new DocumentVersion(EntryId, Version, Session);
            d.GetFromServer();

            // The new lists replace the old ones instead of being merged, so labels and subjects
            // never pile up. Pending changes in setProps are not cleared.
            labels = d.labels;
            comment = d.Comment;
            Extension = d.Extension;
            MimeType = d.MimeType;
            subjects = d.subjects;
            ElecDocumentSize = d.ElecDocumentSize;
            ElecDocumentLastModifiedUtc = d.ElecDocumentLastModifiedUtc;
            CreateDateUtc = d.CreateDateUtc;
            CreatorSid = d.CreatorSid;
            IsExpunged = d.IsExpunged;
            TemplateName = d.TemplateName;
            Creator = d.Creator;
            ChangeReport = d.ChangeReport;
            Version = d.Version;
        }

        /// <summary>
        /// Saves any properties of this <see cref="DocumentVersion"/> that has been modified by 
        /// writing them back to the repository.
        /// </summary>
        public void Save()
        {
            if (IsModified)
                SaveToServer();

            // The flags are cleared only after SaveToServer returns; if it throws they stay set so
            // a later Save retries.
            setProps = 0;
        }

        private void NoteModification(DocumentVersionProperties property)
        {
            setProps |= property;
        }

        bool IsPropertyModified(DocumentVersionProperties property)
        {
            return ((setProps & property) != 0);
        }

        void SaveToServer()
        {
            using (HttpClient.HttpRequest request = mySession.CreateRequest(GetUri()))
            {
                request.Method = "UPDATE";
                request.ContentType = "application/xml; charset=\"utf-8\"";

                XmlWriter w = XmlWriter.Create(request.GetRequestStream());
                w.WriteStartElement("D", "comment", "DAV:");
                w.WriteAttributeString("xmlns", "LF", null, "http://obnevio.com/namespaces/cr/");
                w.WriteString(comment);
                w.WriteEndElement();
                w.Close();

                using (HttpClient.HttpResponse response = mySession.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }

        void GetFromServer()
        {
            HttpUrl url = null;
            bool byLabel = false;

            // An entry ID of 0 or less cannot be looked up either way.
            if (EntryId > 0)
            {
                if (Version > 0)
                    url = GetUri();
                else
                {
                    // Without a version number the object can be found only by its first label.
                    if (labels.Count == 0)
                        throw new InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_NOT_IDENTIFIED);

                    url = Entry.GetUri(EntryId);
                    byLabel = true;
                }
            }
            else
                throw new InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_NOT_IDENTIFIED);

            using (HttpClient.HttpRequest request = mySession.CreateRequest(url))
            {
                request.Method = "PROPFIND";
                request.ContentType = "application/xml; charset=\"utf-8\"";
                request.Headers.Add("Depth", "0");
                // When the version is unknown the request goes to the entry and the Label header
                // chooses the version.
                if (byLabel)
                    request.Headers.Add("Label", labels[0]);

                XmlWriter w = XmlWriter.Create(request.GetRequestStream());
                w.WriteStartElement("D", "propfind", "DAV:");
                w.WriteAttributeString("xmlns", "LF", null, "http://obnevio.com/namespaces/cr/");
                w.WriteStartElement("D", "prop", "DAV:");
                w.WriteElementString("LF", "docversion", "http://obnevio.com/namespaces/cr/", "");
                w.WriteEndElement();
                w.WriteEndElement();
                w.Close();

                using (HttpClient.HttpResponse response = mySession.SendRequest(request))
                {
                    // The PROPFIND result is expected to be a 207 multi-status response; any other
                    // status is treated as an error.
                    if ((int)response.StatusCode != 207)
                        throw ProtocolUtil.DecodeError(response);

                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    if (!reader.ReadToFollowing("docversion", "http://obnevio.com/namespaces/cr/"))
                        throw new MalformedDataException(Obnevio.RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);

                    // FromXml appends to the existing label and subject lists, so this is meant to
                    // be called on a new object, as Refresh does; the label a lookup went by is
                    // listed again in the answer.
                    labels.Clear();
                    FromXml(reader);
                }
            }
        }

        void DeleteFromServer(string note)
        {
            using (HttpClient.HttpRequest request = mySession.CreateRequest(GetUri()))
            {
                request.Method = "DELETE";
                request.ContentType = "application/xml; charset=\"utf-8\"";

                XmlWriter w = XmlWriter.Create(request.GetRequestStream());
                w.WriteStartElement("D", "comment", "DAV:");
                w.WriteAttributeString("xmlns", "LF", null, "http://obnevio.com/namespaces/cr/");
                w.WriteString(note);
                w.WriteEndElement();
                w.Close();

                using (HttpClient.HttpResponse response = mySession.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }

        /// <summary>
        /// Copies selected pages of this Obnevio document version to the destination specified.
        /// </summary>
        /// <param name="pageRange">A contiguous set of pages to be copied.</param>
        /// <param name="destination">A <see cref="DocumentInfo"/> object that represents the target document.</param>
        /// <param name="destPageNum">Lets you specify the exact position where you want to copy 
        /// the pages (maximum of 2147483646 pages are allowed in each target Laferiche document).</param>
        public void CopyPagesTo(PageRange pageRange, DocumentInfo destination, int destPageNum)
        {
            CopyPagesTo(new PageSet(pageRange), destination, destPageNum, true);
        }

        /// <summary>
        /// Copies selected pages of this version of a Obnevio document to the destination specified and optionally copies annotations on those pages.
        /// </summary>
        /// <param name="pageRange">A contiguous set of pages to be copied.</param>
        /// <param name="destination">A <see cref="DocumentInfo"/> object that represents the target document.</param>
        /// <param name="destPageNum">Lets you specify the exact position where you want to copy 
        /// the pages (maximum of 2147483646 pages are allowed in each target Laferiche document).</param>
        /// <param name="copyAnnotations">Indicates if annotations on the specified pages should be copied as well.</param>
        public void CopyPagesTo(PageRange pageRange, DocumentInfo destination, int destPageNum, bool copyAnnotations)
        {
            if (pageRange == null)
                throw new ArgumentNullException("pageRange");

            CopyPagesTo(new PageSet(pageRange), destination, destPageNum, copyAnnotations);
        }

        /// <summary>
        /// Copies selected pages of this version of a Obnevio document to the destination specified.
        /// </summary>
        /// <param name="pageSet">The pages to be copied.</param>
        /// <param name="destination">A <see cref="DocumentInfo"/> object that represents the target document.</param>
        /// <param name="destPageNum">Lets you specify the exact position where you want to copy 
        /// the pages (maximum of 2147483646 pages are allowed in each target Laferiche document).</param>
        public void CopyPagesTo(PageSet pageSet, DocumentInfo destination, int destPageNum)
        {
            CopyPagesTo(pageSet, destination, destPageNum, true);
        }

        /// <summary>
        /// Copies selected pages of this version of a Obnevio document to the destination specified and optionally copies annotations on those pages.
        /// </summary>
        /// <param name="pageSet">The pages to be copied.</param>
        /// <param name="destination">A <see cref="DocumentInfo"/> object that represents the target document.</param>
        /// <param name="destPageNum">Lets you specify the exact position where you want to copy 
        /// the pages (maximum of 2147483646 pages are allowed in each target Laferiche document).</param>
        /// <param name="copyAnnotations">Indicates if annotations on the specified pages should be copied as well.</param>
        public void CopyPagesTo(PageSet pageSet, DocumentInfo destination, int destPageNum, bool copyAnnotations)
        {
            if (!IsConnected)
                throw new NoConnectionException();

            if (pageSet == null)
                throw new ArgumentNullException("pageSet");

            if (destination == null)
                throw new ArgumentNullException("destination");

            if (destination.IsNew)
                throw new InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_NOT_IDENTIFIED);

            // 2147483646 is the largest page number accepted; one below int.MaxValue.
            if (destPageNum < 1 || destPageNum > 2147483646)
                throw new ArgumentOutOfRangeException("destPageNum");
            // Pages may be inserted at most one place past the last page, which appends them; for
            // a 5-page target, 6 is the highest allowed value.
            if (destPageNum > destination.PageCount + 1)
                throw new ArgumentOutOfRangeException("destPageNum");

            // An empty set copies nothing and sends no request.
            if (pageSet.RangeCount < 1)
                return;

            HttpUrl from = GetUri();
            from.InsertQuery("pg", pageSet.ToString());

            HttpUrl to = Entry.GetUri(destination.Path);
            to.InsertQuery("pg", destPageNum);

            Document.SendCopyMovePageRequest(from, to, Entry.GetUri(EntryId), Entry.GetUri(destination.Path), "XCOPYPAGE", null, destination.LockToken, copyAnnotations, mySession);

            // The destination's cached page count is raised locally by the number of copied pages,
            // so later range checks stay consistent without a refresh. Example: 5 pages plus a set
            // of 3 gives 8.
            destination.pageCount_ += pageSet.GetTotalPageCount();
        }

        /// <summary>
        /// Copies this version of document to a new name or location.
        /// </summary>
        /// <param name="parent">The parent folder to which this document version is to be copied.</param>
        /// <param name="name">The new name of the document version on copy.</param>
        /// <param name="options"><see cref="EntryNameOption"/> to be applied to the copy operation.</param>
        /// <returns>The ID number of the newly created entry.</returns>
        /// <exception cref="ArgumentException"><paramref name="parent"/> does not have a valid path. -or-
        /// <paramref name="name"/> is not a valid name.</exception>
        public int CopyTo(FolderInfo parent, string name, EntryNameOption options)
        {
            return CopyTo(parent, name, "", options);
        }

        /// <summary>
        /// Copies this version of document to a new volume, name, or location.
        /// </summary>
        /// <param name="parent">The parent folder to which this document version is copied.</param>
        /// <param name="name">The new name of the document version on copy.</param>
        /// <param name="targetVol">The name of the destination volume for the copied entry. 
        /// It should only have the volume name. If it specifies both the volume and the path, 
        /// this method would throw ArgumentException.
        /// If no volume is provided, the entry is copied within the originating volume.</param>
        /// <param name="options"><see cref="EntryNameOption"/> to be applied to the copy operation.</param>
        /// <returns>The ID number of the newly created entry.</returns>
        /// <exception cref="ArgumentException"><paramref name="parent"/> does not have a valid path. -or-
        /// <paramref name="name"/> is not a valid name.</exception>
        public int CopyTo(FolderInfo parent, string name, string targetVol, EntryNameOption options)
        {
            if (parent == null || String.IsNullOrEmpty(parent.Path))
                throw new ArgumentException("No valid parent folder is specified, the path is not available.", "parent");
            if (!Entry.IsValidEntryName(name))
                throw new ArgumentException("The entry name is invalid", "name");
            // Any options value including the FoldersOnly flag is rejected.
            if ((options & EntryNameOption.FoldersOnly) != 0)
                throw new InvalidOperationException("FolderOnly is not supported by this operation.");

            int id;
            // A null target volume is sent as an empty string, which keeps the copy in the source
            // volume.
            Entry.SendCopyRequest(GetUri(), Entry.GetUri(EntryPath.Make(parent.Path, name)), targetVol == null ? "" : targetVol,
                options, out id, false, Session);
            return id;
        }

        /// <summary>
        /// Copies this version of document to a new volume, name or location.
        /// </summary>
        /// <param name="newPath">The entry path in the target volume for the copied entry. 
        /// It can contain both the volume and the path. 
        /// If the path is specified without the volume name, the copied entry is copied to the same volume 
        /// of the originating entry.
        /// </param>
        /// <param name="targetVol">The name of the destination volume for the copied entry. </param>
        /// <param name="realPath">The 'actual' path for the newly created entry (may be different from the first parameter
        /// if automatic renaming occurs during a copy)</param>
        /// <param name="options"><see cref="EntryNameOption"/> to be applied to the copy operation of the folder.</param>
        /// <returns>The ID number of the newly created entry.</returns>
        /// <exception cref="ArgumentException"><paramref name="newPath"/> does not have a valid path. -or-
        /// the volume portion specified in <paramref name="newPath"/> is not a valid volume. -or-
        /// The name of the newly created entry is not valid.</exception>
        public int CopyTo(string newPath, string targetVol, out string realPath, EntryNameOption options)
        {
            // The path must be absolute, starting with a backslash.
            if (newPath == null || !newPath.StartsWith("\\"))
                throw new ArgumentException("Entry path is invalid.", "newPath");
            if (!Entry.IsValidEntryName(EntryPath.GetEntryName(newPath)))
                throw new ArgumentException("Entry name is invalid.", "newPath");

            int id;
            Entry.SendCopyRequest(GetUri(), Entry.GetUri(newPath), targetVol == null ? "" : targetVol,
                options, out id, false, newPath, out realPath, Session);
            return id;
        }

        /// <summary>
        /// Gets a <see cref="FieldInfo"/> object with the details of any field value associated with the specified field.
        /// </summary>
        /// <param name="fieldName">The name of the field, not case sensitive.</param>
        /// <returns>A <see cref="FieldInfo"/>.</returns>
        public FieldInfo GetFieldInfo(string fieldName)
        {
            if (String.IsNullOrEmpty(fieldName))
                throw new ArgumentException("The field name is invalid", "fieldName");

            FieldInfo fieldInfo = new FieldInfo(EntryId, Version, fieldName, Session);
            fieldInfo.Refresh(false);
            return fieldInfo;
        }

        internal void FromXml(XmlReader reader)
        {
            // Every attribute the switch does not know is collected and handed to the difference
            // report, so new attributes from the server are kept rather than dropped.
            if (reader.MoveToFirstAttribute())
            {
                Dictionary<string, string> others = new Dictionary<string, string>();
                do
                {
                    switch (reader.LocalName)
                    {
                        case "comment": comment = reader.Value; break;
                        // The creation time is stored as UTC and converted to local time only when
                        // CreateDate is read.
                        case "created": CreateDateUtc = DateTime.Parse(reader.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal); break;
                        case "creatorname": Creator = reader.Value; break;
                        case "docversionnumber": Version = XmlConvert.ToInt32(reader.Value); break;
                        case "edoc-size": ElecDocumentSize = XmlConvert.ToInt64(reader.Value); break;
                        case "edocmime": MimeType = reader.Value; break;
                        case "extension": Extension = reader.Value; break;
                        case "edoclastmod": ElecDocumentLastModifiedUtc = XmlUtil.ToDateTime(reader.Value); break;
                        case "sid": CreatorSid = new SecurityIdentifier(reader.Value); break;
                        case "version_deleted": IsExpunged = XmlUtil.ToBoolean(reader.Value); break;
                        default:
                            others.Add(reader.LocalName, reader.Value);
                            break;
                    }
                } while (reader.MoveToNextAttribute());

                // The report is built only when the element has attributes; otherwise ChangeReport
                // keeps its earlier value.
                ChangeReport = new DocumentDifferenceReport(others, EntryId, Version, Session);
            }

            // Returns from the attributes to the element so that IsEmptyElement and the child loop
            // below work on the element itself.
            reader.MoveToElement();
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    // Reading stops at the closing docversion tag so the caller's reader ends up
                    // right after this element.
                    if (reader.LocalName == "docversion" && reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                        break;
                    else if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.NamespaceURI == "DAV:")
                        {
                            if (reader.LocalName == "label-name-set" && !reader.IsEmptyElement)
                            {
                                while (reader.Read())
                                {
                                    if (reader.LocalName == "label-name-set" && reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == "DAV:")
                                        break;
                                    else if (reader.NamespaceURI == "DAV:" && reader.LocalName == "label-name")
                                        labels.Add(reader.ReadString());
                                }
                            }
                        }
                        else if (reader.LocalName == "pset")
                            TemplateName = reader.ReadString();
                        else if (reader.LocalName == "subject-set" && !reader.IsEmptyElement)
                        {
                            while (reader.Read())
                            {
                                if (reader.LocalName == "subject-set" && reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                                    break;
                                else if (reader.NamespaceURI == "http://obnevio.com/namespaces/cr/" && reader.LocalName == "subject")
                                    subjects.Add(reader.ReadString());
                            }
                        }
                    }
                }
            }
            else
                reader.Read();
        }

        /// <summary>
        /// Gets the local filename for this <see cref="DocumentVersion"/> object.
        /// </summary>
        /// <returns>Local filename</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This is a expensive operation that requires communication with the server.")]
        public string GetLocalName()
        {
            DocumentInfo parentDocument = Document.GetDocumentInfo(EntryId, Session);
            // Example: version 3 of a document named report.pdf gives "v3-report.pdf", assuming
            // that is the parent's local name.
            return "v" + Version + "-" + parentDocument.GetLocalName();
        }

        /// <summary>
        /// Gets the ePort Enterprise user manifest for this<see cref="DocumentVersion"/>.
        /// </summary>
        /// <returns>An array of bytes containing the user manifest.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This is a expensive operation that requires communication with the server.")]
        public byte[] GetManifest()
        {
            return DocumentSignature.GetManifest(GetUri(), null, Session);
        }

        /// <summary>
        /// Gets an ePort Enterprise user manifest for a set of signatures on this Obnevio document version.
        /// </summary>
        /// <returns>An array of bytes containing the user manifest.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This is a expensive operation that requires communication with the server.")]
        public byte[] GetManifest(IEnumerable<DocumentSignatureInfo> targetSigs)
        {
            return DocumentSignature.GetManifest(GetUri(), targetSigs, Session);
        }

        /// <summary>
        /// Gets the <see cref="PageInfo"/> object of a specific page of this <see cref="DocumentVersion"/>.
        /// </summary>
        /// <param name="pageNum">A valid page number.</param>
        /// <returns>A <see cref="PageInfo"/> object.</returns>
        public PageInfo GetPageInfo(int pageNum)
        {
            // A single-page set is used so the same reader path serves one page; an empty result
            // becomes error 9021.
            PageInfoReader reader = GetPageInfos(new PageSet(new int[] { pageNum }));
            PageInfo info = null;
            if (reader.Read()) info = reader.Item;
            reader.Close();

            if (info == null)
                throw new ObnevioRepositoryException(ErrorCodes.PageNotFound);

            return info;
        }

        /// <summary>
        /// Gets a <see cref="PageInfoReader"/> object that can be used to retrieve all <see cref="PageInfo"/> objectss of this 
        /// <see cref="DocumentVersion"/>.
        /// </summary>
        /// <returns>A forward-only reader.</returns>
        public PageInfoReader GetPageInfos()
        {
            if (!IsConnected)
                throw new NoConnectionException();

            return new PageInfoReader(EntryId, Version, null, mySession);
        }

        /// <summary>
        /// Gets a <see cref="PageInfoReader"/> object that can be used to retrieve all pages of this 
        /// Obnevio document version. 
        /// </summary>
        /// <param name="pageRange">No page information about pages that are not part of the set is retrieved.</param>
        /// <returns>A forward-only reader.</returns>
        public PageInfoReader GetPageInfos(PageRange pageRange)
        {
            return GetPageInfos(new PageSet(pageRange));
        }


        /// <summary>
        /// Gets a <see cref="PageInfoReader"/> object that can be used to retrieve all pages of this 
        /// <see cref="DocumentVersion"/>. 
        /// </summary>
        /// <param name="pageSet">No page information about pages that are not part of the set is retrieved.</param>
        /// <returns>A forward-only reader.</returns>
        public PageInfoReader GetPageInfos(PageSet pageSet)
        {
            if (!IsConnected)
                throw new NoConnectionException();

            if (pageSet == null)
                throw new ArgumentNullException("pageSet");
            // An empty set returns null rather than a reader, so callers must check before
            // reading.
            if (pageSet.RangeCount == 0)
                return null;

            return new PageInfoReader(EntryId, Version, pageSet, mySession);
        }

        /// <summary>
        /// Gets a <see cref="DocumentSignatureInfoCollection"/> for this <see cref="DocumentVersion"/>.
        /// </summary>
        /// <returns>A collection of <see cref="DocumentSignatureInfo"/> objects</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This is a expensive operation that requires communication with the server.")]
        public DocumentSignatureInfoCollection GetSignatures()
        {
            DocumentSignatureInfoCollection col = DocumentSignature.GetSignatures(EntryId, Session);
            // The server returns signatures for the whole entry; only those on this version are
            // kept.
            col.RemoveAll(delegate(DocumentSignatureInfo rule) { return rule.Version != Version; });
            return col;
        }

        /// <summary>
        /// Gets the latest version of the Obnevio document of this <see cref="DocumentVersion"/>.
        /// </summary>
        /// <returns>an <see cref="IDocumentContents"/></returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This is a expensive operation that requires communication with the server.")]
        public IDocumentContents GetLatestVersion()
        {
            // The latest version is fetched once and then cached; later calls do not reflect newer
            // changes.
            if (latestRev == null)
                latestRev = Document.GetDocumentInfo(EntryId, Session);
            return latestRev;
        }

        /// <summary>
        /// Gets the statistics of this Obnevio document.
        /// </summary>
        /// <returns>A <see cref="DocumentStatistics"/> object.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This is a expensive operation that requires communication with the server.")]
        public DocumentStatistics GetStatistics()
        {
            return new DocumentStatistics(GetUri(), Session);
        }

        /// <summary>
        /// Returns a reader for thumbnails of pages of this <see cref="DocumentVersion"/>.
        /// </summary>
        /// <param name="pageRange">the range of pages to retrieve</param>
        /// <returns><see cref="ThumbnailReader"/></returns>
        /// <exception cref="UnsupportedFeatureException">the repository server does not support this feature.</exception>
        public ThumbnailReader GetThumbnails(PageRange pageRange)
        {
            return GetThumbnails(new PageSet(pageRange));
        }

        /// <summary>
        /// Returns a reader for thumbnails of a set of pages of this <see cref="DocumentVersion"/>.
        /// </summary>
        /// <param name="pageSet">the set of pages to retrieve</param>
        /// <returns><see cref="ThumbnailReader"/></returns>
        /// <exception cref="UnsupportedFeatureException">the repository server does not support this feature.</exception>
        public ThumbnailReader GetThumbnails(PageSet pageSet)
        {
            if (!IsConnected)
                throw new NoConnectionException();

            if (pageSet == null)
                throw new ArgumentNullException("pageSet");

            // Thumbnails need a server of at least that version; older servers are refused before
            // any request is sent.
            if (Session.LFVersion < LFVersion.LF_83)
                throw new UnsupportedFeatureException(LFVersion.LF_83);

            HttpUrl url = new HttpUrl("/+LF/thumbnails");
            url.AddPathComponent(EntryId);
            url.InsertQuery("version", Version);

            return new ThumbnailReader(url, pageSet, Session);
        }

        /// <summary>
        /// Gets an <see cref="ITokenSubstitutionContext"/> for the token replacements that this 
        /// <see cref="DocumentVersion"/> makes available for text substitution.
        /// </summary>
        /// <returns>An <see cref="ITokenSubstitutionContext"/>.</returns>
        public ITokenSubstitutionContext GetTokenSubstitutionContext()
        {
            return new DocumentVersionSubstitutionContext(this);
        }

        class DocumentVersionSubstitutionContext :
            ITokenSubstitutionContext
        {
            Session session;
            EntryInfo entryInfo;
            DocumentVersion version;
            FolderInfo folderInfo;

            public DocumentVersionSubstitutionContext(DocumentVersion docVer)
            {
                session = docVer.Session;
                version = docVer;
                // The entry and its parent folder are fetched once when the context is created, so
                // later values reflect that moment.
                entryInfo = Entry.GetEntryInfo(docVer.EntryId, docVer.Session);
                folderInfo = entryInfo.GetParentFolder();
            }

            public object GetSystemProperty(SystemProperty systemProperty)
            {
                switch (systemProperty)
                {
                    // Date, time and date-time tokens are all taken from the current UTC clock,
                    // not the document's dates.
                    case SystemProperty.Date: return DateTime.UtcNow;
                    case SystemProperty.Time: DateTime now = DateTime.UtcNow; return new Obnevio.RepositoryAccess.Common.TimeOfDay(now.Hour, now.Minute, now.Second);
                    case SystemProperty.DateTime: return DateTime.UtcNow;
                    case SystemProperty.GCount:
                        // The counter value is read from the server on every request for this
                        // token.
                        RepositoryOptions repoOptions = new RepositoryOptions(session);
                        return repoOptions.CounterTokenValue;
                    case SystemProperty.EntryId: return entryInfo.Id;
                    case SystemProperty.EntryName: return entryInfo.Name;
                    case SystemProperty.EntryUuid: return entryInfo.Uuid;
                    case SystemProperty.ParentId: return folderInfo.Id;
                    case SystemProperty.ParentName: return folderInfo.Name;
                    case SystemProperty.ParentUuid: return folderInfo.Uuid;
                    case SystemProperty.UserName: return session.UserName;
                    case SystemProperty.UserSid: return session.UserIdentity.Value;
                    default: throw new NotSupportedException("systemProperty");
                }
            }

            public FieldValue GetFieldValue(string objectType, string fieldName)
            {
                FieldValue fieldValue = new FieldValue();

                FieldInfo fi = Field.GetInfo(fieldName, session);
                fieldValue.type = fi.FieldType;
                fieldValue.format = fi.Format;
                fieldValue.currency = fi.Currency;
                fieldValue.formatpattern = fi.FormatPattern;

                // Only PARENT and ENTRY are recognized, in any letter case; anything else throws.
                if (String.Compare(objectType, "PARENT", StringComparison.CurrentCultureIgnoreCase) == 0)
                    fieldValue.value = folderInfo.GetFieldValue(fieldName);
                else if (String.Compare(objectType, "ENTRY", StringComparison.CurrentCultureIgnoreCase) == 0)
                {
                    // Shortcut entries have no field values of their own, so ENTRY tokens on them
                    // are refused.
                    if (entryInfo.EntryType != EntryType.Shortcut) fieldValue.value = version.GetFieldValue(fieldName);
                    else throw new NotSupportedException(objectType);
                }
                else throw new NotSupportedException(objectType);

                return fieldValue;
            }
        }

        /// <summary>
        /// Gets the server <see cref="Uri"/>.
        /// </summary>
        HttpUrl GetUri()
        {
            // A URL for a version needs both IDs to be positive; a version known only by label
            // must be refreshed first.
            if (EntryId > 0 && Version > 0)
                return Entry.GetUri(EntryId, Version);
            else
                throw new InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_NOT_IDENTIFIED);
        }

        /// <summary>
        /// Gets an <see cref="AlternateEdoc"/> given a name.
        /// </summary>
        /// <param name="altEdocName">a valid alternate electronic document name.</param>
        /// <returns><see cref="AlternateEdoc"/></returns>
        public AlternateEdoc GetAlternateEdoc(string altEdocName)
        {
            if (string.IsNullOrEmpty(altEdocName))
            {
                throw new ArgumentException("Alternate edoc name cannot be null or empty.", "altEdocName");
            }

            if (!this.IsConnected)
            {
                throw new NoConnectionException();
            }

            AlternateEdoc alt = new AlternateEdoc(this.EntryId, altEdocName, this.Version, this.mySession);
            alt.Refresh(false);
            return alt;
        }

        /// <summary>
        /// Returns a reader for accessing <see cref="AlternateEdoc"/> from this document version.
        /// </summary>
        /// <returns>A <see cref="AlternateEdocReader"/> object.</returns>
        public AlternateEdocReader GetAlternateEdocs()
        {
            if (!this.IsConnected)
            {
                throw new NoConnectionException();
            }

            return new AlternateEdocReader(this.EntryId, this.Version, this.mySession);
        }

        /// <summary>
        /// Gets a collection of all <see cref="EntryAnnotation"/> objects on this document version. 
        /// This method does not return any document version level annotations.
        /// </summary>
        /// <returns>Array or annotations.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This is a expensive operation that requires communication with the server.")]
        public ICollection<AnnotationBase> GetAnnotations()
        {
            if (!IsConnected)
                throw new NoConnectionException();

            HttpUrl url = GetUri();
            url.InsertQuery("ann", "all");
            // The l parameter is sent as 0 along with the request for all annotations.
            url.InsertQuery("l", 0);
            ICollection<AnnotationBase> annotations = Annotation.GetFromServer(url, Session);
            // The annotations come back without owner details; each is tied to this entry, version
            // and session so it can be used afterwards.
            foreach (AnnotationBase anno in annotations)
            {
                anno.EntryId = EntryId;
                anno.Version = Version;
                anno.mySession = mySession;
            }

            return annotations;
        }

        /// <summary>
        /// Gets the <see cref="FieldValue"/> of the specified field.        
        /// </summary>
        /// <param name="fieldName">The name of the field, not case sensitive.</param>
        /// <returns>an <see cref="object"/> containing the <see cref="FieldValue"/>.</returns>
        /// <exception cref="NoConnectionException">If there is no connection to the database server.</exception>
        /// <exception cref="ArgumentNullException">If field name is null.</exception>
        /// <exception cref="ObjectNotFoundException">If this document does not contain the field with the specified name.</exception>
        public object GetFieldValue(string fieldName)
        {
            if (!IsConnected)
                throw new NoConnectionException();

            if (fieldName == null)
                throw new ArgumentNullException("fieldName");

            // All field values are fetched in one request and the named one is picked out locally,
            // so each call makes a full round trip.
            FieldValueCollection values = Entry.GetFieldValueFromServer(GetUri(), Session);

            if (values.ContainsField(fieldName))
                return values[fieldName];
            else
                throw new ObjectNotFoundException(Obnevio.RepositoryAccess.Properties.Resources.EIC_FIELD_NAME_NOT_EXIST);
        }

        /// <summary>
        /// Gets a <see cref="FieldValueCollection"/> containing the field values of all template fields associated with this document version.
        /// </summary>
        /// <returns>The fields associated with a <see cref="TemplateInfo"/> for this <see cref="DocumentVersion"/> object.</returns>
        /// <exception cref="NoConnectionException">If there is no connection to the database server.</exception>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This is an expensive operation that requires communication with the server.")]
        public FieldValueCollection GetFieldValues()
        {
            if (!IsConnected)
                throw new NoConnectionException();

            return Entry.GetFieldValueFromServer(GetUri(), Session);
        }

        /// <summary>
        /// Returns a stream from which the content of the electronic document of this <see cref="DocumentVersion"/> 
        /// can be read.
        /// </summary>
        /// <param name="contentType">Variable in which the mime type of the electronic document will be returned.</param>
        /// <returns>A stream containing the electronic document.</returns>
        public ObnevioReadStream ReadEdoc(out string contentType)
        {
            if (!IsConnected)
                throw new NoConnectionException();

            ObnevioReadStream stream = new ObnevioReadStream(GetUri(), mySession);
            // The content type comes from the stream created here, so it is known before any
            // content is read.
            contentType = stream.ContentType;
            return stream;
        }

        /// <summary>
        /// Associates the specified ePort Enterprise user signature with this <see cref="DocumentVersion"/> 
        /// object. <see cref="DocumentSignatureInfo.EntryId"/> and <see cref="DocumentSignatureInfo.Version"/> 
        /// are set to the values of this <see cref="DocumentVersion"/> object.
        /// </summary>
        /// <param name="signature">A user signature for this <see cref="DocumentVersion"/></param>
        public void Sign(DocumentSignatureInfo signature)
        {
            if (signature == null) throw new ArgumentNullException("signature");

            // The signature is reassigned to this version before saving, overwriting any IDs it
            // already had.
            signature.EntryId = EntryId;
            signature.Version = Version;

            DocumentSignature.SaveToServer(GetUri(), signature, Session);
        }
    }
}

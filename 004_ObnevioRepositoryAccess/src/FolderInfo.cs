using System;
using System.Globalization;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public class FolderInfo : EntryInfo
    {
        /// <summary>
        /// A folder is itself a record folder only when the record-folder id it carries equals its
        /// own Id; a folder inside one has a different nonzero value.
        /// </summary>
        public bool IsRecordFolder
        {
            get { return recordFolderId_ == this.Id; }
        }

        /// <summary>
        /// Zero means the folder is not under any record series; any other value places it under
        /// one, whether or not it is the record folder itself.
        /// </summary>
        public bool IsUnderRecordSeries
        {
            get { return recordFolderId_ != 0; }
        }

        public string FilterExpression
        {
            get { return filterexpr; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                // Changing the filter needs an open session that holds the full FilterExpressions
                // privilege; every bit of that flag must be set, so a partial match still throws
                // 9013.
                if (!this.IsConnected ||
                    (this.Session.Privileges & Privileges.FilterExpressions) != Privileges.FilterExpressions)
                    throw new ObnevioRepositoryException(ErrorCodes.AccessDenied);

                // Assigning the current value again is a no-op and leaves the pending-save flags
                // untouched.
                if (value != filterexpr)
                {
                    filterexpr = value;
                    setProps |= EntryInfo.EntryProperties.FilterExpression;

                    // A non-empty explicit filter and inheritance are kept mutually exclusive:
                    // setting one turns off inheritance and marks InheritFilter for saving too.
                    if (filterexpr.Length > 0 && inheritfilter_)
                    {
                        inheritfilter_ = false;
                        setProps |= EntryInfo.EntryProperties.InheritFilter;
                    }
                }
            }
        }

        public bool InheritFilter
        {
            get { return inheritfilter_; }
            set
            {
                // Same privilege rule as FilterExpression; turning inheritance on or off is gated
                // just like editing the expression.
                if (!this.IsConnected ||
                    (this.Session.Privileges & Privileges.FilterExpressions) != Privileges.FilterExpressions)
                    throw new ObnevioRepositoryException(ErrorCodes.AccessDenied);

                if (value != inheritfilter_)
                {
                    inheritfilter_ = value;
                    setProps |= EntryInfo.EntryProperties.InheritFilter;

                    // Enabling inheritance clears any explicit filter to "" and marks it modified,
                    // so the two settings never reach the server together.
                    if (inheritfilter_ && filterexpr.Length > 0)
                    {
                        filterexpr = "";
                        setProps |= EntryInfo.EntryProperties.FilterExpression;
                    }
                }
            }
        }

        public bool AutoVersionChildren
        {
            get { return autoversionChild; }
            set
            {
                if (value != autoversionChild)
                {
                    autoversionChild = value;
                    setProps |= EntryInfo.EntryProperties.AutoVersionChildren;
                }
            }
        }
        
        /// <summary>
        /// Initializes folder object with the Id obtained from the repository.
        /// </summary>
        /// <param name="folderId">Id obtained from the repository.</param>
        /// <param name="session">Session object.</param>
        internal FolderInfo(int folderId, Session session)
            : this(null, folderId, session)
		{
		}

        /// <summary>
        /// Initializes folder object with the path. The Id attribute is not set and can be
        /// determined through the Refresh method.
        /// </summary>
        /// <param name="path">Full path of the folder.</param>
        /// <param name="session">Session object.</param>
        internal FolderInfo(string path, Session session)
            : this(path, 0, session)
        {
        }

        /// <summary>
        /// Initializes folder object with the path and its Id.
        /// </summary>
        /// <param name="path">Full path of the folder.</param>
        /// <param name="folderId">Id obtained from the repository.</param>
        /// <param name="session">Session object.</param>
        internal FolderInfo(string path, int folderId, Session session)
            : base(session)
        {
            // Path may be null when only the Id is known, and Id is 0 when only the path is known;
            // either is filled in later by Refresh.
            this.Path = path;
            this.Id = folderId;
            this.EntryType = EntryType.Folder;
        }

        /// <summary>
        /// Initializes a new folder object not associated with any folder in 
        /// the repository. To create a folder based on this object call
        /// FolderInfo.Create method to create a folder in the repository. 
        /// </summary>
        /// <param name="session">Session object.</param>
        public FolderInfo(Session session)
            : base(session)
        {
            this.EntryType = EntryType.Folder;
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="source">Folder object to copy.</param>
        internal FolderInfo(FolderInfo source)
            : base(source)
        {
        }

        /// <summary>
        /// Creates this unsaved object as a folder under parent. The object must be new and
        /// connected, parent non-null and name non-empty.
        /// </summary>
        public override void Create(FolderInfo parent, string name, EntryNameOption options)
        {
            if (!this.IsNew)
                throw new InvalidOperationException("Only new objects support this operation");

            if (!this.IsConnected)
                throw new NoConnectionException();

            if (parent == null)
                throw new ArgumentNullException("parent");

            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Folder name cannot be null or empty.", "name");

            this.Name = name;
            this.Path = EntryPath.Make(parent.Path, name);
            // Name and Path must be set before this call, which creates the folder from them using
            // the given naming option.
            Entry.MakeDocFolderWithLock(this, options);
        }

        public virtual void Create(FolderInfo parent, string name, string volumeName, EntryNameOption options)
        {
            if (!this.IsNew)
                throw new InvalidOperationException("Only new objects support this operation");

            if (!this.IsConnected)
                throw new NoConnectionException();

            if (parent == null)
                throw new ArgumentNullException("parent");

            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Folder name cannot be null or empty.", "name");

            this.Name = name;

            // A null or empty volume name leaves VolumeName as it was, so the existing value is
            // not overwritten.
            if (!string.IsNullOrEmpty(volumeName))
            {
                this.VolumeName = volumeName;
            }

            this.Path = EntryPath.Make(parent.Path, name);
            Entry.MakeDocFolderWithLock(this, options);
        }

        /// <summary>
        /// The path must be absolute, starting with a backslash; it is normalized first, and the
        /// final segment becomes Name.
        /// </summary>
        public virtual void Create(string path, EntryNameOption options)
        {
            if (!this.IsNew)
                throw new InvalidOperationException("Only new objects support this operation");

            if (!this.IsConnected)
                throw new NoConnectionException();

            if (path == null || !path.StartsWith("\\"))
                throw new ArgumentException("The path is invalid.", "path");

            this.Path = EntryPath.Normalize(path);

            string parent_path,
                   name;

            // Splitting the normalized path keeps Name consistent with Path, e.g. "\A\B\"
            // normalized and split gives the name "B".
            EntryPath.Split(this.Path, out parent_path, out name);
            this.Name = name;

            Entry.MakeDocFolderWithLock(this, options);
        }

        public virtual void Create(string path, string volumeName, EntryNameOption options)
        {
            if (!this.IsNew)
                throw new InvalidOperationException("Only new objects support this operation");

            if (!this.IsConnected)
                throw new NoConnectionException();

            if (path == null || !path.StartsWith("\\"))
                throw new ArgumentException("The path is invalid.", "path");

            this.Path = EntryPath.Normalize(path);

            string parent_path,
                   name;

            EntryPath.Split(this.Path, out parent_path, out name);
            this.Name = name;

            if (!string.IsNullOrEmpty(volumeName))
            {
                this.VolumeName = volumeName;
            }

            Entry.MakeDocFolderWithLock(this, options);
        }

        /// <summary>
        /// Gets folder listing object.
        /// </summary>
        /// <param name="settings">Listing settings that define the range of entries
        /// to retrieve.</param>
        /// <returns>FolderListing object containing all the requested entries.</returns>
        public FolderListing OpenFolderListing(EntryListingSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");

            // A new object has no repository identity yet, so listing, statistics and record
            // operations below all refuse it.
            if (this.IsNew)
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);

            if (!this.IsConnected)
                throw new NoConnectionException();

            return new FolderListing(this, settings);
        }

        /// <summary>
        /// Gets folder listing object.
        /// </summary>
        /// <param name="settings">Listing settings that define the range of entries
        /// to retrieve.</param>
        /// <param name="preload">Preload indicates the number of entries to retrieve the 
        /// sequence. The caller should expect that more than this number of items 
        /// may be retrieved at a time and not rely on this value. The ideal value is
        /// an optimization that depends on the UI that the requestor is going to update.</param>
        /// <returns>FolderListing object containing all the requested entries.</returns>
        public FolderListing OpenFolderListing(EntryListingSettings settings, int preload)
        {
            if (this.IsNew)
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);

            if (!this.IsConnected)
                throw new NoConnectionException();

            if (settings == null)
                throw new ArgumentNullException("settings");

            // preload is only a hint for batch size, yet it must be at least 1; the listing may
            // fetch more than this at once.
            if (preload < 1)
                throw new ArgumentOutOfRangeException("preload");

            return new FolderListing(this, settings, preload);
        }

        /// <summary>
        /// Gets the folder statistics.
        /// </summary>
        /// <returns>Folder statistics object.</returns>
        public FolderStatistics GetStatistics()
        {
            // The parameterless overload counts entries in all subfolders.
            return GetStatistics(EntryDepth.Infinite);
        }

        /// <summary>
        /// Gets folder statistics.
        /// </summary>
        /// <param name="depth">Controls whether to include entries 
        /// in subfolders.</param>
        /// <returns>Folder statistics object.</returns>
        public FolderStatistics GetStatistics(EntryDepth depth)
        {
            if (this.IsNew)
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);

            // Depth zero is not accepted for statistics, as in Folder.GetStatistics; the other
            // EntryDepth values are passed to the server.
            if (depth == EntryDepth.Zero)
                throw new ArgumentException("Invalid entry depth", "depth");

            if (!this.IsConnected)
                throw new NoConnectionException();

            return new FolderStatistics(GetUri(), depth, this.Session);
        }

        public Records.RecordFolderProperties GetRFProperties()
        {
            if (this.IsNew)
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);

            if (!this.IsConnected)
                throw new NoConnectionException();

            // Record-folder properties, projected location and similar calls apply only when
            // IsRecordFolder holds, not to folders merely under a series.
            if (this.IsRecordFolder == false)
                throw new InvalidOperationException(Properties.Resources.EIC_FOLDER_NOT_RECORD);

            Records.RecordFolderProperties props =
                new Records.RecordFolderProperties(this.Id, this.Session);

            // The properties are loaded before being returned, so callers get current server
            // values and not an empty object.
            props.Refresh(false);

            return props;
        }

        public int CalculateProjectedLocation(DateTime date)
        {
            if (this.IsNew)
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);

            if (!this.IsConnected)
                throw new NoConnectionException();

            if (this.IsRecordFolder == false)
                throw new InvalidOperationException(Properties.Resources.EIC_FOLDER_NOT_RECORD);

            // The date is sent as invariant yyyyMMdd with the time of day dropped, e.g. 5 March
            // 2024 becomes date=20240305.
            string reqpath = "/+LF/calclocation?id=" + this.Id.ToString(CultureInfo.InvariantCulture) +
                             "&date=" + string.Format(CultureInfo.InvariantCulture, "{0:0000}{1:00}{2:00}", date.Year, date.Month, date.Day);

            using (HttpClient.HttpRequest httpreq = this.Session.CreateRequest(new HttpUrl(reqpath)))
            {
                httpreq.Method = "GET";

                using (HttpClient.HttpResponse httpresp = this.Session.SendRequest(httpreq))
                {
                    if (httpresp.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(httpresp);

                    System.Xml.XmlReader reader = XmlUtil.GetStdReader(httpresp.GetResponseStream());
                    // Only the id attribute of the first "location" element in that namespace is
                    // used; a response without it is treated as malformed.
                    if (reader.ReadToFollowing("location", XmlUtil.LfNamespace))
                        return System.Xml.XmlConvert.ToInt32(reader.GetAttribute("id"));

                    throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                }
            }
        }

        public void ConfirmTransferForRecords(int transferId)
        {
            if (this.IsNew)
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);

            if (!this.IsConnected)
                throw new NoConnectionException();

            // Transfer ids start at 1; zero and negative values are rejected before any request is
            // sent.
            if (transferId < 1)
                throw new ArgumentOutOfRangeException("transferId");

            HttpUrl uri = this.GetUri();
            // The records=1 query marks the request as a records operation for this folder.
            uri.InsertQuery("records", 1);

            using (HttpClient.HttpRequest httpreq = this.Session.CreateRequest(uri))
            {
                httpreq.Method = "XLFTRANSFER";
                httpreq.Headers.Add("X-LF-TransferID", transferId.ToString(CultureInfo.InvariantCulture));

                // When this object holds a lock, its token goes in an untagged If header so the
                // server allows the change on the locked entry.
                if (!string.IsNullOrEmpty(this.LockToken))
                    httpreq.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(this.LockToken));

                using (HttpClient.HttpResponse httpresp = this.Session.SendRequest(httpreq))
                {
                    // Success here is 204 No Content only; any other status, even 200, is decoded
                    // as an error.
                    if (httpresp.StatusCode != System.Net.HttpStatusCode.NoContent)
                        throw ProtocolUtil.DecodeError(httpresp);
                }
            }
        }

        /// <summary>
        /// Each pair maps an event type id to its event date; at least one pair is required.
        /// </summary>
        public DateTime CalculateCutoffEligibility(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int, DateTime>> eventDates)
        {
            if (this.IsNew)
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);

            if (!this.IsConnected)
                throw new NoConnectionException();

            if (eventDates == null)
                throw new ArgumentNullException("eventDates");

            using (HttpClient.HttpRequest httpreq = this.Session.CreateRequest(this.GetUri()))
            {
                httpreq.Method = "XLFCALCCOFFELIG";
                httpreq.ContentType = "application/xml; charset=\"utf-8\"";

                if (!string.IsNullOrEmpty(this.LockToken))
                    httpreq.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(this.LockToken));

                System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(httpreq.GetRequestStream());
                writer.WriteStartElement("LF", "eventtypes", XmlUtil.LfNamespace);

                // The enumerable is consumed once while writing, so emptiness can only be found
                // after the loop; an empty input throws before the request is sent.
                int item_count = 0;
                foreach (System.Collections.Generic.KeyValuePair<int, DateTime> event_info in eventDates)
                {
                    writer.WriteStartElement("LF", "eventtype", XmlUtil.LfNamespace);
                    writer.WriteAttributeString("eventtypeid", event_info.Key.ToString(CultureInfo.InvariantCulture));
                    // The "r" format writes RFC 1123 text such as "Tue, 05 Mar 2024 00:00:00 GMT";
                    // the value is converted to UTC first, as that GMT label says.
                    writer.WriteAttributeString("eventdate", event_info.Value.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture));
                    writer.WriteEndElement();

                    item_count++;
                }

                if (item_count == 0)
                    throw new ArgumentException("The eventDates collection cannot be empty.", "eventDates");

                writer.WriteEndElement();
                // The XML body must be closed and flushed before SendRequest, or the server would
                // get a truncated document.
                writer.Close();

                using (HttpClient.HttpResponse httpresp = this.Session.SendRequest(httpreq))
                {
                    if (httpresp.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(httpresp);

                    System.Xml.XmlReader reader = XmlUtil.GetStdReader(httpresp.GetResponseStream());
                    if (!reader.ReadToFollowing("cutoffelig", XmlUtil.LfNamespace))
                        throw new MalformedDataException();

                    // The cutoff date is parsed with invariant culture, and text without a zone is
                    // taken as local time.
                    return DateTime.Parse(reader.ReadString(), CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal);
                }
            }
        }

        /// <summary>
        /// Gets the name that the server suggests for a child of this folder with the specified name.
        /// </summary>
        /// <param name="name">Name of a child that the name will be calculated for.</param>
        /// <returns>If a child with such name does not exist in the specified folder, the name provided,
        /// otherwise, a name with an underscore, space, and a number appended.</returns>
        public string GetNameSuggestionForChild(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Name cannot be null or empty.", "name");

            // The server picks the suggestion; when the name is free it comes back unchanged,
            // otherwise with a suffix added.
            return Folder.GetNameSuggestionFromServer(Entry.GetUri(EntryPath.Make(this.Path, name)), true, Session);
        }
    }
}

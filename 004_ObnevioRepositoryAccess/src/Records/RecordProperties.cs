using System;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Obnevio.RepositoryAccess.Records
{
    /// <summary>
    /// Provides access to Record Properties.
    /// </summary>
    /// <remarks>
    /// This class is used in Records object model to access Record Properties.
    /// </remarks>
    [Serializable]
    public sealed class RecordProperties : ObnevioObject
    {
        /// <summary>
        /// Bits for locally changed, unsaved properties. BasicProperties goes in one PROPPATCH;
        /// Trigger is sent by a separate request.
        /// </summary>
        [Flags]
        private enum RecProperties
        {
            DispSchedId = 1,
            LastReviewDate = 2,
            BasicProperties = DispSchedId | LastReviewDate,
            Trigger = 4
        }

        private DateTime lastReviewDate = DateTime.MinValue;
        private DateTime triggerDate = DateTime.MinValue;
        /// <summary>
        /// Zero until loaded from the server; the setter rejects negative values.
        /// </summary>
        private int dispSchedId = 0;
        /// <summary>
        /// Null means not looked up yet; an empty string means the lookup found no lock.
        /// </summary>
        private string lockToken = null;
        private RecProperties setProps = 0;
        /// <summary>
        /// Replaced with the fresh instance's list on Refresh, so it does not accumulate across
        /// refreshes.
        /// </summary>
        private List<TransferDate> transferredDate = new List<TransferDate>();

        /// <summary>
        /// Gets the record's file info
        /// </summary>
        public DocumentInfo Record
        {
            get { return Document.GetDocumentInfo(EntryId, this.Session); }
        }

        /// <summary>
        /// Gets the entry ID of the record.
        /// </summary>
        public int EntryId { get; private set; }

        ///<summary>
        ///Whether this RecordProperties object is recognized by the server.
        ///</summary>
        public override bool IsNew
        {
            get { return (EntryId == 0); }
        }

        ///<summary>
        ///Whether any changes are pending on this record.
        ///</summary>
        public override bool IsModified
        {
            get
            {
                return (setProps != (RecProperties)0);
            }
        }

        ///<summary>
        ///Gets and sets the date of the latest review.
        ///</summary>
        ///<remarks>
        ///The <see cref="LocationId"/> property determines whether metadata can be changed.
        ///For records that have been transferred, the location ID is 3 and only dispostion schedule IDs and last review dates
        ///can be changed. For records that have not been transferred, the location ID is 1 and all metadata can be changed.
        ///The following rules apply to the update state of the property:
        ///<list type="number">
        /// <item><description>If not set, it is the same as the locally cached value.</description></item>
        /// <item><description>When <see cref="RecordProperties.Save"/> is called, the new value is sent to the serer, overwriting the server value.</description></item>
        /// <item><description>If set to <see cref="System.DateTime.MinValue"/>, the last review date will be unset.</description></item>
        /// <item><description>If <see cref="RecordProperties.Refresh"/> is called with keepChanges set to true, any pending change is kept locally.</description></item>
        /// <item><description>If <see cref="RecordProperties.Refresh"/> is called with keepChanges set to false, all the pending changes on the property are discarded.</description></item>
        ///</list>
        ///</remarks>
        public DateTime LastReviewDate
        {
            get
            {
                return lastReviewDate;
            }
            set
            {
                // Setting the same value does not mark the property modified.
                if (value != lastReviewDate)
                {
                    lastReviewDate = value;
                    NoteModification(RecProperties.LastReviewDate);
                }
            }
        }

        /// <summary>
        /// Gets the location ID of the record. The location ID is used to determine transfer status.
        /// </summary>
        public int LocationId { get; private set; }

        /// <summary>
        /// Gets if the record is transferred
        /// </summary>
        public bool IsTransferred
        {
            // Any value other than 1, including 0 before the first refresh, counts as transferred.
            get { return LocationId != 1; }
        }

        /// <summary>
        /// Gets the record folder that this record belongs to.
        /// </summary>
        public int RecordFolderId { get; private set; }

        /// <summary>
        /// Gets the user ID that last created or modified this record.
        /// </summary>
        public string Reviewer { get; private set; }

        /// <summary>
        /// Gets the next review date.
        /// </summary>
        public DateTime NextReviewDate { get; private set; }

        ///<summary>
        ///Gets and sets the disposition schedule ID that this record uses.
        ///</summary>
        ///<remarks>
        ///The <see cref="LocationId"/> property determines whether metadata can be changed.
        ///For records that have been transferred, the location ID is 3 and only dispostion schedule IDs and last review dates
        ///can be changed. For records that have not been transferred, the location ID is 1 and all metadata can be changed.
        ///The following rules apply to the update state of the property:
        ///<list type="number">
        /// <item><description>If not set, it is the same as the locally cached value.</description></item>
        /// <item><description>When <see cref="RecordProperties.Save"/> is called, the new value is sent to the serer, overwriting the server value.</description></item>
        /// <item><description>If <see cref="RecordProperties.Refresh"/> is called with <paramref name="keepChanges"/> set to true, any pending change is kept locally.</description></item>
        /// <item><description>If <see cref="RecordProperties.Refresh"/> is called with <paramref name="keepChanges"/> set to false, all the pending changes on the property are discarded.</description></item>
        ///</list>
        ///</remarks>
        public int DispositionScheduleId
        {
            get
            {
                return dispSchedId;
            }

            set
            {
                if (value != dispSchedId)
                {
                    // The range check runs only when the value changes.
                    if (value < 0)
                    {
                        throw new ArgumentOutOfRangeException("value");
                    }
                    dispSchedId = value;
                    this.NoteModification(RecProperties.DispSchedId);
                }
            }
        }

        ///<summary>
        ///Gets the active disposition schedule ID.
        ///</summary>
        ///<remarks>
        ///If the active disposition schedule ID is 0, no disposlition schedule can be determined using the methods currently
        ///available. The current schedule may be available using other methods.
        ///</remarks>
        public int ActiveDispositionScheduleId { get; private set; }

        ///<summary>
        ///Gets whether the record is cut off or not.
        ///</summary>
        ///<remark>
        ///In general, only eligible records can be cut off. Once cut off, a record can be individually frozen or
        ///individually unfrozen.
        ///</remark>
        public bool IsCutoff { get; private set; }

        ///<summary>
        ///Gets whether the record is eligible for final disposition.
        ///</summary>
        public bool IsEligibleForFinalDisposition { get; private set; }

        ///<summary>
        ///Gets the disposition state of this record.
        ///</summary>
        ///<seealso cref="DispositionState"/>
        public DispositionState DispositionState { get; private set; }

        ///<summary>
        ///Gets whether the record is eligible for cuttoff.
        ///</summary>
        public bool IsEligibleForCutoff { get; private set; }

        ///<summary>
        ///Gets the cuttoff date.
        ///</summary>
        public DateTime CutoffDate { get; private set; }

        ///<summary>
        ///Gets whether the record was explicitly cut off individually.
        ///</summary>
        ///<remark>
        ///For records cut off as part of a contianer, the value is False even if the container is frozen. Once cut off, a
        ///record can be individually frozen or individually unfrozen.
        ///</remark>
        public bool IsIndividuallyCutoff { get; private set; }

        ///<summary>
        ///Gets the date when this record will be eligible for final disposition.
        ///</summary>
        public DateTime FinalDispositionEligibility { get; private set; }

        ///<summary>
        ///Gets the date the record was last confirmed to be disposited.
        ///</summary>
        public DateTime DispositionConfirmationDate { get; private set; }

        ///<summary>
        ///Gets whether the record was dispositioned by its last disposed event
        ///</summary>
        public bool IsLastFinalDispositionActionProcessed { get; private set; }

        ///<summary>
        ///Gets the cutoff eligibility date.
        ///</summary>
        public DateTime CutoffEligibility { get; private set; }

        ///<summary>
        ///Gets and sets the trigger date of this record.
        ///</summary>
        ///<remarks>
        ///If not modified locally, ita value is the same as the locally cached value. When <see cref="RecordProperties.Save"/> is
        ///called, the new value will be send to the server, overwriting the server value. If <see cref="RecordProperties.Refresh"/> is
        ///called with <paramref name="keepChanges"/> set to true, any pending change is kept locally. Otherwise, it will be
        ///reset.
        ///</remarks>
        public DateTime TriggerDate
        {
            get
            {
                return triggerDate;
            }

            set
            {
                if (value != triggerDate)
                {
                    triggerDate = value;
                    this.NoteModification(RecProperties.Trigger);
                }
            }
        }

        ///<summary>
        ///Initializes a new instance of the <see cref="RecordProperties"/> class with the specified entry ID and
        ///<see cref="Session"/>.
        ///</summary>
        ///<param name="entryId">The specified record's entry ID.</param>
        ///<param name="session">This object's <see cref="Session"/>.</param>
        ///<exception cref="System.ArgumentOutOfRangeException">Thrown if the value of <paramref name="entryId"/> is less than one.</exception>
        internal RecordProperties(int entryId, Session session)
            : base(session)
        {
            // Rejects IDs below 1, so IsNew is false for every instance created here.
            if (entryId < 1)
            {
                throw new ArgumentOutOfRangeException("entryId");
            }
            EntryId = entryId;
        }

        /// <summary>
        /// Gets the FolderInfo of the record folder that this record belongs to.
        /// </summary>
        /// <returns>The FolderInfo of the record folder that this record belongs to.</returns>
        /// <seealso cref="Session.Folder"/>
        /// <seealso cref="Obnevio.RepositoryAccess.Folder.GetFolderInfo(Int32, Session)"/>
        public FolderInfo GetRecordFolderInfo()
        {
            return Folder.GetFolderInfo(RecordFolderId, this.Session);
        }

        ///<summary>
        ///Sets the last review date to an nil value.
        ///</summary>
        public void UnsetLastReviewDate()
        {
            LastReviewDate = DateTime.MinValue;
        }

        /// <summary>
        /// Refreshes this <b>RecordProperties</b> object.
        /// </summary>
        /// <param name="keepChanges">Indicates whether to keep changes made to the object since last refresh/save</param>
        /// <seealso cref="RecordProperties.IsModified"/>
        public override void Refresh(Boolean keepChanges)
        {
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }

            //fetch instance from repository
            //this will reset all local changes
            RecordProperties u = new RecordProperties(EntryId, this.Session);
            // Loads into a separate instance so that a server error leaves this object unchanged.
            u.GetFromServer();

            //condense refresh properties
            if (!keepChanges && IsModified)
            {
                // With keepChanges false, clearing the flags makes every property below take the
                // server value.
                setProps = 0;
            }

            //reset properties
            if (!IsPropertyModified(RecProperties.DispSchedId))
            {
                dispSchedId = u.dispSchedId;
            }

            if (!IsPropertyModified(RecProperties.LastReviewDate))
            {
                lastReviewDate = u.lastReviewDate;
            }

            if (!IsPropertyModified((RecProperties.Trigger)))
            {
                this.triggerDate = u.triggerDate;
            }

            this.Reviewer = u.Reviewer;
            this.LocationId = u.LocationId;
            this.RecordFolderId = u.RecordFolderId;
            this.NextReviewDate = u.NextReviewDate;
            this.ActiveDispositionScheduleId = u.ActiveDispositionScheduleId;
            this.IsCutoff = u.IsCutoff;
            this.IsEligibleForFinalDisposition = u.IsEligibleForFinalDisposition;
            this.IsEligibleForCutoff = u.IsEligibleForCutoff;
            this.DispositionState = u.DispositionState;
            this.CutoffDate = u.CutoffDate;
            this.IsIndividuallyCutoff = u.IsIndividuallyCutoff;
            this.FinalDispositionEligibility = u.FinalDispositionEligibility;
            this.DispositionConfirmationDate = u.DispositionConfirmationDate;
            this.IsLastFinalDispositionActionProcessed = u.IsLastFinalDispositionActionProcessed;
            this.transferredDate = u.transferredDate;
            this.CutoffEligibility = u.CutoffEligibility;
        }

        ///<summary>
        ///Saves this record to the server.
        ///</summary>
        public override void Save()
        {
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }

            // PROPPATCH only when the schedule ID or review date changed; either one alone
            // triggers it.
            if (IsPropertyModified(RecProperties.BasicProperties))
            {
                SaveToServer();
            }

            if (IsPropertyModified(RecProperties.Trigger))
            {
                SaveTriggerDateToServer();
            }
            // Flags clear only after both requests succeed, so a failed save leaves the changes
            // pending for a retry.
            setProps = 0;
            ClearPending();
        }

        private void ToXml(XmlWriter writer)
        {
            writer.WriteStartElement("D", "propertyupdate", XmlUtil.DavNamespace);
            // Declares the LF prefix at the root so that child elements in the LF namespace can
            // share it.
            writer.WriteAttributeString("xmlns", "LF", null, XmlUtil.LfNamespace);
            writer.WriteStartElement("D", "set", XmlUtil.DavNamespace);
            writer.WriteStartElement("D", "prop", XmlUtil.DavNamespace);

            if (IsPropertyModified(RecProperties.LastReviewDate))
            {
                if (lastReviewDate != DateTime.MinValue)
                {
                    // Written in RFC 1123 format with the invariant culture, converted to UTC
                    // first, as the GMT suffix says.
                    writer.WriteElementString("lastreviewdate", XmlUtil.LfNamespace, lastReviewDate.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture));
                }
                else
                {
                    // An empty element tells the server to unset the date; MinValue stands for no
                    // date.
                    writer.WriteElementString("lastreviewdate", XmlUtil.LfNamespace, null);
                }
            }

            if (IsPropertyModified(RecProperties.DispSchedId))
            {
                writer.WriteElementString("LF", "dispschedid", XmlUtil.LfNamespace,
                                          dispSchedId.ToString(CultureInfo.InvariantCulture));
            }

            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        private void FromXml(XmlReader reader)
        {
            //find the main response element
            if (!reader.ReadToFollowing("response", XmlUtil.DavNamespace))
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }
            //find the properties element
            if (!reader.ReadToFollowing("propstat", XmlUtil.DavNamespace) ||
                !reader.ReadToFollowing("prop", XmlUtil.DavNamespace))
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }

            //skip the prop start element
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace)
                {
                    if (reader.LocalName == "transfers")
                    {
                        // An empty transfers element has no children or end tag, so reading inside
                        // it would consume siblings.
                        if (reader.IsEmptyElement)
                        {
                            continue;
                        }
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element &&
                                reader.NamespaceURI == XmlUtil.LfNamespace &&
                                reader.LocalName == "transfer")
                            {
                                TransferDate td = new TransferDate();
                                if (reader.MoveToFirstAttribute())
                                {
                                    do
                                    {
                                        if (reader.LocalName == "id")
                                        {
                                            td.TransferId = XmlConvert.ToInt32(reader.Value);
                                        }
                                        else if (reader.LocalName == "transferdate")
                                        {
                                            td.Date = DateTime.Parse(reader.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                                        }
                                        else if (reader.LocalName == "transferelig")
                                        {
                                            td.EligibleDate = DateTime.Parse(reader.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                                        }
                                        else if (reader.LocalName == "transfered")
                                        {
                                            // Flags from the server are true as T or 1; anything
                                            // else is false.
                                            td.Transferred = (reader.Value == "T" || reader.Value == "1");
                                        }
                                    }
                                    while (reader.MoveToNextAttribute());
                                }
                                transferredDate.Add(td);
                            }
                            else if (reader.NodeType == XmlNodeType.EndElement &&
                                     reader.NamespaceURI == XmlUtil.LfNamespace &&
                                     reader.LocalName == "transfers")
                            {
                                break;
                            }
                        }
                        continue;
                    }

                    // ReadString reads element text and leaves the reader positioned after the
                    // text content. Elements with no value keep their defaults.
                    string val = reader.ReadString();
                    if (string.IsNullOrEmpty(val))
                    {
                        continue;
                    }

                    if (reader.LocalName == "lastreviewdate")
                    {
                        lastReviewDate = DateTime.Parse(val, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                    }
                    else if (reader.LocalName == "nextreviewdate")
                    {
                        NextReviewDate = DateTime.Parse(val, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                    }
                    else if (reader.LocalName == "reviewer")
                    {
                        Reviewer = val;
                    }
                    else if (reader.LocalName == "recordfolderid")
                    {
                        RecordFolderId = XmlConvert.ToInt32(val);
                    }
                    else if (reader.LocalName == "locationid")
                    {
                        LocationId = XmlConvert.ToInt32(val);
                    }
                    else if (reader.LocalName == "dispschedid")
                    {
                        // Goes through the setter, which can mark the property modified.
                        // GetFromServer only ever runs on a new instance that is thrown away after
                        // copying, so this flag is not carried over.
                        DispositionScheduleId = XmlConvert.ToInt32(val);
                    }
                    else if (reader.LocalName == "activeschedid")
                    {
                        ActiveDispositionScheduleId = XmlConvert.ToInt32(val);
                    }
                    else if (reader.LocalName == "iscutoff")
                    {
                        IsCutoff = (val == "T" || val == "1");
                    }
                    else if (reader.LocalName == "iseligdisp")
                    {
                        IsEligibleForFinalDisposition = (val == "T" || val == "1");
                    }
                    else if (reader.LocalName == "rmstate")
                    {
                        this.DispositionState = ProtocolUtil.ConvertToDispositionState(val);
                    }
                    else if (reader.LocalName == "iseligcutoff")
                    {
                        IsEligibleForCutoff = (val == "T" || val == "1");
                    }
                    else if (reader.LocalName == "cutoffdate")
                    {
                        CutoffDate = DateTime.Parse(val, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                    }
                    else if (reader.LocalName == "finalelig")
                    {
                        FinalDispositionEligibility = DateTime.Parse(val, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                    }
                    else if (reader.LocalName == "finaldate")
                    {
                        DispositionConfirmationDate = DateTime.Parse(val, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                    }
                    else if (reader.LocalName == "triggerdate")
                    {
                        triggerDate = DateTime.Parse(val, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                    }
                    else if (reader.LocalName == "isdispositioned")
                    {
                        IsLastFinalDispositionActionProcessed = (val == "T" || val == "1");
                    }
                    else if (reader.LocalName == "cutoffelig")
                    {
                        CutoffEligibility = DateTime.Parse(val, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                    }
                    else if (reader.LocalName == "isindividuallycutoff")
                    {
                        IsIndividuallyCutoff = (val == "T" || val == "1");
                    }
                }
                if (reader.LocalName == "prop" &&
                    reader.NodeType == XmlNodeType.Element &&
                    reader.NamespaceURI == XmlUtil.DavNamespace)
                {
                    break;
                }
            }
        }

        //invokes a PROPFIND DAV method on the server
        private void GetFromServer()
        {
            using (HttpRequest req = this.Session.CreateRequest(GetUri()))
            {
                req.Method = "PROPFIND";
                ((IDictionary<string, object>)req.Headers).Add("Depth", "0");
                req.ContentType = "application/xml; charset=\"utf-8\"";
                using (XmlWriter writer = XmlWriter.Create(req.GetRequestStream()))
                {
                    writer.WriteStartElement("D", "propfind", XmlUtil.DavNamespace);
                    writer.WriteAttributeString("xmlns", "LF", null, XmlUtil.LfNamespace);
                    writer.WriteStartElement("D", "prop", XmlUtil.DavNamespace);
                    // Empty elements name the properties to return; the server fills in the
                    // values.
                    writer.WriteElementString("LF", "lastreviewdate", XmlUtil.LfNamespace, null);
                    writer.WriteElementString("LF", "nextreviewdate", XmlUtil.LfNamespace, null);
                    writer.WriteElementString("LF", "reviewer", XmlUtil.LfNamespace, null);
                    writer.WriteElementString("LF", "recordfolderid", XmlUtil.LfNamespace, null);
                    writer.WriteElementString("LF", "locationid", XmlUtil.LfNamespace, null);
                    writer.WriteElementString("LF", "dispschedid", XmlUtil.LfNamespace, null);
                    writer.WriteElementString("LF", "activeschedid", XmlUtil.LfNamespace, null);
                    writer.WriteElementString("LF", "iscutoff", XmlUtil.LfNamespace, null);
                    writer.WriteElementString("LF", "iseligdisp", XmlUtil.LfNamespace, null);
                    writer.WriteElementString("LF", "rmstate", XmlUtil.LfNamespace, null);
                    writer.WriteElementString("LF", "iseligcutoff", XmlUtil.LfNamespace, null);
                    writer.WriteElementString("LF", "cutoffdate", XmlUtil.LfNamespace, null);
                    writer.WriteElementString("LF", "finalelig", XmlUtil.LfNamespace, null);
                    writer.WriteElementString("LF", "finaldate", XmlUtil.LfNamespace, null);
                    writer.WriteElementString("LF", "triggerdate", XmlUtil.LfNamespace, null);
                    writer.WriteElementString("LF", "isdispositioned", XmlUtil.LfNamespace, null);
                    writer.WriteElementString("LF", "cutoffelig", XmlUtil.LfNamespace, null);
                    writer.WriteElementString("LF", "isindividuallycutoff", XmlUtil.LfNamespace, null);
                    writer.WriteElementString("LF", "transfers", XmlUtil.LfNamespace, null);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.Close();
                }
                using (var resp = this.Session.SendRequest(req))
                {
                    // PROPFIND answers with 207 Multi-Status; anything else is decoded as an
                    // error.
                    if ((int)resp.StatusCode != 207)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                    var reader = XmlUtil.GetStdReader(resp.GetResponseStream());
                    FromXml(reader);
                    reader.Close();
                }
            }
        }

        //invokes a PROPPATCH DAV method on the server
        private void SaveToServer()
        {
            using (HttpRequest req = this.Session.CreateRequest(GetUri()))
            {
                req.Method = "PROPPATCH";
                ((IDictionary<string, object>)req.Headers).Add("Depth", "0");
                req.ContentType = "application/xml; charset=\"utf-8\"";
                // Sends the entry's lock token when one is held, so the server accepts changes to
                // a locked entry.
                if (LockToken != null && LockToken.Length > 0)
                {
                    ((IDictionary<string, object>)req.Headers).Add("If", ProtocolUtil.GetUntaggedIfToken(LockToken));
                }

                using (XmlWriter w = XmlWriter.Create(req.GetRequestStream()))
                {
                    ToXml(w);
                    w.Close();
                }

                using (HttpResponse resp = this.Session.SendRequest(req))
                {
                    if ((int)resp.StatusCode != 207)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                    // 207 can still carry failures for individual properties, so each status is
                    // checked.
                    ProtocolUtil.CheckMultiStatusError(resp);
                }
            }
        }

        private void SaveTriggerDateToServer()
        {
            using (HttpRequest req = this.Session.CreateRequest(GetUri()))
            {
                req.Method = "XLFSETTRIGGER";
                req.ContentType = "application/xml; charset=\"utf-8\"";
                if (LockToken != null && LockToken.Length > 0)
                {
                    ((IDictionary<string, object>)req.Headers).Add("If", ProtocolUtil.GetUntaggedIfToken(LockToken));
                }

                using (XmlWriter writer = XmlWriter.Create(req.GetRequestStream()))
                {
                    writer.WriteStartElement("LF", "settrigger",
                                             XmlUtil.LfNamespace);
                    if (IsPropertyModified(RecProperties.Trigger))
                    {
                        // MinValue asks the server to clear the trigger date, with isset set to F.
                        if (triggerDate != DateTime.MinValue)
                        {
                            writer.WriteAttributeString("isset", "T");
                            writer.WriteAttributeString("triggerdate",
                                                        triggerDate.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            writer.WriteAttributeString("isset", "F");
                        }
                    }
                    writer.Close();
                }
                using (HttpResponse resp = this.Session.SendRequest(req))
                {
                    // Success for this method is 204 No Content.
                    if ((int)resp.StatusCode != 204)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                }
            }
        }

        private HttpUrl GetUri()
        {
            if (EntryId > 0)
            {
                return Entry.GetUri(EntryId);
            }
            throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
        }

        private void NoteModification(RecProperties prop)
        {
            setProps |= prop;
            // Notifies the base object of pending changes; ClearPending in Save undoes it.
            SetPending();
        }

        private bool IsPropertyModified(RecProperties prop)
        {
            return ((setProps & prop) != 0);
        }

        private string LockToken
        {
            get
            {
                // Looked up once and then cached, including the empty result, so a lock taken
                // later is not seen by this instance.
                if (lockToken == null)
                {
                    var l = this.Session.GetLockForId(EntryId);
                    if (l != null)
                    {
                        lockToken = l.LockToken;
                    }
                    else
                    {
                        lockToken = this.Session.GetPLockTokenForId(EntryId);
                    }

                    if (lockToken == null)
                    {
                        lockToken = "";
                    }
                }
                return lockToken;
            }
        }
    }
}

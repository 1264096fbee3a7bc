using System;
using System.Xml;
using System.Globalization;

using Obnevio.RepositoryAccess.Common;

namespace Obnevio.RepositoryAccess.Records
{
    /// <summary>
    /// Represents the LF-specified core properties of a Record Series.
    /// </summary>
    /// <remarks>
    /// <para>Please note that this class does not represent the nearly-unlimited set
    /// of additional, user- or third-party-defined properties for records.</para>
    /// </remarks>
    public sealed class RecordSeriesProperties : ObnevioObject
    {
        #region Members

        /// <summary>
        /// Zero on any of the id fields means "not set"; the GetReviewCycle, GetCutoffCriterion and
        /// GetDispositionSchedule methods return null for zero instead of asking the server.
        /// </summary>
        int reviewCycleId = 0;
        int dispSchedId = 0;
        string authority = "";
        int coffId = 0;
        bool isPermanent = false;
        ReviewIntervalUnit reviewIntervalUnit = ReviewIntervalUnit.NotApplicable;
        int reviewInterval = 0;

        string lockToken;

        /// <summary>
        /// Bit flags that record which properties were changed on the client, so that Save sends
        /// only those elements and Refresh keeps only those values.
        /// </summary>
        [Flags]
        enum RSProperties
        {
            ReviewCycleId = 0x0001,
            CoffId = 0x0002,
            DispSchedId = 0x0004,
            Authority = 0x0008,
            IsPermanent = 0x0010,
            ReviewIntervalUnit = 0x0020,
            ReviewInterval = 0x0040,
            /// <summary>
            /// Interval and unit are marked together with the cycle id, so a change to one review
            /// setting sends all three and a Refresh can never leave a mixed pair behind.
            /// </summary>
            Reviews = ReviewCycleId | ReviewIntervalUnit | ReviewInterval
        }

        /// <summary>
        /// The set of changed properties is not serialized, so a deserialized copy reports
        /// IsModified as false until a setter runs again.
        /// </summary>
        [NonSerialized]
        RSProperties setProps = 0;

        #endregion

        internal RecordSeriesProperties( Session session ) : base( session ) {}

        internal RecordSeriesProperties( int entryId, Session session )
            : base( session )
        {
            EntryId = entryId;  
        }

        /// <summary>
        /// Property sets always belong to an existing Record Series, so they are never treated as
        /// new.
        /// </summary>
        public override bool IsNew
        {
            get { return false; }
        }

        public override bool IsModified
        {
            get { return setProps != 0; }
        }

        #region Methods
        /// <summary>
        /// Saves these properties back to the Record Series.
        /// </summary>
        public override void Save()
        {
            DoSave( false );
        }

        /// <summary>
        /// Saves these properties back to the Record Series, with cascade.
        /// </summary>
        public void SaveCascading()
        {
            DoSave( true );
        }

        /// <summary>
        /// The flags are cleared even when nothing was modified; if SaveToServer throws, they are
        /// left in place and a retry sends the same changes again.
        /// </summary>
        private void DoSave( bool cascade )
        {
            if ( !IsConnected )
                throw new NoConnectionException();

            if ( IsModified )
            {
                SaveToServer( cascade );
            }
            setProps = 0;
            ClearPending();
        }

        /// <summary>
        /// Refreshes core property Entry with the current property values of the server-side Entry.
        /// Optionally keeping client-side changes.
        /// </summary>
        /// <remarks>
        /// <para>If keepChanges is false, this method will overwrite all changes made
        /// on the client, with the Entry's property values from the server.
        /// If keepChanges is true, then any client changes will not be overwritten.
        /// </para>
        /// </remarks>
        public override void Refresh( bool keepChanges )
        {
            if ( !IsConnected )
                throw new NoConnectionException();

            // Server values are read into a separate instance so that fields the client changed
            // can be kept field by field.
            RecordSeriesProperties tmp = new RecordSeriesProperties( Session );

            GetFromServer( GetUri(), tmp, Session );

            // When changes are not kept, clearing the flags first makes every check below copy the
            // server value.
            if ( !keepChanges && IsModified  )
                setProps = 0;

            if ( !IsPropertyModified( RSProperties.IsPermanent ) )
                isPermanent = tmp.isPermanent;

            if ( !IsPropertyModified( RSProperties.ReviewCycleId ) )
                reviewCycleId = tmp.reviewCycleId;

            if ( !IsPropertyModified( RSProperties.CoffId ) )
                coffId = tmp.coffId;

            if ( !IsPropertyModified( RSProperties.DispSchedId ) )
                dispSchedId = tmp.dispSchedId;

            if ( !IsPropertyModified( RSProperties.Authority ) )
                authority = tmp.authority;

            if (!IsPropertyModified(RSProperties.ReviewInterval))
                reviewInterval = tmp.reviewInterval;

            if (!IsPropertyModified(RSProperties.ReviewIntervalUnit))
                reviewIntervalUnit = tmp.reviewIntervalUnit;

            // Flags are cleared only when changes are not kept, so kept client values stay marked
            // for the next Save.
            if ( !keepChanges )
                setProps = 0; 
            if ( setProps == 0 ) 
                ClearPending();

        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the EntryID of this property set.
        /// This will only affect values on a Get call.
        /// </summary>
        public int EntryId { get; private set; }

        /// <summary>
        /// Gets/Sets the ReviewCycle id for this Record Series.
        ///  Valid values are a valid CalendarCycle.EntryId, or 0. 
        /// </summary>
        public int ReviewCycleId
        {
            get { return reviewCycleId; }
            set 
            {
                if (value != reviewCycleId)
                {
                    if (value < 0)
                        throw new ArgumentOutOfRangeException("value");

                    reviewCycleId = value;
                    NoteModification(RSProperties.ReviewCycleId);

                    // A review cycle and a review interval exclude each other: choosing a cycle
                    // (value above zero) clears the interval and sets its unit to NotApplicable.
                    if (reviewCycleId > 0)
                    {
                        this.ReviewIntervalUnit = ReviewIntervalUnit.NotApplicable;
                        ReviewInterval = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Gets/Sets the review interval for this Record Series. 
        /// </summary>
        public int ReviewInterval
        { 
            get
            {
                return reviewInterval;
            }
            set
            {
                if (reviewInterval != value)
                {
                    reviewInterval = value;
                    // The Reviews flag also marks ReviewCycleId, so the cleared cycle id below is
                    // sent with the interval.
                    NoteModification(RSProperties.Reviews);

                    if (reviewInterval > 0)
                    {
                        // The unit must be set before a positive interval. For example, setting
                        // ReviewInterval = 6 while the unit is NotApplicable stores 6 and clears
                        // the cycle, then throws.
                        ReviewCycleId = 0;

                        if (ReviewIntervalUnit == ReviewIntervalUnit.NotApplicable)
                        {
                            // no interval unit specified
                            throw new InvalidOperationException(
                                Properties.Resources.EIC_INVALID_DATA_RANGE);
                        }
                    }
                    else
                    {                        
                        // Zero or a negative interval is stored as 0 and also resets the unit, so
                        // a negative value never reaches the server.
                        reviewInterval = 0;
                        ReviewIntervalUnit = ReviewIntervalUnit.NotApplicable;
                    }
                }
            }
        }

        /// <summary>
        /// Gets/Sets the ReviewIntervalUnit for this Record Series. 
        /// </summary>
        public ReviewIntervalUnit ReviewIntervalUnit
        {
            get
            {
                return reviewIntervalUnit;
            }
            set
            {
                if (value != reviewIntervalUnit)
                {
                    reviewIntervalUnit = value;
                    NoteModification(RSProperties.Reviews);
                }
            }
        }

        /// <summary>
        /// Gets/Sets the cutoff criterion ID for this Record Series. 
        /// </summary>
        /// <remarks>
        /// <para>Valid values are a valid CutoffCriterionInfo.EntryId. </para>
        /// </remarks>
        public int CutoffCriterionId
        {
            get { return coffId; }
            set 
            {
                if (value != coffId)
                {
                    if (value < 0)
                        throw new ArgumentOutOfRangeException("value");

                    coffId = value;
                    NoteModification(RSProperties.CoffId);
                }
            }
        }

        /// <summary>
        /// Gets/Sets the Disposition Schedule for Obnevio DoD System. 
        /// This value will only affect the Record Series on a Get call.
        /// </summary>
        /// <remarks>
        /// <para>Valid values are a valid DispositionScheduleInfo.EntryId. </para>
        /// </remarks>
        public int DispositionScheduleId
        {
            get { return dispSchedId; }
            set 
            {
                if (value != dispSchedId)
                {
                    if (value < 0)
                        throw new ArgumentOutOfRangeException("value");

                    dispSchedId = value;
                    NoteModification(RSProperties.DispSchedId);
                }
            }
        }

        /// <summary>
        /// Gets/Sets the Disposition Authority for Obnevio DoD System. 
        /// This value will only affect the Record Series on a Get call.
        /// </summary>
        public string DispositionAuthority
        {
            get { return authority; }
            set 
            {
                // Null is rejected so that the authority is never null; an empty string is the
                // value for "no authority".
                if (value == null)
                    throw new ArgumentNullException("value");

                if (value != authority)
                {
                    authority = value;
                    NoteModification(RSProperties.Authority);
                }
            }
        }

        /// <summary>
        /// Gets/Sets the "permanent" property of this Record Series. 
        /// This value will only affect the Record Series on a Get call.
        /// </summary>
        public bool IsPermanent
        {
            get { return isPermanent; }
            set 
            {
                if (value != isPermanent)
                {
                    isPermanent = value;
                    NoteModification(RSProperties.IsPermanent);
                }
            }
        }

        /// <summary>
        /// Method for getting the review cycle for this record series.
        /// </summary>
        public CalendarCycleInfo GetReviewCycle()
        {
            if ( reviewCycleId == 0 )
                return null;
            return CalendarCycle.GetInfo( reviewCycleId, Session );
        }

        /// <summary>
        /// Method for getting the Cutoff Criterion for this record series.
        /// </summary>
        public CutoffCriterionInfo GetCutoffCriterion()
        {
            if ( coffId == 0 )
                return null;

            return CutoffCriterion.GetInfo( coffId, Session );
        }

        /// <summary>
        /// Method for getting the Disposition Schedule for this record series.
        /// </summary>
        public DispositionScheduleInfo GetDispositionSchedule()
        {
            if ( dispSchedId == 0 )
                return null;

            return DispositionSchedule.GetInfo( dispSchedId, Session );
        }

        #endregion

        #region Private Helper Methods

        #region Setter Data Modification Functions

        void NoteModification( RSProperties prop )
        {
            setProps |= prop;
            SetPending();
        }


        bool IsPropertyModified( RSProperties prop )
        {
            return ( setProps & prop ) != 0;
        }

        #endregion


        #region Client-Server Communication

        #region VarPut
        /// <summary>
        /// Sends a WebDAV PROPPATCH that holds only the flagged properties, so values the client
        /// did not touch stay as they are on the server.
        /// </summary>
        void SaveToServer( bool cascade )
        {
            using ( Obnevio.HttpClient.HttpRequest req = Session.CreateRequest(GetUri()) )
            {
                req.Method = "PROPPATCH";
                req.ContentType = "application/xml; charset=\"utf-8\"";

                // An empty token means no lock was found, and then no If header is sent.
                if ( !String.IsNullOrEmpty( LockToken ) )
                    req.Headers.Add( "If", ProtocolUtil.GetUntaggedIfToken( LockToken ) );
                // The cascade header is always sent, with T or F, so the server never falls back
                // to its own default.
                req.Headers.Add( "X-LF-Cascade", cascade ? "T" : "F" );

                XmlWriter w = XmlWriter.Create( req.GetRequestStream() );

                w.WriteStartElement( "D", "propertyupdate", "DAV:" );
                w.WriteAttributeString( "xmlns", "LF", null, "http://obnevio.com/namespaces/cr/" );
                w.WriteAttributeString( "xmlns", "F", null, "http://obnevio.com/namespaces/cr/fields/" );
                w.WriteStartElement( "set", "DAV:" );
                w.WriteStartElement( "prop", "DAV:" );
                if ( IsPropertyModified( RSProperties.DispSchedId ) )
                    w.WriteElementString( "dispschedid", "http://obnevio.com/namespaces/cr/", dispSchedId.ToString( CultureInfo.InvariantCulture ) );
                if ( IsPropertyModified( RSProperties.Authority ) )
                    w.WriteElementString( "authority", "http://obnevio.com/namespaces/cr/", authority );
                if ( IsPropertyModified( RSProperties.ReviewCycleId ) )
                    w.WriteElementString( "reviewcycleid", "http://obnevio.com/namespaces/cr/", reviewCycleId.ToString( CultureInfo.InvariantCulture ) );
                if (IsPropertyModified(RSProperties.ReviewInterval))
                    w.WriteElementString("reviewinterval", "http://obnevio.com/namespaces/cr/", XmlConvert.ToString(reviewInterval));
                if (IsPropertyModified(RSProperties.ReviewIntervalUnit))
                    w.WriteElementString("reviewintervalunit", "http://obnevio.com/namespaces/cr/", CalendarCycle.ToString(reviewIntervalUnit));
                if ( IsPropertyModified( RSProperties.CoffId ) )
                    w.WriteElementString( "coffcritid", "http://obnevio.com/namespaces/cr/", coffId.ToString( CultureInfo.InvariantCulture ) );
                if ( IsPropertyModified( RSProperties.IsPermanent ) )
                    w.WriteElementString( "permanent", "http://obnevio.com/namespaces/cr/", isPermanent ? "T" : "F" );
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                w.Close();

                using ( Obnevio.HttpClient.HttpResponse resp = Session.SendRequest( req ) )
                {
                    // A successful PROPPATCH answers with 207 Multi-Status; any other status is
                    // turned into an exception, and a 207 can still report a failed property.
                    if ( resp.StatusCode != (System.Net.HttpStatusCode)207 ) 
                        throw ProtocolUtil.DecodeError( resp );
                    ProtocolUtil.CheckMultiStatusError( resp );
                }
            }
        }

        #endregion

        #region Propget

        static void GetFromServer( HttpUrl url, RecordSeriesProperties rsp, Session session )
        {
            using ( Obnevio.HttpClient.HttpRequest req = session.CreateRequest(url) )
            {
                req.Method = "PROPFIND";
                req.ContentType = "application/xml; charset=\"utf-8\"";
                // Depth 0 limits the PROPFIND to the Record Series entry itself and leaves out its
                // children.
                req.Headers.Add( "Depth", "0" );

                XmlWriter w = XmlWriter.Create( req.GetRequestStream() );
                w.WriteStartElement( "D", "propfind", "DAV:" );
                w.WriteStartElement( "prop", "DAV:" );
                w.WriteAttributeString( "xmlns", "LF", null, XmlUtil.LfNamespace );
                rsp.WriteRequestColumns( w, session.LFVersion );
                w.WriteEndElement();
                w.WriteEndElement();
                w.Close();

                using ( Obnevio.HttpClient.HttpResponse resp = session.SendRequest( req ) )
                {
                    if ( resp.StatusCode != (System.Net.HttpStatusCode)207 )
                        throw ProtocolUtil.DecodeError( resp );
                    
                    // An empty 207 response is treated as malformed, because otherwise every
                    // property would quietly keep its default value.
                    if ( resp.ContentLength == 0 )
                        throw new MalformedDataException( Properties.Resources.EIC_BAD_RESPONSE );

                    XmlReader r = XmlUtil.GetStdReader(resp.GetResponseStream());
                    rsp.FromXml( r );
                }
            }            
        }

        HttpUrl GetUri()
        {
            // Only a positive EntryId gives a URI; a set made with the session-only constructor
            // cannot be saved or refreshed.
            if ( EntryId > 0 )
                return Entry.GetUri(EntryId, 0);

            throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
        }

        /// <summary>
        /// Hydrates an instance of a RecordSeriesProperties object, using values
        /// from the supplied XML stream.
        /// </summary>
        /// <param name="reader">An "XmlReader." The cursor for the reader should
        ///   be positioned at the first element of the first column.</param>
        void FromXml(XmlReader reader)
        {
            // Scans the whole response and picks elements by local name in the CR namespace, so
            // element order and unknown elements do not matter.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element &&
                    reader.NamespaceURI == XmlUtil.LfNamespace)
                {
                    switch (reader.LocalName)
                    {
                        case "authority":
                            authority = reader.ReadString();
                            break;
                        case "coffcritid":
                            coffId = XmlConvert.ToInt32(reader.ReadString());
                            break;
                        case "dispschedid":
                            dispSchedId = XmlConvert.ToInt32(reader.ReadString());
                            break;
                        case "permanent":
                            // Only "T" means permanent; any other text, empty text included, reads
                            // as false.
                            isPermanent = reader.ReadString() == "T";
                            break;
                        case "reviewcycleid":
                            reviewCycleId = XmlConvert.ToInt32(reader.ReadString());
                            break;
                        case "reviewinterval":
                            reviewInterval = XmlConvert.ToInt32(reader.ReadString());
                            break;
                        case "reviewintervalunit":
                            reviewIntervalUnit = CalendarCycle.ToReviewIntervalUnit(reader.ReadString());
                            break;
                    }
                }
            }
        }

        void WriteRequestColumns(XmlWriter writer, LFVersion version)
        {
            // This info depends upon the server version.
            writer.WriteElementString("LF", "dispschedid", XmlUtil.LfNamespace, null);
            writer.WriteElementString("LF", "authority", XmlUtil.LfNamespace, null);
            writer.WriteElementString("LF", "reviewcycleid", XmlUtil.LfNamespace, null);
            writer.WriteElementString("LF", "coffcritid", XmlUtil.LfNamespace, null);
            writer.WriteElementString("LF", "permanent", XmlUtil.LfNamespace, null);
            // Servers older than 8.3 are not asked for the interval properties, so those fields
            // keep their defaults there.
            if (version >= LFVersion.LF_83)
            {
                writer.WriteElementString("reviewinterval", XmlUtil.LfNamespace, null);
                writer.WriteElementString("reviewintervalunit", XmlUtil.LfNamespace, null);
            }
        }

        /// <summary>
        /// The token is looked up once and then cached; String.Empty stands for "no lock", so a
        /// failed lookup is not tried again on each save.
        /// </summary>
        string LockToken
        {
            get
            {
                if ( lockToken == null )
                {
                    // An entry lock takes precedence over the token from GetPLockTokenForId.
                    EntryLock el = Session.GetLockForId( EntryId );
                    if ( el != null )
                        lockToken = el.LockToken;
                    else
                        lockToken = Session.GetPLockTokenForId( EntryId );

                    if ( lockToken == null )
                        lockToken = String.Empty;
                }

                return lockToken;
            }
        }


        #endregion

        #endregion

        #endregion
    }
}

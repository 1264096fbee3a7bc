using System;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Records
{
    /// <summary>
    /// Encapsulates information about a disposition schedule.
    /// </summary>
    /// <remarks>
    ///	Instances of the <see cref="DispositionScheduleInfo"/> are uniquely 
    /// identified by their <see cref="Id"/>, however the name may be used 
    /// instead as long as it is unique within the system.  Callers should prefer
    /// to use <see cref="Id"/> as it is a number as opposed to a string that can
    /// be mispelled.
    /// </remarks>
    /// <example>
    /// <para>This example creates an instance representing a new disposition schedule and prepares it with some information.  It then saves it to the server.</para>
    ///		<code>
    /// Session mySession;
    /// 
    /// // create a new DispositionScheduleInfo instance and give it the minimum required identifier
    /// DispositionScheduleInfo dispSchedInfo = new DispositionScheduleInfo(mySession);
    /// dispSchedInfo.Name = "SOME NEW NAME";
    /// 
    /// // set the disposition code so it matches that on our legacy system
    /// dispSchedInfo.Code = "XYZ-123-A";
    /// 
    /// // add a month-long retention
    /// dispSchedInfo.RetentionMonths = 1;
    /// 
    /// // finally, accession it to location 2
    /// dispSchedInfo.SetFinalDisposition(DispositionType.Accession, RetentionInstructions.Destroy, 2);
    /// 
    /// // Save the new schedule to the server
    /// dispSchedInfo.Save();
    ///		</code>
    /// </example>
    [Serializable]
    public sealed class DispositionScheduleInfo : ObnevioObject
    {
        /// <summary>
        /// The minimum retention period, in months, allowed on the server.
        /// </summary>
        public const int MIN_RETENTION_MONTHS = 0;
        /// <summary>
        /// The maximum retention period, in months, allowed on the server.
        /// </summary>
        public const int MAX_RETENTION_MONTHS = 12000;

        private int retentionMonths;
        private string name;
        private string description = "";
        private string code = "";
        private DispositionType finalDisposition = DispositionType.None;
        private RetentionInstructions dispositionAction = RetentionInstructions.NotConfigured;
        private int finalLocationId;
        private int triggerEventId;
        private List<TransferInfo> transfers = new List<TransferInfo>();
        private int id;
        private int alternateScheduleId;

        /// <summary>Creates a new empty instance.</summary>
        public DispositionScheduleInfo()
        { }

        /// <summary>
        /// Creates a new instance using the provided session.  The <see cref="DispositionScheduleInfo"/>'s 
        /// methods will use the provided session when communicating with the server.
        /// </summary>
        /// <param name="session">The session to assign the new instance.</param>
        public DispositionScheduleInfo(Session session) : base(session)
        { }

        /// <summary>
        /// Creates a new object to represent a disposition schedule.
        /// </summary>
        /// <param name="dispId">A valid schedule id.</param>
        /// <param name="session">An open session.</param>
        /// <remarks>
		/// Creating a disposition schedule object by this constructor does not imply that
		/// the schedule has a corresponding representation on the Repository.
		/// This constructor does not check the validity of the supplied repository
		/// session object.
		/// To verify that this object has a counterpart on the repository, call
		/// <c>Refresh</c> on the object.
		/// </remarks>
        public DispositionScheduleInfo(int dispId, Session session) : base(session)
        {
            // Only the id is set. No field is flagged, so the object is not modified until a
            // setter is used.
            this.id = dispId;
        }

        /// <summary>
        /// Creates an object to represent a disposition schedule.
        /// </summary>
        /// <param name="dispName">A valid schedule name.</param>
        /// <param name="session">An open session.</param>
        internal DispositionScheduleInfo(string dispName, Session session) : base(session)
        {
            // The name is stored without a flag, so GetUri addresses the existing schedule by this
            // name.
            this.name = dispName;
        }

        /// <summary>
        /// Creates a new instance using values specified by existin instance.
        /// </summary>
        /// <param name="info">The existing instance from which to copy values.</param>
        public DispositionScheduleInfo(DispositionScheduleInfo info)
        {
            // Values are copied through the property setters, so every copied value is flagged as
            // modified. The id is never copied, so a copy with a name is new (IsNew true) and
            // saving it creates a separate schedule. Zero ids and months are skipped, which leaves
            // their defaults unflagged.
            if ( !String.IsNullOrEmpty( info.name ) )
                this.Name = info.name;
            if ( info.alternateScheduleId > 0 )
                this.AlternateScheduleId = info.alternateScheduleId;
            if ( !String.IsNullOrEmpty( info.code ) )
                this.Code = info.code;
            if ( !String.IsNullOrEmpty( info.description ) )
                this.Description = info.description;
            // The action is assigned before the type. Both are flagged only if they differ from
            // the defaults None and NotConfigured.
            this.DispositionAction = info.dispositionAction;
            this.FinalDisposition = info.finalDisposition;
            if ( info.finalLocationId > 0 )
                this.FinalLocationId = info.finalLocationId;
            if ( info.retentionMonths > 0 )
                this.RetentionMonths = info.retentionMonths;
            if ( info.triggerEventId > 0 )
                this.AlternateScheduleTriggerEventId = info.triggerEventId;
            if ( info.transfers != null )
                for ( int i = 0; i < info.transfers.Count; i++ )
                {
                    TransferInfo trans = info.transfers[i];
                    // AddTransfer revalidates each transfer. A source transfer with a location
                    // below 1 or a description of null throws here.
                    this.AddTransfer( trans.LocationId, trans.RetentionMonths, trans.Instructions, trans.Description );
                }
        }

        /// <summary>Gets the schedule's unique identifier.</summary>
        public int Id
        { get { return this.id; } }

        /// <summary>Gets or sets the schedule's name.</summary>
        /// <value>Value may not be null.</value>
        /// <exception cref="ArgumentException">If the value is null or empty.</exception>
        public string Name
        {
            get { return this.name; }
            set
            {
                if ( String.IsNullOrEmpty( value ) )
                    throw new ArgumentException( Resources.EIC_INVALID_NAME, "value" );
                // Assigning the current value leaves the flags unchanged. This avoids a pending
                // save that has nothing to send.
                if ( value != this.name )
                {
                    this.name = value;
                    this.NoteModification( DispSchedProperties.Name );
                }
            }
        }

        /// <summary>Gets a value indicating wether all properties have been retrieved from the server.</summary>
        public bool IsComplete
        {
            get { return this.isComplete; }
        }
        /// <summary>Gets or sets the schedule's description.</summary>
        /// <value>A value of null is not valid.</value>
        /// <exception cref="ArgumentNullException">Value is null.</exception>
        public string Description
        {
            get { return this.description; }
            set
            {
                if ( value == null )
                    throw new ArgumentNullException( "value" );
                if ( value != this.description )
                {
                    this.description = value;
                    this.NoteModification( DispSchedProperties.Description );
                }
            }
        }

        /// <summary>Gets or sets the schedule's code.</summary>
        /// <value>A value of null is not valid.</value>
        /// <exception cref="ArgumentNullException">Value is null.</exception>
        public string Code
        {
            get { return this.code; }
            set
            {
                if ( value == null )
                    throw new ArgumentNullException( "value" );
                if ( value != this.code )
                {
                    this.code = value;
                    this.NoteModification( DispSchedProperties.Code );
                }
            }
        }

        /// <summary>Gets or sets the schedules retention period (in months).</summary>
        /// <value>Per the Repository, the value must fall within the following range: 0 to 12000, inclusive.</value>
        /// <exception cref="ArgumentOutOfRangeException">Value falls outside valid range.</exception>
        public int RetentionMonths
        {
            get { return retentionMonths; }
            set
            {
                // The range 0 to 12000 is checked against the constants above, and both ends are
                // inclusive.
                if ( value < 0 || value > DispositionScheduleInfo.MAX_RETENTION_MONTHS )
                    throw new ArgumentOutOfRangeException( "value" );
                if ( value != retentionMonths )
                {
                    retentionMonths = value;
                    NoteModification( DispSchedProperties.Retention );
                }
            }
        }

        /// <summary>Gets or sets the final phase of the disposition schedule.</summary>
        public DispositionType FinalDisposition
        {
            get { return this.finalDisposition; }
            private set 
            {
                if ( value != this.finalDisposition )
                {
                    this.finalDisposition  = value;
                    this.NoteModification( DispSchedProperties.FinalDisposition );
                }
            }
        }

        /// <summary>Gets or sets how to treat the records at the final disposition.</summary>
        /// <remarks>This value is ignored if final disposition is in the <see cref="DispositionType.None"/> state.</remarks>
        public RetentionInstructions DispositionAction
        {
            get { return this.dispositionAction; }
            private set 
            {
                if ( value != this.dispositionAction )
                {
                    this.dispositionAction = value;
                    this.NoteModification( DispSchedProperties.DispositionAction );
                }
            }
        }

        /// <summary>Gets or sets the final location for the records in this schedule.</summary>
        /// <remarks>Only consulted when the final disposition is setup <see cref="DispositionType.Accession"/>.</remarks>
        public int FinalLocationId
        {
            get { return this.finalLocationId; }
            private set 
            {
                if ( value != this.finalLocationId )
                {
                    this.finalLocationId = value;
                    this.NoteModification( DispSchedProperties.FinalLocation );
                }
            }
        }

        /// <summary>Gets the event id that triggers the schedule's alternate retention.</summary>
        /// <value>Callers must check the <see cref="HasAlternateSchedule"/> property and ensure that it is true before accessing this property.</value>
        public int AlternateScheduleTriggerEventId
        {
            get { return this.triggerEventId; }
            private set 
            {
                if ( value != this.triggerEventId )
                {
                    this.triggerEventId = value;
                    this.NoteModification( DispSchedProperties.TriggerEvent );
                }
            }
        }

        /// <summary>Gets this schedule's alternate schedule.</summary>
        /// <value>A value of 0 means that there is no alternate schedule.</value>
        public int AlternateScheduleId
        {
            get { return this.alternateScheduleId; }
            private set 
            {
                if ( value != this.alternateScheduleId )
                {
                    this.alternateScheduleId = value;
                    this.NoteModification( DispSchedProperties.AlternateSchedule );
                }
            }
        }

        /// <summary>Gets a readonly collction containing the schedules transfers.</summary>
        public TransferCollection Transfers
        {
            // A new wrapper is returned on each call.
            get { return new TransferCollection( this.transfers ); }
        }

        /// <summary>Gets the number of transfers making up the schedule.</summary>
        public int TransferCount
        { get { return transfers.Count; } }

        /// <summary>Gets a value indicating whether or not this schedule has an alternate schedule to process.</summary>
        public bool HasAlternateSchedule
        {
            // Both ids must be non-zero. Setting an alternate schedule with event 0 yields false.
            get { return alternateScheduleId != 0 && triggerEventId != 0; }
        }

        /// <summary>Sets the alternate schedule to be triggered by the specified event.</summary>
        /// <param name="triggerEventId">Id of the trigger event.</param>
        /// <param name="schedId">Id of the alternate schedule.</param>
        /// <exception cref="ArgumentOutOfRangeException">Trigger event ID value was out of range error.</exception>
        public void SetAlternateSchedule( int triggerEventId, int schedId )
        {
            // Zero is accepted for both ids. Passing zero for either removes the alternate
            // schedule as seen by HasAlternateSchedule.
            if ( triggerEventId < 0 )
                throw new ArgumentOutOfRangeException( "triggerEventId" );
            if ( schedId < 0 )
                throw new ArgumentOutOfRangeException( "schedId" );
            this.AlternateScheduleId = schedId;
            this.AlternateScheduleTriggerEventId = triggerEventId;
        }

        /// <summary>Sets the final disposition to use in this schedule.</summary>
        /// <param name="type">The disposition type to use.</param>
        /// <param name="action">What instructions to use for the final disposition.</param>
        /// <param name="locationId">Final disposition location for the <see cref="DispositionType.Accession"/>value.</param>
        /// <exception cref="ArgumentOutOfRangeException">locationId was out of range.</exception>
        public void SetFinalDisposition( DispositionType type, RetentionInstructions action, int locationId )
        {
            // A location of 0 is allowed and means no location. The two-argument overload passes
            // 0.
            if ( locationId < 0 )
                throw new ArgumentOutOfRangeException( "locationId" );
            this.DispositionAction = action;
            this.FinalDisposition = type;
            this.FinalLocationId = locationId;
        }

        /// <summary>Sets the final disposition to use in this schedule.</summary>
        /// <param name="type">The disposition type to use.</param>
        /// <param name="action">What instructions to use for the final disposition.</param>
        public void SetFinalDisposition( DispositionType type, RetentionInstructions action )
        {
            this.SetFinalDisposition( type, action, 0 );
        }

        /// <summary>Appends a transfer at the end of the list of transfers.</summary>
        /// <param name="locationId">Location for this transfer.</param>
        /// <param name="retentionMonths">Number of months to retain records at the specified location.</param>
        /// <param name="instructions">What to do with the record at the end of this transfer period.</param>
        /// <param name="descrip">Description of the transfer.</param>
        /// <returns>A transferinfo object representing the added transfer.</returns>
        /// <exception cref="ArgumentOutOfRangeException">If locatoinId or retentionMonths falls outside of the valid range.</exception>
        /// <exception cref="ArgumentNullException">Values specified for any parameter was null.</exception>
        public TransferInfo AddTransfer( int locationId, int retentionMonths, RetentionInstructions instructions, string descrip )
        {
            // Validate parameters
            if ( locationId < 1 )
                throw new ArgumentOutOfRangeException( "locationId" );
            // Uses the same retention range as RetentionMonths.
            if ( retentionMonths < 0 || retentionMonths > DispositionScheduleInfo.MAX_RETENTION_MONTHS )
                throw new ArgumentOutOfRangeException( "retentionMonths" );
            if ( descrip == null )
                throw new ArgumentNullException( "descrip" );

            TransferInfo info = new TransferInfo( this, locationId, retentionMonths, instructions, descrip );
            this.transfers.Add( info );
            // Indexes are renumbered after every change, so they stay 1-based and contiguous.
            this.SetTransferIndex();
            this.NoteModification( DispSchedProperties.Transfers );
            return info;
        }

        /// <summary>Removes the specified transfer from the collection.</summary>
        /// <param name="index">1-based index af the transfer to remove.</param>
        /// <exception cref="ArgumentOutOfRangeException">The value of index was out of bounds.</exception>
        public void RemoveTransfer( int index )
        {
            // Validate parameters
            if ( index < 1 )
                throw new ArgumentOutOfRangeException( "index" );

            // An index greater than the count throws from the list itself, still as
            // ArgumentOutOfRangeException.
            transfers.RemoveAt( index - 1 );
            this.SetTransferIndex();
            this.NoteModification( DispSchedProperties.Transfers );
        }

        /// <summary>Inserts a <see cref="TransferInfo"/> at the specifed index.</summary>
        /// <param name="index">1-based index at which to insert the transfer.</param>
        /// <param name="locationId">Location for the transfer.</param>
        /// <param name="retentionMonths">Retention for the transfer.</param>
        /// <param name="instructions">What to do with the records after the transfer is complete.</param>
        /// <param name="descrip">Description of the transfer.</param>
        /// <returns>The <see cref="TransferInfo"/> instance representing the inserted transfer.</returns>
        /// <exception cref="ArgumentOutOfRangeException">If index or locationId falls outside the valid range.</exception>
        /// <exception cref="ArgumentNullException">If any other parameter is null.</exception>
        public TransferInfo InsertTransfer( int index, int locationId, int retentionMonths, RetentionInstructions instructions, string descrip )
        {
            // Validate parameters
            if ( index < 1 || index > transfers.Count + 1 )
                throw new ArgumentOutOfRangeException( "index" );
            if ( locationId < 1 )
                throw new ArgumentOutOfRangeException( "locationId" );
            if ( descrip == null )
                throw new ArgumentNullException( "descrip" );

            TransferInfo info = new TransferInfo( this, locationId, retentionMonths, instructions, descrip );
            // The 1-based index is converted to the list's 0-based position.
            this.transfers.Insert( index - 1, info );
            this.SetTransferIndex();
            this.NoteModification( DispSchedProperties.Transfers );
            return info;
        }

        /// <summary>Empties the collection of transfers.</summary>
        public void ClearTransfers()
        {
            // The flag is raised only when there was something to remove. The list is empty
            // afterwards, so no renumbering is needed.
            if ( transfers.Count > 0 )
                this.NoteModification( DispSchedProperties.Transfers );
            this.transfers.Clear();
        }

        /// <summary>Returns the <see cref="TransferInfo"/> instance representing the specified transfer.</summary>
        /// <param name="index">The 1-based index at which to look for the transfer.</param>
        /// <returns>The <see cref="TransferInfo"/> instance representing the specified transfer.</returns>
        /// <exception cref="ArgumentOutOfRangeException">If index falls outside the valid range.</exception>
        public TransferInfo GetTransfer( int index )
        {
            if ( index < 1 )
                throw new ArgumentOutOfRangeException( "index" );
            // Same 1-based convention as the other transfer methods. An index above the count
            // throws from the list.
            return transfers[index - 1];
        }

        #region IServerObject Members

        /// <summary>Gets a value indicating whether any property has been modified by the client.</summary>
        public override bool IsModified
        {
            get { return setProps != DispSchedProperties.None; }
        }

        /// <summary>Gets a value indicating whether this object represents it's server side counterpart.</summary>
        /// <returns>A value of true indicates that this dispostion schedule represents an 
        /// object that has not yet been created on the server.  false means that it does 
        /// not represent a new object and the schedule it represents already exists on the
        /// server it is communicating with or has already been deleted from that server.</returns>
        /// <remarks>If the object has no id and either has no name or its name has been
        /// modified by the client a value of true will be returned.
        /// However, if the <see cref="DispositionScheduleInfo(int,Session)"/> constructor
        /// was used to identify the schedule this value will be false.</remarks>
        public override bool IsNew
        {
            // A schedule counts as new only when it has no id and cannot be found by name either.
            // With no name, or with a name the client changed, there is nothing on the server to
            // look up, so true is returned. A schedule built from an id (id 5) or from an
            // unchanged name ("ABC") is not new.
            get { return id == 0 && ( String.IsNullOrEmpty( name ) || IsPropertyModified( DispSchedProperties.Name ) ); }
        }

        #endregion

        #region IDeletableObject Members

        /// <summary>Deletes this object the next time <see cref="Save"/> is called.</summary>
        /// <exception cref="InvalidOperationException">If this instance represents a new object.</exception>
        public void Delete()
        {
            // Deletion needs an id or an unchanged name for GetUri to address the schedule.
            // Nothing is sent until Save.
            if ( IsNew )
                throw new InvalidOperationException( Resources.EIC_NOT_IDENTIFIED );
            this.WillDelete = true;
        }

        #endregion

        #region ITransactionalObject Members

        /// <summary>Resets the object's state with the values currently on the server (if applicable).</summary>
        /// <param name="keepChanges">A value of true will cause any properties which have been modified by the client to remain so (and thus not retrieved
        /// from the server).  Setting this value to false results in any modified-but-not-saved settings to be overriden by those on the server.</param>
        public override void Refresh( bool keepChanges )
        {
            // A refresh needs an identity to fetch, and a live connection.
            if ( IsNew )
                throw new InvalidOperationException( Resources.EIC_NOT_IDENTIFIED );

            if ( !IsConnected )
                throw new NoConnectionException();

            // Retrieve the current data from the server
            DispositionScheduleInfo info = new DispositionScheduleInfo( this.Id, this.Session );
            DispositionSchedule.GetFromServer( info, this.GetUri(), Session );

            // If we're discarding changes then reset the props to none
            if ( !keepChanges )
            {
                this.WillDelete = false;
                // Flags are cleared before the copy below, so when changes are discarded every
                // field is taken from the server.
                this.setProps = DispSchedProperties.None;
            }

            // Copy only the properties that haven't been set (and thus retrieved from the server)
            if ( !IsPropertyModified( DispSchedProperties.Name ) )
                this.name = info.name;
            if ( !IsPropertyModified( DispSchedProperties.AlternateSchedule ) )
                this.alternateScheduleId = info.alternateScheduleId;
            if ( !IsPropertyModified( DispSchedProperties.Code ) )
                this.code = info.code;
            if ( !IsPropertyModified( DispSchedProperties.Description ) )
                this.description = info.description;
            if ( !IsPropertyModified( DispSchedProperties.DispositionAction ) )
                this.dispositionAction = info.dispositionAction;
            if ( !IsPropertyModified( DispSchedProperties.FinalDisposition ) )
                this.finalDisposition = info.finalDisposition;
            if ( !IsPropertyModified( DispSchedProperties.FinalLocation ) )
                this.finalLocationId = info.finalLocationId;
            if ( !IsPropertyModified( DispSchedProperties.Retention ) )
                this.retentionMonths = info.retentionMonths;
            if ( !IsPropertyModified( DispSchedProperties.TriggerEvent ) )
                this.triggerEventId = info.triggerEventId;
            if ( !IsPropertyModified( DispSchedProperties.Transfers ) )
            {
                // The list read into the temporary instance is taken over whole. Each transfer
                // still points at the temporary schedule, so it is re-parented here, and later
                // transfer edits then flag this instance.
                this.transfers = info.transfers;
                foreach ( TransferInfo trans in this.transfers )
                    trans.Schedule = this;
            }
            // The id is always taken from the server, even when the schedule was located by name.
            this.id = info.id;

            // Pending state is cleared only when no local change or deletion remains after the
            // refresh.
            if ( !WillDelete && setProps == DispSchedProperties.None )
                ClearPending();
            // Only a refresh marks the object complete. Instances filled any other way report
            // false.
            this.isComplete = true;
        }

        /// <summary>
        /// Commits the changes made to this disposition schedule, if any, to the repository.
        /// </summary>
        /// <exception cref="NoConnectionException">If unable to communicate with the remote host.</exception>
        /// <exception cref="InvalidOperationException">If the schedule can be identified neither
        /// by its id nor by its name.</exception>
        /// <exception cref="RepositoryOperationException">If any other problems were experienced
        /// while communicating with the Repository.  Calling 
        /// <see cref="RepositoryOperationException.GetErrorCode"/> on the instance of this exception
        /// thrown will be set to the appropriate value.</exception>
        /// <exception cref="SecurityException">If the user does not have appropriate privilege(s).</exception>
        /// <remarks>
        /// When called, this method determines what communication needs to occur based on
        /// whether the object has been marked for deletion, is new, or has actually been
        /// modified.  If none of these applies, nothing is sent to the Repository.
        /// 
        /// <para>Though this method may be called at any time, callers will want to take care
        /// that they understand the transactional implications of calling this method.  For
        /// instance, whether or not other <see cref="ObnevioObject"/> instances under the
        /// same scope have also been modified and need to be committed in unison with
        /// the coorresponding changes of this instance.</para>
        /// </remarks>
        public override void Save()
        {
            if ( !IsConnected )
                throw new NoConnectionException();

            if ( WillDelete )
            {
                CutoffCriterion.DeleteFromServer( GetUri(), Session );
                // After deletion the id is dropped and every flag is set, including Name. IsNew
                // and IsModified therefore both become true for this instance.
                this.id = 0;
                this.setProps = DispSchedProperties.All;
            }
            else if ( IsNew || IsModified )
            {
                // IsNew is read here before setProps is reset on the next line. Resetting first
                // could turn a renamed schedule without an id from new into existing.
                DispositionSchedule.SaveToServer( this, GetUri(), this.IsNew, Session );
                this.setProps = DispSchedProperties.None;
            }
            else
                return;
            // Reached only after a delete or a save. When nothing is new, modified or marked for
            // deletion, the method returns early and sends nothing.
            this.ClearPending();
        }

        #endregion

        /// <summary>Gets the url for the disposition schedule.</summary>
        /// <returns>The url identifying the schedule on the server.</returns>
        private HttpUrl GetUri()
        {
            // The order matters. The id comes first, then an unchanged name addresses an existing
            // schedule. A name that is set but modified leads to the bare collection url, which is
            // where a new schedule goes. With neither id nor name, the schedule cannot be
            // addressed and an exception is thrown.
            if ( id > 0 )
                return DispositionSchedule.GetUri( id );
            if ( !String.IsNullOrEmpty( Name ) && !IsPropertyModified( DispSchedProperties.Name ) )
                return DispositionSchedule.GetUri( name );
            if ( !String.IsNullOrEmpty( name ) )
                return DispositionSchedule.GetUri();
            throw new InvalidOperationException( Resources.EIC_NOT_IDENTIFIED );
        }

        /// <summary>
        /// Notes that a property's value has been modified by the client.
        /// </summary>
        /// <param name="property">Enumeration identifying the property modified.</param>
        private void NoteModification( DispSchedProperties property )
        {
            // Each call ORs in one bit and marks this object pending with its base class.
            this.setProps |= property;
            this.SetPending();
        }

        /// <summary>Gets a value indicating if the given property has been set.</summary>
        /// <param name="property">The property to inspect.</param>
        /// <returns>A value of true indicates that the property is in a set state, false otherwise.</returns>
        private bool IsPropertyModified( DispSchedProperties property )
        {
            // True when any bit of the given flag is set in setProps.
            return ( this.setProps & property ) != DispSchedProperties.None;
        }

        #region Xml
        internal void ToXml( XmlWriter writer )
        {
            writer.WriteStartElement( "dispsched", "http://obnevio.com/namespaces/cr/" );
            // Declares the D prefix for the DAV: namespace on the root element.
            writer.WriteAttributeString("xmlns", "D", null, "DAV:");
            writer.WriteAttributeString( "name", Name );
            writer.WriteAttributeString( "code", Code );
            // The invariant culture keeps the number in a form XmlConvert can parse back,
            // independent of the client's locale.
            writer.WriteAttributeString( "retention", RetentionMonths.ToString( CultureInfo.InvariantCulture ) );
            writer.WriteElementString( "descrip", "http://obnevio.com/namespaces/cr/", Description );
            
            // Transfers
            writer.WriteStartElement( "transfers", "http://obnevio.com/namespaces/cr/" );
            foreach ( TransferInfo trans in transfers )
                trans.ToXml( writer );
            writer.WriteEndElement();
            
            // final disposition
            writer.WriteStartElement( "finaldisp", "http://obnevio.com/namespaces/cr/" );
            writer.WriteAttributeString( "disptype", DispositionSchedule.ToString( finalDisposition ) );
            // A location is written only for Accession, and an action only when there is a final
            // disposition. This mirrors how the values are documented as being consulted.
            if ( finalDisposition == DispositionType.Accession )
                writer.WriteAttributeString( "locationid", this.finalLocationId.ToString( CultureInfo.InvariantCulture ) );
            if ( finalDisposition != DispositionType.None )
                writer.WriteAttributeString( "dispaction", DispositionSchedule.ToString( dispositionAction ) );
            writer.WriteEndElement();

            // Alt. Schedule
            if ( HasAlternateSchedule )
            {
                writer.WriteStartElement( "altsched", "http://obnevio.com/namespaces/cr/" );
                writer.WriteAttributeString( "eventtypeid", triggerEventId.ToString( CultureInfo.InvariantCulture ) );
                writer.WriteAttributeString( "schedid", alternateScheduleId.ToString( CultureInfo.InvariantCulture ) );
                writer.WriteEndElement();
            }
            writer.WriteEndElement(); // dispsched
        }

        internal void FromXml( XmlReader reader, bool parseTransfer )
        {
            // Read attributes
            while ( reader.MoveToNextAttribute() )
            {
                if ( reader.LocalName == "type" )
                    continue; // the schedule type is not kept by this class
                else if ( reader.LocalName == "code" )
                    this.code = reader.Value;
                else if ( reader.LocalName == "id" )
                    this.id = XmlConvert.ToInt32( reader.Value );
                else if ( reader.LocalName == "name" )
                    this.name = reader.Value;
                else if ( reader.LocalName == "retention" )
                    this.retentionMonths = XmlConvert.ToInt32( reader.Value );
            }
            // MoveToElement returns the reader from the attributes to the element. A self-closing
            // dispsched has no children to read, so the method stops here.
            reader.MoveToElement();
            if ( reader.IsEmptyElement )
                return;

            // Read elements
            while ( !reader.EOF )
            {
                // Nodes outside this namespace are skipped by the Read at the bottom of the loop.
                // The method returns on the matching end element, or else runs to the end of the
                // input.
                if ( reader.NamespaceURI == "http://obnevio.com/namespaces/cr/" )
                {
                    if ( reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "dispsched" )
                        return;
                    else if ( reader.NodeType == XmlNodeType.Element )
                    {
                        if ( reader.LocalName == "descrip" )
                            this.description = reader.ReadString();
                        else if ( reader.LocalName == "transfers" )
                        {
                            // The transfer list is replaced rather than merged, so an empty
                            // transfers element leaves no transfers.
                            this.transfers.Clear();
                            if ( !reader.IsEmptyElement )
                                while ( reader.Read() )
                                {
                                    if ( reader.NodeType == XmlNodeType.EndElement
                                                    && reader.LocalName == "transfers"
                                                    && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/" )
                                        break;
                                    else if ( reader.NodeType == XmlNodeType.Element
                                                    && reader.LocalName == "transfer"
                                                    && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/" )
                                    {
                                        TransferInfo info = new TransferInfo( this );
                                        // Indexes are 1-based and follow document order, so the
                                        // third transfer element gets index 3.
                                        info.Index = this.transfers.Count + 1;
                                        info.FromXml( reader );
                                        this.transfers.Add( info );
                                    }
                                }
                        }
                        else if ( reader.LocalName == "finaldisp" )
                        {
                            this.finalDisposition = DispositionSchedule.ToDispositionType( reader.GetAttribute( "disptype" ) );
                            // A missing locationid attribute reads as 0, which is the value
                            // written for anything but Accession.
                            this.finalLocationId = XmlConvert.ToInt32( reader.GetAttribute( "locationid" ) ?? "0" );
                            this.dispositionAction = DispositionSchedule.ToRetentionInstructions( reader.GetAttribute( "dispaction" ) );
                        }
                        else if ( reader.LocalName == "altsched" )
                        {
                            // A missing attribute reads as 0. Either id being 0 makes
                            // HasAlternateSchedule false.
                            this.triggerEventId = XmlConvert.ToInt32( reader.GetAttribute( "eventtypeid" ) ?? "0" );
                            this.alternateScheduleId = XmlConvert.ToInt32( reader.GetAttribute( "schedid" ) ?? "0" );
                        }
                    }
                }
                // Exactly one node is advanced per pass through this loop.
                reader.Read();
            }
        }

        /// <summary>
        /// Lets a transfer flag its owning schedule as changed when the transfer itself is edited.
        /// </summary>
        internal void NoteModificationOfTransfer( )
        {
            this.NoteModification( DispSchedProperties.Transfers );
        }
        #endregion

        /// <summary>Corrects the index values of all the transfers.</summary>
        private void SetTransferIndex()
        {
            // Renumbers every transfer from 1 to Count in list order.
            for ( int i=0, count = transfers.Count; i < count; i++ )
                transfers[i].Index = i + 1;
        }

        /// <summary>
        /// Every member is a distinct bit so they can be combined in setProps. None, at 0, means
        /// nothing has changed.
        /// </summary>
        [Flags]
        private enum DispSchedProperties
        {
            None = 0,
            Id = 0x1,
            Name = 0x2,
            Description = 0x4,
            Code = 0x8,
            Retention = 0x10,
            FinalLocation = 0x20,
            FinalDisposition = 0x40,
            DispositionAction = 0x80,
            RequireSuperseded = 0x100,
            TriggerEvent = 0x200,
            AlternateSchedule = 0x400,
            Transfers = 0x800,
            /// <summary>
            /// AllWritable lists every writable bit. Id is left out.
            /// </summary>
            AllWritable = Name | Description | Code | Retention | FinalLocation | FinalDisposition | DispositionAction | TriggerEvent | RequireSuperseded | AlternateSchedule | Transfers,
            /// <summary>
            /// All adds Id, and Name, Code and Transfers are already included in AllWritable.
            /// </summary>
            All = AllWritable | Name | Code | Id | Transfers
        }

        /// <summary>
        /// These fields are not serialized. A deserialized instance starts with no flags (None) and
        /// isComplete false.
        /// </summary>
        [NonSerializedAttribute()]
        private DispSchedProperties setProps = DispSchedProperties.None;
        [NonSerializedAttribute()]
        private bool isComplete = false;

    }
}

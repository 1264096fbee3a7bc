using System;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Records
{
	/// <summary>
	/// The properties of a record folder.
	/// 
	/// <para>Changes made through the setters of this object are pending until <see cref="Save"/> is invoked. Use the <see cref="Refresh"/> 
	/// method to refresh the data of this object from the repository.</para>
	/// </summary>
	[Serializable()]
	public sealed class RecordFolderProperties : ObnevioObject
	{
		private string authority = "";
		private int reviewCycleId;
		private int coffId;
		private int dispSchedId;
		private DateTime filingDate;
		private DateTime triggerDate;
		private bool isClosed;
		private bool isPermanent;
		private ReviewIntervalUnit reviewIntervalUnit;
		private int reviewInterval;
		private string lockToken;

		// properties that are collections
		private Dictionary<int, DateTime> eventDates = new Dictionary<int, DateTime>(8);
		private List<TransferDate> transferredDate = new List<TransferDate>();

		private List<int> removeDates = new List<int>(8);

		[NonSerialized()]
		private RfpProperties setProps;

		internal RecordFolderProperties(int entryId, Session session) : base(session)
		{
			EntryId = entryId;
		}
		/// <summary>
		/// Information of the record folder that this properties belongs to.
		/// </summary>
		public FolderInfo RecordFolder
		{
			get
			{
				return Folder.GetFolderInfo(EntryId, Session);
			}
		}

		/// <summary>
		/// The review cycle of the record folder.
		/// </summary>
		public int ReviewCycleId
		{
			get
			{
				return reviewCycleId;
			}

			set // throws UnauthorizedException
			{
				if (value != reviewCycleId)
				{
					if (value < 0)
						throw new ArgumentOutOfRangeException("value");
					reviewCycleId = value;
					// The cycle and the interval are mutually exclusive: a positive cycle clears
					// the interval and its unit, and a positive interval clears the cycle. The
					// setters call one another, but each checks for an unchanged value first, so
					// the recursion stops after one step.
					NoteModification(RfpProperties.ReviewCycleId);
					// if non-zero review cycle, reset the review interval
					if (reviewCycleId > 0)
					{
						ReviewIntervalUnit = ReviewIntervalUnit.NotApplicable;
						ReviewInterval = 0;
					}
				}
			}
		}
		/// <summary>
		/// The calendar cycle of the record folder, or null if no review cycle is set.
		/// </summary>
		/// <returns></returns>
		public CalendarCycleInfo GetReviewCycle()
		{
			if(reviewCycleId == 0)
			{
				return null;
			}
			return CalendarCycle.GetInfo(reviewCycleId, Session);
		}

		/// <summary>
		/// The review interval of the record folder. Setting a positive interval clears the review cycle; setting zero or less 
		/// clears the review interval unit.
		/// </summary>
		public int ReviewInterval
		{
			get
			{
				return reviewInterval;
			}

			set
			{
				if (value != reviewInterval)
				{
					reviewInterval = value;
					NoteModification(RfpProperties.Reviews);
					// A positive interval clears the cycle and returns early, keeping the unit the
					// caller set. Zero or a negative value is stored as 0 and also resets the unit
					// to NotApplicable.
					if (reviewInterval > 0)
					{
						ReviewCycleId = 0;
						return;
					}
					reviewInterval = 0;
					ReviewIntervalUnit = ReviewIntervalUnit.NotApplicable;
				}
			}
		}

		/// <summary>
		/// The unit of the review interval of the record folder.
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
					NoteModification(RfpProperties.Reviews);
				}
			}
		}

		/// <summary>
		/// The cutoff criterion of the record folder.
		/// </summary>
		public int CutoffCriterionId
		{
			get
			{
				return coffId;
			}

			set // throws UnauthorizedException
			{
				if (value != coffId)
				{
					if (value < 0)
						throw new ArgumentOutOfRangeException("value");
					coffId = value;
					NoteModification(RfpProperties.CoffId);
				}
			}
		}
		/// <summary>
		/// The cutoff criterion of the record folder, or null if no criterion is set.
		/// </summary>
		/// <returns></returns>
		public CutoffCriterionInfo GetCutoffCriterion()
		{
			if(coffId == 0) 
			{
				return null;
			}
			return CutoffCriterion.GetInfo(coffId, Session);
		}

		/// <summary>
		/// The disposition schedule assigned to the record folder.
		/// </summary>
		public int DispositionScheduleId
		{
			get
			{
				return dispSchedId;
			}

			set // throws UnauthorizedException
			{
				if (value != dispSchedId)
				{
					if (value < 0)
						throw new ArgumentOutOfRangeException("value");
					dispSchedId = value;
					NoteModification(RfpProperties.DispSchedId);
				}
			}
		}
		/// <summary>
		/// The disposition schedule used for the record folder.
		/// </summary>
		/// <returns></returns>
		public DispositionScheduleInfo GetActiveDispositionSchedule()
		{
			if(ActiveDispositionScheduleId == 0)
			{
				return null;
			}
			return DispositionSchedule.GetInfo(ActiveDispositionScheduleId, Session);
		}
		/// <summary>
		/// The Disposition Schedule that the record folder is using if it has been filed. Otherwise, the 
		/// schedule that is currently being evaluated for cutoff and disposition.
		/// </summary>
		public int ActiveDispositionScheduleId
		{
			get;
			private set;
		}
		/// <summary>
		/// Determines whether any one of the records within the record folder would qualify for final disposition action (transfer or destroy).
		/// </summary>
		/// <returns>True if a record is about to be destroyed or transferred.</returns>
		public bool AreRecordsEligibleForDisposition()
		{
			// An unresolved object has no URI, and these queries need a live connection.
			if (IsNew)
				throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
			if (IsConnected == false)
				throw new NoConnectionException();

			return GetRecordsEligible("XLFARERECELIGFORDISP", "iseligdisp");
		}
		/// <summary>
		/// Retrieves a list of record folder Entry IDs for records within this record folder that are eligible to be transferred
		/// or destroyed.
		/// </summary>
		/// <returns>An array of Entry IDs eligible to be destroyed or transferred.</returns>
		public int[] GetRecordsEligibleForDisposition()
		{
			if (IsNew)
				throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
			if (IsConnected == false)
				throw new NoConnectionException();

			return GetRecordsCollection("XLFGETRECELIGFORDISP");
		}

		/// <summary>
		/// Determines if any of the record within this record folder are eligible to be transferred.
		/// </summary>
		/// <returns>True if there are records eligible to be transferred.</returns>
		public bool AreRecordsEligibleForTransfer()
		{
			if (IsNew)
				throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
			if (IsConnected == false)
				throw new NoConnectionException();

			return GetRecordsEligible("XLFARERECELIGFORXFER", "iseligxfer");
		}

		/// <summary>
		/// Gets the collection of records within this record folder that are eligible to be transferred.
		/// </summary>
		/// <returns>An array of entry IDs of records eligible to be transferred.</returns>
		public int[] GetRecordsEligibleForTransfer()
		{
			if (IsNew)
				throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
			if (IsConnected == false)
				throw new NoConnectionException();

			return GetRecordsCollection("XLFGETRECELIGFORXFER");
		}

		/// <summary>
		/// Gets the collection of records within this record folder that have retention based
		/// on the folder's closed date.
		/// </summary>
		/// <returns>An array of entry ids of records within this record folder.</returns>
		public int[] GetIndependentRecords()
		{
			if (IsNew)
				throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
			if (IsConnected == false)
				throw new NoConnectionException();

			return GetRecordsCollection("XLFGETINDEPENDENTREC");
		}
		/// <summary>
		/// The Entry ID of this object.
		/// </summary>
		public int EntryId
		{
			get;
			private set;
		}
		/// <summary>
		/// The location Id of this record folder. A location Id greater than zero represents a record storage location 
		/// assigned through an archive box. A value or zero indicates that this record folder is not in a record storage 
		/// location.
		/// </summary>
		public int LocationId
		{
			get;
			private set;
		}
		/// <summary>
		/// The authority of the assigned disposition schedule, or empty if no schedule is assigned.
		/// </summary>
		public String DispositionAuthority
		{
			get
			{
				return authority;
			}

			set // throws UnauthorizedException
			{
				if (value == null)
					throw new ArgumentNullException("value");
				if (value != authority)
				{
					authority = value;
					NoteModification(RfpProperties.Authority);
				}
			}
		}
		/// <summary>
		/// The close date of this record folder. When setting the filing date, the record folder must have state 
		/// <see cref="DispositionState.Open"/>; otherwise, an exception is thrown.
		/// </summary>
		/// <seealso cref="DispositionState"/>
		/// <exception cref="InvalidOperationException">Record folder is not open.</exception>
		public DateTime FilingDate
		{
			get
			{
				return filingDate;
			}

			set // throws UnauthorizedException, InvalidOperationException
			{
				if (value != filingDate)
				{
					// The state check uses the DispositionState from the last load or Refresh,
					// which may be stale, so the server can still reject a date the client
					// allowed.
					if(DispositionState != DispositionState.Open)
						throw new InvalidOperationException("Filing date can only be adjusted for open folders.");
					filingDate = value;
					NoteModification(RfpProperties.FilingDate);
				}
			}
		}
		/// <summary>
		/// The state <see cref="DispositionState"/> of this record folder. This property is retrieved from the server, so the value may become 
		/// stale within the life of this record folder properties object.
		/// </summary>
		public DispositionState DispositionState
		{
			get;
			private set;
		}
		/// <summary>
		/// The critical event date of this record folder.
		/// </summary>
		public DateTime CriticalEventDate
		{
			get;
			private set;
		}
		/// <summary>
		/// Determines whether this record folder is eligible for cutoff. This property is retrieved from the server, so the value 
		/// may become stale within the life of this object.
		/// </summary>
		public bool IsEligibleForCutoff
		{
			get;
			private set;
		}
		/// <summary>
		/// The date when this record folder is eligible for cutoff. This property is retrieved from the server, so the value 
		/// may become stale within the life of this object.
		/// </summary>
		public DateTime CutoffEligibility
		{
			get;
			private set;
		}
		/// <summary>
		/// Determines whether this record folder is cutoff. This property is retrieved from the server, so the value may become 
		/// stale within the life of this object.
		/// </summary>
		public bool IsCutoff
		{
			get;
			private set;
		}
		/// <summary>
		/// The date when this record folder is cutoff. This property is retrieved from the server, so the value may become 
		/// stale within the life of this object.
		/// </summary>
		public DateTime CutoffDate
		{
			get;
			private set;
		}
		/// <summary>
		/// Determines whether this record folder is eligible for final disposition. This property is retrieved from the 
		/// server, so the value may become stale within the life of this object.
		/// </summary>
		public bool IsEligibleForFinalDisposition
		{
			get;
			private set;
		}

		/// <summary>
		/// The date when the folder is eligible for final disposition.
		/// </summary>
		public DateTime FinalDispositionEligibility
		{
			get;
			private set;
		}
		/// <summary>
		/// The confirmation date that this record folder is cutoff.
		/// 
		/// <para>This property is retrieved from the server, so the value may become stale within the life of this record folder properties object.</para>
		/// </summary>
		public DateTime DispositionConfirmationDate
		{
			get;
			private set;
		}

		/// <summary>
		/// Determines whether the last destroy or transfer retention action (that is, disposition) of this record folder has been processed. This  
		/// property is retrieved from the server, so the value may become stale within the life of this record folder properties object. 
		/// </summary>
		public bool IsLastFinalDispositionActionProcessed
		{
			get;
			private set;
		}
		/// <summary>
		/// Gets an event date of this record folder.
		/// </summary>
		/// <param name="eventId">The event ID</param>
		/// <param name="date">The event date</param>
		/// <returns>True if the event is set. Otherwise, false</returns>
		public bool GetEventDate(int eventId, out DateTime date)
		{
			if(eventId < 1)
			{
				throw new ArgumentOutOfRangeException("eventId");
			}
			return eventDates.TryGetValue(eventId, out date);
		}
		/// <summary>
		/// Sets an event date on this record folder. 
		/// This only has affect if the event Id is not already set on the record folder.
		/// </summary>
		/// <param name="eventId">The event ID</param>
		/// <param name="date">The event date</param>
		public void SetEventDate(int eventId, DateTime date)
		{
			if(eventId < 1)
			{
				throw new ArgumentOutOfRangeException("eventId");
			}
			// An event that is already set is never overwritten. To change its date, call
			// RemoveEvent first and then SetEventDate again.
			if(eventDates.ContainsKey(eventId))
			{
				return;
			}
			eventDates[eventId] = date;
			NoteModification(RfpProperties.Events);
		}
		/// <summary>
		/// Determines whether a specific event already had its date assigned.
		/// </summary>
		/// <param name="eventId">The event ID.</param>
		/// <returns>True if the event is already set. Otherwise, false</returns>
		public bool IsEventSet(int eventId)
		{
			if(eventId < 1)
			{
				throw new ArgumentOutOfRangeException("eventId");
			}
			return eventDates.ContainsKey(eventId);
		}
		/// <summary>
		/// Clears a previously set event from this record folder. This only has affect if the event is already set.
		/// </summary>
		/// <param name="eventId">The event ID.</param>
		/// <returns>True if the event is already set. Otherwise false</returns>
		public bool RemoveEvent(int eventId)
		{
			if(eventId < 1)
			{
				throw new ArgumentOutOfRangeException("eventId");
			}
			if(eventDates.Remove(eventId))
			{
				// The removed id is remembered so that Save can send an explicit isset="F" for it;
				// dropping it from the dictionary alone would not tell the server to clear it.
				removeDates.Add(eventId);
				NoteModification(RfpProperties.Events);
				return true;
			}
			return false;
		}

		/// <summary>
		/// The alternate trigger events configured on entries within this folder.
		/// </summary>
		/// <returns>An array of alternate trigger events.</returns>
		public AltRetentionEvent[] GetAltRetentionTriggerEvents()
		{
			using (HttpRequest request = Session.CreateRequest(GetUri()))
			{
				request.Method = "XLFGETALTTRIGGERS";
				if (String.IsNullOrEmpty(LockToken) == false)
				{
					// The If header is added only when a lock token exists, so that a locked entry
					// can be read or changed by its lock holder.
					request.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(LockToken));
				}
				using (HttpResponse response = Session.SendRequest(request))
				{
					if ((int)response.StatusCode != 200)
						throw ProtocolUtil.DecodeError(response);

					List<AltRetentionEvent> value = new List<AltRetentionEvent>();

					XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
					// A response without a settrigger element is rejected. One with no trigger
					// children gives an empty array.
					if(reader.ReadToFollowing("settrigger", XmlUtil.LfNamespace) == false)
						throw new MalformedDataException();

					while(reader.ReadToFollowing("trigger", XmlUtil.LfNamespace))
					{
						AltRetentionEvent trigger = new AltRetentionEvent();
						if(reader.MoveToFirstAttribute())
						{
							do
							{
								if(reader.LocalName == "triggerdate")
								{
									// Attributes that are missing leave their default values, for
									// example 0 for EventId and DateTime.MinValue for TriggerDate.
									trigger.TriggerDate = DateTime.Parse(reader.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
								}
								else if(reader.LocalName == "event")
								{
									trigger.EventId = XmlConvert.ToInt32(reader.Value);
								}
								else if(reader.LocalName == "tocid")
								{
									trigger.EntryId = XmlConvert.ToInt32(reader.Value);
								}
							} while(reader.MoveToNextAttribute());
						}
						value.Add(trigger);
					}
					return value.ToArray();
				}
			}
		}

		// Unbinds the trigger so that it can be recalculated
		public void UnsetTriggerDate()
		{
			TriggerDate = DateTime.MinValue;
		}

		/// <summary>
		/// Determines whether this record folder is permanent.
		/// </summary>
		public bool IsPermanent
		{
			get
			{
				return isPermanent;
			}

			set // throws UnauthorizedException
			{
				if (value != isPermanent)
				{
					isPermanent = value;
					NoteModification(RfpProperties.IsPermanent);
				}
			}
		}

		/// <summary>
		/// Determines whether this record folder is closed.
		/// </summary>
		public bool IsClosed
		{
			get
			{
				return isClosed;
			}

			set // throws UnauthorizedException
			{
				if (value != isClosed)
				{
					isClosed = value;
					NoteModification(RfpProperties.IsClosed);
				}
			}
		}
		/// <summary>
		/// The History of transfer date of this record folder.
		/// </summary>
		/// <returns></returns>
		public TransferDate[] TransferDates
		{
			get
			{
				return transferredDate.ToArray();
			}
		}
		/// <summary>
		/// The trigger date of this record folder. The trigger date can be removed by setting the value to <see cref="DateTime.MinValue"/>.
		/// </summary>
		public DateTime TriggerDate
		{
			get
			{
				return triggerDate;
			}

			set // throws UnauthorizedException
			{
				if (value != triggerDate)
				{
					triggerDate = value;
					NoteModification(RfpProperties.Trigger);
				}
			}
		}

		// Whether this object has been resolved to a repository entry.
		public override bool IsNew
		{
			get
			{
				return EntryId == 0;
			}
		}

		// Whether there are pending changes to this object.
		public override bool IsModified
		{
			get
			{
				// setProps is a bit set of RfpProperties, so any nonzero value means at least one
				// setter recorded a change since the last Save or discarding Refresh.
				return setProps != 0;
			}
		}

		/// <summary>
		/// Saves the retention changes to the record folder.
		/// </summary>
		/// <exception cref="NoConnectionException">Repository disconnected.</exception>
		public override void Save()
		{
			if (IsConnected == false)
				throw new NoConnectionException();

			// The order is properties, then trigger, then events, each as its own request. A
			// failure partway through leaves earlier groups stored on the server and later ones
			// unsent.
			if (IsPropertyModified(RfpProperties.BasicProperties))
				SavePropertiesToServer();
			if (IsPropertyModified(RfpProperties.Trigger))
				SaveTriggerDateToServer();
			if (IsPropertyModified(RfpProperties.Events))
				SaveEventsToServer();
			// The flags are cleared only after all three requests succeed. If one throws, the
			// flags stay set and the next Save resends every flagged group, including any that
			// already reached the server.
			setProps = 0;
			ClearPending();
		}

		/// <summary>
		/// Updates this object with the latest data from the repository.
		/// </summary>
		/// <param name="keepChanges">Whether to preserve modified properties.</param>
		/// <exception cref="NoConnectionException">Repository disconnected.</exception>
		public override void Refresh(bool keepChanges)
		{
			if (IsConnected == false)
				throw new NoConnectionException();

			// The fresh values are read into a separate instance, so this object's fields and
			// flags stay unchanged if the PROPFIND fails.
			RecordFolderProperties newProps = new RecordFolderProperties(EntryId, Session);
			newProps.GetFromServer();

			// When changes are discarded, clearing the flags here makes every guarded assignment
			// below take the server value.
			if (keepChanges == false && IsModified)
				setProps = 0;

			// unless the property has been modified via setter on this object, assign the new value
			if(IsPropertyModified(RfpProperties.FilingDate) == false)
				filingDate = newProps.filingDate;
			if(IsPropertyModified(RfpProperties.IsPermanent) == false)
				isPermanent = newProps.IsPermanent;
			if(IsPropertyModified(RfpProperties.ReviewCycleId) == false)
				reviewCycleId = newProps.reviewCycleId;
			if(IsPropertyModified(RfpProperties.CoffId) == false)
				coffId = newProps.coffId;
			if(IsPropertyModified(RfpProperties.DispSchedId) == false)
				dispSchedId = newProps.dispSchedId;
			if(IsPropertyModified(RfpProperties.Authority) == false)
				authority = newProps.authority;
			// The event dictionary is replaced by reference, not merged. Ids queued in removeDates
			// are kept, so a later Save still sends those removals.
			if(IsPropertyModified(RfpProperties.Events) == false)
				eventDates = newProps.eventDates;
			if(IsPropertyModified(RfpProperties.Trigger) == false)
				triggerDate = newProps.triggerDate;
			if(IsPropertyModified(RfpProperties.IsClosed) == false)
				isClosed = newProps.isClosed;
			if(IsPropertyModified(RfpProperties.ReviewInterval) == false)
				reviewInterval = newProps.reviewInterval;
			if (IsPropertyModified(RfpProperties.ReviewIntervalUnit) == false)
				reviewIntervalUnit = newProps.reviewIntervalUnit;

			// establish the new values
			LocationId = newProps.LocationId;
			DispositionState = newProps.DispositionState;
			IsEligibleForCutoff = newProps.IsEligibleForCutoff;
			IsCutoff = newProps.IsCutoff;
			IsEligibleForFinalDisposition = newProps.IsEligibleForFinalDisposition;
			ActiveDispositionScheduleId = newProps.ActiveDispositionScheduleId;
			CutoffEligibility = newProps.CutoffEligibility;
			CutoffDate = newProps.CutoffDate;
			FinalDispositionEligibility = newProps.FinalDispositionEligibility;
			CriticalEventDate = newProps.CriticalEventDate;
			transferredDate = newProps.transferredDate;
			IsLastFinalDispositionActionProcessed = newProps.IsLastFinalDispositionActionProcessed;
			DispositionConfirmationDate = newProps.DispositionConfirmationDate;
		}

		// Writes properties that WebDAV reports on
		private void WriteRequestColumns(XmlWriter writer, LFVersion version)
		{
			writer.WriteElementString("reviewcycleid", XmlUtil.LfNamespace, null);
			writer.WriteElementString("iscutoff", XmlUtil.LfNamespace, null);
			writer.WriteElementString("locationid", XmlUtil.LfNamespace, null);
			writer.WriteElementString("isclosed", XmlUtil.LfNamespace, null);
			writer.WriteElementString("rmstate", XmlUtil.LfNamespace, null);
			writer.WriteElementString("iseligcutoff", XmlUtil.LfNamespace, null);
			writer.WriteElementString("iseligdisp", XmlUtil.LfNamespace, null);
			writer.WriteElementString("dispschedid", XmlUtil.LfNamespace, null);
			writer.WriteElementString("activeschedid", XmlUtil.LfNamespace, null);
			writer.WriteElementString("coffcritid", XmlUtil.LfNamespace, null);
			writer.WriteElementString("filingdate", XmlUtil.LfNamespace, null);
			writer.WriteElementString("cutoffelig", XmlUtil.LfNamespace, null);
			writer.WriteElementString("cutoffdate", XmlUtil.LfNamespace, null);
			writer.WriteElementString("finalelig", XmlUtil.LfNamespace, null);
			writer.WriteElementString("finaldate", XmlUtil.LfNamespace, null);
			writer.WriteElementString("authority", XmlUtil.LfNamespace, null);
			writer.WriteElementString("triggerdate", XmlUtil.LfNamespace, null);
			writer.WriteElementString("eventdate", XmlUtil.LfNamespace, null);
			writer.WriteElementString("isdispositioned", XmlUtil.LfNamespace, null);
			writer.WriteElementString("eventtypes", XmlUtil.LfNamespace, null);
			writer.WriteElementString("transfers", XmlUtil.LfNamespace, null);
			writer.WriteElementString("permanent", XmlUtil.LfNamespace, null);
			// The review interval and unit are requested only from servers at LF_830 or later. On
			// older servers both keep their defaults, 0 and the enum default.
			if(version >= LFVersion.LF_83)
			{
				writer.WriteElementString("reviewinterval", XmlUtil.LfNamespace, null);
				writer.WriteElementString("reviewintervalunit", XmlUtil.LfNamespace, null);
			} 
		}
		#region Serialize/Deserialize

		// Writes this object as PROPPATCH request
		private void ToXml(XmlWriter writer)
		{
			writer.WriteStartElement("D", "propertyupdate", "DAV:");
			// This declares the LF prefix for the cr namespace once on the root, so the child
			// elements written with that namespace share a single declaration.
			writer.WriteAttributeString("xmlns", "LF", null, XmlUtil.LfNamespace);
			writer.WriteStartElement("set", "DAV:");
			writer.WriteStartElement("prop", "DAV:");

			if (IsPropertyModified(RfpProperties.Authority))
				writer.WriteElementString("authority", XmlUtil.LfNamespace, authority);

			if (IsPropertyModified(RfpProperties.DispSchedId))
				writer.WriteElementString("dispschedid", XmlUtil.LfNamespace, XmlConvert.ToString(dispSchedId));

			if (IsPropertyModified(RfpProperties.Authority))
				writer.WriteElementString("authority", XmlUtil.LfNamespace, authority);

			if (IsPropertyModified(RfpProperties.ReviewCycleId))
				writer.WriteElementString("reviewcycleid", XmlUtil.LfNamespace, XmlConvert.ToString(reviewCycleId));

			if (IsPropertyModified(RfpProperties.ReviewInterval))
				writer.WriteElementString("reviewinterval", XmlUtil.LfNamespace, XmlConvert.ToString(reviewInterval));

			if (IsPropertyModified(RfpProperties.ReviewIntervalUnit))
				writer.WriteElementString("reviewintervalunit", XmlUtil.LfNamespace, CalendarCycle.ToString(reviewIntervalUnit));

			if (IsPropertyModified(RfpProperties.CoffId))
				writer.WriteElementString("coffcritid", XmlUtil.LfNamespace, coffId.ToString(CultureInfo.InvariantCulture));

			if (IsPropertyModified(RfpProperties.IsPermanent))
				writer.WriteElementString("permanent", XmlUtil.LfNamespace, isPermanent ? "T" : "F");

			if (IsPropertyModified(RfpProperties.IsClosed))
				writer.WriteElementString("isclosed", XmlUtil.LfNamespace, isClosed ? "T" : "F");

			// "r" writes the RFC 1123 form, which labels the value as GMT without converting it, so
			// the value is converted to UTC first.
			if (IsPropertyModified(RfpProperties.FilingDate))
				writer.WriteElementString("filingdate", XmlUtil.LfNamespace, filingDate.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture));

			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		// Parses this object from PROPFIND response.
		private void FromXml(XmlReader reader)
		{
			// Adding the namespaces to the reader's NameTable returns the atomized strings, so the
			// namespace checks below can compare references instead of string contents.
			Object http_cr_ns = reader.NameTable.Add(XmlUtil.LfNamespace);
			Object http_dav = reader.NameTable.Add(XmlUtil.DavNamespace);

			if (!reader.ReadToFollowing("propstat", "DAV:"))
				throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
			if (!reader.ReadToFollowing("prop", "DAV:"))
				throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

			while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element && Object.ReferenceEquals(reader.NamespaceURI, http_cr_ns))
				{
					if (reader.LocalName == "eventtypes")
					{
						// An empty element has no end tag, so the inner loop would run past it to
						// the end of the document; it is skipped instead.
						if(reader.IsEmptyElement) // skip over the node if there are no child nodes
						{
							continue;
						}
						while(reader.Read())
						{
							if(reader.NodeType == XmlNodeType.Element && Object.ReferenceEquals(reader.NamespaceURI, http_cr_ns) && reader.LocalName == "setevent")
							{
								int eventId = XmlConvert.ToInt32(reader.GetAttribute("id"));
								DateTime eventDate = DateTime.Parse(reader.GetAttribute("eventdate"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
								// Dictionary.Add throws if the response lists the same event id
								// twice.
								eventDates.Add(eventId, eventDate);
							}
							else if (reader.NodeType == XmlNodeType.EndElement && Object.ReferenceEquals(reader.NamespaceURI, http_cr_ns) && reader.LocalName == "eventtypes")
							{
								break;
							}
						}
						continue;
					}
					if (reader.LocalName == "transfers")
					{
						if(reader.IsEmptyElement) // skip over the node if there are no child nodes
						{
							continue;
						}
						while(reader.Read())
						{
							if(reader.NodeType == XmlNodeType.Element && Object.ReferenceEquals(reader.NamespaceURI, http_cr_ns) && reader.LocalName == "transfer")
							{
								TransferDate transfer = new TransferDate();
								if(reader.MoveToFirstAttribute())
								{
									do
									{
										if(reader.LocalName == "id")
										{
											transfer.TransferId = XmlConvert.ToInt32(reader.Value);
										}
										else if(reader.LocalName == "transferdate")
										{
											DateTime date;
											// TryParse is used here, so a transfer date that
											// cannot be parsed becomes DateTime.MinValue instead
											// of throwing.
											DateTime.TryParse(reader.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out date);
											transfer.Date = date;
										}
										else if(reader.LocalName == "transferelig")
										{
											DateTime date;
											DateTime.TryParse(reader.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out date);
											transfer.EligibleDate = date;
										}
										else if(reader.LocalName == "transfered")
										{
											transfer.Transferred = reader.Value == "T" || reader.Value == "1";
										}
									} while(reader.MoveToNextAttribute());
								}
								transferredDate.Add(transfer);
								
							}
							else if (reader.NodeType == XmlNodeType.EndElement && Object.ReferenceEquals(reader.NamespaceURI, http_cr_ns) && reader.LocalName == "transfers")
							{
								break;
							}
						}
						continue;
					}
					// ReadString moves the reader to the end of the element's text. Elements with
					// no text are skipped, so the field keeps the value it already had.
					String str = reader.ReadString();
					if (String.IsNullOrEmpty(str)) // skip over the node if there is no text value of the node
					{
						continue;
					}
					if (reader.LocalName == "reviewcycleid")
					{
						reviewCycleId = XmlConvert.ToInt32(str);
					}
					else if (reader.LocalName == "reviewinterval")
					{
						reviewInterval = XmlConvert.ToInt32(str);
					}
					else if (reader.LocalName == "reviewintervalunit")
					{
						reviewIntervalUnit = CalendarCycle.ToReviewIntervalUnit(str);
					}
					else if (reader.LocalName == "iscutoff")
					{
						// These flags treat anything other than "0" or "F" as true, while isclosed
						// below is true only for "1" or "T". An unexpected value therefore reads
						// true here and false there.
						IsCutoff = str != "0" && str != "F";
					}
					else if (reader.LocalName == "locationid")
					{
						LocationId = XmlConvert.ToInt32(str);
					}
					else if (reader.LocalName == "isclosed")
					{
						isClosed = str == "1" || str == "T";
					}
					else if (reader.LocalName == "rmstate")
					{
						DispositionState = ProtocolUtil.ConvertToDispositionState(str);
					}
					else if (reader.LocalName == "iseligcutoff")
					{
						IsEligibleForCutoff = str != "0" && str != "F";
					}
					else if (reader.LocalName == "iseligdisp")
					{
						IsEligibleForFinalDisposition = str != "0" && str != "F";
					}
					else if (reader.LocalName == "dispschedid")
					{
						dispSchedId = XmlConvert.ToInt32(str);
					}
					else if (reader.LocalName == "activeschedid")
					{
						ActiveDispositionScheduleId = XmlConvert.ToInt32(str);
					}
					else if (reader.LocalName == "coffcritid")
					{
						coffId = XmlConvert.ToInt32(str);
					}
					else if (reader.LocalName == "filingdate")
					{
						filingDate = DateTime.Parse(str, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
					}
					else if (reader.LocalName == "cutoffelig")
					{
						CutoffEligibility = DateTime.Parse(str, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
					}

					else if (reader.LocalName == "cutoffdate")
					{
						CutoffDate = DateTime.Parse(str, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
					}
					else if (reader.LocalName == "finalelig")
					{
						FinalDispositionEligibility = DateTime.Parse(str, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
					}
					else if (reader.LocalName == "finaldate")
					{
						DispositionConfirmationDate = DateTime.Parse(str, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
					}
					else if (reader.LocalName == "authority")
					{
						authority = str;
					}
					else if (reader.LocalName == "triggerdate")
					{
						triggerDate = DateTime.Parse(str, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
					}
					else if (reader.LocalName == "eventdate")
					{
						CriticalEventDate = DateTime.Parse(str, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
					}
					else if (reader.LocalName == "isdispositioned")
					{
						IsLastFinalDispositionActionProcessed = str != "0" && str != "F";
					}
					else if (reader.LocalName == "permanent")
					{
						isPermanent = str != "F" && str != "0";
					}
				}
				// Reaching another DAV prop element stops parsing, so only the first propstat
				// block is read.
				if (reader.LocalName == "prop" && reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "DAV:")
				{
					break;
				}
			}
		}

		private void SaveTriggerDateToServer()
		{
			using (HttpRequest request = Session.CreateRequest(GetUri()))
			{
				request.Method = "XLFSETTRIGGER";
				request.ContentType = "application/xml; charset=\"utf-8\"";
				if (String.IsNullOrEmpty(LockToken) == false)
				{
					request.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(LockToken));
				}

				// The XmlWriter is not wrapped in using, so if writing throws, the request is
				// disposed without the writer being closed.
				XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
				writer.WriteStartElement("LF", "settrigger", "http://obnevio.com/namespaces/cr/");
				if (IsPropertyModified(RfpProperties.Trigger))
				{
					// DateTime.MinValue is the sentinel for no trigger date: it sends isset="F"
					// with no date, which is how UnsetTriggerDate removes the trigger.
					if (triggerDate != DateTime.MinValue)
					{
						writer.WriteAttributeString("isset", "T");
						writer.WriteAttributeString("triggerdate", triggerDate.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture));
					}
					else
					{
						writer.WriteAttributeString("isset", "F");
					}
				}
				// The writer is closed before sending, which flushes the body into the request
				// stream.
				writer.Close();

				using (HttpResponse response = Session.SendRequest(request))
				{
					// XLFSETTRIGGER and XLFSETEVENT expect 204 No Content, while PROPPATCH and
					// PROPFIND expect 207 Multi-Status.
					if ((int)response.StatusCode != 204)
					{
						throw ProtocolUtil.DecodeError(response);
					}
				}
			}
		}

		private void SaveEventsToServer()
		{
			using (HttpRequest request = Session.CreateRequest(GetUri()))
			{
				request.Method = "XLFSETEVENT";
				request.ContentType = "application/xml; charset=\"utf-8\"";
				if (String.IsNullOrEmpty(LockToken) == false)
				{
					request.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(LockToken));
				}

				XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
				writer.WriteStartElement("LF", "setevents", "http://obnevio.com/namespaces/cr/");
				// First remove
				foreach (int eventId in removeDates)
				{
					writer.WriteStartElement("LF", "setevent", "http://obnevio.com/namespaces/cr/");
					writer.WriteAttributeString("id", eventId.ToString(CultureInfo.InvariantCulture));
					writer.WriteAttributeString("isset", "F");
					writer.WriteEndElement();
				}
				// Then add
				foreach (KeyValuePair<int, DateTime> entry in eventDates)
				{
					writer.WriteStartElement("LF", "setevent", "http://obnevio.com/namespaces/cr/");
					writer.WriteAttributeString("id", entry.Key.ToString(CultureInfo.InvariantCulture));
					writer.WriteAttributeString("isset", "T");
					writer.WriteAttributeString("eventdate", entry.Value.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture));
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
				writer.Close();

				using (HttpResponse response = Session.SendRequest(request))
				{
					if ((int)response.StatusCode != 204)
					{
						throw ProtocolUtil.DecodeError(response);
					}
				}
			}
		}

		private void SavePropertiesToServer()
		{
			using (HttpRequest request = Session.CreateRequest(GetUri()))
			{
				request.Method = "PROPPATCH";
				request.ContentType = "application/xml; charset=\"utf-8\"";
				if (String.IsNullOrEmpty(LockToken) == false)
				{
					request.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(LockToken));
				}

				XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
				ToXml(writer);
				writer.Close();

				using (HttpResponse response = Session.SendRequest(request))
				{
					if ((int)response.StatusCode != 207)
					{
						throw ProtocolUtil.DecodeError(response);
					}
					// A 207 can still carry failures for individual properties, so the multistatus
					// body is checked as well as the status code.
					ProtocolUtil.CheckMultiStatusError(response);
				}
			}
		}

		// Performs a PROPFIND request to get all available properties about this record folder.
		private void GetFromServer()
		{
			using (HttpRequest request = Session.CreateRequest(GetUri()))
			{
				request.Method = "PROPFIND";
				// A depth of 0 limits the PROPFIND to the folder itself and leaves out its
				// children.
				request.Headers.Add("Depth", "0"); // folder only
				request.ContentType = "application/xml; charset=\"utf-8\"";

				XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
				writer.WriteStartElement("D", "propfind", "DAV:");
				writer.WriteAttributeString("xmlns", "LF", null, XmlUtil.LfNamespace);
				writer.WriteStartElement("D", "prop", "DAV:");
				WriteRequestColumns(writer, Session.LFVersion);
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.Close();

				using (HttpResponse response = Session.SendRequest(request))
				{
					if ((int)response.StatusCode != 207)
						throw ProtocolUtil.DecodeError(response);

					XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
					FromXml(reader);
					reader.Close();
				}
			}
		}

		#endregion

		// Determines whether invoking the given method on the resolved entry returns a bool.
		private bool GetRecordsEligible(String method, String rootLocalname)
		{
			using (HttpRequest request = Session.CreateRequest(GetUri()))
			{
				request.Method = method;
				if (String.IsNullOrEmpty(LockToken) == false)
				{
					request.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(LockToken));
				}
				using (HttpResponse response = Session.SendRequest(request))
				{
					if ((int)response.StatusCode != 200)
						throw ProtocolUtil.DecodeError(response);

					XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
					if(reader.ReadToFollowing(rootLocalname, XmlUtil.LfNamespace) == false)
						throw new MalformedDataException();
					// Only the exact text "T" counts as true. Any other text, including "1", reads
					// as false.
					return reader.ReadString() == "T";
				}
			}
		}
		private int[] GetRecordsCollection(String method)
		{
			using (HttpRequest request = Session.CreateRequest(GetUri()))
			{
				request.Method = method;
				request.ContentType = "application/xml; charset=\"utf-8\"";
				if (String.IsNullOrEmpty(LockToken) == false)
				{
					request.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(LockToken));
				}

				using (HttpResponse response = Session.SendRequest(request))
				{
					if ((int)response.StatusCode != 200)
						throw ProtocolUtil.DecodeError(response);

					List<int> value = new List<int>();

					XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
					if (reader.ReadToFollowing("entrylisting", XmlUtil.LfNamespace) == false)
						throw new MalformedDataException();

					// ReadToFollowing searches to the end of the document, not just within
					// entrylisting, so every id element in the cr namespace that follows is
					// collected. An empty listing returns an empty array.
					while(reader.ReadToFollowing("id", XmlUtil.LfNamespace))
					{
						value.Add(XmlConvert.ToInt32(reader.ReadString()));
					}
					return value.ToArray();
				}
			}
		}

		private HttpUrl GetUri()
		{
			// The entry id must be positive before any request can be addressed. Zero also makes
			// IsNew true.
			if(EntryId <= 0)
			{
				throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
			}
			return Entry.GetUri(EntryId);
		}

		private void NoteModification(RfpProperties prop)
		{
			setProps |= prop;
			SetPending();
		}

		private bool IsPropertyModified(RfpProperties prop)
		{
			return (setProps & prop) != 0;
		}

		private void ResetAllProperties()
		{
			IsCutoff = false;
			LocationId = 0;
			isClosed = false;
			DispositionState = DispositionState.Open;
			IsEligibleForCutoff = false;
			IsEligibleForFinalDisposition = false;
			ActiveDispositionScheduleId = 0;
			// This goes through the public setter, so it flags CoffId as modified when the current
			// value is nonzero.
			CutoffCriterionId = 0;
			filingDate = DateTime.MinValue;
			// Dates that have not happened yet default to MaxValue, while dates that are unset
			// default to MinValue.
			CutoffDate = DateTime.MaxValue;
			FinalDispositionEligibility = DateTime.MaxValue;
			authority = "";
			triggerDate = DateTime.MinValue;
			eventDates = new Dictionary<int, DateTime>(8);
			removeDates = new List<int>(8);
			CriticalEventDate = DateTime.MaxValue;
			IsLastFinalDispositionActionProcessed = false;
			isPermanent = false;
			CutoffEligibility = DateTime.MaxValue;
		}

		// Returns an opaque token that can be used in If header of this resolved entry
		private String LockToken
		{
			get
			{
				// The token is looked up once and then cached. An entry lock is preferred over the
				// persistent lock token, and when neither exists the empty string is cached so the
				// lookup is not repeated and the If header is left out.
				if (lockToken == null)
				{
					EntryLock lockObject = Session.GetLockForId(EntryId);
					if (lockObject != null)
					{
						lockToken = lockObject.LockToken;
					}
					else
					{
						lockToken = Session.GetPLockTokenForId(EntryId);
					}
					if (lockToken == null)
					{
						lockToken = "";
					}
				}
				return lockToken;
			}
		}
		// Bit flag to keep track of which properties are explicitly modified
		[Flags]
		private enum RfpProperties
		{
			ReviewCycleId = 0x0001,
			CoffId = 0x0002,
			DispSchedId = 0x0004,
			Authority = 0x0008,
			FilingDate = 0x0010,
			IsClosed = 0x0020,
			IsPermanent = 0x0040,
			/// <summary>
			/// BasicProperties groups every flag that Save sends in the PROPPATCH; a change to any
			/// one of them sends the whole PROPPATCH, which writes only the individually flagged
			/// elements.
			/// </summary>
			BasicProperties = ReviewCycleId | CoffId | DispSchedId | Authority | FilingDate | IsClosed | IsPermanent,
			Trigger = 0x0080,
			Events = 0x0100,
			ReviewIntervalUnit = 0x0200,
			ReviewInterval = 0x0400,
			/// <summary>
			/// Reviews includes ReviewCycleId, so noting a review interval or unit change also
			/// flags the cycle id, and BasicProperties then matches because ReviewCycleId is part
			/// of it. For example, setting ReviewInterval to 3 sets 0x0400 | 0x0200 | 0x0001, and
			/// the cycle id 0 is written alongside the interval.
			/// </summary>
			Reviews = ReviewInterval | ReviewIntervalUnit | ReviewCycleId
		}
	}
}

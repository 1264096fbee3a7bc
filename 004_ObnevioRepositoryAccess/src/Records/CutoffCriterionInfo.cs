using System;
using System.Collections.Generic;
using System.Globalization;

using System.Xml;

using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Records
{
   /// <summary>
   /// Represents summary information for a cutoff criterion.  Used when creating new criteria and getting
   /// node summary information from the server.
   /// </summary>
   [Serializable()]
   public sealed class CutoffCriterionInfo : ObnevioObject
   {
      #region private fields
      private const string RecordNamespace = "http://obnevio.com/namespaces/cr/";

      private int id;
      private string name;
      private string description = "";
      private RetentionType type = RetentionType.Event;
      private int cycleId;
      private List<int> eventIds = new List<int>();
      private int interval;
      private bool isEligibleByAnyEvent;
      private RetentionTriggerAction triggerAct;
      private int triggerLoc;
      private int triggerLink;

      [Flags()]
      private enum CoffProperties
      {
         None = 0,
         Id = 0x1,
         Name = 0x2,
         Description = 0x4,
         Type = 0x8,
         Cycle = 0x10,
         Events = 0x20,
         Interval = 0x40,
         IsEligibleByAnyEvent = 0x80,
         TriggerAction = 0x100,
         TriggerLocation = 0x200,
         TriggerLink = 0x400,

         /// <summary>
         /// AllWritable is All without Id, because the id is assigned by the server and never set
         /// locally.
         /// </summary>
         AllWritable = 0x7FE,
         All = 0x7FF
      }

      [NonSerialized()]
      private CoffProperties setProps;

      // whether this instance contains all the information about the cutoff criterion
      // for instances that are being retrieved, this is true after it has been retrieved from the server
      // for new instances, this is false until Refresh is called
      [NonSerialized()]
      private bool isComplete;
      #endregion

      #region constructors
      /// <summary>
      /// Creates a new instance that is not connected to a repository.
      /// </summary>
      public CutoffCriterionInfo()
      {
      }
      /// <summary>
      /// Creates a new cutoff criterion in a repository.
      /// </summary>
      public CutoffCriterionInfo(Session session)
         : base(session)
      {
      }

      internal CutoffCriterionInfo(int cutoffId, Session session)
         : base(session)
      {
         this.id = cutoffId;
      }
      internal CutoffCriterionInfo(string cutoffName, Session session)
         : base(session)
      {
         this.name = cutoffName;
      }
      /// <summary>
      /// Copy constructor.  Creates a new (unconnected) copy of the specified record.
      /// </summary>
      public CutoffCriterionInfo(CutoffCriterionInfo info)
      {
         if (info == null)
            throw new ArgumentNullException("info");

         // Copying goes through the property setters, so every copied value is flagged as modified
         // and the copy is saved as new content.
         if (!string.IsNullOrEmpty(info.name))
            this.Name = info.name;

         // Set the type before the cycle and events. Changing the type afterwards would clear the
         // cycle and events that it does not allow.
         this.RetentionType = info.type;

         // Only the description is copied here, and only when the source has a name, so an unnamed
         // source leaves this copy's description empty.
         if (!string.IsNullOrEmpty(info.name))
            this.Description = info.description;

         // Zero means no calendar cycle. Skipping it keeps the unset Cycle flag and any setter
         // rules unchanged.
         if (info.cycleId > 0)
            this.CalendarCycleId = info.cycleId;

         this.TriggerAction = info.triggerAct;
         if (info.triggerLoc > 0)
            this.TriggerLocationId = info.triggerLoc;

         if (info.triggerLink > 0)
            this.TriggerLinkTypeId = info.triggerLink;

         this.Interval = info.interval;
         this.IsEligibleByAnyEvent = info.isEligibleByAnyEvent;

         if (info.eventIds != null)
         {
            for (int ix = 0; ix < info.eventIds.Count; ++ix)
            {
               AddEvent(info.eventIds[ix]);
            }
         }
      }
      #endregion

      #region public properties
      /// <summary>
      /// Gets or sets description of the cutoff criterion.
      /// </summary>
      public string Description
      {
         get { return description; }
         set
         {
            if (value == null)
               throw new ArgumentNullException("value");

            if (value != description)
            {
               description = value;
               NoteModification(CoffProperties.Description);
            }
         }
      }
      /// <summary>
      /// Gets or sets whether the cutoff criterion is for a Time, Event, Time and Event,
      /// Interval, Interval and Event, Disposition and Superseded retention type.
      /// </summary>
      public RetentionType RetentionType
      {
         get { return type; }
         set
         {
            if (value != type)
            {
               type = value;
               NoteModification(CoffProperties.Type);

               // The same rule holds here: a type that allows no cycle or no events forces them
               // back to empty and marks them modified, so the server gets the cleared values.
               if (!this.AllowCalendarCycle)
                  this.CalendarCycleId = 0;

               if (!this.AllowEvents)
               {
                  if (eventIds.Count > 0)
                     NoteModification(CoffProperties.Events);
                  eventIds.Clear();
                  this.IsEligibleByAnyEvent = false;
               }
            }
         }
      }

      /// <summary>
      /// Gets value indicating whether non-null event collections are allowed with the RetentionType.
      /// </summary>
      public bool AllowEvents
      {
         get { return (type != RetentionType.LinkedDisposition && type != RetentionType.Superseded); }
      }
      /// <summary>
      /// Gets value indicating whether non-zero CalendarCycles are allowed with the RetentionType.
      /// </summary>
      public bool AllowCalendarCycle
      {
         get { return (type == RetentionType.Time || type == RetentionType.TimeAndEvent); }
      }
      /// <summary>
      /// Gets whether this instance contains all the information necessary about the cutoff criterion
      /// or just enough information to create or identify a cutoff criterion.
      /// </summary>
      public bool IsComplete
      {
         get { return isComplete; }
      }
      /// <summary>
      /// Gets or sets unique identifier of this cutoff criterion  specifying the calendar to use
      /// to compute the retention deadline.  Not used for Event, Interval, Superseded, and LinkedDisposition types.
      /// </summary>
      public int CalendarCycleId
      {
         get { return cycleId; }
         set
         {
            if (value != cycleId)
            {
               cycleId = value;
               NoteModification(CoffProperties.Cycle);
            }
         }
      }

      /// <summary>
      /// Gets identifier of each event which needs to be completed before the record is eligible
      /// for retention review.
      /// </summary>
      public int[] EventIds
      {
         get { return eventIds.ToArray(); }
      }

      /// <summary>
      /// Gets count of the number of events which need to be completed before the record is eligible for retention review.
      /// </summary>
      public int EventCount
      {
         get { return eventIds.Count; }
      }

      /// <summary>
      /// Gets the unique identifier.
      /// </summary>
      public int Id
      {
         get { return id; }
      }

      /// <summary>
      /// Gets or sets the name.  Specify a <see langword="null" /> reference (<see langword="Nothing" /> in Visual Basic .NET) to leave
      /// the cutoff criterion's name unchanged.
      /// </summary>
      public string Name
      {
         get { return name; }
         set
         {
            if (string.IsNullOrEmpty(value))
               throw new ArgumentException(Resources.EIC_INVALID_NAME, "value");

            if (value != name)
            {
               name = value;
               NoteModification(CoffProperties.Name);
            }
         }
      }

      /// <summary>
      /// Gets or sets number of seconds to wait before moving the record to the next phase.
      /// Used for IntervalAndEvent and Interval cutoff criteria.
      /// </summary>
      public int Interval
      {
         get { return interval; }
         set
         {
            if (value != interval)
            {
               interval = value;
               NoteModification(CoffProperties.Interval);
            }
         }
      }

      /// <summary>
      /// Gets or sets whether the record is eligible for retention review after any one of the specified events
      /// has occurred.
      /// </summary>
      public bool IsEligibleByAnyEvent
      {
         get { return isEligibleByAnyEvent; }
         set
         {
            if (value != isEligibleByAnyEvent)
            {
               isEligibleByAnyEvent = value;
               NoteModification(CoffProperties.IsEligibleByAnyEvent);
            }
         }
      }

      /// <summary>
      /// Gets or sets when a linked record is to be moved, the action specified by the action event.
      /// </summary>
      public RetentionTriggerAction TriggerAction
      {
         get { return triggerAct; }
         set
         {
            if (value != triggerAct)
            {
               triggerAct = value;
               NoteModification(CoffProperties.TriggerAction);

               // A disposition action has no destination, so the transfer location is reset to
               // zero.
               if (triggerAct == RetentionTriggerAction.Disposition)
                  this.TriggerLocationId = 0;
            }
         }
      }

      /// <summary>
      /// Gets or sets the trigger location for a linked disposition cutoff criterion when the trigger action is transfer.
      /// </summary>
      public int TriggerLocationId
      {
         get { return triggerLoc; }
         set
         {
            if (value != triggerLoc)
            {
               triggerLoc = value;
               NoteModification(CoffProperties.TriggerLocation);
            }
         }
      }

      /// <summary>
      /// Gets or sets the trigger link type for a linked disposition cutoff criterion.
      /// </summary>
      public int TriggerLinkTypeId
      {
         get { return triggerLink; }
         set
         {
            if (value != triggerLink)
            {
               triggerLink = value;
               NoteModification(CoffProperties.TriggerLink);
            }
         }
      }
      #endregion

      #region ObnevioObject properties
      /// <summary>
      /// Gets value indicating whether the object's properties have been modified locally.
      /// This property is <see langword="false" /> for new or unconnected instances.
      /// </summary>
      public override bool IsModified
      {
         get { return setProps != CoffProperties.None; }
      }

      /// <summary>
      /// Gets a value indicating whether the instance does not yet exist in the Obnevio repository.
      /// </summary>
      public override bool IsNew
      {
         // An unsaved rename also counts as new: the name then no longer identifies an existing
         // criterion, so without an id the record is created rather than updated.
         get { return id == 0 && (string.IsNullOrEmpty(name) || IsPropertyModified(CoffProperties.Name)); }
      }
      #endregion

      #region public methods
      /// <summary>
      /// Gets value indicating whether a record must have completed the specified event
      /// before the record is eligible for retention review.
      /// </summary>
      public bool ContainsEvent(int eventId)
      {
         return eventIds.Contains(eventId);
      }

      /// <overloads>Adds an event to contained sequence.</overloads>
      /// <summary>
      /// Adds an event to contained sequence.  If the event is already contained, it will not be
      /// added again.
      /// </summary>
      public void AddEvent(int eventId)
      {
         if (eventId < 1)
            throw new ArgumentOutOfRangeException("eventId");

         if (!eventIds.Contains(eventId))
         {
            eventIds.Add(eventId);
            NoteModification(CoffProperties.Events);
         }
      }
      /// <summary>
      /// Removes an event from the sequence.  Has no effect if the event is not in the sequence.
      /// </summary>
      public bool RemoveEvent(int eventId)
      {
         if (eventId < 1)
            throw new ArgumentOutOfRangeException("eventId");

         if (eventIds.Remove(eventId))
         {
            NoteModification(CoffProperties.Events);
            return true;
         }
         return false;
      }
      /// <summary>
      /// Removes an event at a specified index from the sequence.
      /// </summary>
      public void RemoveEventAt(int index)
      {
         eventIds.RemoveAt(index);
         NoteModification(CoffProperties.Events);
      }
      /// <summary>
      /// Sets an event at a specified index in the sequence.
      /// </summary>
      public void SetEventAt(int index, int eventId)
      {
         if (eventId < 1)
            throw new ArgumentOutOfRangeException("eventId");

         if (index < 0)
            throw new ArgumentOutOfRangeException("index");

         // An out-of-range index throws from the list indexer before anything is marked modified.
         if (eventIds[index] != eventId)
         {
            eventIds[index] = eventId;
            NoteModification(CoffProperties.Events);
         }
      }
      /// <summary>
      /// Clears the sequence of events.
      /// </summary>
      public void ClearEvents()
      {
         if (eventIds.Count > 0)
            NoteModification(CoffProperties.Events);
         eventIds.Clear();
      }

      /// <summary>
      /// Deletes this cutoff criterion from the repository.  Changes take effect the next time
      /// <see cref="ObnevioObject.Save()" /> is called.  Throws an exception if called for a
      /// new instance.
      /// </summary>
      public void Delete()
      {
         if (IsNew)
            throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

         this.WillDelete = true;
      }

      /// <summary>
      /// Reloads the cutoff criterion summary information from the server.
      /// </summary>
      /// <param name="keepChanges">Specifies whether to keep unsaved changes made locally.</param>
      /// <exception cref="MissingSecurityRightsException">Current user does not have the <see cref="CutoffCriterionInfo"/> right.</exception>
      /// <exception cref="HttpResponseException"/>
      /// <exception cref="AuthenticationException"/>
      /// <exception cref="NoConnectionException"/>
      public override void Refresh(bool keepChanges)
      {
         if (IsNew)
            throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

         if (!IsConnected)
            throw new NoConnectionException();

         // The server data is read into a separate instance so that local fields can be merged one
         // by one below.
         CutoffCriterionInfo newInfo = new CutoffCriterionInfo(this.Id, this.Session);

         CutoffCriterion.GetFromServer(newInfo, GetUri(), this.Session);

         // Without keepChanges, all modification flags are dropped first, so every field below is
         // overwritten with the server value.
         if (!keepChanges)
         {
            this.WillDelete = false;
            setProps = CoffProperties.None;
         }

         if (!IsPropertyModified(CoffProperties.Description))
            description = newInfo.description;

         if (!IsPropertyModified(CoffProperties.Type))
            type = newInfo.type;

         if (!IsPropertyModified(CoffProperties.Name))
            name = newInfo.name;

         if (!IsPropertyModified(CoffProperties.Cycle))
            cycleId = newInfo.cycleId;

         if (!IsPropertyModified(CoffProperties.TriggerAction))
            triggerAct = newInfo.triggerAct;

         if (!IsPropertyModified(CoffProperties.TriggerLink))
            triggerLink = newInfo.triggerLink;

         if (!IsPropertyModified(CoffProperties.TriggerLocation))
            triggerLoc = newInfo.triggerLoc;

         if (!IsPropertyModified(CoffProperties.Interval))
            interval = newInfo.Interval;

         if (!IsPropertyModified(CoffProperties.IsEligibleByAnyEvent))
            isEligibleByAnyEvent = newInfo.isEligibleByAnyEvent;

         // The list is taken over from the temporary instance, not copied, which is safe because
         // that instance is discarded.
         if (!IsPropertyModified(CoffProperties.Events))
            eventIds = newInfo.eventIds;

         id = newInfo.Id;

         // The pending state is cleared only when nothing local remains to be saved.
         if (!this.WillDelete && setProps == CoffProperties.None)
            ClearPending();

         isComplete = true;
      }

      /// <summary>
      /// Updates the cutoff criterion summary on the server.  Called for new cutoff criteria
      /// and for cutoff criterion that have changed since the information was retrieved
      /// from the server.
      /// </summary>
      /// <exception cref="UnavailableFeatureException"/>
      /// <exception cref="MissingSecurityRightsException">Current user does not have the <see cref="CutoffCriterionInfo"/> right.</exception>
      /// <exception cref="HttpResponseException"/>
      /// <exception cref="AuthenticationException"/>
      /// <exception cref="NoConnectionException"/>
      /// <exception cref="DuplicateNameException">A cutoff criterion by this name already exist in the repository.</exception>
      public override void Save()
      {
         if (!IsConnected)
            throw new NoConnectionException();

         if (WillDelete)
         {
            // After a delete, the id is reset and every flag is set, so IsNew becomes true and a
            // later Save recreates the criterion from its local values.
            CutoffCriterion.DeleteFromServer(GetUri(), this.Session);
            id = 0;
            setProps = CoffProperties.All;
         }
         else if (IsNew || this.IsModified)
         {
            // IsNew is passed so the server call can create instead of update; it is read before
            // the flags are reset.
            CutoffCriterion.SaveToServer(this, GetUri(), IsNew, Session);

            setProps = CoffProperties.None;
         }
         else
            return;

         ClearPending();
      }
      #endregion

      #region private and internal methods
      /// <summary>
      /// Records that a specified property has been modified locally.
      /// </summary>
      private void NoteModification(CoffProperties property)
      {
         setProps |= property;
         SetPending();
      }

      /// <summary>
      /// Returns a value indicating whether a specified property needs to be updated on the server.
      /// </summary>
      private bool IsPropertyModified(CoffProperties property)
      {
         return ((setProps & property) != CoffProperties.None);
      }

      /// <summary>
      /// Returns the address of this cutoff criterion on the server.
      /// </summary>
      private HttpUrl GetUri()
      {
         // Lookup order is id, then the saved name, then the collection address for a new or
         // renamed record. Without an id or a name the record cannot be addressed.
         if (id > 0)
            return CutoffCriterion.GetUri(id);

         if (!string.IsNullOrEmpty(name) && !IsPropertyModified(CoffProperties.Name))
            return CutoffCriterion.GetUri(name);

         if (!string.IsNullOrEmpty(name))
            return CutoffCriterion.GetUri();

         throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
      }

      internal void ToXml(XmlWriter writer)
      {
         writer.WriteStartElement("LF", "coffcrit", RecordNamespace);

         if (id > 0)
            writer.WriteAttributeString("id", Id.ToString(CultureInfo.InvariantCulture));

         writer.WriteAttributeString("name", name);
         writer.WriteAttributeString("type", CutoffCriterion.RetentionTypeToString(type));

         if (type == RetentionType.LinkedDisposition)
         {
            writer.WriteAttributeString("triggerlinkid", triggerLink.ToString(CultureInfo.InvariantCulture));
            // The trigger action is written as a single character taken from its enum value.
            // FromXml reverses this by casting the first character of the attribute.
            writer.WriteAttributeString("triggerdispact", ((char)triggerAct).ToString(CultureInfo.InvariantCulture));
            // The location is written only for a transfer, because a disposition always has
            // location zero.
            if (triggerAct == RetentionTriggerAction.Transfer)
               writer.WriteAttributeString("triggerlocid", triggerLoc.ToString(CultureInfo.InvariantCulture));
         }
         else if (type == RetentionType.Interval || type == RetentionType.IntervalAndEvent)
            writer.WriteAttributeString("interval", interval.ToString(CultureInfo.InvariantCulture));

         // The cycle is always written, zero included, even for types that do not allow one.
         writer.WriteAttributeString("cycle", cycleId.ToString(CultureInfo.InvariantCulture));

         writer.WriteElementString("descrip", RecordNamespace, description);

         writer.WriteStartElement("LF", "eventtypes", RecordNamespace);
         // The any-event flag is written as "T" or "F". When read back, "1" is also accepted as
         // true.
         writer.WriteAttributeString("triggerwithany", isEligibleByAnyEvent ? "T" : "F");
         int ix = 0, count = eventIds.Count;
         while (ix < count)
         {
            writer.WriteStartElement("LF", "eventref", RecordNamespace);
            writer.WriteAttributeString("id", eventIds[ix].ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();

            ++ix;
         }
         writer.WriteEndElement();

         writer.WriteEndElement();
      }

      internal void FromXml(XmlReader reader)
      {
         // The namespace is atomised in the reader's name table, so the reference comparisons
         // below match only that exact namespace.
         string ns = reader.NameTable.Add(RecordNamespace);

         #region read attributes
         while (reader.MoveToNextAttribute())
         {
            if (reader.LocalName == "type")
               type = CutoffCriterion.StringToRetentionType(reader.Value);
            else if (reader.LocalName == "name")
               name = reader.Value;
            else if (reader.LocalName == "cycle")
               cycleId = XmlConvert.ToInt32(reader.Value);
            else if (reader.LocalName == "triggerdispact")
               triggerAct = (RetentionTriggerAction)reader.Value[0];
            else if (reader.LocalName == "triggerlinkid")
               triggerLink = XmlConvert.ToInt32(reader.Value);
            else if (reader.LocalName == "triggerlocid")
               triggerLoc = XmlConvert.ToInt32(reader.Value);
            else if (reader.LocalName == "interval")
               interval = XmlConvert.ToInt32(reader.Value);
            else if (reader.LocalName == "triggerwithany")
               isEligibleByAnyEvent = (reader.Value == "T" || reader.Value == "1");
            else if (reader.LocalName == "id")
               id = XmlConvert.ToInt32(reader.Value);
         }
         #endregion attributes

         // MoveToElement returns the reader from the attributes to the start tag. A self-closing
         // start tag has no children to read.
         reader.MoveToElement();
         if (reader.IsEmptyElement)
            return;

         #region read elements

         // iterate the child nodes of the current node within the scope of the current element
         // this way we leave the stream positioned on the closing element
         while (reader.Read())
         {
            if (reader.NodeType == XmlNodeType.Element && object.ReferenceEquals(ns, reader.NamespaceURI))
            {
               if (reader.LocalName == "descrip")
                  description = reader.ReadString() ?? "";
               else if (reader.LocalName == "eventtypes")
               {
                  // Events are replaced, not merged, so a repeated read does not create duplicate
                  // ids.
                  eventIds.Clear();

                  string anyEvent = reader.GetAttribute("triggerwithany");
                  if (anyEvent != null)
                     isEligibleByAnyEvent = (anyEvent == "T" || anyEvent == "1");

                  if (!reader.IsEmptyElement)
                  {
                     while (reader.Read())
                     {
                        if (reader.NodeType == XmlNodeType.EndElement && object.ReferenceEquals(ns, reader.NamespaceURI) && reader.LocalName == "eventtypes")
                           break;

                        if (reader.NodeType == XmlNodeType.Element && object.ReferenceEquals(ns, reader.NamespaceURI))
                        {
                           if (reader.LocalName == "eventref")
                           {
                              string eventId = reader.GetAttribute("id");
                              // An eventref without an id is skipped. Non-numeric ids make
                              // XmlConvert throw a FormatException.
                              if (eventId != null)
                                 eventIds.Add(XmlConvert.ToInt32(eventId));
                           }
                        }
                     }
                  }
               }
            }
            else if (reader.NodeType == XmlNodeType.EndElement && object.ReferenceEquals(ns, reader.NamespaceURI) && reader.LocalName == "coffcrit")
               return;
         }
         #endregion read elements
      }
      #endregion private and internal methods

   }
}

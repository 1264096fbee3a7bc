using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Obnevio.RepositoryAccess.Common;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Records
{
   /// <summary>
   /// Pairs a month or day of week and a description.
   /// </summary>
   [Serializable]
   public sealed class PeriodAndDescription
   {
      /// <summary>
      /// Both fields are kept; which one is meaningful depends on the owning cycle's type.
      /// </summary>
      private int dayOfWeek;
      private int month;

      /// <summary>
      /// Gets or sets the month (if <see cref="CalendarCycleInfo.CalendarCycleType"/> is Yearly).
      /// </summary>
      public MonthOfYear Month
      {
         get { return (MonthOfYear)month; }
         // Wraps the value into 1 to 12, for example 13 becomes 1 and 0 becomes 12.
         internal set { month = ((int)value - 1) % 12 + 1; }
      }
      /// <summary>
      /// Gets or sets the day of the week (if <see cref="CalendarCycleInfo.CalendarCycleType"/> is Weekly).
      /// </summary>
      public DayOfWeek DayOfWeek
      {
         get { return (DayOfWeek)dayOfWeek; }
         // Wraps the value into 0 to 6, for example 8 becomes 1; negative values stay negative
         // under C# remainder.
         internal set { dayOfWeek = (int)value % 7; }
      }
      /// <summary>
      /// Gets or sets the descriptive text for this period.
      /// </summary>
      public string Description { get; internal set; }

      /// <summary>
      /// Initializes a new instance of the PeriodAndDescription class.
      /// </summary>
      public PeriodAndDescription()
      {}
   }

   /// <summary>
   /// Current state of a calendar cycle.
   /// </summary>
   [Serializable]
   public sealed class CalendarCycleInfo : ObnevioObject, IEnumerable<PeriodAndDescription>
   {
      private int id;
      private string code;
      private CalendarCycleType type;
      private string description = String.Empty;
      /// <summary>
      /// Items are kept sorted by month or day of week; Add and SetItemDescription insert at the
      /// sorted position so IndexOf and the XML order agree.
      /// </summary>
      private List<PeriodAndDescription> items = new List<PeriodAndDescription>(12);
      [NonSerialized]
      private CalendarCycleProperties setProps;
      [NonSerialized]
      private bool isComplete;

      #region constructors

      /// <summary>
      /// Initializes a new instance of the CalendarCycleInfo class.
      /// </summary>
      public CalendarCycleInfo()
      { }

      /// <summary>
      /// Initializes a new instance of the CalendarCycleInfo class.
      /// </summary>
      /// <param name="session">The Session object that was used to retrieve this object, 
      /// or null if no Session was used.</param>
      public CalendarCycleInfo(Session session)
         : base(session)
      {}

      /// <summary>
      /// Initializes a new instance of the CalendarCycleInfo class.
      /// </summary>
      /// <param name="cycleId">The identifier of the calendar cycle in the repository.</param>
      /// <param name="session">The Session object that was used to retrieve this object,
      /// or null if no Session was used.</param>
      public CalendarCycleInfo(int cycleId, Session session)
         : base(session)
      {
         id = cycleId;
      }

      /// <summary>
      /// Identifies an existing cycle by code; the code is stored without NoteModification so
      /// GetUri can look it up on the server.
      /// </summary>
      internal CalendarCycleInfo(string code, Session session)
         : base(session)
      {
         this.code = code;
      }

      /// <summary>
      /// Initializes a new instance of the CalendarCycleInfo class.
      /// </summary>
      /// <param name="info">A CalendarCycleInfo object with identification and/or data to use for this object.</param>
      public CalendarCycleInfo(CalendarCycleInfo info)
      {
         if (!String.IsNullOrEmpty(info.code))
            this.Code = info.code; //use Code property to trigger PropertyChanged event

         if (!String.IsNullOrEmpty(info.description))
            this.Description = info.description; //use Description property to trigger PropertyChanged event

         // The type must be set before the items are added, since the setter clears the items and
         // Add uses the type to find positions.
         this.CalendarCycleType = info.CalendarCycleType;

         if (info.items != null)
         {
            foreach (var pair in info.items)
               this.Add(pair);
         }
      }
      #endregion

      #region data properties

      /// <summary>
      /// Gets whether the object has been retrieved from the repository.
      /// </summary>
      public bool IsComplete
      {
         get { return this.isComplete; }
      }

      /// <summary>
      /// Gets the unique identifier of the calendar cycle in the repository.
      /// </summary>
      public int Id
      {
         get { return id; }
      }

      /// <summary>
      /// Gets or sets the short name for the calendar cycle.
      /// </summary>
      /// <exception cref="ArgumentException">If the specified value is not well-formed,
      /// i.e., null, empty or greater than three characters long.</exception>
      public string Code
      {
         // Returns an empty string instead of null for a cycle that has no code yet.
         get { return code ?? ""; }

         set
         {
            // Codes are one to three characters long.
            if (String.IsNullOrEmpty(value) || value.Length > 3)
               throw new ArgumentException(Resources.EIC_INVALID_NAME, "value");

            if (value != code)
            {
               code = value;
               NoteModification(CalendarCycleProperties.Code);
            }
         }
      }
      #endregion

      #region data accessors

      /// <summary>
      /// Gets or sets whether the cycle is yearly or weekly.
      /// </summary>
      public CalendarCycleType CalendarCycleType
      {
         get { return type; }
         set
         {
            if (value != type)
            {
               type = value;
               NoteModification(CalendarCycleProperties.Type);
               
               // Changing the type discards every period, since months and days of the week cannot
               // be mixed in one cycle.
               ClearItems();
            }
         }
      }

      /// <summary>
      /// Gets or sets the long description of the calendar cycle.
      /// </summary>
      /// <exception cref="ArgumentNullException">Setting to null.</exception>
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
               NoteModification(CalendarCycleProperties.Description);
            }
         }
      }

      /// <summary>
      /// Gets the number of items in this calendar cycle.
      /// </summary>
      public int ItemCount
      {
         get { return items.Count; }
      }    
  
      /// <summary>
      /// Gets whether this calendar cycle has unsaved changes.
      /// </summary>
      public override bool IsModified
      {
         get { return (setProps != 0); }
      }

      /// <summary>
      /// Gets whether this calendar cycle is new and unsaved.
      /// </summary>
      public override bool IsNew
      {
         // New when there is no id and the code is absent or was set by the caller rather than
         // used for lookup.
         get { return (id == 0 && (String.IsNullOrEmpty(code) || IsPropertyModified(CalendarCycleProperties.Code))); }
      }
      #endregion


      #region public methods

      /// <summary>
      /// Gets the PeriodAndDescription at the specified position.
      /// </summary>
      /// <param name="index">The position of the item to set.</param>
      /// <exception cref="ArgumentOutOfRangeException">The index is out of range.</exception>
      /// <returns>The PeriodAndDescription at the specified position.</returns>
      public PeriodAndDescription this[int index]
      {
         get { return items[index]; }
      }

      /// <summary>
      /// Adds a month and description.
      /// </summary>
      /// <param name="month">The month.</param>
      /// <param name="description">A descriptive text for the month.</param>
      /// <exception cref="ArgumentNullException">The description is null.</exception>
      /// <exception cref="InvalidOperationException">ItemType is not <see cref="CalendarCycleType.Annual"/></exception>
      /// <exception cref="ArgumentOutOfRangeException">The month already exists in this set.</exception>
      public void Add(MonthOfYear month, string description)
      {
         if (description == null)
            throw new ArgumentNullException("description");

         // The duplicate check also throws InvalidOperationException when the cycle is not yearly.
         if (IndexOf(month) != -1)
            throw new ArgumentOutOfRangeException("month", ObnevioResource.LookupObnevioErrorMessage(ErrorCodes.AlreadyExists)); //The specified value already exists in this collection

         items.Insert(GetInsertPosition(month), new PeriodAndDescription { Month = month, Description = description });
         NoteModification(CalendarCycleProperties.Items);
      }

      /// <summary>
      /// Adds a day of the week description.
      /// </summary>
      /// <param name="dow">The day of the week.</param>
      /// <param name="description">A descriptive text for the day.</param>
      /// <exception cref="ArgumentNullException">description is null.</exception>
      /// <exception cref="InvalidOperationException">ItemType is not <see cref="CalendarCycleType.Weekly"/></exception>
      /// <exception cref="ArgumentException">The day of the week already exists in this set.</exception>
      public void Add(DayOfWeek dow, string description)
      {
         if (description == null)
            throw new ArgumentNullException("description");

         if (IndexOf(dow) != -1)
            throw new ArgumentException(ObnevioResource.LookupObnevioErrorMessage(ErrorCodes.AlreadyExists), "dow"); //The specified value already exists in this collection

         items.Insert(GetInsertPosition(dow), new PeriodAndDescription { DayOfWeek = dow, Description = description });
         NoteModification(CalendarCycleProperties.Items);
      }

      /// <summary>
      /// Adds a month and description pair.
      /// </summary>
      /// <param name="period">The pair to add.</param>
      /// <exception cref="ArgumentNullException">The period argument is null.</exception>
      /// <exception cref="ArgumentException">The period argument already exists in this set.</exception>
      public void Add(PeriodAndDescription period)
      {
         // The existing month or day field is chosen by the cycle type; the other field on the
         // period is ignored.
         if (period == null)
            throw new ArgumentNullException("period");

         int index = 0;

         if (type == CalendarCycleType.Annual)
            index = IndexOf(period.Month);
         else
            index = IndexOf(period.DayOfWeek);

         if (index != -1)
            throw new ArgumentException(ObnevioResource.LookupObnevioErrorMessage(ErrorCodes.AlreadyExists), "period"); //The specified value already exists in this collection

         if (type == CalendarCycleType.Annual)
            index = GetInsertPosition(period.Month);
         else
            index = GetInsertPosition(period.DayOfWeek);      

         // The caller's instance is stored as is, so later changes made to it through the internal
         // setters show up in this cycle.
         items.Insert(index, period);
         NoteModification(CalendarCycleProperties.Items);
      }

      /// <summary>
      /// Sets a descriptive text for a month. If the month does not exist in this collection,
      /// it is added.
      /// </summary>
      /// <param name="month">The month.</param>
      /// <param name="description">The descriptive text for the month.</param>
      /// <exception cref="ArgumentNullException">The description is null.</exception>
      /// <exception cref="InvalidOperationException">ItemType is not <see cref="CalendarCycleType.Annual"/></exception>
      public void SetItemDescription(MonthOfYear month, string description)
      {
         if (description == null)
            throw new ArgumentNullException("description");

         int index = IndexOf(month);
         if (index == -1)
         {
            items.Insert(GetInsertPosition(month), new PeriodAndDescription { Month = month, Description = description });
            NoteModification(CalendarCycleProperties.Items);
                      
            return;
         }

         // The existing entry is updated in place and keeps its position in the sorted list.
         items[index].Description = description;
         NoteModification(CalendarCycleProperties.Items);
      }

      /// <summary>
      /// Sets a descriptive text for a day of the week. If the day does not exist in this collection,
      /// it is added.
      /// </summary>
      /// <param name="dow">The day of the week.</param>
      /// <param name="description">The descriptive text for the day.</param>
      /// <exception cref="ArgumentNullException">The description is null.</exception>
      /// <exception cref="InvalidOperationException">ItemType is not <see cref="CalendarCycleType.Weekly"/></exception>
      public void SetItemDescription(DayOfWeek dow, string description)
      {
         if (description == null)
            throw new ArgumentNullException("description");

         int index = IndexOf(dow);
         if (index == -1)
         {
            items.Insert(GetInsertPosition(dow), new PeriodAndDescription { DayOfWeek = dow, Description = description });
            NoteModification(CalendarCycleProperties.Items);
           
            return;
         }

         items[index].Description = description;   
         NoteModification(CalendarCycleProperties.Items);
      }

      /// <summary>
      /// Sets a descriptive text at the specified index location.
      /// </summary>
      /// <param name="index">The position index of the item in the set.</param>
      /// <param name="description">A descriptive text.</param>
      /// <exception cref="ArgumentNullException">The description is null.</exception>
      /// <exception cref="ArgumentOutOfRangeException">The specified index is less than zero or beyond the
      /// collection's range.</exception>
      public void SetItemDescriptionAt(int index, string description)
      {
         // An index past the end is rejected by the list itself with the same exception type.
         if (index < 0)
            throw new ArgumentOutOfRangeException("index");

         if (description == null)
            throw new ArgumentNullException("description");

         items[index].Description = description;
         NoteModification(CalendarCycleProperties.Items);
      }

      /// <summary>
      /// Removes the specified month and decscription pair.
      /// </summary>
      /// <param name="month">The month to remove.</param>
      /// <returns>true if the month was found and removed.</returns>
      /// <exception cref="InvalidOperationException">ItemType is not <see cref="CalendarCycleType.Annual"/></exception>
      public bool Remove(MonthOfYear month)
      {
         int index = IndexOf(month);
         if (index == -1)
            return false;
        
         items.RemoveAt(index);
         NoteModification(CalendarCycleProperties.Items);
         
         return true;
      }

      /// <summary>
      /// Removes the specified day of the week and decscription pair.
      /// </summary>
      /// <param name="dow">The day of the week to remove.</param>
      /// <returns>true if the day was found and removed.</returns>
      /// <exception cref="InvalidOperationException">ItemType is not <see cref="CalendarCycleType.Weekly"/></exception>
      public bool Remove(DayOfWeek dow)
      {
         int index = IndexOf(dow);
         if (index == -1)
            return false;

         items.RemoveAt(index);
         NoteModification(CalendarCycleProperties.Items);
         
         return true;
      }

      /// <summary>
      /// Removes the month and description pair at the specified index location.
      /// </summary>
      /// <param name="index">The index of the member to be removed.</param>
      /// <exception cref="ArgumentOutOfRangeException">The specified index is less than zero or beyond the
      /// specified collection's range.</exception>
      public void RemoveAt(int index)
      {
         if (index < 0)
            throw new ArgumentOutOfRangeException("index");

         items.RemoveAt(index);
         NoteModification(CalendarCycleProperties.Items);
      }

      /// <summary>
      /// Clears all items from this calendar cycle.
      /// </summary>
      public void ClearItems()
      {
         // Clearing an already empty list is not recorded as a change.
         if (items.Count > 0)
            NoteModification(CalendarCycleProperties.Items);

         items.Clear();
      }

      /// <summary>
      /// Gets the position of a month.
      /// </summary>
      /// <param name="month">The month.</param>
      /// <returns>The zero-based index of the month, or -1 if the month is not in this set.</returns>
      public int IndexOf(MonthOfYear month)
      {
         if (this.CalendarCycleType != CalendarCycleType.Annual)
            throw new InvalidOperationException(Resources.EIC_CYCLE_WRONG_TYPE);

         // Linear search is enough because a cycle holds at most twelve months or seven days.
         for (int i = 0, count = items.Count; i < count; i++)
         {
            if (items[i].Month == month)
               return i;
         }
         return -1;
      }

      /// <summary>
      /// Gets the position of a day of the week.
      /// </summary>
      /// <param name="dow">The day of the week.</param>
      /// <returns>The zero-based index of the day, or -1 if the day is not in this set.</returns>
      public int IndexOf(DayOfWeek dow)
      {
         if (this.CalendarCycleType != CalendarCycleType.Weekly)
            throw new InvalidOperationException(Resources.EIC_CYCLE_WRONG_TYPE);

         for (int i = 0, count = items.Count; i < count; i++)
         {
            if (items[i].DayOfWeek == dow)
               return i;
         }
         return -1;
      }
      #endregion

      #region IDataObject Members

      /// <summary>
      /// Marks the calendar cycle for deletion on the next call to Save.
      /// </summary>
      /// <exception cref="InvalidOperationException">this method
      /// was called but <see cref="CalendarCycleInfo.IsNew"/> has the value true.</exception>
      public void Delete()
      {
         if (IsNew)
            throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

         WillDelete = true;
      }

      /// <summary>
      ///  [C#] Updates the properties of this object in the repository.
      ///  <para>[VisualBasic, Java] Updates the properties of this object in the repository.</para>
      /// </summary>
      /// <param name="keepChanges">Whether to keep changes, or discard them.</param>
      /// <exception cref="InvalidOperationException">this.IsNew has the value true.</exception>
      /// <exception cref="NoConnectionException">No connection to a Obnevio Repository.</exception>
      /// <exception cref="ResourceAccessException ">The resource is not available or is not 
      /// authorized to perform the requested operation.</exception>
      /// <exception cref="VolumeNotFoundException">A volume cannot be found on the server.</exception>
      /// <exception cref="ObnevioException ">The server returned an error.</exception>
      public override void Refresh(bool keepChanges)
      {
         if (IsNew)
            throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

         if (!IsConnected)
            throw new NoConnectionException();

         CalendarCycleInfo other = new CalendarCycleInfo(Id, Session);
         // The server state is loaded into a separate instance so that properties with pending
         // edits can be kept when keepChanges is true.
         CalendarCycle.GetFromServer(other, GetUri(), Session);

         if (!keepChanges)
         {
            WillDelete = false;
            setProps = 0;
         }

         if (!IsPropertyModified(CalendarCycleProperties.Type))
            type = other.type;
         if (!IsPropertyModified(CalendarCycleProperties.Code))
            code = other.code;
         if (!IsPropertyModified(CalendarCycleProperties.Description))
            description = other.description;
         // The list instance is taken over from the temporary object instead of being copied.
         if (!IsPropertyModified(CalendarCycleProperties.Items))
            items = other.items;
         id = other.id;

         // Pending state is cleared only when nothing is left to save, whether a change or a
         // delete.
         if (!WillDelete && setProps == 0)
            ClearPending();

         isComplete = true;
      }

      /// <summary>
      /// Applies changes to the repository.
      /// </summary>
      /// <exception cref="NoConnectionException">No connection to a Obnevio Repository.</exception>
      /// <exception cref="ResourceAccessException ">The resource is not available or is not 
			/// authorized to perform the requested operation.</exception>
      /// <exception cref="VolumeNotFoundException">A volume cannot be found on the server.</exception>
      /// <exception cref="ObnevioException ">The server returned an error.</exception>
      public override void Save()
      {
         if (!IsConnected)
            throw new NoConnectionException();

         if (WillDelete)
         {
            CalendarCycle.DeleteFromServer(GetUri(), Session);
            // After deletion the id is reset and every flag set, so the object counts as new and a
            // later Save would recreate it.
            id = 0;
            setProps = CalendarCycleProperties.All;
         }
         else if (IsNew || IsModified)
         {
            // IsNew is evaluated before setProps is cleared, so the server is told whether to
            // create or update.
            CalendarCycle.SaveToServer(this, GetUri(), IsNew, Session);
            setProps = 0;
         }
         else
            return;

         ClearPending();
      }
      #endregion
      
      #region private methods

      private HttpUrl GetUri()
      {
         // Lookup order: id first, then the code if it was not changed locally, otherwise the
         // collection address for creation.
         if (id > 0)
            return CalendarCycle.GetUri(id);
         else if (!String.IsNullOrEmpty(code) && !IsPropertyModified(CalendarCycleProperties.Code))
            return CalendarCycle.GetUri(code);
         else if (!String.IsNullOrEmpty(code))
            return CalendarCycle.GetUri();
         else
            throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
      }


      /// <summary>
      /// Returns the index of the first later month, so a new entry goes after equal or earlier
      /// ones; for an empty list it returns 0.
      /// </summary>
      private int GetInsertPosition(MonthOfYear month)
      {
         int i = 0;
         for (int count = items.Count; i < count; i++)
         {
            if (items[i].Month > month)
               break;
         }
         
         return i;
      }

      private int GetInsertPosition(DayOfWeek dow)
      {
         int i = 0;
         for (int count = items.Count; i < count; i++)
         {
            if (items[i].DayOfWeek > dow)
               break;
         }

         return i;
      }

      private void NoteModification(CalendarCycleProperties property)
      {
         setProps |= property;
         SetPending();
      }

      private bool IsPropertyModified(CalendarCycleProperties property)
      {
         return ((setProps & property) != 0);
      }

      [Flags]
      private enum CalendarCycleProperties
      {
         Id = 1 << 0,
         Code = 1 << 1,
         Type = 1 << 2,
         Description = 1 << 3,
         Items = 1 << 4,

         AllWritable = (Code | Type | Description | Items),
         All = AllWritable | Id,
      }
      #endregion

      #region internal methods used in serialization

      internal void ToXml(System.Xml.XmlWriter writer)
      {
         writer.WriteStartElement("LF", "calcycle", XmlUtil.LfNamespace);
         // Declares the D prefix for the second namespace on the root element.
         writer.WriteAttributeString("xmlns", "D", null, XmlUtil.DavNamespace);

         // Any type other than Yearly is written as W.
         writer.WriteAttributeString("type", (this.CalendarCycleType == CalendarCycleType.Annual ? "Y" : "W"));
         writer.WriteAttributeString("code", this.Code);

         writer.WriteElementString("descrip", XmlUtil.LfNamespace, this.Description);
         writer.WriteStartElement("calperiods", XmlUtil.LfNamespace);
      
         if (this.CalendarCycleType == CalendarCycleType.Annual)
         {
            foreach (var pair in items)
            {
               writer.WriteStartElement("calperiod", XmlUtil.LfNamespace);
                     
               // The ord attribute holds the numeric enum value, and FromXml casts it straight
               // back to the same enum.
               writer.WriteAttributeString("ord", ((int)pair.Month).ToString(CultureInfo.InvariantCulture));
               writer.WriteElementString("descrip", XmlUtil.LfNamespace, pair.Description);
                    
               writer.WriteEndElement(); //calperiod
            }
         }
         else //weekly
         {
            foreach (var pair in items)
            {
               writer.WriteStartElement("calperiod", XmlUtil.LfNamespace);
                     
               writer.WriteAttributeString("ord", ((int)pair.DayOfWeek).ToString(CultureInfo.InvariantCulture));
               writer.WriteElementString("descrip", XmlUtil.LfNamespace, pair.Description);
                    
               writer.WriteEndElement(); //calperiod
            }
         }
      
         writer.WriteEndElement(); //calperiods
         writer.WriteEndElement(); //calcycle
      }

      internal void FromXml(XmlReader reader)
      {
         while (reader.MoveToNextAttribute())
         {
            if (reader.LocalName == "type")
               type = (reader.Value == "Y" ? CalendarCycleType.Annual : CalendarCycleType.Weekly);
            else if (reader.LocalName == "code")
               code = reader.Value;
            else if (reader.LocalName == "id")
                  id = XmlConvert.ToInt32(reader.Value);
         }
         // MoveToElement returns the reader from the attributes to the element; an empty calcycle
         // element has no children to read.
         if (!reader.MoveToElement() || !reader.IsEmptyElement)
         {
            while (reader.Read())
            {
               if (reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == XmlUtil.LfNamespace && reader.LocalName == "calcycle")
                  break;
               else if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace)
               {
                  if (reader.LocalName == "descrip")
                     description = reader.ReadString();
                  else if (reader.LocalName == "calperiods")
                     items.Clear();

                  // This inner loop also runs for descrip after ReadString; it reads until the
                  // closing calperiods element, so content after an unclosed descrip can be
                  // consumed here.
                  if (!reader.IsEmptyElement)
                  {
                     while (reader.Read())
                     {
                        if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "calperiods" && reader.NamespaceURI == XmlUtil.LfNamespace)
                           break;
                        else if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "calperiod" && reader.NamespaceURI == XmlUtil.LfNamespace)
                        {
                           // A calperiod without an ord attribute makes ToInt32 throw on the null
                           // value.
                           var ord = XmlConvert.ToInt32(reader.GetAttribute("ord"));
                           var description = "";
                           if (reader.ReadToFollowing("descrip", XmlUtil.LfNamespace)) //descrip
                              description = reader.ReadString();
                           
                           // The cycle type must already be known from the attributes so each ord
                           // is read as a day or a month.
                           if (this.CalendarCycleType == CalendarCycleType.Weekly)
                              items.Add(new PeriodAndDescription { DayOfWeek = (DayOfWeek)ord, Description = description }); //append, as they should be sorted already
                           else
                              items.Add(new PeriodAndDescription { Month = (MonthOfYear)ord, Description = description });
                        }
                     }
                  }
               }
            }
         }
      }
      #endregion

      /// <summary>
      /// Returns an enumerator over the items of this calendar cycle.
      /// </summary>
      public IEnumerator<PeriodAndDescription> GetEnumerator()
      {
         return items.GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
         return ((IEnumerable<PeriodAndDescription>)this).GetEnumerator();
      }
   }
}

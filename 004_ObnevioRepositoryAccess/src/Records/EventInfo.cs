using System;
using System.Globalization;
using Obnevio.RepositoryAccess.Common;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Records
{
   /// <summary>
   /// Current state of an event.
   /// </summary>
   [Serializable]
   public sealed class EventInfo : ObnevioObject
   {
      /// <summary>
      /// Zero means no repository identifier yet; IsNew, GetUri and ToXml all treat a positive id
      /// as the only proof the event exists on the server.
      /// </summary>
      private int id;
      private string name;
      private string description = String.Empty;
      /// <summary>
      /// Change flags are not serialized, so a deserialized copy reports IsModified false until a
      /// property is set again.
      /// </summary>
      [NonSerialized]
      private EventProperties setProps;
      [NonSerialized]
      private bool isComplete;

      #region constructors

      /// <summary>
      /// [C#] Initializes a new instance of the EventInfo class.
      /// <para>[VisualBasic, Java] Initializes a new instance of the EventInfo class.</para>
      /// </summary>
      public EventInfo()
      { }
      
      /// <summary>
      /// Initializes a new instance of the EventInfo class.
      /// </summary>
      /// <param name="session">The Session object that was used to retrieve this object, 
      /// or null if no Session was used.</param>
      public EventInfo(Session session)
         : base(session)
      {}
      
      /// <summary>
      /// [C#] Initializes a new instance of the EventInfo class.
      /// <para>[VisualBasic, Java] Initializes a new instance of the EventInfo class.</para>
      /// </summary>
      /// <param name="eventId">The unique identifier of the event in the repository.</param>
      /// <param name="session">The Session object that was used to retrieve this object,
      /// or null if no Session was used.</param>
      public EventInfo(int eventId, Session session) 
         : base(session)
      {
         id = eventId;
      }
      
      /// <summary>
      /// Identifies an existing event by name only; the name is stored without NoteModification, so
      /// GetUri can still address the server by name.
      /// </summary>
      internal EventInfo(string eventName, Session session) 
         : base(session)
      {
         this.name = eventName;
      }
      
      /// <summary>
      /// [C#] Initializes a new instance of the EventInfo class.
      /// <para>[VisualBasic, Java] Initializes a new instance of the EventInfo class.</para>
      /// </summary>
      /// <param name="info">An EventInfo object with identification and/or data to use for this object.</param>
      public EventInfo(EventInfo info)
      {
         // Copies only name and description, never the id, so the copy is new; setting through the
         // properties marks both as modified for a later save.
         if (!String.IsNullOrEmpty(info.name))
            this.Name = info.name; //use Name property to trigger PropertyChanged event

         if (!String.IsNullOrEmpty(info.description))
            this.Description = info.description; //use Description property to trigger PropertyChanged event
      }
      #endregion
      
      #region data properties
      /// <summary>
      /// Gets the unique identifier of the event in the repository.
      /// </summary>
      public int Id
      {
         get { return id;	}
      }

      /// <summary>
      /// Gets or sets the name of the event as it appears in the Repository Audit report.
      /// </summary>
      /// <exception cref="ArgumentException">If the specified value is not well-formed, i.e., null or empty.</exception>
      public string Name
      {
         get { return this.name; }
         set
         {
            if (String.IsNullOrEmpty(value))
               throw new ArgumentException(Resources.EIC_INVALID_NAME, "value");
            
            // Reassigning the same name leaves setProps untouched, so IsModified stays false.
            if (value != this.name)
            {
               this.name = value;
               NoteModification(EventProperties.Name);
            }
         }
      }

      public bool IsComplete
      {
         get { return this.isComplete; }
      }
      #endregion

      #region data accessors
      /// <summary>
      /// Gets or sets the description of the event as it appears in the Repository Audit report.
      /// </summary>
      /// <exception cref="ArgumentNullException">Setting to null.</exception>
      public string Description
      {
         get { return description;	}
         set
         {
            if (value == null)
               throw new ArgumentNullException("value");
            
            if (value != description)
            {
               description = value;
               NoteModification(EventProperties.Description);
            }
         }
      }

      /// <summary>
      /// Gets whether this object has unsaved changes.
      /// </summary>
      public override bool IsModified
      {
         // Any set flag counts as an unsaved change, including All, which Save sets after a
         // delete.
         get { return (setProps != 0);	}
      }

      /// <summary>
      /// Gets whether this object is new and unsaved.
      /// </summary>
      public override bool IsNew
      {
         // New when there is no id and the name is either absent or was set by the caller rather
         // than used to look up an existing event.
         get { return (id == 0 && (String.IsNullOrEmpty(name) || IsPropertyModified(EventProperties.Name)));	}
      }
      #endregion

      #region IDataObject Members

      /// <summary>
      /// Marks the event for deletion on the next call to Save.
      /// </summary>
      /// <exception cref="InvalidOperationException">This method
      /// was called but <see cref="EventInfo.IsNew"/> has the value true.</exception>
      public void Delete()
      {
         if (IsNew)
            throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

         WillDelete = true;
      }

      /// <summary>
      ///  [C#] Updates the properties of this object to their values in the repository.
      ///  <para>[VisualBasic, Java] Updates the properties of this object to their values in the repository.</para>
      /// </summary>
      /// <param name="keepChanges">Whether to keep changes, or discard them.</param>
      /// <exception cref="InvalidOperationException"><see cref="EventInfo"/> .IsNew has the value true.</exception>
      /// <exception cref="NoConnectionException">No connection to a Obnevio Repository.</exception>
      /// <exception cref="ResourceAccessException ">The resource is not available or is 
      /// not authorized to perform the requested operation.</exception>
      /// <exception cref="VolumeNotFoundException">A volume cannot be found on the server.</exception>
      /// <exception cref="ObnevioException">The server returned an error.</exception>
      public override void Refresh(bool keepChanges)
      {
         if (IsNew)
            throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

         if (!IsConnected)
            throw new NoConnectionException();

         // The server state is loaded into a separate instance so that properties with pending
         // edits can be kept when keepChanges is true.
         EventInfo other = new EventInfo(Id, Session);
         Event.GetFromServer(other, GetUri(), Session);

         // Clearing the flags first makes every property below take the server value and drops a
         // pending delete.
         if (!keepChanges)
         {
            WillDelete = false;
            setProps = 0;
         }

         // Each field is overwritten only when it has no pending edit, so kept changes survive the
         // refresh.
         if (!IsPropertyModified(EventProperties.Name))
            name = other.name;
         if (!IsPropertyModified(EventProperties.Description))
            description = other.description;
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
      /// <exception cref="ResourceAccessException ">The resource is not available or is 
      /// not authorized to perform the requested operation.</exception>
      /// <exception cref="VolumeNotFoundException">A volume cannot be found on the server.</exception>
      /// <exception cref="ObnevioException">The server returned an error.</exception>
      public override void Save()
      {
         if (!IsConnected)
            throw new NoConnectionException();

         // Deleting takes priority over any pending property changes, which are never sent.
         if (WillDelete)
         {
            Event.DeleteFromServer(GetUri(), Session);
            // After deletion the id is reset and every flag set, so the object counts as new and a
            // later Save would recreate it from its current values.
            id = 0;
            setProps = EventProperties.All;
         }
         else if (IsNew || IsModified)
         {
            // IsNew is evaluated before setProps is cleared, so the server is told whether to
            // create or update.
            Event.SaveToServer(this, GetUri(), IsNew, Session);
            setProps = 0;
         }
         else
            return;

         ClearPending();
      }
      #endregion
      
      #region internal implementation

      internal void ToXml(System.Xml.XmlWriter writer)
      {
         writer.WriteStartElement("eventtype", XmlUtil.LfNamespace);

         // The id attribute is written only for saved events; a new event is sent with name and
         // description alone.
         if (id > 0)
            writer.WriteAttributeString("id", id.ToString(CultureInfo.InvariantCulture));

         writer.WriteAttributeString("name", name);
         writer.WriteElementString("descrip", this.description);

         writer.WriteEndElement();
      }

      internal void FromXml(System.Xml.XmlReader reader)
      {
         object obnevioNamespace = reader.NameTable.Add(XmlUtil.LfNamespace);
         // A missing id attribute gives null here, which XmlConvert.ToInt32 rejects with an
         // exception.
         id = System.Xml.XmlConvert.ToInt32(reader.GetAttribute("id"));
         if (reader.GetAttribute("name") != null)
            name = reader.GetAttribute("name");
         
         // An empty eventtype element has no children, so reading further would run into the
         // parent's content.
         if (reader.IsEmptyElement)
            return;

         while (!reader.EOF)
         {
            // The namespace is compared by reference against the atom from the reader's name
            // table, which avoids a string comparison per node.
            if (reader.NodeType == System.Xml.XmlNodeType.Element && 
				    ReferenceEquals(reader.NamespaceURI, obnevioNamespace) && 
				    reader.LocalName == "descrip")
            {
               // The loop stops at the closing eventtype element or end of input; elements other
               // than descrip are stepped over.
               description = reader.ReadString() ?? "";
            }
            else if (reader.NodeType == System.Xml.XmlNodeType.EndElement &&
				    ReferenceEquals(reader.NamespaceURI, obnevioNamespace) &&
				    reader.LocalName == "eventtype")
            {
               break;
            }
            reader.Read();
         }
      }

      internal HttpUrl GetUri()
      {
         // Lookup order: id first, then the name if it was not changed locally, otherwise the
         // collection address used for creating a new event.
         if (id > 0)
            return Event.GetUri(id);
         else if (!String.IsNullOrEmpty(name) && !IsPropertyModified(EventProperties.Name))
            return Event.GetUri(name);
         else if (!String.IsNullOrEmpty(name))
            return Event.GetUri();
         else
            throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
      }
      #endregion

      #region private methods

      private void NoteModification(EventProperties property)
      {
         setProps |= property;
         SetPending();
      }

      private bool IsPropertyModified(EventProperties property)
      {
         return ((setProps & property) != 0);
      }
      #endregion

      /// <summary>
      /// One bit per property so several pending changes can be combined in setProps.
      /// </summary>
      [Flags]
      private enum EventProperties
      {
         Id = 1 << 0,
         Name = 1 << 1,
         Description = 1 << 2,

         AllWritable = (Name | Description),
         All = (Id | AllWritable)
      }
   }
}

using System;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
  /// <summary>
  /// Represents an Entry Link type on a Obnevio repository and provides objects
  /// that can retrieve and modify type properties.
  /// </summary>
  [Serializable]
  public sealed class EntryLinkTypeInfo : ObnevioObject
  {
    string sourceLabel = "";
    string targetLabel = "";
    string description = "";

    /// <summary>
    /// Gets a value that indicates whether this object has any pending 
    /// changes that were not yet committed to the repository.
    /// </summary>
    public override bool IsModified { get { return setProps != EntryLinkTypeProperties.None; } }

    /// <summary>
    /// Gets a value that indicates whether this object represents a Entry Link 
    /// type that does not exist on the repository and would be created by calling 
    /// the <see cref="Save"/> method.
    /// </summary>
    public override bool IsNew { get { return this.Id == 0; } }

    /// <summary>
    /// Gets the Entry Link type ID of this object.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The entry link type ID property may be unavailable if the object was not previously committed
    /// to the repository. This property is set after the object has been successfully saved
    /// or retrieved from the repository on the Session.
    /// </para>
    /// <para>
    /// An entry link type ID is an immutable value that can be used to identify a single entry link type
    /// on the repository. The <see cref="Refresh"/> method uses it to retrieve the entry link type
    /// information from the repository.
    /// </para>
    /// </remarks>
    public int Id { get; internal set; }

    /// <summary>
    /// Gets or sets the source label of the Entry Link type.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Label cannot be empty or null.
    /// </para>
    /// <para>
    /// Changes to this property are not committed to the repository until 
    /// the <see cref="Save"/> method is called.
    /// </para>
    /// </remarks>
    public string SourceLabel
    {
      get { return sourceLabel; }
      set
      {
        if (String.IsNullOrEmpty(value))
          throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "value");
        if (value != sourceLabel)
        {
          sourceLabel = value;
          NoteModification(EntryLinkTypeProperties.SourceLabel);
        }
      }
    }

    /// <summary>
    /// Gets or sets the target label of the Entry Link type.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Label cannot be empty or null.
    /// </para>
    /// <para>
    /// Changes to this property are not committed to the repository until 
    /// the <see cref="Save"/> method is called.
    /// </para>
    /// </remarks>
    public string TargetLabel
    {
      get { return targetLabel; }
      set
      {
        if (String.IsNullOrEmpty(value))
          throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "value");
        if (value != targetLabel)
        {
          targetLabel = value;
          NoteModification(EntryLinkTypeProperties.TargetLabel);
        }
      }
    }

    /// <summary>
    /// Gets or sets the description of the Entry Link type.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Description cannot be null, but can be empty.
    /// </para>
    /// <para>
    /// Changes to this property are not committed to the repository until 
    /// the <see cref="Save"/> method is called.
    /// </para>
    /// </remarks>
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
          NoteModification(EntryLinkTypeProperties.Description);
        }
      }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EntryLinkTypeInfo"/> class
    /// that represents an Entry Link type on a Obnevio repository.
    /// </summary>
    public EntryLinkTypeInfo()
    {
    }

    internal EntryLinkTypeInfo(int entryLinkTypeId, Session session)
      : base(session)
    {
      this.Id = entryLinkTypeId;
    }

    internal EntryLinkTypeInfo(Session session)
      : base(session)
    {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EntryLinkTypeInfo"/> class
    /// that is a clone of another <see cref="EntryLinkTypeInfo"/> object.
    /// </summary>
    /// <param name="source">The source <see cref="EntryLinkTypeInfo"/> object.</param>
    /// <exception cref="ArgumentNullException"><paramref name="source"/> is null.</exception>
    /// <remarks>
    /// Note that the clone object does not represent the same Entry Link type on the repository
    /// as the source object because <see cref="Id"/> is not copied.
    /// </remarks>
    public EntryLinkTypeInfo(EntryLinkTypeInfo source)
    {
      // Values are copied through the property setters, so each copied value is marked as a
      // pending change and the clone saves as a new link type with its Id left at 0.
      if (!String.IsNullOrEmpty(source.sourceLabel))
        SourceLabel = source.sourceLabel;

      if (!String.IsNullOrEmpty(source.targetLabel))
        TargetLabel = source.targetLabel;

      if (!String.IsNullOrEmpty(source.description))
        Description = source.description;
    }

    /// <summary>
    /// Marks this Entry Link type for deletion. 
    /// </summary>
    /// <remarks>
    /// <para>
    /// The Entry Link type will be removed
    /// from the repository when the <see cref="Save"/> method is called.  
    /// </para>
    /// </remarks>
    /// <exception cref="InvalidOperationException">
    /// The object does not represent an existing Entry Link type.
    /// </exception>
    public void Delete()
    {
      if (IsNew)
        throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
      WillDelete = true;
    }

    /// <summary>
    /// Updates this object with the current Entry Link type information from the repository.
    /// </summary>
    /// <param name="keepChanges">
    /// If <b>false</b>, all pending changes to this  object are discarded, including deletion;
    /// otherwise, the pending changes are retained and only the values on which no modifications are pending
    /// are updated.
    /// </param>
    /// <exception cref="NoConnectionException">
    /// No connection is available to the repository.
    /// This exception can be thrown when the object is no longer connected to the repository.
    /// </exception>
    /// <exception cref="AccessDeniedException">
    /// The user does not have permission to access the Entry Link type or the standard repository utility stream.
    /// </exception>
    /// <exception cref="MissingEntityException">
    /// The Entry Link type does not exist.
    /// </exception>
    /// <exception cref="InvalidOperationException">
    /// The object does not represent an existing Entry Link type.
    /// </exception>
    /// <remarks>
    /// If <paramref name="keepChanges"/> is true and some properties of this object have pending modifications, 
    /// this method refreshes just the unmodified properties.
    /// </remarks>
    /// <seealso cref="Save"/>
    public override void Refresh(bool keepChanges)
    {
      if (this.IsNew)
        throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
      if (!IsConnected)
        throw new NoConnectionException();

      // The server values are loaded into a separate object first, so this object is unchanged if
      // the fetch throws.
      EntryLinkTypeInfo info = new EntryLinkTypeInfo(this.Id, this.Session);
      EntryLinkType.GetFromServer(info, this.GetUri(), Session);

      // Clearing the flags before the per-property checks below means every property is
      // overwritten from the server when changes are not kept.
      if (!keepChanges)
      {
        WillDelete = false;
        setProps = EntryLinkTypeProperties.None;
      }
      if (!IsPropertyModified(EntryLinkTypeProperties.SourceLabel))
        sourceLabel = info.sourceLabel;
      if (!IsPropertyModified(EntryLinkTypeProperties.TargetLabel))
        targetLabel = info.targetLabel;
      if (!IsPropertyModified(EntryLinkTypeProperties.Description))
        description = info.description;

      // The pending state is cleared only when nothing is left to commit, so kept edits or a kept
      // deletion still count as pending.
      if (!WillDelete && setProps == EntryLinkTypeProperties.None)
        ClearPending();
    }

    /// <summary>
    /// Commits any pending changes that were made to this Entry Link type to the repository.
    /// </summary>
    /// <exception cref="AccessDeniedException">
    /// The user does not have the appropriate permission to perform this operation, or
    /// another user deleted the Entry Link type.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// No Entry Link type name was specified when one is required.
    /// </exception>
    /// <exception cref="NoConnectionException">
    /// No connection is available to the repository. 
    /// This exception can be thrown when the object is no longer connected to a repository.
    /// </exception>
    /// <exception cref="MalformedDataException">
    /// A conversation with the repository failed because the repository sent data
    /// that was unrecognizable.
    /// </exception>
    public override void Save()
    {
      if (!IsConnected)
        throw new NoConnectionException();

      // Deletion takes precedence over any edited properties, which are not sent; Id is reset to 0
      // so the object counts as new afterwards.
      if (WillDelete)
      {
        // Delete entry link type
        EntryLinkType.DeleteFromServer(GetUri(), Session);
        this.Id = 0;
      }
      else if (IsNew || IsModified)
      {
        // IsNew is passed so the server call can tell a create from an update; for a new type
        // GetUri carries no id query.
        EntryLinkType.SaveToServer(this, GetUri(), IsNew, Session);
        setProps = EntryLinkTypeProperties.None;
      }
      else
      {
        // Nothing to commit, so the pending state is left as it is and no request is sent.
        return;
      }

      ClearPending();
    }

    internal void FromXml(XmlReader reader)
    {
      // Adding the strings to the reader's name table returns the atomized instances, which lets
      // the end-element test compare by reference.
      object ns = reader.NameTable.Add("http://obnevio.com/namespaces/cr/");
      object elName = reader.NameTable.Add("linktype");

      // Reading stops at the end tag of the enclosing linktype element, so the reader is left just
      // past this entry for the next Read.
      while (reader.Read())
      {
        if (reader.NodeType == XmlNodeType.Element && Object.ReferenceEquals(reader.NamespaceURI, ns))
        {
          if (reader.LocalName == "id")
          {
            // A non-numeric or out-of-range id throws a FormatException or OverflowException from
            // XmlConvert.
            this.Id = XmlConvert.ToInt32(reader.ReadString());
          }
          else if (reader.LocalName == "sourcelabel")
          {
            sourceLabel = reader.ReadString();
          }
          else if (reader.LocalName == "targetlabel")
          {
            targetLabel = reader.ReadString();
          }
          else if (reader.LocalName == "descrip")
          {
            description = reader.ReadString();
          }
          // else ignore unknown element
        }
        else if (reader.NodeType == XmlNodeType.EndElement && Object.ReferenceEquals(reader.NamespaceURI, ns) && Object.ReferenceEquals(reader.LocalName, elName))
        {
          break;
        }
      }
    }

    /// <summary>
    /// allProps is not used; all four fields, including an Id of 0, are always written.
    /// </summary>
    internal void ToXml(XmlWriter writer, bool allProps)
    {
      writer.WriteStartElement("LF", "linktype", "http://obnevio.com/namespaces/cr/");
      writer.WriteElementString("LF", "id", "http://obnevio.com/namespaces/cr/", this.Id.ToString(CultureInfo.InvariantCulture));
      writer.WriteElementString("LF", "sourcelabel", "http://obnevio.com/namespaces/cr/", sourceLabel);
      writer.WriteElementString("LF", "targetlabel", "http://obnevio.com/namespaces/cr/", targetLabel);
      writer.WriteElementString("LF", "descrip", "http://obnevio.com/namespaces/cr/", description);
      writer.WriteEndElement();
    }

    HttpUrl GetUri()
    {
      HttpUrl uri = new HttpUrl("/+LF/linktype");
      // An Id of 0 or less leaves the query off, giving the collection address used for creating a
      // new type.
      if (this.Id > 0)
        uri.InsertQuery("id", this.Id);
      
      return uri;
    }

    void NoteModification(EntryLinkTypeProperties property)
    {
      // For example, setting SourceLabel then Description gives 0x2 | 0x8 = 0xA.
      setProps |= property;
      this.SetPending();
    }

    bool IsPropertyModified(EntryLinkTypeProperties property)
    {
      return ((setProps & property) != EntryLinkTypeProperties.None);
    }

    [Flags()]
    enum EntryLinkTypeProperties
    {
      None = 0x0,
      Id = 0x1, 
      SourceLabel = 0x2,
      TargetLabel = 0x4,
      Description = 0x8,
      
      // convenience combos
      AllWritable = (SourceLabel | TargetLabel | Description),
      All = (AllWritable | Id),
    }
    /// <summary>
    /// The change flags are not serialized, so a deserialized object reports no modified
    /// properties.
    /// </summary>
    [NonSerialized()]
    EntryLinkTypeProperties setProps = EntryLinkTypeProperties.None;
  }
}

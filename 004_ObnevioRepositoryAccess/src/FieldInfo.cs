using System;
using System.Xml;
using System.Text;
using System.Collections;
using System.Runtime.Remoting.Messaging;
using System.Security.Principal;
using System.Collections.Generic;
using System.Globalization;
using Obnevio.RepositoryAccess.Common;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
  /// <summary>
  /// Represents a repository field.
  /// </summary>
  [Serializable()]
  public class FieldInfo : SecureObnevioObject
  {
    /// <summary>
    /// This is a bit mask of locally changed properties. ToXml sends only the flagged ones, and
    /// Refresh leaves the flagged ones untouched.
    /// </summary>
    [Flags()]
    private enum FieldProperties
    {
      Id                 = 0x0001,
      Name               = 0x0002,
      Type               = 0x0004,
      Length             = 0x0008,
      Constraint         = 0x0010,
      ConstraintError    = 0x0020,
      DefaultValue       = 0x0040,
      Flags              = 0x0080,
      Format             = 0x0100,
      Currency           = 0x0200,
      FormatPattern      = 0x0400,
      Description        = 0x0800,
      ContainingTemplateCount = 0x1000,
      ListItems          = 0x2000,
      /// <summary>
      /// All covers the field properties 0x0001 through 0x2000. Security (0x4000) lies outside All,
      /// and AllWritable covers everything except Id.
      /// </summary>
      All                = 0x3FFF,
      Security           = 0x4000,
      AllWritable        = 0x7FFE,
    }

    private const string RepositoryNamespace = "http://obnevio.com/namespaces/cr/";

    private FieldType type = FieldType.String;
    internal string currency = "";
    private int length = 40;

    private string constraint = "";
    private string constraintError = "";

    private string description = "";

    private FieldItemList listItems = new FieldItemList();
    internal string formatPattern = "";

    internal string name;
    private object defaultValue;

    internal FieldFormat format;

    /// <summary>
    /// These bits make up the Flags value. For example, required plus indexed gives 2 | 4 = 6.
    /// </summary>
    private const int PROP_FLAG_MULTIVALUE = 1;
    private const int PROP_FLAG_REQUIRED = 2;
    private const int PROP_FLAG_INDEXED = 4;

    private int flags;

    private bool isRequired;
    internal bool isMultiValue = false;
    private bool isIndexed;

    private int entryCount = 0;

    /// <summary>
    /// The mask is not serialized. After deserialization no property counts as locally modified.
    /// </summary>
    [NonSerialized()]
    private FieldProperties setProps = (FieldProperties)0;

    private int containingTemplateCount;
    List<TemplateInfo> containingTemplates = new List<TemplateInfo>();

    internal int briefcaseId = 0;

    #region constructors
    /// <summary>
    /// Creates a new empty field definition.
    /// </summary>
    public FieldInfo()
    {
    }

    /// <summary>
    /// Creates a new empty field definition of the given type.
    /// </summary>
    /// <param name="type">The data type.</param>
    public FieldInfo(FieldType type)
    {
      // ChangeType records modifications for everything it resets. The next two lines discard
      // them, so a freshly typed field starts out unmodified.
      this.ChangeType(type);
      this.setProps = 0;
      this.ClearPending();
    }

    /// <summary>
    /// Constructor for case of having field id, no name
    /// </summary>
    /// <param name="fieldID"></param>
        /// <param name="session"></param>
    internal FieldInfo(int fieldID, Session session) : base(session)
    {
      this.Id = fieldID;
    }

    internal FieldInfo(Session session) : base(session)
    {
    }

    /// <summary>
    /// Creates a new field with settings copied from the source field.
    /// </summary>
    /// <param name="source">The source field to copy from.</param>
    public FieldInfo(FieldInfo source) : base()
    {
      // Setting Name through the property marks it modified. With no Id copied, the copy counts as
      // new and saves as a new field.
      if (!String.IsNullOrEmpty(source.name)) this.Name = source.name;
      // The type is changed before the other values are copied, because ChangeType resets length,
      // constraint and default and would otherwise overwrite the copied values.
      if (source.type != FieldType.String) this.ChangeType(source.type);
      if (source.length >= 0) this.Length = source.Length;
      // Format is assigned before FormatPattern, because the pattern setter throws unless the
      // format is Custom.
      this.Format = source.format;
      if (!String.IsNullOrEmpty(source.formatPattern)) this.FormatPattern = source.formatPattern;
      // Going through the property converts the source default to this field's type by
      // round-tripping it through its string form.
      if (source.defaultValue != null) this.DefaultValue = source.defaultValue; // DefaultValue property works on a copy of the original object
      if (!String.IsNullOrEmpty(source.description)) this.Description = source.description;
      if (!String.IsNullOrEmpty(source.constraint)) this.Constraint = source.constraint;
      if (!String.IsNullOrEmpty(source.constraintError)) this.ConstraintError = source.constraintError;
      this.flags = source.flags;
      this.IsRequired = source.isRequired;
      this.IsMultiValue = source.isMultiValue;
      this.IsIndexed = source.isIndexed;
      // The Currency setter throws for a non-numeric type when the source currency is non-empty.
      this.Currency = source.Currency;
      this.FormatPattern = source.FormatPattern;
      // The list is copied into a new FieldItemList, so the two fields do not share item storage.
      if (source.listItems != null && source.listItems.Count > 0) this.SetItemList(source.listItems);
    }

    /// <summary>
    /// Creates a new field definition from a field specified by name.
    /// </summary>
    /// <param name="fieldName">The name of the field.</param>
        /// <param name="session"></param>
    internal FieldInfo(string fieldName, Session session)
      : base(session)
    {
      this.name = fieldName;
    }

    /// <summary>
    /// creates a field that is deleted. This could be returned by the server.
    /// </summary>
    /// <param name="docId"></param>
    /// <param name="ver"></param>
    /// <param name="fieldName"></param>
    /// <param name="session"></param>
    internal FieldInfo(int docId, int ver, string fieldName, Session session)
        : base(session)
    {
        this.name = fieldName;
        this.docid = docId;
        this.version = ver;
        // A field returned as deleted is marked expunged, so its URI is built from name, docid and
        // version.
        this.IsExpunged = true;
        if(null != this.security)
            this.security.DeletedObject = true;
    }

    #endregion

    #region public properties
    public override bool IsNew
    {
      get
      {
        // A field with no Id is new if its name was set locally or it has no name. A field built
        // from a server name alone is not new and is addressed by that name.
        return Id == 0 && (this.IsPropertyModified(FieldProperties.Name) || String.IsNullOrEmpty(this.name));
      }
    }
    /// <summary>
    /// Gets/Sets the description of the field
    /// </summary>
    public string Description
    {
      get
      {
        return description;
      }
      set
      {
        if (value == null) throw new ArgumentNullException("value");
        if (value != description)
        {
          description = value;
          this.NoteModification(FieldProperties.Description);
        }
      }
    }

    /// <summary>
    /// Gets the id of this field.
    /// </summary>
    public int Id
    {
      get;
      internal set;
    }

    /// <summary>
    /// Gets or sets the name of this field.
    /// </summary>
    public virtual string Name
    {
      get
      {
        return this.name;
      }
      set
      {
        if (String.IsNullOrEmpty(value)) throw new ArgumentException(Resources.EIC_INVALID_NAME, "value");

        if (value != this.name)
        {
          this.name = value;
          this.NoteModification(FieldProperties.Name);
        }
      }
    }

    /// <summary>
    /// Gets or sets the data type of this field.
    /// </summary>
    public FieldType FieldType
    {
      get { return this.type; }
      internal set
      {
        if (this.type != value)
          this.ChangeType(value);
      }
    }

    /// <summary>
    /// Gets or sets the maximum length in characters of string fields, or bytes for blob fields. Ignored for other data types.
    /// </summary>
    public int Length
    {
      get { return this.length; }
      set
      {
        if (this.length < 0) throw new ArgumentOutOfRangeException("value");

        if (value != this.length)
        {
          this.length = value;
          this.NoteModification(FieldProperties.Length);
        }
      }
    }

    /// <summary>
    /// Gets or sets the default initial value for data entered to this field in the client.
    /// </summary>
    /// <remarks>
    /// <para>The value may be a <see cref="string"/>, <see cref="int"/>, <see cref="Int64"/>,
    /// <see cref="decimal"/>, <see cref="DateTime"/>, <see cref="Obnevio.RepositoryAccess.Common.TimeOfDay"/>, or byte[] instance depending on the data
    /// type of the field. If the value to assign is of a different type, the system will attempt to
    /// perform a conversion and will throw an exception if it is not successfulin doing so.</para>
    /// </remarks>
    /// <exception cref="ArgumentException">The value was of an incompatible type and could not be converted.</exception>
    public object DefaultValue
    {
      get { return this.defaultValue; }
      set
      {
        if (value == null)
        {
          if (defaultValue != null)
          {
            defaultValue = null;
            this.NoteModification(FieldProperties.DefaultValue);
          }
        }
        else
        {
          Type valueType = value.GetType();
          if (valueType == typeof(string)
            || valueType == typeof(DateTime)
            || valueType == typeof(TimeOfDay)
            || valueType == typeof(double)
            || valueType == typeof(decimal)
            || valueType == typeof(Int64)
            || valueType == typeof(UInt32)
            || valueType == typeof(Int32)
            || valueType == typeof(UInt16)
            || valueType == typeof(Int16)
            || valueType == typeof(byte[]))
          {
            string valueText = Field.ValueToString(value);
            object result;
            if (FieldInfo.TryParseValue(valueText, this.type, out result))
            {
              if (this.defaultValue != result)
              {
                this.defaultValue = result;
                this.NoteModification(FieldProperties.DefaultValue);
              }
            }
            else
            {
              throw new FormatException("Field default value is not in the correct format");
            }
          }
          else
          {
            throw new ArgumentException("Value is of wrong type.", "value");
          }
        }
      }
    }

    /// <summary>
    /// Gets or sets constraint expression which a value must satisfy to be accepted.
    /// </summary>
    public string Constraint
    {
      get { return this.constraint == null ? "" : this.constraint; }
      set
      {
        if (value == null) throw new ArgumentNullException("value");

        if (value != constraint)
        {
          constraint = value;
          this.NoteModification(FieldProperties.Constraint);
        }
      }
    }

    /// <summary>
    /// Gets or sets the error message displayed when the value entered fails the constraint.
    /// </summary>
    public string ConstraintError
    {
      get { return this.constraintError == null ? "" : this.constraintError; }
      set
      {
        if (value == null) throw new ArgumentNullException("value");

        if (value != constraintError)
        {
          constraintError = value;
          this.NoteModification(FieldProperties.ConstraintError);
        }
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether this is a required field. A value must be entered to save an entry.
    /// </summary>
    public bool IsRequired
    {
      get { return this.isRequired; }
      set
      {
        if (value != this.isRequired)
        {
          this.isRequired = value;
          // The bool and its bit in flags are updated together, so the Flags value and ToXml's
          // propflags stay consistent with IsRequired.
          if (this.isRequired)
            this.flags |= PROP_FLAG_REQUIRED;
          else
            this.flags &= ~(PROP_FLAG_REQUIRED);

          this.NoteModification(FieldProperties.Flags);
        }
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether this field is a multi-valued field.
    /// </summary>
    public bool IsMultiValue
    {
      get { return this.isMultiValue; }
      set
      {
        if (value != this.isMultiValue)
        {
          this.isMultiValue = value;
          if (this.isMultiValue)
            this.flags |= PROP_FLAG_MULTIVALUE;
          else
            this.flags &= ~(PROP_FLAG_MULTIVALUE);

          this.NoteModification(FieldProperties.Flags);
        }
      }
    }

    /// <summary>
    /// Gets a value indicating whether this field is searchable.
    /// </summary>
    public bool IsIndexed
    {
      get { return this.isIndexed; }
      set
      {
        if (value != this.isIndexed)
        {
          this.isIndexed = value;
          if (this.isIndexed)
            this.flags |= PROP_FLAG_INDEXED;
          else
            this.flags &= ~(PROP_FLAG_INDEXED);

          this.NoteModification(FieldProperties.Flags);
        }
      }
    }

    /// <inheritdoc cref="Field.Format" />
    public FieldFormat Format
    {
      get { return this.format; }
      set
      {
        if (value != this.format)
        {
          if (!this.IsValidFormat(value))
            throw new InvalidOperationException("The specified format is not valid for this field type.");
          this.format = value;
          // Choosing any format other than Custom clears the pattern, and any format other than
          // Currency clears the currency. Both are reported as changed.
          if (value != FieldFormat.Custom)
          {
            this.formatPattern = "";
            this.NoteModification(FieldProperties.FormatPattern);
          }
          if (value != FieldFormat.Currency)
          {
            this.currency = "";
            this.NoteModification(FieldProperties.Currency);
          }
          this.NoteModification(FieldProperties.Format);
        }
      }
    }

    /// <inheritdoc cref="Field.Currency" />
    public string Currency
    {
      get { return this.currency == null ? "" : this.currency; }
      set
      {
        if (value == null) throw new ArgumentNullException("value");

        if (value != this.currency)
        {
          // Currency applies only to numeric fields, so it has to be set after the type.
          if (this.type != FieldType.Number && this.type != FieldType.ShortInteger && this.type != FieldType.LongInteger)
            throw new InvalidOperationException("The Currency property can only be set for numeric fields.");

          this.currency = value;
          this.NoteModification(FieldProperties.Currency);
        }
      }
    }

    /// <inheritdoc cref="Field.FormatPattern" />
    public string FormatPattern
    {
      get { return this.formatPattern == null ? "" : this.formatPattern; }
      set
      {
        if (value == null) throw new ArgumentNullException("value");

        if (value != this.formatPattern)
        {
          // A pattern can only be set while the format is Custom, so Format must be set first.
          if (this.format != FieldFormat.Custom)
            throw new InvalidOperationException("The FormatPattern property can only be set on fields with a custom format.");
          this.formatPattern = value;
          this.NoteModification(FieldProperties.FormatPattern);
        }
      }
    }

    /// <summary>
    /// Gets the flags.
    /// </summary>
    public int Flags
    {
      get
      {
        return this.flags;
      }
    }

    /// <summary>
    /// Gets the number of templates which contain the field
    /// </summary>
    public int ContainingTemplateCount
    {
      get
      {
        return this.containingTemplateCount;
      }
    }

    #endregion

    #region public methods

    /// <summary>
    /// Changes the data type used by this field.
    /// </summary>
    /// <param name="newType">The new data type.</param>
    /// <remarks>
    /// <para>Field contraints on the length, constraint strings, list values and defult values are reset when
    /// the data type is changed.</para>
    /// </remarks>
    public void ChangeType(FieldType newType)
    {
      if (newType == this.type)
      {
        return;
      }
      FieldFormat newFormat = FieldFormat.None;
      switch (newType)
      {
        case FieldType.String:
          // String and List share length and constraint rules, so switching between them keeps
          // those values.
          if (this.type != FieldType.List)
          {
            this.constraint = null;
            this.constraintError = "";
            if (this.type != FieldType.Blob)
            {
              this.length = 40;
            }
            newFormat = FieldFormat.None;

            this.NoteModification(FieldProperties.Length
              | FieldProperties.Constraint
              | FieldProperties.ConstraintError);
          }
          break;
        case FieldType.List:
          if (this.type != FieldType.String)
          {
            this.constraint = null;
            this.constraintError = "";
            if (this.type != FieldType.Blob)
            {
              this.length = 40;
            }
            newFormat = FieldFormat.None;

            this.NoteModification(FieldProperties.Length
              | FieldProperties.Constraint
              | FieldProperties.ConstraintError);
          }
          break;
        case FieldType.Blob:
          this.constraint = null;
          this.constraintError = "";
          if (this.type != FieldType.String && this.type != FieldType.List)
          {
            // A blob coming from String or List keeps that length. From any other type it gets at
            // least 1, because a zero length would not distinguish it from a string.
            this.length = 1; // at least 1 to properly distinguish from string type
          }
          newFormat = FieldFormat.None;

          this.NoteModification(FieldProperties.Length
            | FieldProperties.Constraint
            | FieldProperties.ConstraintError);
          break;
        case FieldType.Date:
          // Date and DateTime convert into each other keeping the constraint. Any other source
          // resets it and sets length to 0.
          if (this.type != FieldType.DateTime)
          {
            this.constraint = null;
            this.constraintError = "";
            this.length = 0;

            this.NoteModification(FieldProperties.Constraint
              | FieldProperties.ConstraintError);
          }
          newFormat = FieldFormat.ShortDate;
          break;
        case FieldType.DateTime:
          if (this.type != FieldType.Date)
          {
            // Coming from a non-Date type, the default is dropped before the conversion step
            // below, so it ends up null.
            this.defaultValue = null;
            this.constraint = null;
            this.constraintError = "";
            this.length = 0;

            this.NoteModification(FieldProperties.Constraint
              | FieldProperties.ConstraintError);
          }
          newFormat = FieldFormat.ShortDateTime;
          break;
        case FieldType.Time:
          this.constraint = null;
          this.constraintError = "";
          this.length = 0;

          this.NoteModification(FieldProperties.Constraint
            | FieldProperties.ConstraintError);

          newFormat = FieldFormat.ShortTime;
          break;
        case FieldType.Number:
          // The three numeric types convert among themselves keeping the constraint. Only a change
          // from a non-numeric type resets it.
          if (this.type != FieldType.ShortInteger && this.type != FieldType.LongInteger)
          {
            this.constraint = null;
            this.constraintError = "";
            this.length = 0;

            this.NoteModification(FieldProperties.Constraint
              | FieldProperties.ConstraintError);
          }
          newFormat = FieldFormat.GeneralNumber;
          break;
        case FieldType.ShortInteger:
          if (this.type != FieldType.Number && this.type != FieldType.LongInteger)
          {
            this.constraint = null;
            this.constraintError = "";
            this.length = 0;

            this.NoteModification(FieldProperties.Constraint
              | FieldProperties.ConstraintError);
          }
          newFormat = FieldFormat.GeneralNumber;
          break;
        case FieldType.LongInteger:
          if (this.type != FieldType.Number && this.type != FieldType.ShortInteger)
          {
            this.constraint = null;
            this.constraintError = "";
            this.length = 0;

            this.NoteModification(FieldProperties.Constraint
              | FieldProperties.ConstraintError
              | FieldProperties.DefaultValue);
          }
          newFormat = FieldFormat.GeneralNumber;
          break;
      }
      // The default is converted by writing it as a string and parsing it as the new type. If it
      // cannot be converted, it is dropped to null rather than failing the type change.
      if (newType != FieldType.List)
      {
        // convert the default value to the new type
        string defAsString = Field.ValueToString(this.defaultValue);
        object newValue;
        if (TryParseValue(defAsString, newType, out newValue))
        {
          this.defaultValue = newValue;
        }
        else
        {
          this.defaultValue = null;
        }
      }
      else
      {
        // reset default when changing to the list type
        this.defaultValue = null;
      }
      this.NoteModification(FieldProperties.DefaultValue);
      // This checks the old type, so it must run before the type is assigned. Leaving the List
      // type discards the items.
      if (this.type == FieldType.List)
      {
        this.listItems.Clear();
        this.NoteModification(FieldProperties.ListItems);
      }
      this.type = newType;
      this.NoteModification(FieldProperties.Type);
      // IsValidFormat checks against this.type, so this step must follow the assignment above. A
      // format still valid for the new type, such as LongDate when moving from Date to DateTime's
      // neighbour types, is kept.
      if (!this.IsValidFormat(this.format))
      {
        // FieldFormat value 0 is None, which takes no pattern, so any custom pattern is cleared
        // with it.
        if (newFormat == 0)
        {
          this.formatPattern = "";
          this.NoteModification(FieldProperties.FormatPattern);
        }
        this.format = newFormat;
        this.NoteModification(FieldProperties.Format);
      }
    }

    /// <summary>
    /// Deletes this field from the server.
    /// </summary>
    /// <remarks>
    /// <para>This method will also explicitly mark the field as modified so that calling
    /// <see cref="Save"/> afterward will also call this method.</para>
    /// </remarks>
    public void Delete()
    {
      // Only a field already known to the server can be deleted. The delete itself happens on the
      // next Save.
      if (this.IsNew)
      {
        throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
      }

      this.WillDelete = true;
    }

    /// <summary>
    /// Gets or restores property values from the server.
    /// </summary>
    /// <param name="keepChanges">Indicates whether to keep changes that were made locally, or
    /// to undo any changes and restore the property values from the server.</param>
    /// <remarks>
    /// <para>If this is a newly created field which has not yet been saved to the server, this method
    /// will clear any local changes and throw an <see cref="InvalidOperationException"/>.</para>
    /// <para>If <paramref name="keepChanges"/> is set to false, this will also discard any
    /// pending delete operation that was made locally.</para>
    /// <para>If <paramref name="keepChanges"/> is true, any previously modified properties will be kept
    /// at their current value.</para>
    /// </remarks>
    /// <exception cref="InvalidOperationException">This is a new field which has not been saved.</exception>
    /// <exception cref="NoConnectionException"/>
    public override void Refresh(bool keepChanges)
    {
      if (this.IsNew)
      {
        throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
      }

      if (!this.IsConnected)
      {
        throw new NoConnectionException();
      }

      // The server state is loaded into a separate object, so it can be merged property by
      // property below.
      FieldInfo result = new FieldInfo(this.Id, this.Session);
      Field.GetFromServer(result, this.GetUri(true), this.Session);

      // Discarding changes clears the mask first. Every property below is then taken from the
      // server, and a pending delete is cancelled.
      if (!keepChanges)
      {
        this.WillDelete = false;
        this.setProps = 0;
      }

      #region Update properties

      // Each property that is still flagged as modified keeps its local value. Only unflagged ones
      // are replaced.
      if (!this.IsPropertyModified(FieldProperties.Name))
      {
        this.name = result.name;
      }

      if (!this.IsPropertyModified(FieldProperties.Type))
      {
        this.type = result.type;
      }

      if (!this.IsPropertyModified(FieldProperties.Flags))
      {
        this.flags = result.flags;
        this.isIndexed = result.isIndexed;
        this.isMultiValue = result.isMultiValue;
        this.isRequired = result.isRequired;
      }

      if (!this.IsPropertyModified(FieldProperties.Constraint))
      {
        this.constraint = result.constraint;
      }

      if (!this.IsPropertyModified(FieldProperties.Description))
      {
        this.description = result.description;
      }

      if (!this.IsPropertyModified(FieldProperties.ConstraintError))
      {
        this.constraintError = result.constraintError;
      }

      if (!this.IsPropertyModified(FieldProperties.Length))
      {
        this.length = result.length;
      }

      if (!this.IsPropertyModified(FieldProperties.DefaultValue))
      {
        this.defaultValue = result.defaultValue;
      }

      if (!this.IsPropertyModified(FieldProperties.Format))
      {
        this.format = result.format;
      }

      if (!this.IsPropertyModified(FieldProperties.FormatPattern))
      {
        this.formatPattern = result.formatPattern;
      }

      if (!this.IsPropertyModified(FieldProperties.Currency))
      {
        this.currency = result.currency;
      }

      if (!this.IsPropertyModified(FieldProperties.ListItems))
      {
        this.listItems = result.listItems;
      }
      // These values are never edited locally, so they are always taken from the server.
      this.entryCount = result.entryCount;
      this.containingTemplateCount = result.containingTemplateCount;
      this.briefcaseId = result.briefcaseId;
      this.Id = result.Id;

      #endregion

      // The pending state is cleared only when no delete and no local edits remain.
      if (!this.WillDelete && (this.setProps == 0))
      {
        this.ClearPending();
      }
    }

    /// <summary>
    /// Saves changes to this object to the server.
    /// </summary>
    /// <exception cref="NoConnectionException"/>
    /// <exception cref="AccessDeniedException">You do not have sufficient privileges to
    /// create or modify this field definition or there are existing fields associated
    /// with the field definition's access control information.</exception>
    /// <exception cref="DuplicateNameException">A field definition exists with that name already.</exception>
    /// <exception cref="FieldNameException">The name is not a valid field name.</exception>
    /// <exception cref="RestrictedObjectNameException">Name is a built-in field name.</exception>
    /// <exception cref="InvalidObjectStateException">This object is no longer valid.</exception>
    public override void Save()
    {
      if (!this.IsConnected)
      {
        throw new NoConnectionException();
      }

      if (this.WillDelete)
      {
        Field.DeleteFromServer(this.GetUri(false), this.Session);
        this.Id = 0;
        // With Id back at 0 and the Name bit set, IsNew becomes true, so a later Save would create
        // the field again rather than address the deleted one.
        this.setProps = FieldProperties.All; // Important to set this as a lot of code will check the setProps instead of the Id property
      }
      else if (this.IsNew || this.IsModified)
      {
        // The All mask leaves out the Security bit. A change made only through SetAccessControl
        // therefore skips SaveToServer and is left to base.Save.
        if (this.IsNew || this.IsPropertyModified(FieldProperties.All))
        {
          Field.SaveToServer(this, this.GetUri(false), this.IsNew, this.Session);
        }

        // The property mask is cleared before base.Save, so IsModified during base.Save reflects
        // only the base state.
        this.setProps = 0;
        base.Save();
      }
      else
      {
        return;
      }

      this.ClearPending();
    }
    #endregion

    /// <summary>
    /// returns templates containing this field
    /// </summary>
    /// <returns></returns>
    public TemplateInfo[] GetContainingTemplates()
    {
      if (this.IsNew)
      {
        throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
      }

      if (!this.IsConnected)
      {
        throw new NoConnectionException();
      }

      HttpUrl rv = GetUri(false);
      // The "l" query value selects which part of the field the server returns. Here it is 2; item
      // lists use 3 and the entry count uses 5.
      rv.InsertQuery("l", 2);
      return Field.GetContainingTemplatesFromServer(rv, this.Session).ToArray();
    }

    /// <inheritdoc cref="Field.GetAssignedEntryCount" />
    public int GetAssignedEntryCount()
    {
      if (this.IsNew)
      {
        throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
      }

      if (!this.IsConnected)
      {
        throw new NoConnectionException();
      }

      HttpUrl rv = GetUri(false);
      rv.InsertQuery("l", 5);
      // The response is parsed into this object, so the entry count is read from the field
      // afterwards.
      Field.GetFromServer(this, rv, this.Session);
      return this.entryCount;
    }

    /// <inheritdoc cref="Field.GetItemList" />
    public FieldItemList GetItemList()
    {
      // An unsaved field has nothing on the server, so an empty list is returned rather than the
      // locally set items.
      if (this.IsNew)
      {
        return new FieldItemList();
      }
      else
      {
        HttpUrl rv = GetUri(false);
        rv.InsertQuery("l", 3);
        Field.GetListValuesFromServer(this, rv, this.Session);
        return this.listItems;
      }
    }

    /// <inheritdoc cref="Field.SetItemList" />
    public void SetItemList(IEnumerable<string> list)
    {
      this.listItems = new FieldItemList(list);
      this.NoteModification(FieldProperties.ListItems);
    }

    /// <inheritdoc cref="Field.ValueToString(Object)" />
    public string ValueToString(object value)
    {
      ILfLocale locale = null;
      if (this.IsConnected)
      {
        locale = mySession.GetSessionLocale();
      }
      else
      {
        locale = new OfflineLocale();
      }
      return this.ValueToString(value, locale);
    }

    /// <inheritdoc cref="Field.ValueToString(Object,ILfLocale)"/>
    public string ValueToString(object value, ILfLocale locale)
    {
      if (value == null)
      {
        return "";
      }
      // A null locale falls back to the session locale when connected, and to an OfflineLocale
      // otherwise.
      if (locale == null)
      {
        return this.ValueToString(value);
      }
      // Each element of a multi-value field is formatted on its own and the results are joined by
      // newlines. For example, the list 1 and 2 becomes "1\n2". A non-list value falls through to
      // single-value formatting.
      if (this.IsMultiValue)
      {
        IList listValues = value as IList;
        if (listValues != null)
        {
          StringBuilder sb = new StringBuilder(64);
          foreach (object val in listValues)
          {
            if (sb.Length != 0)
            {
              sb.Append("\n");
            }
            sb.Append(this.ValueToString(val, locale));
          }
          return sb.ToString();
        }
      }
      if (this.type == FieldType.Number
       || this.type == FieldType.LongInteger
       || this.type == FieldType.ShortInteger)
      {
        if (this.format == FieldFormat.Scientific)
        {
          return locale.Format(value, LocaleFormat.Scientific);
        }
        else if (this.format == FieldFormat.Percent)
        {
          return locale.Format(value, LocaleFormat.Percent);
        }
        else if (this.format == FieldFormat.Currency)
        {
          // An empty currency, or the literal "LOCALE", uses the locale's own currency.
          if (string.IsNullOrEmpty(this.currency) || this.currency == "LOCALE")
          {
            return locale.Format(value, LocaleFormat.Currency);
          }
          else
          {
            return locale.FormatCurrency(value, this.Currency);
          }
        }
        else if (this.format == FieldFormat.Custom)
        {
          // A Custom format with no pattern renders as an empty string rather than a default
          // format.
          if (string.IsNullOrEmpty(this.FormatPattern))
          {
            return "";
          }
          else
          {
            return locale.FormatCustom(value, this.FormatPattern);
          }
        }
        else
        {
          return locale.Format(value, LocaleFormat.GeneralNumber);
        }
      }
      else if (this.type == FieldType.Date || this.type == FieldType.DateTime || this.type == FieldType.Time)
      {
        if (this.format == FieldFormat.LongDate)
        {
          return locale.Format(value, LocaleFormat.LongDate);
        }
        else if (this.format == FieldFormat.LongDateTime)
        {
          return locale.Format(value, LocaleFormat.LongDateTime);
        }
        else if (this.format == FieldFormat.ShortDate)
        {
          return locale.Format(value, LocaleFormat.ShortDate);
        }
        else if (this.format == FieldFormat.ShortDateTime)
        {
          return locale.Format(value, LocaleFormat.ShortDateTime);
        }
        else if (this.format == FieldFormat.LongTime)
        {
          return locale.Format(value, LocaleFormat.LongTime);
        }
        else if (this.format == FieldFormat.ShortTime)
        {
          return locale.Format(value, LocaleFormat.ShortTime);
        }
        else if (this.format == FieldFormat.Custom)
        {
          if (String.IsNullOrEmpty(this.FormatPattern))
          {
            return "";
          }
          else
          {
            return locale.FormatCustom(value, this.FormatPattern);
          }
        }
        else
        {
          // If the stored format does not fit the date or time type, a default is chosen by type:
          // short date, short date-time or long time.
          if (this.type == FieldType.Date)
          {
            return locale.Format(value, LocaleFormat.ShortDate);
          }
          else if (this.type == FieldType.DateTime)
          {
            return locale.Format(value, LocaleFormat.ShortDateTime);
          }
          else
          {
            return locale.Format(value, LocaleFormat.LongTime);
          }
        }
      }
      // String, List and Blob values are shown with their plain ToString.
      return value.ToString();
    }

    /// <summary>
    /// Returns a <see cref="FieldSecurity"/> object that encapsulates the access control and audit security information for this field.
    /// </summary>
    public FieldSecurity GetAccessControl()
    {
      return (FieldSecurity)this.GetSecurity();
    }

    /// <summary>
    /// Persists the specified <see cref="FieldSecurity"/> object.
    /// </summary>
    /// <param name="fieldSecurity">The GetAccessControl to set.</param>
    public void SetAccessControl(FieldSecurity fieldSecurity)
    {
      if (fieldSecurity != null)
      {
        // The security object is marked deleted exactly when this field is expunged, matching
        // CreateNewSecurity.
        fieldSecurity.DeletedObject = this.IsExpunged;
      }
      this.SetSecurity(fieldSecurity);
      this.NoteModification(FieldProperties.Security);
    }

    /// <summary>
    /// Returns the effective rights granted to the current user on this field.
    /// </summary>
    public FieldRights GetEffectiveRights()
    {
      return (FieldRights)this.GetEffectiveMask();
    }

    /// <summary>
    /// Returns the effective rights allowed by the ACL on this field for the specified
    /// user or group.
    /// </summary>
    public FieldRights GetEffectiveRights(IdentityReference ident)
    {
      return (FieldRights)this.GetEffectiveMask(ident);
    }

    /// <summary>
    /// Returns the effective rights allowed by the ACL on this field for the specified
    /// user or group.
    /// </summary>
    public FieldRights GetEffectiveRights(AccountReference lfAcct)
    {
      return (FieldRights)this.GetEffectiveMask(lfAcct);
    }

    /// <summary>
    /// Not supported from this version.
    /// </summary>
    public FieldRights GetAclDisplayRights(AccountReference lfAcct)
    {
      return (FieldRights)this.GetAclDisplayMask(lfAcct);
    }

    /// <summary>
    /// Not supported from this version.
    /// </summary>
    public FieldRights GetAclDisplayRights(IdentityReference ident)
    {
      return (FieldRights)this.GetAclDisplayMask(ident);
    }

    #region protected and internal methods

    protected virtual void ParseMoreProperties(XmlReader reader)
    {
    }

    internal void ListValuesFromXml(XmlReader reader)
    {
      // Items are replaced, not merged. Every "listval" element in the rest of the reader is
      // collected.
      listItems.Clear();
      while (reader.ReadToFollowing("listval", RepositoryNamespace))
      {
        // According to the protocol spec this node should only be a single line of text
        listItems.Add(XmlUtil.UnEscapeXML(reader.ReadString()));
      }
    }

    internal void FromXml(XmlReader reader)
    {
      // Adding the namespace to the reader's NameTable gives the atomized string instance. That is
      // what lets the element test below compare namespaces with ReferenceEquals instead of by
      // string content.
      object ourNS = reader.NameTable.Add(RepositoryNamespace);

      if (reader.GetAttribute("name") != null) this.name = reader.GetAttribute("name");
      if (reader.GetAttribute("briefcaseid") != null)
      {
        this.briefcaseId = int.Parse(reader.GetAttribute("briefcaseid"), NumberStyles.Integer, CultureInfo.InvariantCulture);
      }
      // A self-closing element carries only attributes. The default value and other properties are
      // then left as they were.
      if (reader.IsEmptyElement) return;

      string strDefVal = null;

      while (reader.Read())
      {
        // Only elements in the repository namespace are considered. ParseMoreProperties sees each
        // of them before the built-in names are matched.
        if (reader.NodeType == XmlNodeType.Element && Object.ReferenceEquals(reader.NamespaceURI, ourNS))
        {
          this.ParseMoreProperties(reader);
          if (reader.LocalName == "id")
          {
            this.Id = XmlConvert.ToInt32(reader.ReadString());
          }
          else if (reader.LocalName == "proptype")
          {
            this.type = Field.ParseType(reader.ReadString());
            if (this.type == FieldType.List) this.listItems.Clear();
          }
          else if (reader.LocalName == "propflags")
          {
            // The bool properties are derived from the bit mask. A value of 5, for example, means
            // multi-valued and indexed but not required.
            this.flags = XmlConvert.ToInt32(reader.ReadString());
            this.isIndexed = (this.flags & PROP_FLAG_INDEXED) != 0;
            this.isMultiValue = (this.flags & PROP_FLAG_MULTIVALUE) != 0;
            this.isRequired = (this.flags & PROP_FLAG_REQUIRED) != 0;
          }
          else if (reader.LocalName == "condition")
          {
            this.constraint = reader.ReadString();
            // An empty condition is stored as null. The getter and ToXml turn null back into an
            // empty string.
            if (String.IsNullOrEmpty(this.constraint)) this.constraint = null;
          }
          else if (reader.LocalName == "descrip")
          {
            this.description = reader.ReadString() ?? "";
          }
          else if (reader.LocalName == "conditionerror")
          {
            this.constraintError = reader.ReadString();
          }
          else if (reader.LocalName == "maxlength")
          {
            this.length = XmlConvert.ToInt32(reader.ReadString());
          }
          else if (reader.LocalName == "def")
          {
            strDefVal = reader.ReadString();
          }
          else if (reader.LocalName == "propformat")
          {
            this.format = (FieldFormat)XmlConvert.ToInt32(reader.ReadString());
          }
          else if (reader.LocalName == "proppattern")
          {
            this.formatPattern = reader.ReadString();
            // An empty pattern is stored as null, and the getter returns it as an empty string.
            if (String.IsNullOrEmpty(this.formatPattern)) this.formatPattern = null;
          }
          else if (reader.LocalName == "currency")
          {
            this.currency = reader.ReadString() ?? "";
          }
          else if (reader.LocalName == "list")
          {
            if (!reader.IsEmptyElement)
            {
              // Items are read until the matching closing "list" tag, so elements after the list
              // are still handled by the outer loop.
              while (reader.Read())
              {
                if (reader.NodeType == XmlNodeType.Element
                  && reader.NamespaceURI == RepositoryNamespace
                  && reader.LocalName == "listval")
                {
                  this.listItems.Add(XmlUtil.UnEscapeXML(reader.ReadString()));
                }
                else if (reader.NodeType == XmlNodeType.EndElement
                  && reader.NamespaceURI == RepositoryNamespace
                  && reader.LocalName == "list")
                {
                  break;
                }
              }
            }
          }
          else if (reader.LocalName == "psetcount")
          {
            this.containingTemplateCount = XmlConvert.ToInt32(reader.ReadString());
          }
          else if (reader.LocalName == "entrycount")
          {
            this.entryCount = XmlConvert.ToInt32(reader.ReadString());
          }
          else if ("property_deleted" == reader.LocalName)
          {
            this.IsExpunged &= XmlUtil.ToBoolean(reader.ReadString());
          }
        }
        else if (reader.NodeType == XmlNodeType.EndElement && Object.ReferenceEquals(reader.NamespaceURI, ourNS) && reader.LocalName == "prop")
        {
          break;
        }
      }
      // The default is parsed only after the whole element has been read, because the "def"
      // element may come before "proptype". Parsing it then uses the final type. A missing or
      // empty default parses to null and succeeds.
      if (!TryParseValue(strDefVal, this.type, out this.defaultValue))
      {
        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
      }
    }

    internal void ToXml(XmlWriter writer, bool allProps)
    {
      writer.WriteStartElement("LF", "prop", RepositoryNamespace);
      // This declares the DAV namespace with the "D" prefix on the element for the server.
      writer.WriteAttributeString("xmlns", "D", null, "DAV:");
      writer.WriteAttributeString("name", this.name);
      if (allProps || this.IsPropertyModified(FieldProperties.Type))
        writer.WriteElementString("proptype", RepositoryNamespace, Field.TypeToString(this.type));
      if (allProps || this.IsPropertyModified(FieldProperties.Flags))
        writer.WriteElementString("propflags", RepositoryNamespace, flags.ToString("g"));
      if (allProps || this.IsPropertyModified(FieldProperties.Constraint))
        writer.WriteElementString("condition", RepositoryNamespace, this.constraint == null ? "" : this.constraint);
      if (allProps || this.IsPropertyModified(FieldProperties.Description))
        writer.WriteElementString("descrip", RepositoryNamespace, this.description == null ? "" : this.description);
      if (allProps || this.IsPropertyModified(FieldProperties.ConstraintError))
        writer.WriteElementString("conditionerror", RepositoryNamespace, this.constraintError);
      // The length is also sent whenever the list items change, because the server's expected
      // answer depends on it.
      if (allProps || this.IsPropertyModified(FieldProperties.Length) || this.IsPropertyModified(FieldProperties.ListItems)) // modifying the list items list causes the expected answer to change
        writer.WriteElementString("maxlength", RepositoryNamespace, this.length.ToString("g"));
      if (allProps || this.IsPropertyModified(FieldProperties.DefaultValue))
        writer.WriteElementString("def", RepositoryNamespace, Field.ValueToString(this.defaultValue));
      if (allProps || this.IsPropertyModified(FieldProperties.Format))
        writer.WriteElementString("propformat", RepositoryNamespace, ((int)this.format).ToString(CultureInfo.InvariantCulture));
      if (allProps || this.IsPropertyModified(FieldProperties.FormatPattern))
        writer.WriteElementString("proppattern", RepositoryNamespace, this.formatPattern == null ? "" : this.formatPattern);
      if (allProps || this.IsPropertyModified(FieldProperties.Currency))
        writer.WriteElementString("currency", RepositoryNamespace, this.currency == null ? "" : this.currency);
      if (allProps || this.IsPropertyModified(FieldProperties.ListItems))
      {
        if (this.type == FieldType.List)
        {
          writer.WriteStartElement("list", RepositoryNamespace);
          if (listItems != null)
          {
            foreach (string li in listItems)
            {
              writer.WriteElementString("v", RepositoryNamespace, XmlUtil.EscapeXML(li));
            }
          }
          writer.WriteEndElement();
        }
      }
      writer.WriteEndElement();
    }

    /// <summary>
    /// Attempts to convert a string to a value of the specified type.
    /// </summary>
    /// <param name="escapedText">The string to convert.</param>
    /// <param name="type">The data type to convert it to.</param>
    /// <param name="v">Parameter to store the resulting value.</param>
    /// <returns>True if the conversion succeeded.</returns>
    internal static bool TryParseValue(string escapedText, FieldType type, out object v)
    {
      // Null or empty input counts as a successful parse to null, so a cleared default round-trips
      // as "no default".
      if (string.IsNullOrEmpty(escapedText))
      {
        v = null;
        return true;
      }
      // Server values arrive XML-escaped, so they are unescaped before the token check and the
      // parse.
      string str = XmlUtil.UnEscapeXML(escapedText);
      // A value containing '%' or '$' is kept as the unescaped string whatever the field type, and
      // the type-specific parsing is skipped.
      if (MayContainToken(str))
      {
        v = str;
        return true;
      }
      bool result;
      try
      {
        switch (type)
        {
          case FieldType.List:
          case FieldType.String:
            v = str;
            break;
          case FieldType.Blob:
            v = Convert.FromBase64String(str);
            break;
          case FieldType.Date:
            v = DateTime.Parse(str, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            break;
          case FieldType.DateTime:
            // Appending " GMT" makes the parse treat the text as UTC. For example "2000-01-02
            // 03:04" becomes "2000-01-02 03:04 GMT", and AdjustToUniversal keeps the result in
            // UTC.
            if (!str.EndsWith("GMT"))
            {
              str += " GMT";
            }
            v = DateTime.Parse(str, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            break;
          case FieldType.Time:
            v = TimeOfDay.Parse(str);
            break;
          case FieldType.Number:
            v = decimal.Parse(str, CultureInfo.InvariantCulture);
            break;
          case FieldType.ShortInteger:
            // ShortInteger is parsed as ushort, so only 0 to 65535 is accepted. A value out of
            // range raises OverflowException, which the catch below turns into a failed parse.
            v = ushort.Parse(str, CultureInfo.InvariantCulture);
            break;
          case FieldType.LongInteger:
            v = long.Parse(str, CultureInfo.InvariantCulture);
            break;
          default:
            v = null;
            break;
        }
      }
      catch (FormatException)
      {
        v = null;
        result = false;
        return result;
      }
      catch (OverflowException)
      {
        v = null;
        result = false;
        return result;
      }
      result = true;
      return result;
    }

    private static bool MayContainToken(string value)
    {
      return value.IndexOfAny(new char[]
			{
				'%',
				'$'
			}) != -1;
    }

    #endregion

    private HttpUrl GetUri(bool deletedObj)
    {
      // A live field is addressed by Id when it has one and otherwise by name. With neither, it
      // cannot be located.
      if (!this.IsExpunged)
      {   // this is a normal field
        if (this.Id != 0)
          return Field.GetUri(this.Id);
        else if (!string.IsNullOrEmpty(this.name))
          return Field.GetUri(this.name);
        throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
      }

      // else deleted object
      if (deletedObj)
      {
        if (string.IsNullOrEmpty(this.name))
          throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

        // A deleted field is located by name together with the document id and version it was
        // captured from, so all three must be present.
        if (this.docid <= 0 || this.version <= 0)
          throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

        HttpUrl expunged = Field.GetUri(this.name);
        expunged.InsertQuery("docid", this.docid);
        expunged.InsertQuery("version", this.version);
        return expunged;
      }

      // An expunged field only has a security URI. Save, Delete and the list and count requests on
      // it throw here.
      throw new NotSupportedException();
    }

    internal override ObnevioObjectSecurity CreateNewSecurity()
    {
      ObnevioObjectSecurity sec = new FieldSecurity();
      sec.DeletedObject = this.IsExpunged;
      return sec;
    }

    internal override HttpUrl GetSecurityUri()
    {
      return this.GetUri(true);
    }

    private bool IsValidFormat(FieldFormat format)
    {
      // None (0) is accepted for every type.
      if (format == 0) return true;
      switch (this.type)
      {
        case FieldType.DateTime:
          return (format == FieldFormat.ShortDateTime ||
                  format == FieldFormat.LongDateTime ||
                  format == FieldFormat.Custom);
        case FieldType.Date:
          return (format == FieldFormat.ShortDate ||
                  format == FieldFormat.LongDate ||
                  format == FieldFormat.Custom);
        case FieldType.ShortInteger:
        case FieldType.LongInteger:
        case FieldType.Number:
          // This relies on the numeric formats being declared contiguously from GeneralNumber to
          // Scientific in FieldFormat.
          return ((format >= FieldFormat.GeneralNumber && format <= FieldFormat.Scientific) ||
                  format == FieldFormat.Custom);
        case FieldType.Time:
          return (format == FieldFormat.ShortTime ||
                  format == FieldFormat.LongTime ||
                  format == FieldFormat.Custom);
      }
      // String, List and Blob fields accept only None.
      return (format == FieldFormat.None);
    }

    /// <summary>
    /// Note that a property has been modified.
    /// </summary>
    /// <param name="property"></param>
    private void NoteModification(FieldProperties property)
    {
      this.setProps |= property;
      this.SetPending();
    }

    /// <summary>
    /// Tests whether or not a property has been modified
    /// </summary>
    /// <param name="property"></param>
    /// <returns></returns>
    private bool IsPropertyModified(FieldProperties property)
    {
      return (this.setProps & property) != 0;
    }

    /// <summary>
    /// The field counts as modified if any property bit is set, or if the base object reports
    /// changes.
    /// </summary>
    public override bool IsModified { get { return setProps != 0 || base.IsModified; } }

    public bool IsExpunged { get; private set; }

    private int docid;
    private int version;
  }
}

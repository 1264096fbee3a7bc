using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Principal;
using System.Xml;
using System.Globalization;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
  /// <summary>
  /// Contains base properties for <see cref="UserInfo"/> and <see cref="GroupInfo"/> classes.
  /// </summary>
  /// <remarks>
  /// You cannot directly create an object of this type.
  /// <para>New instances are not populated with identifying values like <see cref="Id"/> and
  /// <see cref="Sid"/>. To add a user or group to the server, set the <see cref="Name"/> property
  /// to a value that is unique in the repository, optionally set additional properties, and then
  /// call <see cref="Save"/>.</para>
  /// <para>To delete an account, call <see cref="Delete"/> and then <see cref="Save"/>.</para></remarks>
  [Serializable]
  public abstract class AccountInfo : ObnevioObject
  {
    #region constructors and destructor

    /// <exclude/>
    internal AccountInfo()
    {
    }

    internal AccountInfo(Session session)
    {
      mySession = session;
    }

    /// <summary>Provided for derived classes.</summary>
    /// <param name="source">The <see cref="AccountInfo"/> instance to copy from.</param>
    protected internal AccountInfo(AccountInfo source)
    {
      // Only non-empty text is copied, because the Name setter throws on empty and Description
      // throws on null.
      if (!String.IsNullOrEmpty(source.name))
        Name = source.name;
      if (!String.IsNullOrEmpty(source.description))
        Description = source.description;

      // The values are assigned through the setters, so each differing value is recorded as
      // modified. The copy becomes a new, unsaved account with the source's settings, without id
      // or SID.
      Flags = source.Flags;
      ReadonlyAccess = source.readonlyaccess;
      FeatureRights = source.FeatureRights;
      SuccessAuditMask = source.SuccessAuditMask;
      FailureAuditMask = source.FailureAuditMask;
      AuditMaskAssigned = source.AuditMaskAssigned;
      Privileges = source.Privileges;

      // Memberships and links are replayed as pending joins and links, so saving the copy
      // recreates them on the server.
      if (source.groups != null)
      {
        foreach (string group in source.groups)
          JoinGroup(group);
      }
      if (source.linkedAccounts != null)
      {
        foreach (SecurityIdentifier sid in source.linkedAccounts)
          LinkWindowsAccount(sid);
      }
    }
    #endregion

    #region public properties

    /// <summary>Gets the type of the trustee, either <b>User</b> or <b>Group</b>.</summary>
    /// <value>The type of the trustee.</value>
    public abstract TrusteeType TrusteeType { get; }

    /// <summary>Determines if this object requires an update to the repository.</summary>
    /// <value>true if any property has been changed since the object was read or saved, otherwise false.</value>
    public override bool IsModified
    {
        get { return setProps != 0; }
    }

    /// <summary>Indicates whether this object is new or has been persisted to a repository.</summary>
    /// <value>true if this instance has no identifier from a repository, otherwise false.</value>
    public override bool IsNew
    {
      get
      {
        // An account counts as new only when the server has never given it an id or SID. It also
        // needs either a locally set name or no name at all. A name read from the server without
        // an id or SID is not treated as new.
        return (0 == id && null == sid && (IsPropertyModified(AccountProperties.Name) || String.IsNullOrEmpty(name)));
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the <see cref="SuccessAuditMask" /> and
    /// <see cref="FailureAuditMask" /> properties are assigned to the account.
    /// Setting this property to false also resets both masks to <b>AuditClasses.None</b>.
    /// </summary>
    /// <value>true if the audit masks are assigned to the account, otherwise false.</value>
    public bool AuditMaskAssigned
    {
      get { return auditmaskassigned; }
      // Turning assignment off also zeroes both masks, which records an AuditMask change as well
      // as AuditMaskAssigned.
      set
      {
        if (value != auditmaskassigned)
        {
          if (!value)
          {
            SuccessAuditMask = AuditClasses.None;
            FailureAuditMask = AuditClasses.None;
          }
          auditmaskassigned = value;
          NoteModification(AccountProperties.AuditMaskAssigned);
        }
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the account has read-only access.
    /// </summary>
    /// <value>true if the account has read-only access, otherwise false.</value>
    public bool ReadonlyAccess
    {
      get { return readonlyaccess; }
      set
      {
        if (value != readonlyaccess)
        {
          readonlyaccess = value;
          NoteModification(AccountProperties.ReadonlyAccess);
        }
      }
    }

    /// <summary>
    /// Gets the identifier assigned to the account.
    /// </summary>
    /// <value>A numeric identifier of the account or group in the repository.</value>
    public int Id
    {
      get { return id; }
      internal set { id = value; }
    }

    /// <summary>
    /// Gets the security identifier assigned to the account.
    /// </summary>
    /// <value>The security identifier associated with the account or group, or null if none is known.</value>
    public SecurityIdentifier Sid
    {
      get { return sid; }
      internal set { sid = value; }
    }

    /// <summary>
    /// Returns the name of the user or group.
    /// </summary>
    /// <value>A name unique among accounts (and groups) in the repository.</value>
    /// <exception cref="ArgumentException">The new name is either empty or null.</exception>
    public string Name
    {
      get { return name; }
      set
      {
        // An empty name is rejected, so a name that has been set is never empty. IsNew relies on
        // this.
        if (String.IsNullOrEmpty(value))
          throw new ArgumentException(Resources.EIC_INVALID_NAME, "value");
        if (value != name)
        {
          name = value;
          NoteModification(AccountProperties.Name);
        }
      }
    }

    /// <summary>
    /// Gets or sets an informational string.
    /// </summary>
    /// <value>The description of the account or group, which defaults to an empty string.</value>
    /// <exception cref="ArgumentNullException">The new value is null.</exception>
    public string Description
    {
      get { return description; }
      set
      {
        if (null == value)
          throw new ArgumentNullException("value");
        if (value != description)
        {
          description = value;
          NoteModification(AccountProperties.Description);
        }
      }
    }

    /// <summary>
    /// Gets or sets administrative capabilities allowed to an account or group.
    /// </summary>
    /// <remarks>By default, this property has a value of <b>Privileges.None</b>.</remarks>
    /// <value>A combination of privilege flags.</value>
    public Privileges Privileges
    {
      get { return privileges; }
      set
      {
        if (value != privileges)
        {
          privileges = value;
          NoteModification(AccountProperties.Privileges);
        }
      }
    }

    /// <summary>
    /// Gets or sets user-interface rights of an account or group.
    /// </summary>
    /// <remarks>By default, this property has a value of <b>FeatureRights.None</b>.</remarks>
    /// <value>A combination of feature flags.</value>
    public FeatureRights FeatureRights
    {
      get { return featureRights; }
      set
      {
        if (value != featureRights)
        {
          featureRights = value;
          NoteModification(AccountProperties.FeatureRights);
        }
      }
    }

    /// <summary>
    /// Gets or sets operations that generate an audit event when performed successfully.
    /// </summary>
    /// <remarks>By default, this property has a value of <b>AuditClasses.None</b>.</remarks>
    /// <value>A combination of audit flags for successful operations.</value>
    public AuditClasses SuccessAuditMask
    {
      get { return successAuditMask; }
      set
      {
        if (value != successAuditMask)
        {
          successAuditMask = value;
          NoteModification(AccountProperties.AuditMask);
        }
      }
    }

    /// <summary>
    /// Gets or sets operations that generate an audit event when they fail.
    /// </summary>
    /// <see cref="SuccessAuditMask"/>
    public AuditClasses FailureAuditMask
    {
      get { return failureAuditMask; }
      set
      {
        if (value != failureAuditMask)
        {
          failureAuditMask = value;
          NoteModification(AccountProperties.AuditMask);
        }
      }
    }

    /// <summary>
    /// Gets a list of Windows accounts which map to this Obnevio account.
    /// </summary>
    /// <value>A collection of the Windows SIDs linked to the account.</value>
    public SecurityIdentifierCollection LinkedAccounts
    {
      // Each call returns a new wrapper, and a null internal list shows as empty.
      get { return new SecurityIdentifierCollection(linkedAccounts == null ? new List<SecurityIdentifier>() : linkedAccounts); }
    }

    /// <summary>
    /// Gets a list of groups to which this account belongs.
    /// </summary>
    /// <value>An array of zero or more group names.</value>
    /// <seealso cref="JoinGroup"/>
    public string[] Groups
    {
      // The result is a copy, so changing the array does not change memberships. Use JoinGroup and
      // LeaveGroup instead.
      get { return groups == null ? new string[0] : groups.ToArray(); }
    }

    /// <summary>
    ///   <para>For internal use. Gets or sets a number containing account attributes that are not represented by other
    /// properties.</para>
    /// </summary>
    /// <value>The flags which determine the disabled, password-change, password-expiration and password-use properties.</value>
    public int Flags
    {
      get { return (int)flags; }
      set
      {
        if (value != (int)flags)
        {
          // The integer is stored as is. The derived disabled and password fields are not updated
          // here.
          flags = (AccountFlags)value;
          NoteModification(AccountProperties.Flags);
        }
      }
    }
    #endregion

    #region members for autodocumentation system - Do not document

    [Flags]
    public enum AccountFields
    {
      Id = 0x0000001,
      Sid = 0x0000002,
      Name = 0x0000004,
      TrusteeType = 0x0000008,
      Description = 0x0000010,
      ReadonlyAccess = 0x0000020,
      Privileges = 0x0000040,
      Flags = 0x0000080,
      FeatureRights = 0x0000100,
      AuditMaskAssigned = 0x0000200,
      LastLogOn = 0x0000400,
      LastLogOut = 0x0000800,
      LastPasswordChange = 0x0001000,
      Members = 0x0002000,
      LinkedAccounts = 0x0004000,
      Groups = 0x0008000,
      TemporaryPassword = 0x0010000,
      NamedUserStatus = 0x0020000,
      AuditMasks = 0x0040000,
      All = 0x007FFFF,
    }
    #endregion

    #region internal enumerations, fields, and properties

    private const string RECORDS_NAMESPACE = "http://obnevio.com/namespaces/cr/";

    internal int id;
    [NonSerialized]
    internal SecurityIdentifier sid;
    internal string name;
    private AuditClasses successAuditMask;
    private AuditClasses failureAuditMask;
    private FeatureRights featureRights;
    private Privileges privileges;
    internal AccountFlags flags;
    internal DateTime lastLogOn;
    internal DateTime lastLogOut;
    internal DateTime lastPasswordChange;
    internal NamedUserStatus status;
    internal bool disabled;
    internal bool mustChangePassword;
    internal bool passwordNeverExpires;

    private string description = "";

    [NonSerialized]
    private List<SecurityIdentifier> linkedAccounts;
    [NonSerialized]
    private List<SecurityIdentifier> acctsToLink;
    [NonSerialized]
    private List<SecurityIdentifier> acctsToUnlink;

    [NonSerialized]
    internal List<AccountReference> members_;
    [NonSerialized]
    internal List<AccountReference> membersToAdd;
    [NonSerialized]
    internal List<AccountReference> membersToRemove;

    internal List<string> groups;
    internal List<string> groupsToJoin;
    internal List<string> groupsToLeave;

    [Flags]
    internal enum AccountFlags
    {
      None = 0,
      Disabled = 0x01,
      MustChangePassword = 0x02,
      PasswordNeverExpires = 0x04,
      CannotUsePassword = 0x08,
      CannotChangePassword = 0x10,
    }

    internal string password_ = "";
    internal bool canUsePassword = true;
    internal bool canChangePassword = true;
    internal int tempPassword = -1;

    //This map closely corresponds to the XML data except as noted below.
    [Flags]
    internal enum AccountProperties
    {
      Id = 0x00001,
      Sid = 0x00002,
      Name = 0x00004,
      Description = 0x00008,
      ReadonlyAccess = 0x00010,
      Privileges = 0x00020,
      FeatureRights = 0x00040,
      AuditMask = 0x00080,
      AuditMaskAssigned = 0x00100,
      TempPassword = 0x0200,
      Password = 0x00400,
      Flags = 0x00800,
      LastLogOn = 0x01000,
      LastLogOut = 0x02000,
      LastPasswordChange = 0x04000,

      //Except we add:
      Basic = 0x07FFF,
      UserStatus = 0x08000,

      //properties with a plural name:
      Members = 0x10000,
      LinkedAccounts = 0x20000,
      Groups = 0x40000,
      /// <summary>
      /// AllWritable covers every bit from Id through Groups (0x00001 to 0x40000).
      /// </summary>
      AllWritable = 0x7FFFF,
      /// <summary>
      /// All is not the union of the individual flags: it leaves out Id, Sid, Members and several
      /// Basic bits. Save assigns it after a delete so that IsModified stays true and IsNew can
      /// hold once the id and SID are cleared.
      /// </summary>
      All = 0x78ffc
    }
    private bool readonlyaccess;
    private bool auditmaskassigned;
    #endregion

    #region internal methods
    /// <summary>
    /// Reads one trustee element, either at the current position or at the next one found, and
    /// fills output. When output is null, a UserInfo or GroupInfo is created according to the "tt"
    /// element. Every field of output is overwritten, including collections that are absent from
    /// the XML, which become null.
    /// </summary>
    internal static void FromXml(XmlReader reader, ref AccountInfo output, Session newSession)
    {
      int newId = 0;
      bool newReadonlyAccess = false;
      bool newAuditMaskAssigned = false;
      SecurityIdentifier newSid = null;
      TrusteeType newTrusteeType = default(TrusteeType);
      string newName = null;
      string newDescrip = "";
      AccountFlags newFlags = AccountFlags.None;
      Privileges newPrivileges = Privileges.None;
      FeatureRights newFeatureRights = FeatureRights.None;
      uint newAuditMask = 0;
      DateTime newLastLogOn = DateTime.MinValue;
      DateTime newLastLogOut = DateTime.MinValue;
      DateTime newLastPasswordChange = DateTime.MinValue;
      List<SecurityIdentifier> newLinkedAccounts = null;
      List<string> newGroups = null;
      List<AccountReference> newMembers = null;
      int newTemporaryPassword = 0;
      NamedUserStatus newNamedUserStatus = NamedUserStatus.None;

      if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == RECORDS_NAMESPACE && reader.LocalName == "trustee"
      || reader.ReadToFollowing("trustee", RECORDS_NAMESPACE))
      {
        // The id and name attributes are read from the start tag. After MoveToNextAttribute
        // returns false, the reader is still on an attribute, so it is moved back to the element
        // before the IsEmptyElement check below.
        do
        {
          if (reader.LocalName == "id")
            newId = XmlConvert.ToInt32(reader.Value);
          else if (reader.LocalName == "name")
            newName = reader.Value;
          //else unknown namespaced attribute or has xsi ns
        } while (reader.MoveToNextAttribute());
        reader.MoveToElement();

        if (reader.IsEmptyElement)
        {
          reader.Read();
          // For an empty trustee element, output is left untouched and the id, SID and name
          // validation below is skipped.
          return; // nothing to do
        }

        while (reader.Read())
        {
          if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == RECORDS_NAMESPACE)
          {
            if (reader.LocalName == "id")
              newId = XmlConvert.ToInt32(reader.ReadString());
            else if (reader.LocalName == "sid")
                newSid = new SecurityIdentifier(reader.ReadString());
            else if (reader.LocalName == "tt")
                newTrusteeType = ((reader.ReadString() == "user") ? TrusteeType.ObnevioUser : TrusteeType.ObnevioGroup);
            else if (reader.LocalName == "descrip")
              newDescrip = reader.ReadString();
            else if (reader.LocalName == "flags")
              newFlags = (AccountFlags)XmlConvert.ToInt32(reader.ReadString());
            else if (reader.LocalName == "lastlogon")
              DateTime.TryParse(reader.ReadString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out newLastLogOn);
            else if (reader.LocalName == "lastlogout")
              DateTime.TryParse(reader.ReadString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out newLastLogOut);
            else if (reader.LocalName == "passwdchanged")
              DateTime.TryParse(reader.ReadString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out newLastPasswordChange);
            else if (reader.LocalName == "priv")
              newPrivileges = (Privileges)XmlUtil.ToUInt32(reader.ReadString());
            else if (reader.LocalName == "uif")
              newFeatureRights = (FeatureRights)XmlUtil.ToUInt32(reader.ReadString());
            else if (reader.LocalName == "readonlyaccess")
              newReadonlyAccess = ("T" == reader.ReadString());
            else if (reader.LocalName == "auditmask")
            {
              string value = reader.ReadString();
              newAuditMask = (String.IsNullOrEmpty(value)) ? 0 : XmlUtil.ToUInt32(value);
            }
            else if (reader.LocalName == "auditmaskassigned")
              newAuditMaskAssigned = (reader.ReadString() == "T");
            else if (reader.LocalName == "linkedaccts")
            {
              newLinkedAccounts = new List<SecurityIdentifier>();
              // An empty collection element still yields an empty, non-null list, which marks the
              // collection as known to be empty rather than not returned.
              if (reader.IsEmptyElement)
                continue;
              while (reader.Read())
              {
                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == RECORDS_NAMESPACE)
                {
                  if (reader.LocalName == "winacct")
                  {
                    string strSid = reader.GetAttribute("name");
                    if (strSid != null)
                      newLinkedAccounts.Add(new SecurityIdentifier(strSid));
                  }
                  else if (reader.LocalName == "ldapacct")
                  {
                    string strSid = reader.GetAttribute("sid");
                    if (strSid != null)
                      newLinkedAccounts.Add(new SecurityIdentifier(strSid));
                  }
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "linkedaccts")
                  break;
              }
            }
            else if (reader.LocalName == "groups")
            {
              newGroups = new List<string>();
              if (reader.IsEmptyElement)
                continue;
              while (reader.Read())
              {
                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == RECORDS_NAMESPACE
                && reader.LocalName == "trustee")
                {
                  string name = reader.GetAttribute("name");
                  if (name != null)
                    newGroups.Add(name);
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == RECORDS_NAMESPACE
                && reader.LocalName == "groups")
                  break;
              }
            }
            else if (reader.LocalName == "members")
            {
              newMembers = new List<AccountReference>();
              if (reader.IsEmptyElement)
                continue;
              while (reader.Read())
              {
                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == RECORDS_NAMESPACE
                && reader.LocalName == "trustee")
                  newMembers.Add(new AccountReference(reader));
                else if (reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == RECORDS_NAMESPACE
                && reader.LocalName == "members")
                  break;
              }
            }
            else if (reader.LocalName == "temppassword")
              newTemporaryPassword = XmlConvert.ToInt32(reader.ReadString());
            else if (reader.LocalName == "lfnameduserstatus")
              newNamedUserStatus = (NamedUserStatus)XmlConvert.ToInt32(reader.ReadString());
            //else unknown content
          }
          else if (reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == RECORDS_NAMESPACE
          && reader.LocalName == "trustee")
            break;
        }
      }
      else
        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

      // A trustee without an id, SID or name is rejected, so a filled-in object always has all
      // three identifiers.
      if (0 == newId || null == newSid || String.IsNullOrEmpty(newName))
        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

      if (null == output)
      {
        if (newTrusteeType == TrusteeType.ObnevioUser)
          output = new UserInfo(newSession);
        else
          output = new GroupInfo(newSession);
      }

      // The flag bits are unpacked into separate fields. CannotUsePassword and
      // CannotChangePassword are inverted into can-fields, so an absent flag means the action is
      // allowed.
      output.disabled = !(0 == (newFlags & AccountFlags.Disabled));
      output.mustChangePassword = !(0 == (newFlags & AccountFlags.MustChangePassword));
      output.passwordNeverExpires = !(0 == (newFlags & AccountFlags.PasswordNeverExpires));
      output.canUsePassword = (0 == (newFlags & AccountFlags.CannotUsePassword));
      output.canChangePassword = (0 == (newFlags & AccountFlags.CannotChangePassword));

      output.status = newNamedUserStatus;

      output.lastLogOn = newLastLogOn;
      output.lastLogOut = newLastLogOut;
      output.lastPasswordChange = newLastPasswordChange;
      output.auditmaskassigned = newAuditMaskAssigned;
      output.readonlyaccess = newReadonlyAccess;
      output.id = newId;
      output.sid = newSid;
      output.name = newName;
      output.description = newDescrip;
      output.flags = newFlags;
      output.linkedAccounts = newLinkedAccounts;
      output.groups = newGroups;
      output.members_ = newMembers;
      output.tempPassword = newTemporaryPassword;
      output.privileges = newPrivileges;
      output.featureRights = newFeatureRights;
      // The wire format interleaves both audit masks in one 32-bit value: success flags sit in the
      // even bits and failure flags in the odd bits. Masking with 0x55555555 keeps the even bits.
      // Shifting right by one first moves the odd bits down. For example, a mask of 0b1110 gives
      // success 0b0100 and failure 0b0101.
      output.successAuditMask = (AuditClasses)(newAuditMask & 0x55555555);
      output.failureAuditMask = (AuditClasses)((newAuditMask >> 1) & 0x55555555);
    }

    /// <summary>
    /// With allProps false, only modified properties are written, and the id is written whenever it
    /// is known so the server can identify the record. Privileges, audit data, password, flags and
    /// the temporary password are written only when modified, even with allProps true.
    /// </summary>
    internal void ToXml(XmlWriter writer, bool allProps)
    {
      const string ns = RECORDS_NAMESPACE;

      // The trustee element is written with the "LF" prefix bound to the records namespace.
      writer.WriteStartElement("LF", "trustee", ns);

      if (allProps || IsPropertyModified(AccountProperties.Name))
        writer.WriteAttributeString("name", Name);

      if (id != 0)
        writer.WriteElementString("id", ns, XmlConvert.ToString(Id));

      if (allProps && null != sid)
        writer.WriteElementString("sid", ns, Sid.Value);

      if (allProps)
        writer.WriteElementString("tt", ns, TrusteeType == TrusteeType.ObnevioUser ? "user" : "group");

      if (allProps || IsPropertyModified(AccountProperties.Description))
        writer.WriteElementString("descrip", ns, Description);

      if (allProps || IsPropertyModified(AccountProperties.ReadonlyAccess))
        writer.WriteElementString("readonlyaccess", readonlyaccess ? "T" : "F");

      if (IsPropertyModified(AccountProperties.Privileges))
        writer.WriteElementString("priv", ns, ((uint)privileges).ToString("d"));

      if (allProps || IsPropertyModified(AccountProperties.FeatureRights))
        writer.WriteElementString("uif", ns, ((uint)featureRights).ToString("d"));

      if (IsPropertyModified(AccountProperties.AuditMask) || IsPropertyModified(AccountProperties.AuditMaskAssigned))
      {
        // This is the inverse of the split in FromXml: failure flags shift into the odd bits and
        // success flags stay in the even bits. It only round-trips if every AuditClasses value
        // fits in the even bit positions. Success 0b0100 and failure 0b0101 give 0b1110.
        uint newMask = (((uint)failureAuditMask) << 1) | ((uint)successAuditMask);
        writer.WriteElementString("auditmask", ns, newMask.ToString(CultureInfo.InvariantCulture));
      }

      if (IsPropertyModified(AccountProperties.AuditMaskAssigned))
        writer.WriteElementString("auditmaskassigned", ns, auditmaskassigned ? "T" : "F");

      if (IsPropertyModified(AccountProperties.Password))
      {
        // Backward compatibility - send an empty old password
        writer.WriteElementString("oldpasswd", ""); // deliberately not the namespace
        // The password is sent as Base64 of its UTF-16LE bytes. A null password is sent as an
        // empty string.
        writer.WriteElementString("passwd", ns,
            Convert.ToBase64String(Encoding.Unicode.GetBytes(password_ ?? ""),
              Base64FormattingOptions.None)
        );
      }

      if (IsPropertyModified(AccountProperties.Flags))
        writer.WriteElementString("LF", "flags",
          RECORDS_NAMESPACE, ((int)flags).ToString(CultureInfo.InvariantCulture)
        );

      if (IsPropertyModified(AccountProperties.TempPassword))
        writer.WriteElementString("temppassword", ns, tempPassword.ToString(CultureInfo.InvariantCulture));

      writer.WriteEndElement(); // trustee
    }

    /// <summary>
    /// The account is addressed by the first identifier known: id, then SID, then name. It throws
    /// when none of them is set.
    /// </summary>
    private HttpUrl GetUri()
    {
      if (id != 0)
        return Account.GetUri(id);
      if (sid != null)
        return Account.GetUri(sid);
      if (null != name)
        return Account.GetUri(name);
      throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
    }

    private HttpUrl GetUri(string fields)
    {
      if (id != 0)
        return Account.GetUri(id, fields);
      if (sid != null)
        return Account.GetUri(sid, fields);
      if (null != name)
        return Account.GetUri(name, fields);
      throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
    }

    private static string AccountReferenceToString(AccountReference acctRef)
    {
      if (null != acctRef)
        return acctRef.AccountName;
      return "";
    }

    [NonSerialized]
    internal AccountProperties setProps;

    internal void NoteModification(AccountProperties property)
    {
      // Every recorded change also marks the object as pending in the base class.
      setProps |= property;
      SetPending();
    }

    internal bool IsPropertyModified(AccountProperties property)
    {
      return (0 != (setProps & property));
    }
    #endregion

    #region public methods
    /// <summary>Marks the account for deletion from a repository.</summary>
    /// <remarks>The method does not immediately delete the account from the repository, but
    /// rather requests that the account be deleted upon the next call to <see cref="Save"/>.</remarks>
    /// <exception cref="InvalidOperationException">The account has not been saved to the repository.</exception>
    public void Delete()
    {
      // Only an account that exists on the server can be marked for deletion.
      if (IsNew)
        throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
      WillDelete = true;
    }

    /// <summary>Copies current data from the repository.</summary>
    /// <exception cref="InvalidOperationException">The account has not been saved to the repository.</exception>
    public override void Refresh(bool keepChanges)
    {
      Refresh(AccountFields.All, keepChanges);
    }

    /// <summary>
    /// Refreshes the requested subset of account properties.
    /// </summary>
    /// <param name="fields">A combination of fields specifying which properties should be requested from the server.</param>
    /// <param name="keepChanges">Specify false to discard all changes to the object.</param>
    /// <exception cref="InvalidOperationException">The account has not been saved to the repository.</exception>
    /// <exception cref="NoConnectionException">The session this object is associated to is not connected.</exception>
    /// <exclude/>
    public void Refresh(AccountFields fields, bool keepChanges)
    {
      if (IsNew)
      {
        throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
      }
      if (!IsConnected)
      {
        throw new NoConnectionException();
      }

      // When changes are discarded, setProps is cleared before the fetch, so every field below is
      // overwritten from the server copy. When changes are kept, the pending flags protect locally
      // edited fields from being replaced.
      setProps = keepChanges ? setProps : 0;

      AccountInfo refresh = null;
      // refresh starts as null, so FromXml creates a new UserInfo or GroupInfo from the trustee
      // type. This instance is never handed to it for overwriting.
      Account.GetFromServer(ref refresh, GetUri(Account.GetFragmentFromFields(fields)), Session);

      if (!keepChanges)
      {
        WillDelete = false;
        setProps = 0;
      }

      if (!IsPropertyModified(AccountProperties.Name))
        name = refresh.name;
      if (!IsPropertyModified(AccountProperties.Description))
        description = refresh.description;

      // The two audit masks share a single modification flag, so they are refreshed or kept as a
      // pair.
      if (!IsPropertyModified(AccountProperties.AuditMask))
      {
        successAuditMask = refresh.successAuditMask;
        failureAuditMask = refresh.failureAuditMask;
      }

      if (!IsPropertyModified(AccountProperties.FeatureRights))
        featureRights = refresh.featureRights;

      if (!IsPropertyModified(AccountProperties.Privileges))
        privileges = refresh.privileges;

      if (!IsPropertyModified(AccountProperties.Password))
        password_ = refresh.password_;

      if (!IsPropertyModified(AccountProperties.Flags))
      {
        disabled = refresh.disabled;
        mustChangePassword = refresh.mustChangePassword;
        passwordNeverExpires = refresh.passwordNeverExpires;
        canUsePassword = refresh.canUsePassword;
        canChangePassword = refresh.canChangePassword;
        flags = refresh.flags;
      }

      if(!IsPropertyModified(AccountProperties.UserStatus))
        status = refresh.status;

      if (!IsPropertyModified(AccountProperties.TempPassword))
        tempPassword = refresh.tempPassword;

      // When the collection has no pending edits, the server list replaces the local one and the
      // pending link lists are dropped. The local list already includes pending additions and
      // excludes pending removals, so it can't simply be merged.
      if (!IsPropertyModified(AccountProperties.LinkedAccounts))
      {
        acctsToLink = null;
        acctsToUnlink = null;
        linkedAccounts = refresh.linkedAccounts;
      }
      if (!IsPropertyModified(AccountProperties.Members))
      {
        members_ = refresh.members_;
        membersToAdd = membersToRemove = null;
      }
      if (!IsPropertyModified(AccountProperties.Groups))
      {
        groups = refresh.groups;
        groupsToJoin = groupsToLeave = null;
      }
      if (!IsPropertyModified(AccountProperties.ReadonlyAccess))
      {
        readonlyaccess = refresh.readonlyaccess;
      }
      if (!IsPropertyModified(AccountProperties.AuditMaskAssigned))
      {
        auditmaskassigned = refresh.auditmaskassigned;
      }

      // Logon times, id and SID are server-owned and are always taken from the refreshed copy.
      lastLogOn = refresh.lastLogOn;
      lastLogOut = refresh.lastLogOut;
      lastPasswordChange = refresh.lastPasswordChange;
      id = refresh.id;
      sid = refresh.sid;

      // Pending status is cleared only if nothing is left to save or delete.
      if (!WillDelete && setProps == 0)
        ClearPending();
    }

    /// <summary>
    /// Applies changes to the account record in the repository.
    /// </summary>
    /// <exception cref="NoConnectionException">The <see cref="Session"/> this object is associated to
    /// is not connected.</exception>
    public override void Save()
    {
      if (!IsConnected)
        throw new NoConnectionException();

      // A delete takes priority over any other pending edits, which are not sent.
      if (WillDelete)
      {
        Account.DeleteFromServer (GetUri(), Session);
        // The id and SID are cleared and every property is marked as set, so that IsNew becomes
        // true and IsModified stays true. The next Save would then add the account again from its
        // remaining local values.
        id = 0;
        sid = null;
        setProps = AccountProperties.All;
        // note: we don't clear memberships and links
      }
      else if (IsNew || IsModified)
      {
        // Basic properties go first in one request. The account must exist under its name before
        // link and membership calls that address it by name.
        if (IsPropertyModified(AccountProperties.Basic))
        {
          Account.SaveToServer (this, GetUri(), IsNew, Session);
          // Each flag group is cleared as soon as its call returns. If a later call throws, the
          // steps already finished are not marked as pending again.
          setProps &= ~AccountProperties.Basic;
        }

        if (IsPropertyModified(AccountProperties.LinkedAccounts))
        {
          if (acctsToLink != null && acctsToLink.Count > 0)
            Account.LinkWindowsAccounts (name, acctsToLink, Session);
          if (acctsToUnlink != null && acctsToUnlink.Count > 0)
            Account.UnlinkWindowsAccounts (name, acctsToUnlink, Session);
          setProps &= ~AccountProperties.LinkedAccounts;
        }
        if (IsPropertyModified(AccountProperties.Members))
        {
          if (membersToAdd != null && membersToAdd.Count > 0)
            Account.AddMembersToGroup (Name, membersToAdd.ConvertAll(AccountReferenceToString), Session);
          if (membersToRemove != null && membersToRemove.Count > 0)
            Account.RemoveMembersFromGroup (Name, membersToRemove.ConvertAll(AccountReferenceToString), Session);
          setProps &= ~AccountProperties.Members;
        }
        if (IsPropertyModified(AccountProperties.Groups))
        {
          string[] names = new string[] { Name };
          // Leaves are sent before joins for each group.
          if (groupsToLeave != null && groupsToLeave.Count > 0)
            foreach (string groupName in groupsToLeave)
              Account.RemoveMembersFromGroup (groupName, names, Session);
          if (groupsToJoin != null && groupsToJoin.Count > 0)
            foreach (string groupName in groupsToJoin)
              Account.AddMembersToGroup (groupName, names, Session);
          setProps &= ~AccountProperties.Groups;
        }

        if(IsPropertyModified(AccountProperties.UserStatus))
        {
          Account.SaveNamedUserStatus(this, Session);
          setProps &= ~AccountProperties.UserStatus;
        }

        // Clears any flag not handled above, for example a new account with no Basic flag set, so
        // IsModified turns false.
        setProps = 0;
      }
      else
        return; // no changes
      // The pending lists are dropped after both a delete and a save, so a second Save sends
      // nothing for them.
      acctsToLink = acctsToUnlink = null;
      groupsToJoin = groupsToLeave = null;
      membersToAdd = membersToRemove = null;
      ClearPending();
    }

    /// <summary>
    /// Tests whether an audit flag is set in the failure-audit mask of this object.
    /// </summary>
    /// <param name="auditmask">A failure-audit flag.</param>
    /// <returns>true if the mask is set, false if not.</returns>
    public bool HasFailureAuditMask(AuditClasses auditmask)
    {
      // This is true only when every bit of the argument is set. AuditClasses.None always returns
      // true.
      return ((FailureAuditMask & auditmask) == auditmask);
    }

    /// <summary>
    /// Tests whether an audit flag is set in the success-audit mask of this object.
    /// </summary>
    /// <param name="auditmask">A success-audit flag.</param>
    /// <returns>true if the mask is set, false if not.</returns>
    public bool HasSuccessAuditMask(AuditClasses auditmask)
    {
      return ((SuccessAuditMask & auditmask) == auditmask);
    }

    /// <summary>
    /// Links a Windows account to this repository account.
    /// </summary>
    /// <param name="windowsIdent">The Windows user or group to link to the repository account.</param>
    /// <remarks>The change is applied to the repository on the next call to <see cref="Save"/>.</remarks>
    /// <exception cref="ArgumentNullException">The <i>windowsIdent</i> parameter is <b>null</b>.</exception>
    public void LinkWindowsAccount(IdentityReference windowsIdent)
    {
      if (windowsIdent == null)
        throw new ArgumentNullException("windowsIdent");
      // The identity is translated to a SID so that names and SIDs compare equal. Translate throws
      // if the name can't be resolved.
      SecurityIdentifier newsid = (SecurityIdentifier)windowsIdent.Translate(typeof(SecurityIdentifier));

      if (null == linkedAccounts)
        linkedAccounts = new List<SecurityIdentifier>();
      else if (linkedAccounts.Contains(newsid))
        return; // Link already in the collection; nothing to do

      // Re-linking a SID that was pending removal cancels the removal. The SID is already gone
      // from linkedAccounts, so it is added back to that list, not to acctsToLink.
      if (acctsToUnlink != null)
      {
        if (acctsToUnlink.Remove(newsid))
        {
          // Was about to be unlinked, and now it won't; restores the original link, so we are finished
          linkedAccounts.Add(newsid);
          return;
        }
      }

      linkedAccounts.Add(newsid); // optimistically assume save will work so we don't have to refresh

      if (null == acctsToLink)
        acctsToLink = new List<SecurityIdentifier>();
      acctsToLink.Add(newsid);
      NoteModification(AccountProperties.LinkedAccounts);
    }

    /// <summary>
    /// Removes a Windows account from the repository account's linked accounts.
    /// </summary>
    /// <param name="windowsIdent">A Windows account that was linked to this repository account.</param>
    /// <returns>True if the Windows account had been linked to the repository account. If the
    /// account had not been linked, the repository account is unchanged.</returns>
    /// <exception cref="ArgumentNullException">The <i>windowsIdent</i> parameter is <b>null</b>.</exception>
    /// <remarks>The change is applied to the repository on the next call to <see cref="Save"/>.</remarks>
    public bool UnlinkWindowsAccount(IdentityReference windowsIdent)
    {
      if (windowsIdent == null)
        throw new ArgumentNullException("windowsIdent");
      SecurityIdentifier newsid = (SecurityIdentifier)windowsIdent.Translate(typeof(SecurityIdentifier));

      if (null == linkedAccounts)
        linkedAccounts = new List<SecurityIdentifier>();
      // Only a SID in the current local list can be unlinked. If it was added since the last save,
      // the pending link is cancelled and nothing is sent.
      if (linkedAccounts.Remove(newsid))
      {
        if (acctsToLink != null)
          // was pending addition and now is gone
          if (acctsToLink.Remove(newsid))
            return true;

        if (acctsToUnlink == null)
          acctsToUnlink = new List<SecurityIdentifier>();
        acctsToUnlink.Add(newsid);
        NoteModification(AccountProperties.LinkedAccounts);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Removes all Windows accounts from the repository account's linked accounts.
    /// </summary>
    /// <remarks>The change is applied to the repository on the next call to <see cref="Save"/>.</remarks>
    public void UnlinkAllWindowsAccounts()
    {
      if (linkedAccounts == null)
        linkedAccounts = new List<SecurityIdentifier>();
      foreach (SecurityIdentifier winsid in linkedAccounts)
      {
        // For each account in the repository's linked accounts list that wasn't about to be
        // added, record that the link is to be removed.
        if (acctsToLink == null || !acctsToLink.Remove(winsid))
        {
          if (null == acctsToUnlink)
            acctsToUnlink = new List<SecurityIdentifier>();
          acctsToUnlink.Add(winsid);
          NoteModification(AccountProperties.LinkedAccounts);
        }
      }

      // clear the original linked account list	- does not affect pending changes
      linkedAccounts.Clear();
    }

    /// <summary>
    /// Adds the account to a group.
    /// </summary>
    /// <param name="groupName">The name of a repository group of which this account should become a member.</param>
    /// <remarks>The change is applied to the repository on the next call to <see cref="Save"/>.</remarks>
    /// <exception cref="ArgumentException">The <i>groupName</i> parameter is either null
    /// or an empty string.</exception>
    public void JoinGroup(string groupName)
    {
      if (string.IsNullOrEmpty(groupName))
        throw new ArgumentException(Resources.EIC_INVALID_NAME, "groupName");

      if (null == groups)
        groups = new List<string>();
      else if (groups.Contains(groupName))
        return; // Already in the group list

      // Re-joining a group pending removal cancels the leave and adds the name back to groups.
      if (groupsToLeave != null)
      {
        if (groupsToLeave.Remove(groupName))
        {
          // Was about to be removed from the original list, and now it won't
          groups.Add(groupName);
          return;
        }
      }

      groups.Add(groupName); // optimistically assume save will work so we don't have to refresh

      if (null == groupsToJoin)
        groupsToJoin = new List<string>();
      groupsToJoin.Add(groupName);
      NoteModification(AccountProperties.Groups);
    }

    /// <summary>
    /// Removes the account from a group.
    /// </summary>
    /// <param name="groupName">The name of a group of which the account is a member.</param>
    /// <returns>True if the account had been a member of the group. Otherwise the account is unchanged.</returns>
    /// <exception cref="ArgumentException">The <i>groupName</i> parameter is either null
    /// or an empty string.</exception>
    /// <remarks>The change is applied to the repository on the next call to <see cref="Save"/>.</remarks>
    public bool LeaveGroup(string groupName)
    {
      if (string.IsNullOrEmpty(groupName))
        throw new ArgumentException(Resources.EIC_INVALID_NAME, "groupName");
      if (groups != null && groups.Remove(groupName))
      {
        // Was a member of this group
        if (null != groupsToJoin)
          if (groupsToJoin.Remove(groupName))
            // We were about to join the group, but now we won't (restoring the original state)
            return true;

        if (null == groupsToLeave)
          groupsToLeave = new List<string>();
        groupsToLeave.Add(groupName);
        NoteModification(AccountProperties.Groups);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Removes the account from all of its groups.
    /// </summary>
    /// <remarks>The change is applied to the repository on the next call to <see cref="Save"/>.</remarks>
    public void LeaveAllGroups()
    {
      if (groups != null && groups.Count > 0)
      {
        if (groupsToLeave == null)
          groupsToLeave = new List<string>();
        foreach (string group in groups)
        {
          // Groups joined since the last save are just cancelled. Only groups that came from the
          // server are queued for leaving.
          if (null == groupsToJoin || !groupsToJoin.Remove(group))
            groupsToLeave.Add(group);
        }

        // clear the original group list - does not affect pending changes
        groups.Clear();
        if (null != groupsToJoin)
          groupsToJoin.Clear();
        NoteModification(AccountProperties.Groups);
      }
    }

    /// <summary>
    /// Reads the server's common information about the repository account.
    /// </summary>
    /// <returns>An object which represents the trustee information of the account.</returns>
    /// <exception cref="InvalidOperationException">The account has not been saved to the repository.</exception>
    /// <exception cref="NoConnectionException">The session this object is associated to is not connected.</exception>
    public TrusteeInfo GetTrusteeInfo()
    {
      if (IsNew)
        throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
      if (!IsConnected)
        throw new NoConnectionException();
      // Same lookup order as GetUri, except that only a positive id is used.
      if (id > 0)
        return Trustee.GetInfo(id, Session);
      if (sid != null)
        return Trustee.GetInfo(sid, Session);
      return Trustee.GetInfo(name, Session);
    }
    #endregion
  }
}

using System;
using System.Globalization;
using System.Text;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public sealed class LdapServerProfileInfo : ObnevioObject
    {
        /// <summary>
        /// Change flags are not serialized, so a deserialized copy reports IsModified false and its
        /// unsaved edits are not sent by a later Save.
        /// </summary>
        [NonSerialized]
        private LdapServerProfileProperties setProps;

        private LdapAuthenticationType authType;

        private LdapSchemaType schemaType;

        private string name;

        private string serverName;

        private string distringuishedNameBase;

        private string username;

        private string password;

        private int port;

        private int id;

        private bool isTls;

        public LdapServerProfileInfo()
        {
        }

        public LdapServerProfileInfo(Session session)
            : base(session)
        {
        }

        /// <summary>
        /// The id is stored without a flag, so the object is not modified and can be refreshed by
        /// id.
        /// </summary>
        public LdapServerProfileInfo(int ldapProfId, Session session)
            : base(session)
        {
            this.id = ldapProfId;
        }

        /// <summary>
        /// The name is stored without a flag, so the object refers to an existing profile by name
        /// instead of being new.
        /// </summary>
        internal LdapServerProfileInfo(string name, Session session)
            : base(session)
        {
            this.name = name;
        }

        /// <summary>
        /// Initializes a new instance of the LdapServerProfileInfo class.
        /// </summary>
        /// <param name="info">The settings for this copy constructor.</param>
        public LdapServerProfileInfo(LdapServerProfileInfo info)
        {
            if (!string.IsNullOrEmpty(info.name))
            {
                this.Name = info.Name;
            }

            // Copying goes through the setters, so each copied value that differs from the default
            // is flagged. Values equal to the default (port 0, TLS off, default enums) stay
            // unflagged. Empty strings are skipped because the setters reject them.
            this.AuthenticationType = info.authType;
            if (!string.IsNullOrEmpty(info.distringuishedNameBase))
            {
                this.DistinguishedNameBase = info.distringuishedNameBase;
            }
            this.IsUsingTls = info.isTls;

            // This range matches the Port setter, so an out-of-range source port is skipped
            // instead of throwing.
            if (info.Port >= 0 && info.Port <= UInt16.MaxValue)
            {
                this.Port = info.port;
            }

            this.SchemaType = info.schemaType;

            if (!string.IsNullOrEmpty(info.serverName))
            {
                this.ServerName = info.serverName;
            }

            if (!string.IsNullOrEmpty(info.username))
            {
                this.LdapUserName = info.username;
            }

            if (!string.IsNullOrEmpty(info.password))
            {
                this.LdapPassword = info.password;
            }
        }

        /// <summary>
        /// Bit flags recording which properties were set locally. These flags decide what
        /// IsModified reports, what ToXml sends, and what Refresh keeps.
        /// </summary>
        [Flags]
        private enum LdapServerProfileProperties
        {
            /// <summary>
            /// Represents none of the properties.
            /// </summary>
            None = 0,

            /// <summary>
            /// Property id.
            /// </summary>
            Id = 0x1,

            /// <summary>
            /// Property name.
            /// </summary>
            Name = 0x2,

            /// <summary>
            /// Property servername.
            /// </summary>
            ServerName = 0x4,

            /// <summary>
            /// Property distinguishednamebase.
            /// </summary>
            DN = 0x8,

            /// <summary>
            /// Property port.
            /// </summary>
            Port = 0x10,

            /// <summary>
            /// Property istls.
            /// </summary>
            IsTls = 0x20,

            /// <summary>
            /// Property schematype.
            /// </summary>
            SchemaType = 0x40,

            /// <summary>
            /// Property authtype.
            /// </summary>
            AuthType = 0x80,

            /// <summary>
            /// Property username.
            /// </summary>
            Username = 0x100,

            /// <summary>
            /// Property password.
            /// </summary>
            Password = 0x200,

            /// <summary>
            /// All props except id.
            /// </summary>
            AllWritable = Name | ServerName | DN | Port | IsTls | SchemaType | AuthType | Username | Password,

            /// <summary>
            /// All props.
            /// </summary>
            All = Id | AllWritable
        }

        /// <summary>
        /// Gets a value indicating whether the profile has changes that must be saved.
        /// </summary>
        /// <value>True if this object contains unsaved data locally; otherwise false.</value>
        public override bool IsModified
        {
            get
            {
                return setProps != LdapServerProfileProperties.None;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the profile is new and contains user changes that have not been saved on the server.
        /// </summary>
        /// <value>True if this object has unsaved data locally; otherwise false.</value>
        public override bool IsNew
        {
            get
            {
                // A profile created from a name alone (id 0, Name not flagged) is not new; it
                // refers to an existing profile, and GetUri finds it by name.
                return this.id == 0 && (string.IsNullOrEmpty(name) || this.IsPropertyModified(LdapServerProfileProperties.Name));
            }
        }

        /// <summary>
        /// Gets or sets the name of the profile.
        /// </summary>
        public string Name
        {
            get
            {
                return this.name;
            }

            set
            {
                // Null or empty names are rejected; assigning the current value does not set a
                // flag.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "value");
                }

                if (value != this.name)
                {
                    this.name = value;
                    this.NoteModification(LdapServerProfileProperties.Name);
                }
            }
        }

        /// <summary>
        /// Gets the id of the profile.
        /// </summary>
        public int Id
        {
            get
            {
                return this.id;
            }
        }

        /// <summary>
        /// Gets or sets the name of the LDAP server to connect to.
        /// </summary>
        public string ServerName
        {
            get
            {
                return this.serverName;
            }

            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "value");
                }

                if (value != this.serverName)
                {
                    this.serverName = value;
                    this.NoteModification(LdapServerProfileProperties.ServerName);
                }
            }
        }

        /// <summary>
        /// Gets or sets the Base Distinguish Name of the profile.
        /// </summary>
        public string DistinguishedNameBase
        {
            get
            {
                return this.distringuishedNameBase;
            }

            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "value");
                }

                if (value != this.distringuishedNameBase)
                {
                    this.distringuishedNameBase = value;
                    this.NoteModification(LdapServerProfileProperties.DN);
                }
            }
        }

        /// <summary>
        /// Gets or sets the network port the LDAP server is listening on.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">value is less than 0 or greater then 65535.</exception>
        public int Port
        {
            get
            {
                return this.port;
            }

            set
            {
                // Accepts the full unsigned 16-bit port range, 0 to 65535 inclusive.
                if (value < 0 || value > 65535)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                if (value != this.port)
                {
                    this.port = value;
                    this.NoteModification(LdapServerProfileProperties.Port);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use TLS when connecting to the LDAP server.
        /// </summary>
        public bool IsUsingTls
        {
            get
            {
                return this.isTls;
            }

            set
            {
                if (value != this.isTls)
                {
                    this.isTls = value;
                    this.NoteModification(LdapServerProfileProperties.IsTls);
                }
            }
        }

        /// <summary>
        /// Gets or sets the type of LDAP schema that the LDAP server uses.
        /// </summary>
        public LdapSchemaType SchemaType
        {
            get
            {
                return this.schemaType;
            }

            set
            {
                if (value != this.schemaType)
                {
                    this.schemaType = value;
                    this.NoteModification(LdapServerProfileProperties.SchemaType);
                }
            }
        }

        /// <summary>
        /// Gets or sets the authentication type.
        /// </summary>
        public LdapAuthenticationType AuthenticationType
        {
            get
            {
                return this.authType;
            }

            set
            {
                if (value != this.authType)
                {
                    this.authType = value;
                    this.NoteModification(LdapServerProfileProperties.AuthType);
                }
            }
        }

        /// <summary>
        /// Gets or sets the LDAP username used for LDAP client bind authentication.
        /// </summary>
        /// <exception cref="ArgumentNullException">Value is null.</exception>
        public string LdapUserName
        {
            get
            {
                return this.username;
            }

            set
            {
                // Null is rejected, but an empty user name is allowed and is recorded as a change.
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                if (value != this.username)
                {
                    this.username = value;
                    this.NoteModification(LdapServerProfileProperties.Username);
                }
            }
        }

        /// <summary>
        /// Sets the LDAP password used for LDAP client bind authentication.
        /// </summary>
        /// <exception cref="ArgumentNullException">Value is null.</exception>
        public string LdapPassword
        {
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                // Setting an empty password when none is stored is not a change, so it neither
                // sets the Password flag nor marks the object pending.
                if (string.IsNullOrEmpty(value) && string.IsNullOrEmpty(this.password))
                {
                    return;
                }
                if (value != this.password)
                {
                    this.password = value;
                    this.NoteModification(LdapServerProfileProperties.Password);
                }
            }
        }

        /// <summary>
        /// Saves any changes to the server, or deletes the profile from the server if it is marked for deletion.
        /// </summary>
        public override void Save()
        {
            if (!this.IsConnected)
            {
                throw new NoConnectionException();
            }

            if (this.WillDelete)
            {
                LdapServerProfile.DeleteFromServer(this.GetUri(), this.Session);

                this.id = 0;
                // Flagging every property after a delete leaves the object new (id 0 with Name
                // flagged) and modified, so a later Save writes it back as a new profile with all
                // of its values.
                this.setProps = LdapServerProfileProperties.All;
            }
            else if (this.IsNew || this.IsModified)
            {
                // IsNew is read before the flags are cleared, so the server is told whether to
                // create or update.
                LdapServerProfile.SaveToServer(this, this.GetUri(), this.IsNew, this.Session);
                this.setProps = LdapServerProfileProperties.None;
            }
            else
            {
                // Nothing to save: pending state is left as it is.
                return;
            }

            this.ClearPending();
        }

        /// <summary>
        /// Refreshes the profile's information from the server, optionally discarding local changes.
        /// </summary>
        /// <param name="keepChanges">True to keep unsaved changes; otherwise false.</param>
        /// <exception cref="InvalidOperationException">Profile id has not been assigned. The profile must be saved first.</exception>
        public override void Refresh(bool keepChanges)
        {
            // This runs before the connection check, so a new profile fails with
            // InvalidOperationException even when offline.
            if (this.IsNew)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            }

            if (!this.IsConnected)
            {
                throw new NoConnectionException();
            }

            // The fetch fills a fresh object, so local values are not touched until the flags are
            // checked below.
            LdapServerProfileInfo newer = new LdapServerProfileInfo(this.Id, this.Session);
            LdapServerProfile.GetFromServer(newer, this.GetUri(), this.Session);

            // Clearing the flags first lets every refreshed field below be overwritten by the
            // server copy. With keepChanges, flagged fields keep their local values.
            if (!keepChanges)
            {
                this.WillDelete = false;
                this.setProps = LdapServerProfileProperties.None;
            }
            if (!this.IsPropertyModified(LdapServerProfileProperties.Port))
            {
                this.port = newer.port;
            }
            if (!this.IsPropertyModified(LdapServerProfileProperties.Name))
            {
                this.name = newer.name;
            }
            if (!this.IsPropertyModified(LdapServerProfileProperties.DN))
            {
                this.distringuishedNameBase = newer.distringuishedNameBase;
            }
            if (!this.IsPropertyModified(LdapServerProfileProperties.ServerName))
            {
                this.serverName = newer.serverName;
            }
            if (!this.IsPropertyModified(LdapServerProfileProperties.IsTls))
            {
                this.isTls = newer.isTls;
            }
            if (!this.IsPropertyModified(LdapServerProfileProperties.SchemaType))
            {
                this.schemaType = newer.schemaType;
            }
            if (!this.IsPropertyModified(LdapServerProfileProperties.AuthType))
            {
                this.authType = newer.authType;
            }
            if (!this.IsPropertyModified(LdapServerProfileProperties.Username))
            {
                this.username = newer.username;
            }
            // The password is never copied from the fetched copy, so the local value stays even
            // when its flag has been cleared.
            this.id = newer.id;

            // Pending state is cleared only when nothing is left to save or delete, for example
            // after a refresh with keepChanges false.
            if (!this.WillDelete && (int)this.setProps == 0)
            {
                this.ClearPending();
            }
        }

        public LfDirectorySearcher GetSearcher()
        {
            // Refuses a profile that IsNew reports as new, since the searcher is bound to this
            // profile's Id.
            if (this.IsNew)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            }

            return new LfDirectorySearcher(this.Session) { LdapServerProfileId = this.Id };
        }

        /// <summary>
        /// Marks the LDAP profile for deletion; the profile is removed from the server on the next save.
        /// </summary>
        /// <exception cref="InvalidOperationException">Profile id has not been assigned. The profile must be saved first.</exception>
        public void Delete()
        {
            // Only marks the profile; the server deletion happens in Save, and Refresh with
            // keepChanges false cancels the mark.
            if (this.IsNew)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            }
            this.WillDelete = true;
        }

        internal void ToXml(XmlWriter writer, bool allprops)
        {
            writer.WriteStartElement("LF", "ldapserverprofile", "http://obnevio.com/namespaces/cr/");
            writer.WriteAttributeString("xmlns", "D", null, "DAV:");

            // The name is always written because it identifies the profile; other elements go out
            // only when allprops is set or their flag is set.
            writer.WriteElementString("LF", "name", "http://obnevio.com/namespaces/cr/", this.name);

            if (allprops || this.IsPropertyModified(LdapServerProfileProperties.ServerName))
            {
                writer.WriteElementString("LF", "servername", "http://obnevio.com/namespaces/cr/", this.serverName);
            }
            if (allprops || this.IsPropertyModified(LdapServerProfileProperties.DN))
            {
                writer.WriteElementString("LF", "dnbase", "http://obnevio.com/namespaces/cr/", this.distringuishedNameBase);
            }
            if (allprops || this.IsPropertyModified(LdapServerProfileProperties.Port))
            {
                writer.WriteElementString("LF", "port", "http://obnevio.com/namespaces/cr/", this.port.ToString(CultureInfo.InvariantCulture));
            }
            if (allprops || this.IsPropertyModified(LdapServerProfileProperties.SchemaType))
            {
                writer.WriteElementString("LF", "ldapschematype", "http://obnevio.com/namespaces/cr/", ((int)this.schemaType).ToString(CultureInfo.InvariantCulture));
            }
            if (allprops || this.IsPropertyModified(LdapServerProfileProperties.AuthType))
            {
                writer.WriteElementString("LF", "ldapauthtype", "http://obnevio.com/namespaces/cr/", ((int)this.authType).ToString(CultureInfo.InvariantCulture));
            }
            if (allprops || this.IsPropertyModified(LdapServerProfileProperties.IsTls))
            {
                writer.WriteElementString("LF", "isssl", "http://obnevio.com/namespaces/cr/", this.isTls ? "T" : "F");
            }
            if (allprops || this.IsPropertyModified(LdapServerProfileProperties.Username))
            {
                writer.WriteElementString("LF", "username", "http://obnevio.com/namespaces/cr/", this.username);
            }
            if (allprops || this.IsPropertyModified(LdapServerProfileProperties.Password))
            {
                // The password is sent as Base64 of its UTF-16LE bytes; for example "ab" becomes
                // bytes 61 00 62 00, which encode as "YQBiAA==". A null password is sent as an
                // empty string.
                writer.WriteElementString("LF", "authdata", "http://obnevio.com/namespaces/cr/", Convert.ToBase64String(Encoding.Unicode.GetBytes(this.password ?? ""), Base64FormattingOptions.None));
            }

            writer.WriteEndElement();
        }

        internal void FromXml(XmlReader reader)
        {
            // Fields are assigned directly, so values read from XML never set change flags.
            // Unknown elements and authdata are skipped, and reading stops at the closing
            // ldapserverprofile element or at the end of input.
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "ldapserverprofile" && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                {
                    break;
                }

                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                {
                    if (reader.LocalName == "id")
                    {
                        // XmlConvert.ToInt32 throws FormatException on text that is not an
                        // integer. The enum casts below accept any integer without a range check.
                        this.id = XmlConvert.ToInt32(reader.ReadString());
                    }
                    else if (reader.LocalName == "port")
                    {
                        this.port = XmlConvert.ToInt32(reader.ReadString());
                    }
                    else if (reader.LocalName == "name")
                    {
                        this.name = reader.ReadString();
                    }
                    else if (reader.LocalName == "dnbase")
                    {
                        this.distringuishedNameBase = reader.ReadString();
                    }
                    else if (reader.LocalName == "servername")
                    {
                        this.serverName = reader.ReadString();
                    }
                    else if (reader.LocalName == "isssl")
                    {
                        // The exact text "0" or "F" reads as false; any other text, including an
                        // empty element, sets TLS on.
                        string tlsText = reader.ReadString();
                        this.isTls = tlsText != "0" && tlsText != "F";
                    }
                    else if (reader.LocalName == "ldapschematype")
                    {
                        this.schemaType = (LdapSchemaType)XmlConvert.ToInt32(reader.ReadString());
                    }
                    else if (reader.LocalName == "ldapauthtype")
                    {
                        this.authType = (LdapAuthenticationType)XmlConvert.ToInt32(reader.ReadString());
                    }
                    else if (reader.LocalName == "username")
                    {
                        this.username = reader.ReadString();
                    }
                }
                reader.Read();
            }
        }

        internal HttpUrl GetUri()
        {
            // A positive id takes priority over the name. With neither id nor name set, there is
            // no address for the profile.
            if (this.id > 0)
            {
                return LdapServerProfile.GetUri(this.id);
            }
            else if (!string.IsNullOrEmpty(this.name))
            {
                return LdapServerProfile.GetUri(this.name);
            }
            else
            {
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            }
        }

        /// <summary>
        /// Sets the property's bit and marks the object pending; clearing both is left to Save and
        /// Refresh.
        /// </summary>
        private void NoteModification(LdapServerProfileProperties property)
        {
            this.setProps |= property;
            this.SetPending();
        }

        private bool IsPropertyModified(LdapServerProfileProperties property)
        {
            return (this.setProps & property) != 0;
        }
    }
}

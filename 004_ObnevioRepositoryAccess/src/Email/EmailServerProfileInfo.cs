using System;
using System.Xml;
using System.Globalization;

namespace Obnevio.RepositoryAccess.Email
{
    /// <summary>
    /// Represents the information of an email server profile.
    /// </summary>
    /// <seealso cref="EmailServerProfile"/>
    public class EmailServerProfileInfo
    {
        /// <summary>
        /// Fields are only written through the setters, which record each change in setProps; Save
        /// and ToXml depend on that record.
        /// </summary>
        private string name;
        private string serverName;
        private bool isssl;
        private bool willDelete;
        [NonSerialized]
        private EmailServerProfileProperties setProps;
        [NonSerialized]
        internal Session mySession;
        private Server myServer;

        private string userName = "";
        private string password = "";

        /// <summary>
        /// Defaults for a new profile: port 25 and id -1, and -1 is what makes IsNew true.
        /// </summary>
        private int port = 25;
        private int id = -1;

        [Flags]
        private enum EmailServerProfileProperties
        {
            Name = 0x1,
            ServerName = 0x2,
            Port = 0x4,
            IsSsl = 0x8,
            UserName = 0x10,
            Password = 0x20,

            /// <summary>
            /// AllWritable and All hold the same bits at present.
            /// </summary>
            AllWritable = Name |
                ServerName |
                Port |
                IsSsl |
                UserName |
                Password,

            All = Name |
                ServerName |
                Port |
                IsSsl |
                UserName |
                Password,
        };

        /// <summary>
        /// Copies the settings only; password, id, session, server and setProps are not copied, so
        /// the copy has id -1 and counts as new.
        /// </summary>
        internal EmailServerProfileInfo(EmailServerProfileInfo info)
        {
            this.name = info.name;
            this.serverName = info.serverName;
            this.userName = info.userName;
            this.isssl = info.isssl;
            this.port = info.port;
        }

        /// <summary>
        /// Initializes a new instance of the Obnevio.RepositoryAccess.Email.EmailServerProfileInfo class with the specified repository server context.
        /// </summary>
        /// <param name="server">The repository server context.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="server"/> is null.
        /// </exception>
        public EmailServerProfileInfo(Server server)
        {
            if (server == null)
                throw new ArgumentNullException("server");

            this.myServer = server;
            // Id 0 marks the server-wide profile; it is not new, and it is addressed through the
            // server, not a session.
            this.id = 0; // to indicate that this email server profile is a Server-wide Email Server Profile
        }

        /// <summary>
        /// Initializes a new instance of the Obnevio.RepositoryAccess.Email.EmailServerProfileInfo class with the specified session context.
        /// </summary>
        /// <param name="session">The session context.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="session"/> is null.
        /// </exception>
        public EmailServerProfileInfo(Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            this.mySession = session;
        }

        /// <summary>
        /// Initializes a new instance of the Obnevio.RepositoryAccess.Email.EmailServerProfileInfo class with the specified
        /// email server profile Id and session context.
        /// </summary>
        /// <param name="emailServerProfileId">The email server profile id.</param>
        /// <param name="session">The session context.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <paramref name="emailServerProfileId"/> is less than 1.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="session"/> is null.
        /// </exception>
        public EmailServerProfileInfo(int emailServerProfileId, Session session) :
            this(session)
        {
            // Session is checked first by this(session), so a null session throws before the id is
            // checked.
            if (emailServerProfileId < 1)
                throw new ArgumentOutOfRangeException("emailServerProfileId");

            this.id = emailServerProfileId;
        }

        /// <summary>
        /// Gets a value indicating whether this email server profile is a new email server profile i.e. the email server profile
        /// was not obtained from a repository
        /// or was instantiated within the session.
        /// </summary>
        /// <value>
        /// <b>true</b> if this email server profile is a new email server profile; otherwise, <b>false</b>.
        /// </value>
        public bool IsNew
        {
            // -1 means new; 0 is the server-wide profile and is not new.
            get { return this.Id < 0; }
        }

        /// <summary>
        /// Gets a value indicating whether the email server profile has had its attributes modified.
        /// </summary>
        /// <value>
        /// <b>true</b> if the email server profile has had its attributes modified; otherwise, <b>false</b>.
        /// </value>
        public bool IsModified
        {
            get { return this.setProps != 0; }
        }

        /// <summary>
        /// Removes the email server profile from the repository the next time the Obnevio.RepositoryAccess.Email.EmailServerProfileInfo.Save() method is called.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// The email server profile is new i.e. not retrieved from the server.
        /// </exception>
        public void Delete()
        {
            if (this.IsNew)
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);

            this.willDelete = true;
        }

        /// <summary>
        /// Updates the properties of the email server profile with the data from the repository.
        /// </summary>
        /// <param name="keepChanges">
        /// If <b>true</b>, changes are not overwritten with values from the server;
        /// otherwise the changes will be overwritten.
        /// </param>
        /// <exception cref="InvalidOperationException">
        /// The email server profile is new i.e. not retrieved from the server.
        /// </exception>
        /// <exception cref="NoConnectionException">
        /// The email server profile is not associated with a connection.
        /// </exception>
        public void Refresh(bool keepChanges)
        {
            // A new profile has no server copy to read, so this throws before any request.
            if (IsNew)
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            if (myServer == null && mySession == null)
                throw new NoConnectionException();

            EmailServerProfileInfo info = null;

            // The server-wide profile is read through myServer, a named profile through mySession.
            if (IsServerProfile)
            {
                info = new EmailServerProfileInfo(myServer);
                EmailServerProfile.GetFromServer(info, GetUri(), myServer);
            }
            else
            {
                info = new EmailServerProfileInfo(mySession);
                EmailServerProfile.GetFromServer(info, GetUri(), mySession);
            }

            // With keepChanges false, the pending delete and change flags are cleared first, so
            // every field below is taken from the server.
            if (!keepChanges)
            {
                this.willDelete = false;
                this.setProps = 0;
            }
            // Password is never read back, so it stays as set locally.
            if (!this.IsPropertyModified(EmailServerProfileProperties.IsSsl))
                this.isssl = info.isssl;
            if (!this.IsPropertyModified(EmailServerProfileProperties.Name))
                this.name = info.name;
            if (!this.IsPropertyModified(EmailServerProfileProperties.UserName))
                this.userName = info.userName;
            if (!this.IsPropertyModified(EmailServerProfileProperties.Port))
                this.port = info.port;
            if (!this.IsPropertyModified(EmailServerProfileProperties.ServerName))
                this.serverName = info.serverName;

            // id is always taken from the server, even when changes are kept.
            this.id = info.id;
        }

        /// <summary>
        /// Saves the email server profile's writable properties to the repository.
        /// </summary>
        /// <exception cref="NoConnectionException">
        /// The email server profile does not have a connection context.
        /// </exception>
        public void Save()
        {
            if (myServer == null && mySession == null)
                throw new NoConnectionException();

            // A pending delete wins over pending changes; the server-wide profile is never
            // deleted, and its flag stays set.
            if (this.willDelete)
            {
                if (!IsServerProfile)
                {
                    EmailServerProfile.DeleteFromServer(GetUri(), this.mySession);
                    // After a delete the profile counts as new, so a later Save would create it
                    // again by name.
                    this.id = -1;
                    this.willDelete = false;
                }
            }
            else if (this.IsNew || this.IsModified)
            {
                if (IsServerProfile)
                    EmailServerProfile.SaveToServer(this, GetUri(), this.IsNew, this.myServer);
                else
                    EmailServerProfile.SaveToServer(this, GetUri(), this.IsNew, this.mySession);
                // Change flags are cleared only after SaveToServer returns; if it throws they are
                // kept for a retry.
                this.setProps = 0;
            }
        }

        /// <summary>
        /// Gets the id of the email server profile.
        /// </summary>
        public int Id { get { return id; } }

        /// <summary>
        /// Gets a value indicating whether this email server profile is the Server-wide Email Server Profile.
        /// </summary>
        /// <value>
        /// <b>true</b> if this email server profile is the Server-wide Email Server Profile; otherwise, <b>false</b>.
        /// </value>
        public bool IsServerProfile { get { return Id == 0; } }

        /// <summary>
        /// Gets or sets the name of the server to which to connect to for the email service.
        /// </summary>
        public string ServerName
        {
            get { return this.serverName; }
            set
            {
                if (value != this.serverName)
                {
                    this.serverName = value;
                    NoteModification(EmailServerProfileProperties.ServerName);
                }
            }
        }

        /// <summary>
        /// Gets or sets the email server profile name. Specifies the descriptive name used to identify the email server profile.
        /// This is only used for named email server profiles.
        /// </summary>
        public string Name
        {
            get
            {
                // The server-wide profile always reports a fixed name and ignores the stored one.
                if (IsServerProfile)
                    return "Server-wide Email Server Profile";
                else
                    return this.name;
            }
            set
            {
                // Setting a name on the server-wide profile is ignored and not flagged as a
                // change.
                if (this.IsServerProfile)
                    return;

                if (value != this.name)
                {
                    this.name = value;
                    NoteModification(EmailServerProfileProperties.Name);
                }
            }
        }

        /// <summary>
        /// Gets or sets the TCP port on which the email server is listening for connections.
        /// </summary>
        public int Port
        {
            get { return this.port; }
            set
            {
                if (value != this.port)
                {
                    this.port = value;
                    NoteModification(EmailServerProfileProperties.Port);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether communication with the SMTP server is encrypted with TLS.
        /// </summary>
        public bool IsUsingTls
        {
            get { return this.isssl; }
            set
            {
                if (value != this.isssl)
                {
                    this.isssl = value;
                    NoteModification(EmailServerProfileProperties.IsSsl);
                }
            }
        }

        /// <summary>
        /// Gets or sets the identity used to authenticate with the SMTP server.
        /// </summary>
        public string UserName
        {
            get { return this.userName; }
            set
            {
                if (value != this.userName)
                {
                    this.userName = value;
                    NoteModification(EmailServerProfileProperties.UserName);
                }
            }
        }

        /// <summary>
        /// Sets the password used to authenticate with the SMTP server.
        /// </summary>
        public string Password
        {
            // Write-only, and it is flagged as changed even when the value is the same, so each
            // set sends the password again.
            set
            {
                if (value != this.password)
                    this.password = value;

                NoteModification(EmailServerProfileProperties.Password);
            }
        }

        /// <summary>
        /// Test the connection to email server by connecting to the email server.
        /// </summary>
        /// <exception cref="SmtpException">
        /// The recipient supplied by by client is rejected by the server.
        /// The message could not be delivered. The connection is terminated
        /// and no attempt will be made to deliver the message to any remaining hosts.
        /// </exception>
        public void TestServerConnection()
        {
            // An empty recipient is passed here, unlike the null that SendTestMessage refuses.
            this.SendTestMessage("");
        }

        /// <summary>
        /// Test the email server to determine if emails can be sent.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// The email server profile is new i.e. not retrieved from the server.
        /// </exception>
        /// <exception cref="SmtpException">
        /// The recipient supplied by the client is rejected by the server and did not receive the message.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="recipient"/> is null.
        /// </exception>
        public void SendTestMessage(string recipient)
        {
            if (this.IsNew)
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            if (recipient == null)
                throw new ArgumentNullException("recipient");

            // Only the server-wide path passes this profile itself to SendTestMessage.
            if (IsServerProfile)
                EmailServerProfile.SendTestMessage(this, GetUri(), recipient, myServer);
            else
                EmailServerProfile.SendTestMessage(GetUri(), recipient, mySession);
        }

        private HttpUrl GetUri()
        {
            // A saved profile is addressed by id, a new one by name; a new profile with no name
            // cannot be addressed.
            if (!IsNew)
                return EmailServerProfile.GetUri(Id);
            else if (!String.IsNullOrEmpty(this.name))
                return EmailServerProfile.GetUri(this.name);
            else
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
        }

        internal void ToXml(XmlWriter writer, object[] args)
        {
            // args[0] has to be a bool; true writes every field for a create, false writes only
            // changed ones.
            bool writeAll = (bool)args[0];

            writer.WriteStartElement("LF", "emailserverprofile", "http://obnevio.com/namespaces/cr/");
            // Declares the DAV: namespace under the prefix D on the root element.
            writer.WriteAttributeString("xmlns", "D", null, "DAV:");

            if (writeAll || this.IsPropertyModified(EmailServerProfileProperties.IsSsl))
                writer.WriteElementString("LF", "isssl", "http://obnevio.com/namespaces/cr/", this.isssl ? "T" : "F");
            if (writeAll || this.IsPropertyModified(EmailServerProfileProperties.Name))
                writer.WriteElementString("LF", "name", "http://obnevio.com/namespaces/cr/", this.name);
            if (writeAll || this.IsPropertyModified(EmailServerProfileProperties.Port))
                writer.WriteElementString("LF", "port", "http://obnevio.com/namespaces/cr/", this.port.ToString(CultureInfo.InvariantCulture));
            if (writeAll || this.IsPropertyModified(EmailServerProfileProperties.Password))
                writer.WriteElementString("LF", "passwd", "http://obnevio.com/namespaces/cr/", this.password);
            if (writeAll || this.IsPropertyModified(EmailServerProfileProperties.ServerName))
                writer.WriteElementString("LF", "servername", "http://obnevio.com/namespaces/cr/", this.serverName);
            if (writeAll || this.IsPropertyModified(EmailServerProfileProperties.UserName))
                writer.WriteElementString("LF", "username", "http://obnevio.com/namespaces/cr/", this.userName);

            writer.WriteEndElement();
        }

        internal bool FromXml(XmlReader reader)
        {
            // Takes the reader as is if it already sits on the element; otherwise it skips forward
            // to the next one.
            if (!(reader.LocalName == "emailserverprofile" && reader.NodeType == XmlNodeType.Element) &&
                !reader.ReadToFollowing("emailserverprofile", "http://obnevio.com/namespaces/cr/"))
            {
                return false;
            }

            // An empty element has no fields to read, so it returns false and leaves every field
            // unchanged.
            if (reader.IsEmptyElement)
                return false;

            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.EndElement &&
                    reader.LocalName == "emailserverprofile" &&
                    reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                {
                    break;
                }

                // Elements in other namespaces and unknown names are skipped, not treated as
                // errors.
                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                {
                    switch (reader.LocalName)
                    {
                        case "id":
                            this.id = XmlConvert.ToInt32(reader.ReadString());
                            break;

                        case "isssl":
                            // Only isssl keeps a local change during a read; the other fields are
                            // always overwritten.
                            // The text "1" or "T" reads as true.
                            if (!this.IsPropertyModified(EmailServerProfileProperties.IsSsl))
                            {
                                string sslText = reader.ReadString();
                                this.isssl = sslText == "1" || sslText == "T";
                            }
                            break;

                        case "name":
                            this.name = reader.ReadString();
                            break;

                        case "port":
                            // XmlConvert throws FormatException on a port or id that is not an
                            // integer.
                            this.port = XmlConvert.ToInt32(reader.ReadString());
                            break;

                        case "servername":
                            this.serverName = reader.ReadString();
                            break;

                        case "username":
                            this.userName = reader.ReadString();
                            break;
                    }
                }

                // One Read per pass moves past the node just handled, so the loop ends at the
                // closing tag or at EOF.
                reader.Read();
            }

            return true;
        }

        internal void SendTestMessageXml(XmlWriter writer, object[] args)
        {
            writer.WriteStartElement("LF", "address", "http://obnevio.com/namespaces/cr/");
            // args[0] has to be the recipient string; an empty string writes an empty address
            // element.
            writer.WriteString((string)args[0]);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Note that this property has been modified.
        /// </summary>
        /// <param name="property">
        /// One of the Obnevio.RepositoryAccess.Email.EmailServerProfileInfo.EmailServerProfileProperties.
        /// </param>
        private void NoteModification(EmailServerProfileProperties property)
        {
            this.setProps |= property;
        }

        /// <summary>
        /// Determines if property is modified.
        /// </summary>
        /// <param name="property">
        /// One of the Obnevio.RepositoryAccess.Email.EmailServerProfileInfo.EmailServerProfileProperties.
        /// </param>
        /// <returns>
        /// <b>true</b> to indicate that this option has been modified; otherwise <b>false</b>.
        /// </returns>
        private bool IsPropertyModified(EmailServerProfileProperties property)
        {
            // True if any bit of property is set, so a mask of several flags tests for any of
            // them.
            return (this.setProps & property) != 0;
        }
    }
}

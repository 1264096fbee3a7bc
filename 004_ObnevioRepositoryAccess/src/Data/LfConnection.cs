using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Permissions;

using Obnevio.RepositoryAccess;

namespace Obnevio.RepositoryAccess.Data
{
    /// <summary>
    /// A class to represent a connection to a Obnevio repository.
    /// </summary>

#pragma warning disable CA1010 // Generic interface should also be implemented
#pragma warning disable CA1001 // Disposable fields
    public sealed class LfConnection : DbConnection, IDisposable, ICloneable
#pragma warning restore CA1001 // Disposable fields
#pragma warning restore CA1010 // Generic interface should also be implemented
    {
        /// <summary>
        /// Holds either a session supplied by the caller or one that Open creates and logs in from
        /// the connection string.
        /// </summary>
        private Session session = null;
        /// <summary>
        /// Open sets this to true after logging in. The Session setter and Dispose use it to decide
        /// whether this object must log the session out.
        /// </summary>
        private bool isSessionOwner = false;
        private string conString = null;
        /// <summary>
        /// Only Open and Dispose change this; Close goes through Dispose.
        /// </summary>
        private ConnectionState state = ConnectionState.Closed;
        private LfConnectionStringBuilder csb = null;

        /// <summary>
        /// Gets a string containing the name of the current client application,
        /// as known in the Security Console repository object.
        /// </summary>
        public string ApplicationName
        {
            get
            {
                // An authenticated session takes priority over the connection string. With
                // neither, the result is an empty string.
                if (this.session != null && this.session.IsAuthenticated)
                    return this.session.ApplicationName;
                else if (this.csb != null)
                    return this.csb.ApplicationName;
                else
                    return String.Empty;
            }
        }

        /// <summary>
        /// Gets the connection string used to make this connection.
        /// Only valid if the session was opened from a connection string.
        /// </summary>
        public override string ConnectionString
        {
            get { return this.conString; }

            // Assigning a connection string detaches any current session without logging it out,
            // so the next Open logs in again from the new string.
            set
            {
                if (this.state != ConnectionState.Closed)
                    throw new InvalidOperationException();

                if (value == null)
                    throw new ArgumentNullException("value");

                // The builder is parsed before any field is assigned, so if parsing throws, the
                // previous connection string and session stay in place.
                this.csb = new LfConnectionStringBuilder(value);
                this.conString = value;
                this.session = null;
            }
        }
        /// <summary>
        /// Gets the amount of time to wait for a connection before timing out, in seconds.
        /// A value of zero indicates wait forever. Only valid if the session was opened
        /// from a connection string.
        /// </summary>
        public override int ConnectionTimeout
        {
            get
            {
                // Returns -1 only when there is neither an authenticated session nor a connection
                // string. Zero from the builder means wait forever.
                if (this.session != null && this.session.IsAuthenticated)
                    return (int)this.session.Connection.Timeout.TotalSeconds;
                else if (this.csb != null)
                    return this.csb.ConnectTimeout;
                else
                    return -1;
            }
        }

        /// <summary>
        /// Gets a string identifying the repository that the object is currently logged on to.
        /// </summary>
        public override string Database
        {
            get
            {
                if (this.session != null && this.session.IsAuthenticated)
                    return this.session.Repository.Name;
                else if (this.csb != null)
                    return this.csb.Database;
                else
                    return String.Empty;
            }
        }

        /// <summary>
        /// Gets the server name of the repository that the current repository connection is logged on to.
        /// </summary>
        public override string DataSource
        {
            get
            {
                if (this.session != null && this.session.IsAuthenticated)
                    return this.session.Repository.ServerName;
                else if (this.csb != null)
                    return this.csb.DataSource;
                else
                    return String.Empty;
            }
        }
        /// <summary>
        /// Gets a value indicating whether the current session was created
        /// using Windows integrated authentication.
        /// </summary>
        public bool IntegratedSecurity
        {
            get
            {
                return (this.session != null && this.session.IsAuthenticated)
                    ? this.session.IntegratedSecurity
                    : (this.csb != null && this.csb.IntegratedSecurity);
            }
        }

        /// <summary>
        /// Gets a value representing the current state of the connection.
        /// </summary>
        public override ConnectionState State { get { return this.state; } }

        /// <summary>
        /// Gets a string containing the version of the connected Obnevio repository server.
        /// </summary>
        public override string ServerVersion
        {
            [System.Security.SecuritySafeCritical]
            get
            {
                // An empty string means there is no authenticated session to ask.
                return (this.session == null || !this.session.IsAuthenticated)
                    ? String.Empty
                    : this.session.ServerVersion;
            }
        }

        /// <summary>
        /// Gets or sets the session to use for this connection.
        /// </summary>
        public Session Session
        {
            get { return this.session; }
            // Allowed only while Closed. Assigning the same session again does nothing.
            set
            {
                if (this.state != ConnectionState.Closed)
                    throw new InvalidOperationException();

                if (value != this.session)
                {
                    // The outgoing session is logged out only when this object opened it; a
                    // caller-supplied session is left alone.
                    if (this.IsSessionOwner)
                        this.session.LogOut();

                    this.session = value;
                    // Clearing the builder makes Open use this session as given instead of logging
                    // in from a string.
                    this.conString = null;
                    this.csb = null;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not the current Session was opened by
        /// this LfConnection object (true) or passed in externally using the Session property (false).
        /// </summary>
        public bool IsSessionOwner
        {
            get { return this.isSessionOwner; }
            set { this.isSessionOwner = value; }
        }

        /// <summary>
        /// Initializes a new instance of the LfConnection class.
        /// </summary>
        public LfConnection()
        {
        }

        /// <summary>
        /// Initializes a new instance of the LfConnection class with a Obnevio repository session.
        /// The session is assumed to be externally managed.
        /// </summary>
        /// <param name="session">The session passed in to be used for any external method calls.</param>
        public LfConnection(Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            // isSessionOwner stays false, so the caller remains responsible for logging this
            // session out.
            this.session = session;
        }

        /// <summary>
        /// Initializes a new instance of the LfConnection class with a Obnevio repository connection string.
        /// The session that will result will be one opened by this LfConnection object.
        /// </summary>
        /// <param name="connectionString">The connection string to be used for session initialization.</param>
        public LfConnection(string connectionString)
        {
            if (connectionString == null)
                throw new ArgumentNullException("connectionString");

            this.csb = new LfConnectionStringBuilder(connectionString);
            this.conString = connectionString;
        }

        /// <summary>
        /// Starts a database transaction (not supported).
        /// </summary>
        /// <param name="isolationLevel">Specifies the IsolationLevel for this transaction.</param>
        /// <returns>An object representing the transaction.</returns>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Changes the current repository for an open session or creates a new connection to 
        /// the specified database repository (not supported).
        /// </summary>
        /// <param name="databaseName">The name of the database repository to use instead of the current database repository.</param>
        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Closes the connection to the Obnevio repository.
        /// </summary>
        public override void Close()
        {
            // Close is valid only from Open or Broken; closing a connection that is already closed
            // throws rather than doing nothing.
            if (this.state != ConnectionState.Broken && this.state != ConnectionState.Open)
                throw new InvalidOperationException();

            this.Dispose(true);
        }

        /// <summary>
        /// Creates and returns a LfCommand object associated with the current connection.
        /// </summary>
        /// <returns>A LfCommand object.</returns>
        public LfCommand CreateCommand()
        {
            return new LfCommand(String.Empty, this);
        }

        /// <summary>
        /// Creates a DbCommand object, cast as a LfCommand, associated with the current connection.
        /// </summary>
        /// <returns>A DbCommand object, cast as a LfCommand.</returns>
        protected override DbCommand CreateDbCommand()
        {
            return this.CreateCommand();
        }

        /// <summary>
        /// Opens a database connection.
        /// </summary>
        public override void Open()
        {
            if (this.state != ConnectionState.Closed)
                throw new InvalidOperationException();

            // With a connection string, Open always creates and logs in a fresh session, replacing
            // any session reference held.
            if (this.csb != null)
            {
                this.session = new Session();

                object o;
                // Application Name is optional; a missing key or a non-string value leaves the
                // session's default.
                if (this.csb.TryGetValue("Application Name", out o))
                {
                    string s = o as string;
                    if (s != null)
                        this.session.ApplicationName = s;
                }

                // The host name and ports for the registration are taken from a Server built from
                // the same DataSource, which splits off a port given with the host.
                Server server = new Server(this.csb.DataSource);
                RepositoryRegistration regInfo = new RepositoryRegistration(server.Name, this.csb.Database, server.Port, server.SecurePort);

                // Integrated security logs in without the user ID and password from the string.
                if (this.csb.IntegratedSecurity)
                    this.session.LogIn(regInfo);
                else
                    this.session.LogIn(this.csb.UserID, this.csb.Password, regInfo);

                this.isSessionOwner = true;
            }
            else if (this.session == null)
                throw new InvalidOperationException();
            else if (!this.session.IsAuthenticated)
                throw new NoConnectionException();

            // StateChange is raised before the field is updated, so handlers still see the old
            // State.
            StateChangeEventArgs e = new StateChangeEventArgs(this.state, ConnectionState.Open);
            OnStateChange(e);

            this.state = ConnectionState.Open;
        }

        /// <summary>
        /// Each row is {name, description}; descriptions are empty. Array order sets the Ordinal
        /// column, so inserting a name renumbers every later row.
        /// </summary>
        static readonly string[][] tables = new string[][] {
            new string[] { "LF.entry", "" },
            new string[] { "LF.page", "" },
            new string[] { "LF.recycle_bin", "" },
            new string[] { "LF.volume", "" },
            new string[] { "LF.pset", "" },
            new string[] { "LF.prop_def", "" },
            new string[] { "LF.prop_value", "" },
            new string[] { "LF.link_def", "" },
            new string[] { "LF.entry_link", "" },
            new string[] { "LF.tag_def", "" },
            new string[] { "LF.entry_tag", "" },
            new string[] { "LF.annotation", "" },
            new string[] { "LF.trustee", "" },
            new string[] { "LF.trustee_attr", "" },
            new string[] { "LF.trustee_grp_list", "" },
            new string[] { "LF.win_trustee_grp_list", "" },
            new string[] { "LF.elect_type", "" },
            new string[] { "LF.Ldap_Allow", "" },
            new string[] { "LF.Ldap_Deny", "" },
            new string[] { "LF.Ldap_Server_Profiles", "" },
            new string[] { "LF.Cutoff", "" },
            new string[] { "LF.Cutoff_Events", "" },
            new string[] { "LF.Disp_Sched", "" },
            new string[] { "LF.Entry_Transfers", "" },
            new string[] { "LF.Event_Def", "" },
            new string[] { "LF.Freeze", "" },
            new string[] { "LF.Frozen", "" },
            new string[] { "LF.Location", "" },
            new string[] { "LF.Period", "" },
            new string[] { "LF.Period_Code", "" },
            new string[] { "LF.Record_Folder", "" },
            new string[] { "LF.Record_Folder_Events", "" },
            new string[] { "LF.Series", "" },
            new string[] { "LF.Transfer", "" }
        };

        /// <summary>
        /// Returns the schema table for the LfConnection.
        /// </summary>
        /// <returns>A DataTable that contains schema information.</returns>
        public override DataTable GetSchema(string collectionName, string[] restrictionValues)
        {
            // The collection name and restrictions are ignored; the same table list is always
            // returned.
            return this.GetSchema();
        }

        /// <summary>
        /// Returns the schema table for the LfConnection.
        /// </summary>
        /// <returns>A DataTable that contains schema information.</returns>
        public override DataTable GetSchema()
        {
            // Prepare the DataTable.
            DataTable dataTable = new DataTable();
            // Invariant culture keeps sorting and filtering of the table independent of the
            // machine's locale.
            dataTable.Locale = CultureInfo.InvariantCulture;

            // Define the columns.
            DataColumn ordinalColumn = new DataColumn("Ordinal", typeof(Int32));
            DataColumn schemaColumn = new DataColumn("Schema", typeof(String));
            DataColumn nameColumn = new DataColumn("Name", typeof(String));
            DataColumn descriptionColumn = new DataColumn("Description", typeof(String));
            dataTable.Columns.AddRange(new DataColumn[] { ordinalColumn, schemaColumn, nameColumn, descriptionColumn });

            // Ordinals start at 1: LF.entry gets 1 and LF.Transfer, the 34th entry, gets 34.
            int i = 1;
            foreach (string[] rowInfo in tables)
            {
                // Add row.
                DataRow dataRow = dataTable.NewRow();
                dataRow[0] = i++;
                // The Schema column is always "lf", even though each name already carries the
                // "LF." prefix.
                dataRow[1] = "lf";
                dataRow[2] = rowInfo[0];
                dataRow[3] = rowInfo[1];
                dataTable.Rows.Add(dataRow);
            }

            // Return the results.
            return dataTable;
        }

        /// <summary>
        /// Creates a new connection sharing this connection's session, without owning it; without
        /// a session, the new connection takes this one's connection string, if any.
        /// </summary>
        /// <returns>A new LfConnection object.</returns>
        public object Clone()
        {
            if (this.session == null)
                return this.conString == null ? new LfConnection() : new LfConnection(this.conString);
            // The clone has no connection string and does not own the session, so disposing it
            // never logs the shared session out.
            return new LfConnection(this.session) { isSessionOwner = false };
        }

        /// <summary>
        /// Disposes resources associated with this object.
        /// </summary>
        /// <param name="disposing">true for objects being disposed; false for objects being finalized.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposing a connection that is already closed does nothing, so repeated Dispose or
            // Close-then-Dispose is harmless.
            if (this.state != ConnectionState.Closed)
            {
                StateChangeEventArgs e = new StateChangeEventArgs(this.state, ConnectionState.Closed);
                OnStateChange(e);

                this.state = ConnectionState.Closed;

                // Logs out when this object owns the session or was built from a connection
                // string; a session passed in directly is left logged in.
                if (disposing && (this.IsSessionOwner || this.csb != null))
                {
                    this.session.LogOut();
                    this.session = null;
                    this.isSessionOwner = false;
                }

                // The base class is disposed only on the transition out of an open or broken
                // state.
                base.Dispose(disposing);
            }
        }
    }
}

using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess.Data
{
    /// <summary>
    /// Represents a Structured Query Language (SQL) statement to execute
    /// against a Obnevio server.
    /// </summary>
    
    public sealed class LfCommand : DbCommand
    {
        private bool designTimeVisible = true;
        private LfConnection connection;
        private AsyncCommand asyncCommand;
        private string cmdText;
        /// <summary>
        /// The timeout is in seconds and is sent to the server with execute requests.
        /// </summary>
        private int timeout = 600;
        /// <summary>
        /// This is the server operation created by Parse. It stays Guid.Empty until the command is
        /// parsed and goes back to Guid.Empty after Close.
        /// </summary>
        private Guid operationUuid = Guid.Empty;
        private LfDbParameterCollection param = new LfDbParameterCollection(0);

        /// <summary>
        /// Gets or sets the SQL statement to execute against the Obnevio server. 
        /// Note that Obnevio currently only supports the SELECT command.
        /// </summary>
        /// <value>
        /// A SQL statement to be executed against the Obnevio server.  The default value is an empty string ("").
        /// </value>
        public override string CommandText {
            get {
                return cmdText;
            }
            set {
                // The text cannot change while a parsed operation exists, because the server-side
                // parse would then no longer match it.
                if (operationUuid != Guid.Empty) {
                    throw new InvalidOperationException(RepositoryAccess.Properties.Resources.EIC_QUERY_ALREADY_RUNNING);
                }
                if (value == null) throw new ArgumentNullException("value");

                cmdText = value;
                // The parameter collection is rebuilt from the new text, so any parameters added
                // before are dropped.
                param = new LfDbParameterCollection(value);
                // Text containing bind variables switches the table type to BindVariables. Text
                // without any leaves the table type as it was.
                if (param.Count > 0) {
                    TableType = TableType.BindVariables;
                }
            }
        }

        /// <summary>
        /// Gets or sets the amount of time in seconds to wait for a command before timing out.  
        /// Note that the timeout time only applies to the running of
        /// the command generating the results (e.g., running a SELECT statement) and that
        /// it does not include the time to send results to the client from
        /// the server.
        /// </summary>
        /// <value>
        /// The time in seconds to wait for the command to execute.  
        /// The default is 600 seconds.
        /// </value>
        public override int CommandTimeout {
            get {
                return timeout;
            }
            set {
                if (value <= 0) throw new ArgumentOutOfRangeException("value");

                timeout = value;
            }
        }

        /// <summary>
        /// Gets or sets the string name of the collation rule to use for SELECT queries.  An empty value or <b>null</b> indicates that
        /// the default collation rule will be used.  This value does not affect returned data, but does affect the ordering of records
        /// in query results.
        /// </summary>
        public string ComparisonCollationRule { get; set; }

        /// <summary>
        /// This property is not supported.
        /// </summary>
        /// <value>The table type of query to perform.</value>
        public TableType TableType { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not this <see cref="LfCommand"/>
        /// should be visible immediately at design-time. 
        /// </summary>
        /// <value>
        ///   <b>true</b> if this should be visible at design-time; otherwise, <b>false</b>.  
        ///   The default value is <b>true</b>.
        /// </value>
        public override bool DesignTimeVisible {
            get {
                return designTimeVisible;
            }
            set {
                designTimeVisible = value;
            }
        }

        /// <summary>
        /// Gets the command type for this command.  This can be changed with the results
        /// of the <see cref="LfCommand.CommandText"/> property.
        /// </summary>
        /// <value>
        /// The command type</value>
        public override CommandType CommandType {
            get {
                return CommandType.Text;
            }
            set {
                if (value != CommandType.Text) throw new NotSupportedException("Only CommandType.Text command types are supported.");
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="LfConnection"/> used by this command.
        /// </summary>
        /// <value>
        /// The connection used by this command.
        /// </value>
        /// <exception cref="InvalidOperationException">
        /// Thrown if the <see cref="LfCommand"/> is currently executing.
        /// </exception>
        public new LfConnection Connection {
            get {
                return connection;
            }
            set {
                // The lock covers only the check, so the command cannot be reassigned to another
                // connection while an asynchronous execution is pending.
                lock (this) {
                    if (asyncCommand != null) {
                        throw new InvalidOperationException(RepositoryAccess.Properties.Resources.EIC_QUERY_ALREADY_RUNNING);
                    }
                }
                connection = value;
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="DbConnection"/> used by this command.
        /// This always returns a <see cref="LfConnection"/>.
        /// </summary>
        /// <value>
        /// The connection used by this command.
        /// </value>
        protected override DbConnection DbConnection {
            get {
                return connection;
            }
            set {
                connection = (LfConnection)value;
            }
        }

        /// <summary>
        /// Gets the collection of parameters for this command.
        /// </summary>
        /// <value>
        /// The collection of parameters for this command.
        /// </value>
        protected override DbParameterCollection DbParameterCollection {
            get {
                return param;
            }
        }

        /// <summary>
        /// This command is currently ignored.
        /// </summary>
        /// <value>The <see cref="DbTransaction"/> for this command.</value>
        protected override DbTransaction DbTransaction {
            get {
                return null;
            }
            set {
                if (value != null) throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets the collection of parameters for this command.
        /// </summary>
        /// <value>
        /// The collection of parameters for this command.
        /// </value>
        public LfDbParameterCollection Parameters {
            get {
                return param;
            }
        }

        /// <summary>
        /// Gets how command results are applied to the <see cref="LfDataReader"/> when used by the 
        /// Update method of a <see cref="LfDataAdapter"/>.  Obnevio databases do not support
        /// the update of rows from within a set of rows.
        /// </summary>
        /// <value>
        /// The row update source.
        /// </value>
        public override UpdateRowSource UpdatedRowSource {
            get {
                return UpdateRowSource.None;
            }
            set {
                if (value != UpdateRowSource.None) throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets the operation on the server corresponding to this command. 
        /// If this object is not currently running, a new empty <see cref="Guid"/> is returned.
        /// </summary>
        /// <value>
        /// The operation GUID.
        /// </value>
        internal Guid OperationUuid {
            get {
                // A parsed operation takes priority. Otherwise the id comes from the pending
                // asynchronous execution, which is Guid.Empty until the server has replied.
                if (operationUuid != Guid.Empty) return operationUuid;

                lock (this) {
                    if (asyncCommand != null) return asyncCommand.OperationUuid;
                }
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public LfCommand() : this("") {

        }

        /// <summary>
        /// Constructor which initializes the command text of this <see cref="LfCommand"/> to the
        /// <paramref name="cmdText"/> parameter.
        /// </summary>
        /// <param name="cmdText">The string command text to be used for this command.</param>
        public LfCommand(string cmdText)
            : this(cmdText, null) {
        }

        /// <summary>
        /// Constructor which initializes the command text of this <see cref="LfCommand"/> to the
        /// <paramref name="cmdText"/> parameter and the <see cref="LfConnection"/> of this
        /// to the given <paramref name="connection"/>.
        /// </summary>
        /// <param name="cmdText">The string command text to be used for this command.</param>
        /// <param name="connection">The <see cref="LfConnection"/> to be used for this command.</param>
        public LfCommand(string cmdText, LfConnection connection) {
            if (cmdText == null) throw new ArgumentNullException("cmdText");

            // This goes through the setter, so the parameter collection and table type are set up
            // from the text.
            CommandText = cmdText;
            this.connection = connection;
        }

        /// <summary>
        /// Asynchronous execution of a reader with default behavior.
        /// </summary>
        /// <returns>The async result of this execution.</returns>
        public new IAsyncResult BeginExecuteReader() {
            return BeginExecuteReader(null, null, CommandBehavior.Default);
        }

        /// <summary>
        /// Begins an asynchronous execution of the reader with the given behavior.
        /// </summary>
        /// <param name="behavior">The command execution flags for this command.</param>
        /// <returns>The <see cref="IAsyncResult"/> for this execution.</returns>
        public new IAsyncResult BeginExecuteReader(CommandBehavior behavior) {
            return BeginExecuteReader(null, null, behavior);
        }

        /// <summary>
        /// Asynchronous execution of a reader with default behavior.
        /// </summary>
        /// <param name="callback">An <see cref="AsyncCallback"/> delegate to call when the request is completed.</param>
        /// <param name="stateObject">A user-defined state object that is passed to the callback procedure when the command execution has completed.</param>
        /// <returns>The async result of this execution.</returns>
        public new IAsyncResult BeginExecuteReader(AsyncCallback callback, object stateObject) {
            return BeginExecuteReader(callback, stateObject, CommandBehavior.Default);
        }

        /// <summary>
        /// Begins an asynchronous execution of the reader with the given behavior.
        /// </summary>
        /// <param name="callback">An <see cref="AsyncCallback"/> delegate to call when the request is completed.</param>
        /// <param name="stateObject">A user-defined state object that is passed to the callback procedure when the command execution has completed.</param>
        /// <param name="behavior">The command execution flags for this command.</param>
        /// <returns>The <see cref="IAsyncResult"/> for this execution.</returns>
        public new IAsyncResult BeginExecuteReader(AsyncCallback callback, object stateObject, CommandBehavior behavior) {
            if (connection.State != ConnectionState.Open) {
                throw new InvalidOperationException(RepositoryAccess.Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            }
            // The check and the assignment below are not under the same lock, so two threads
            // calling this at the same moment can both get through.
            lock (this) {
                if (asyncCommand != null) {
                    throw new InvalidOperationException(RepositoryAccess.Properties.Resources.EIC_QUERY_ALREADY_RUNNING);
                }
            }
            // Creating the AsyncCommand queues its work on the thread pool at once.
            return asyncCommand = new AsyncCommand(this, callback, stateObject);
        }

        /// <summary>
        /// Attempts to cancel the operation associated with this command.
        /// </summary>
        public override void Cancel() {
            bool cancel = false;
            lock (this) {
                if (asyncCommand != null) {
                    cancel = true;
                }
            }

            if (cancel) {
                // This is called outside the lock because it makes an HTTP request.
                asyncCommand.Cancel();
                lock (this) {
                    asyncCommand = null;
                }
            }
        }

        /// <summary>
        /// Creates a new instance of a <see cref="LfDbParameter"/>.
        /// </summary>
        /// <returns>A new <see cref="LfDbParameter"/>.</returns>
        public new LfDbParameter CreateParameter() {
            return new LfDbParameter();
        }

        /// <summary>
        /// Creates a new instance of a <see cref="LfDbParameter"/>.
        /// </summary>
        /// <returns>A new <see cref="LfDbParameter"/>.</returns>
        protected override DbParameter CreateDbParameter() {
            return CreateParameter();
        }

        /// <summary>
        /// Completes an asynchronous execution of the command.
        /// </summary>
        /// <param name="asyncResult">The <see cref="IAsyncResult"/> for this command.</param>
        /// <returns>
        /// A <see cref="LfDataReader"/> containing the results of the operation.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// The <paramref name="asyncResult"/> is <b>null</b>.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// The <paramref name="asyncResult"/> is not associated with this <see cref="LfCommand"/>
        /// or <see cref="LfCommand.EndExecuteReader(IAsyncResult)"/> has already been
        /// called on this result.
        /// </exception>
        public LfDataReader EndExecuteReader(IAsyncResult asyncResult) {
            if (asyncResult == null) throw new ArgumentNullException("asyncResult");

            AsyncCommand a;
            lock (this) {
                // Only the result returned by the last BeginExecuteReader is accepted. Clearing
                // the field makes a second call with the same result throw.
                if (!object.ReferenceEquals(asyncResult, asyncCommand)) {
                    throw new InvalidOperationException();
                }
                a = asyncCommand;
                asyncCommand = null;
            }
            if (a.IsCompleted == false) {
                a.AsyncWaitHandle.WaitOne();
            }
            // A failure in the worker thread is thrown again here on the caller's thread.
            if (a.Exception != null) {
                throw a.Exception;
            }
            return new LfDataReader(connection, a.OperationUuid, TableType);
        }

        internal Guid Execute(bool waitUntilCompleted) {
            using (HttpRequest request = connection.Session.CreateRequest(GetExecuteUri(waitUntilCompleted))) {
                if (TableType == TableType.BuiltIn) {
                    request.Method = "SEARCH";
                    request.ContentType = "application/xml; charset=\"utf-8\"";
                    XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                    writer.WriteStartElement("D", "searchrequest", "DAV:");
                    writer.WriteAttributeString("xmlns", "LF", null, "http://obnevio.com/namespaces/cr/");
                    writer.WriteStartElement("LF", "query", "http://obnevio.com/namespaces/cr/");
                    writer.WriteRaw(XmlUtil.EncodeString(CommandText));
                    writer.WriteEndElement();
                    writer.WriteElementString("LF", "wait-until-finished", "http://obnevio.com/namespaces/cr/", (waitUntilCompleted) ? "1" : "0");
                    writer.WriteElementString("LF", "timeout", "http://obnevio.com/namespaces/cr/", timeout.ToString(CultureInfo.InvariantCulture));

                    if (!String.IsNullOrEmpty(ComparisonCollationRule)) {
                        writer.WriteElementString("LF", "comparison-collation", "http://obnevio.com/namespaces/cr/", ComparisonCollationRule);
                    }

                    writer.WriteEndElement();
                    writer.Close();
                } else {
                    request.Method = "POST";
                }
                using (HttpResponse response = connection.Session.SendRequest(request)) {
                    if (response.StatusCode != HttpStatusCode.Accepted) {
                        throw ProtocolUtil.DecodeError(response);
                    }
                    // If the server sends no body, the id from Parse is returned as the operation
                    // id.
                    if (response.ContentLength != 0) {
                        System.Xml.XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                        LongOperationInfo opInfo = new LongOperationInfo(reader);
                        opInfo.CheckStatus();
                        return opInfo.Id;
                    }
                    return operationUuid;
                }
            }
        }

        /// <summary>
        /// Tracks one asynchronous execution. With a callback, the worker thread waits for the
        /// server to finish. Without one, completion is found by polling the server through
        /// IsCompleted.
        /// </summary>
        private sealed class AsyncCommand : IAsyncResult, IDisposable {
            private LfCommand command;
            private AsyncCallback callback;
            private object stateObject;
            private bool isCompleted;
            private ManualResetEvent waitHandle;

            public AsyncCommand(LfCommand command, AsyncCallback callback, object stateObject) {
                this.command = command;
                this.stateObject = stateObject;
                this.callback = callback;

                ThreadPool.QueueUserWorkItem(new WaitCallback(ExecuteInThread), this);
            }

            public void Cancel() {
                Guid opID;
                lock (this) {
                    // There is nothing to cancel once the operation has finished or before the
                    // server has returned an id.
                    if (isCompleted || OperationUuid == Guid.Empty) return;
                    opID = OperationUuid;
                }
                using (HttpRequest request = command.Connection.Session.CreateRequest(new HttpUrl("/+LF/cancelop/" + opID.ToString()))) {
                    request.Method = "POST";
                    using (HttpResponse response = command.Connection.Session.SendRequest(request)) {
                        if (response.StatusCode != HttpStatusCode.OK) {
                            throw ProtocolUtil.DecodeError(response);
                        }
                        lock (this) {
                            // The wait handle is created lazily by AsyncWaitHandle, so it is
                            // signalled only if someone has asked for it. A handle created later
                            // starts out signalled from isCompleted.
                            if (isCompleted != true && waitHandle != null) {
                                isCompleted = true;
                                waitHandle.Set();
                            } else {
                                isCompleted = true;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Gets the exception resulting from this operation.
            /// </summary>
            public Exception Exception {
                get;
                private set;
            }

            private void Execute(bool waitUntilCompleted) {
                Guid opID;
                try {
                    opID = command.Execute(waitUntilCompleted);
                } catch (Exception ex) {
                    this.Exception = ex;
                    // On failure the id is empty, so IsCompleted never polls the server and the
                    // caller sees the stored exception.
                    opID = Guid.Empty;
                }
                // The operation counts as complete when the server was asked to wait or the
                // request failed. Otherwise the id is stored and completion comes from polling.
                if (waitUntilCompleted || this.Exception != null) {
                    lock (this) {
                        OperationUuid = opID;
                        isCompleted = true;
                        if (waitHandle != null) waitHandle.Set();
                    }
                } else {
                    lock (this) {
                        OperationUuid = opID;
                    }
                }
            }

             

            private static void ExecuteInThread(object state) {
                AsyncCommand ac = (AsyncCommand)state;
                if (ac.callback != null) {
                    ac.Execute(true);
                    ac.callback(ac);
                } else {
                    ac.Execute(false);
                    // Each IsCompleted call sends a status request, so this worker thread polls
                    // the server once per second until the operation reaches 100 percent.
                    while (ac.IsCompleted != true) {
                        Thread.Sleep(1000);
                    }
                }
            }
             

            public Guid OperationUuid {
                get;
                private set;
            }

            public object AsyncState {
                get { return stateObject; }
            }

            public System.Threading.WaitHandle AsyncWaitHandle {
                get {
                    lock (this) {
                        // The handle is created already signalled if the operation has finished,
                        // so a waiter who arrives late never blocks.
                        if (waitHandle == null) waitHandle = new ManualResetEvent(isCompleted);
                    }
                    return waitHandle;
                }
            }

            public bool CompletedSynchronously {
                get { return false; }
            }

            public bool IsCompleted {
                get {
                    Guid opID;
                    lock (this) {
                        if (isCompleted) {
                            return true;
                        }
                        opID = OperationUuid;
                    }
                    // Before the server has returned an id there is nothing to poll, so the
                    // operation is reported as still running.
                    if (opID == Guid.Empty) return false;

                    using (HttpRequest request = command.Connection.Session.CreateRequest(new HttpUrl("/+LF/op/" + opID.ToString()))) {
                        using (HttpResponse response = command.Connection.Session.SendRequest(request)) {
                            if (response.StatusCode != HttpStatusCode.OK) {
                                throw ProtocolUtil.DecodeError(response);
                            }
                            if (response.ContentLength == 0) {
                                throw new MalformedDataException(RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
                            }
                            System.Xml.XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                            while (reader.Read()) {
                                // Only the first percent element is looked at. Any value below 100
                                // stops reading and reports the operation as not finished.
                                if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/" && reader.LocalName == "percent") {
                                    if (System.Xml.XmlConvert.ToInt32(reader.ReadString()) == 100) {
                                        lock (this) {
                                            if (isCompleted != true && waitHandle != null) {
                                                isCompleted = true;
                                                waitHandle.Set();
                                            } else {
                                                isCompleted = true;
                                            }
                                        }
                                        return true;
                                    } else {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    return false;
                }
            }

            public void Dispose() {
                if(waitHandle != null) {
                    waitHandle.Close();
                }
            }
        }


        /// <summary>
        /// Executes this command.
        /// Not currently supported.
        /// </summary>
        /// <returns>
        /// The number of rows affected.
        /// </returns>
        /// <exception cref="NotSupportedException">
        /// Thrown when called.
        /// </exception>
        public override int ExecuteNonQuery() {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Exceutes this command and returns the contents a <see cref="LfDataReader"/>.
        /// </summary>
        /// <returns>A <see cref="LfDataReader"/> with the results of the execution.</returns>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) {
            return ExecuteReader(behavior);
        }

        /// <summary>
        /// Exceutes this command and returns the contents a <see cref="LfDataReader"/>.
        /// </summary>
        /// <returns>A <see cref="LfDataReader"/> with the results of the execution.</returns>
        public new LfDataReader ExecuteReader() {
            return ExecuteReader(CommandBehavior.Default);
        }

        /// <summary>
        /// Exceutes this command and returns the contents a <see cref="LfDataReader"/> with
        /// the given command behavior.
        /// </summary>
        /// <returns>A <see cref="LfDataReader"/> with the results of the execution.</returns>
        public new LfDataReader ExecuteReader(CommandBehavior behavior) {
            if (connection.State != ConnectionState.Open) {
                throw new InvalidOperationException(RepositoryAccess.Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            }
            return new LfDataReader(connection, Execute(true), TableType, behavior);
        }

        /// <summary>
        /// Exceutes the SQL expression as a query and returns the first column of the first row.
        /// </summary>
        /// <returns>The value of the first column of the first row.</returns>
        public override object ExecuteScalar() {
            using (LfDataReader reader = new LfDataReader(connection, Execute(true), TableType, CommandBehavior.SingleRow)) {
                if (reader.Read()) {
                    return reader.GetValue(0);
                }
                return null;
            }
        }

        /// <summary>
        /// Prepares this command for execution.  This function parses the SQL statement, explicitly
        /// specifies parameter types and sizes, and creates the binding information.
        /// </summary>
        public override void Prepare() {
            // Parse must run first, because DescribeParameters needs the operation id that Parse
            // sets.
            Parse(); // getting number and types of bind variables
            DescribeParameters(); // descing bind variables and getting type and size
        }

        /// <summary>
        /// Resets the server library for the bind variables in this query if they have been
        /// initialized.
        /// Note: We can use the function FinishParameters to send bind variables 
        /// when they have been initialized.
        /// </summary>
        public void ResetParameters() {
            if (param != null && param.Count > 0 && TableType == TableType.BindVariables) {
                if (operationUuid == Guid.Empty) {
                    throw new InvalidOperationException(RepositoryAccess.Properties.Resources.EIC_QUERY_NOT_PARSED);
                }
                HttpUrl url = new HttpUrl("/+LF/query/bindvariable");
                url.AddPathComponent(operationUuid);
                using (HttpRequest request = connection.Session.CreateRequest(url)) {
                    request.Method = "DELETE";
                    using (HttpResponse response = connection.Session.SendRequest(request)) {
                        if (response.StatusCode != HttpStatusCode.Accepted) {
                            throw ProtocolUtil.DecodeError(response);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Parses the command.
        /// </summary>
        public void Parse() {
            // Only BindVariables and External queries are parsed on the server. For other table
            // types this method does nothing.
            if (TableType == TableType.BindVariables || TableType == TableType.External) {
                if (operationUuid != Guid.Empty) {
                    throw new InvalidOperationException(RepositoryAccess.Properties.Resources.EIC_QUERY_ALREADY_RUNNING);
                }
                using (HttpRequest request = connection.Session.CreateRequest(new HttpUrl("/+LF/query/parseex"))) {
                    request.Method = "SEARCH";
                    request.ContentType = "application/xml; charset=\"utf-8\"";
                    XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                    writer.WriteStartElement("D", "searchrequest", "DAV:");
                    writer.WriteAttributeString("xmlns", "LF", null, "http://obnevio.com/namespaces/cr/");
                    writer.WriteStartElement("LF", "query", "http://obnevio.com/namespaces/cr/");
                    writer.WriteString(XmlUtil.EscapeXML(CommandText));
                    writer.WriteEndElement();

                    if (!String.IsNullOrEmpty(ComparisonCollationRule)) {
                        writer.WriteElementString("LF", "comparison-collation", "http://obnevio.com/namespaces/cr/", ComparisonCollationRule);
                    }

                    writer.WriteEndElement();
                    writer.Close();
                    using (HttpResponse response = connection.Session.SendRequest(request)) {
                        if (response.StatusCode != HttpStatusCode.Accepted) {
                            throw ProtocolUtil.DecodeError(response);
                        }
                        if (response.ContentLength == 0) {
                            throw new MalformedDataException(RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
                        }
                        System.Xml.XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                        LongOperationInfo opInfo = new LongOperationInfo(reader);
                        // The id is stored before the status is checked, so Close can still end
                        // the server operation if the check throws.
                        operationUuid = opInfo.Id;
                        opInfo.CheckStatus();
                    }
                }
            }
        }

        /// <summary>
        /// Finalizes parameters for the query.
        /// </summary>
        public void FinishParameters() {
            if (param != null && param.Count > 0 && TableType == TableType.BindVariables) {
                if (operationUuid == Guid.Empty) {
                    throw new InvalidOperationException(RepositoryAccess.Properties.Resources.EIC_QUERY_NOT_PARSED);
                }
                HttpUrl url = new HttpUrl("/+LF/query/bindvariable");
                url.AddPathComponent(operationUuid);
                using (HttpRequest request = connection.Session.CreateRequest(url)) {
                    request.Method = "POST";
                    request.ContentType = "application/xml; charset=\"utf-8\"";
                    XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                    writer.WriteStartElement("LF", "querybindvariables", "http://obnevio.com/namespaces/cr/");
                    for (int i = 0; i < param.Count; i++) {
                        LfDbParameter p = param[i];
                        writer.WriteStartElement("LF", "querybindvariable", "http://obnevio.com/namespaces/cr/");
                        // Positions are zero-based and follow the order of the collection, which
                        // must match the order of the bind variables in the text.
                        writer.WriteAttributeString("querybindvariablepos", i.ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("querybindvariabletype", ((int)p.ValueType).ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("querybindvariablevalue", p.ValueToString());

                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    writer.Close();
                    using (HttpResponse response = connection.Session.SendRequest(request)) {
                        if (response.StatusCode != HttpStatusCode.Accepted) {
                            throw ProtocolUtil.DecodeError(response);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Describes the parameters of the command.
        /// </summary>
        public void DescribeParameters() {
            if (param != null && param.Count > 0 && TableType == TableType.BindVariables) {
                if (operationUuid == Guid.Empty) {
                    throw new InvalidOperationException(RepositoryAccess.Properties.Resources.EIC_QUERY_NOT_PARSED);
                }
                HttpUrl url = new HttpUrl("/+LF/query/bindvariable");
                url.AddPathComponent(operationUuid);
                using (HttpRequest request = connection.Session.CreateRequest(url)) {
                    request.Method = "GET";
                    using (HttpResponse response = connection.Session.SendRequest(request)) {
                        if (response.StatusCode != HttpStatusCode.Accepted) {
                            throw ProtocolUtil.DecodeError(response);
                        }
                        if (response.ContentLength == 0) {
                            throw new MalformedDataException(RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
                        }
                        System.Xml.XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                        if (reader.ReadToFollowing("querybindvariables", "http://obnevio.com/namespaces/cr/") == false) {
                            throw new MalformedDataException(RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
                        }
                        string val = reader.GetAttribute("querybindvariablesize");
                        if (val == null) {
                            throw new MalformedDataException(RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
                        }
                        // The number of variables the server reports must equal the number found
                        // in the text, or the response is rejected.
                        if (System.Xml.XmlConvert.ToInt32(val) != param.Count) {
                            throw new MalformedDataException(RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
                        }
                        while (reader.ReadToFollowing("querybindvariable", "http://obnevio.com/namespaces/cr/")) {
                            int pos = 0;
                            val = reader.GetAttribute("querybindvariablepos");
                            if (val == null) {
                                throw new MalformedDataException(RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
                            }
                            pos = System.Xml.XmlConvert.ToInt32(val);
                            val = reader.GetAttribute("querybindvariabletype");
                            if (val == null) {
                                throw new MalformedDataException(RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
                            }
                            // The position comes straight from the server and indexes the
                            // collection without a range check, so a position outside the
                            // collection throws from the indexer.
                            param[pos].LfDbType = (LfDbType)System.Xml.XmlConvert.ToInt32(val);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ends the operation started by this command.  This is required to allow the consecutive
        /// use of multiple different commands.
        /// </summary>
        public void Close() {
            // The end request is sent only while the session is open and authenticated. A 404 is
            // accepted because the server may already have dropped the operation.
            if (OperationUuid != Guid.Empty && connection.State != ConnectionState.Closed && connection.Session != null && connection.Session.IsAuthenticated == true) {
                using (HttpRequest request = connection.Session.CreateRequest(new HttpUrl("/+LF/query/end/" + OperationUuid.ToString()))) {
                    request.Method = "POST";
                    using (HttpResponse response = connection.Session.SendRequest(request)) {
                        if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.NotFound) {
                            throw ProtocolUtil.DecodeError(response);
                        }
                        operationUuid = Guid.Empty;
                    }
                }
            }
            lock (this) {
                if (asyncCommand != null) {
                    asyncCommand.Dispose();
                    asyncCommand = null;
                }
            }
        }

        private HttpUrl GetExecuteUri(bool waitUntilCompleted) {
            if (TableType == TableType.BuiltIn) {
                return new HttpUrl("/+LF/query/execute");
            } else {
                // Queries that are not system-table queries run an operation that was already
                // parsed, so Parse must be called before executing.
                if (operationUuid == Guid.Empty) {
                    throw new InvalidOperationException(RepositoryAccess.Properties.Resources.EIC_QUERY_NOT_PARSED);
                }
                HttpUrl url = new HttpUrl("/+LF/query/executeex");
                url.AddPathComponent(operationUuid);
                url.InsertQuery("wait", (waitUntilCompleted) ? "1" : "0");
                url.InsertQuery("timeout", timeout);
                return url;
            }
        }

        /// <summary>
        /// Disposes of this command.  Equivalent to calling <see cref="LfCommand.Close"/>.
        /// </summary>
        /// <param name="disposing"><b>false</b> from the finalizer, which leaves the operation to
        /// the reader that may still read it.</param>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                Close();
            }
            base.Dispose(disposing);
        }
    }
}

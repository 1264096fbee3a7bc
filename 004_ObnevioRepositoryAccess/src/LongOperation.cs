namespace Obnevio.RepositoryAccess
{
    using System;
    using System.Xml;
    using Obnevio.RepositoryAccess.Properties;
    using Obnevio.HttpClient;
    using System.Net;
    using System.IO;

    /// <summary>
    /// This class is used to monitor the progress of a long operation, e.g. importing a document. 
    /// </summary>
    /// <remarks>
    /// The LongOperation instance holds resources on the server.  To save server resources, and
    /// prevent resource leakage, it is a good practice to wrap LongOperation usage in a using
    /// statement, or call IDisposable.Dispose method explictly.
    /// </remarks>
    [Serializable]
    public sealed class LongOperation : IDisposable, ILongOperation
    {
        /// <summary>
        /// Not serialized, so a deserialized copy has a null session and reports IsOpen false;
        /// Cancel and Refresh then throw until a session is assigned.
        /// </summary>
        [NonSerialized]
        internal Session session;

        Guid uuid;
        DateTime began;
        TimeSpan elapsed;
        int percent;
        int errorCode;
        bool canceled = false;
        long totalsteps;
        long stepscompleted;
        SessionInfo sess;

        /// <summary>
        /// Gets the long operation ID.
        /// </summary>
        public Guid Id { get { return uuid; } internal set { uuid = value; } }

        /// <summary>
        /// Gets the time when the operation started.
        /// </summary>
        public DateTime OperationBegan { get { return began; } }
        
        /// <summary>
        /// Gets the amount of time the operation has been running.
        /// </summary>
        public TimeSpan ElapsedTime { get { return elapsed; } }
        
        /// <summary>
        /// Gets the percent of the long operation that has been completed, a number from 0 to 100.
        /// </summary>
        /// <seealso cref="TotalSteps"/>
        /// <seealso cref="StepsCompleted"/>
        public int PercentComplete 
        { 
            // Guid.Empty marks a closed or never-opened operation, which is reported as fully
            // done.
            get 
            {
                if (uuid == Guid.Empty) 
                    return 100;
                else 
                    return percent;
            } 
        }

        /// <summary>
        /// Gets the total number of steps in the operation.
        /// </summary>
        /// <seealso cref="StepsCompleted"/>
        /// <seealso cref="PercentComplete"/>
        public long TotalSteps
        {
            get
            {
                // -1 means the server never sent totalsteps, so the count falls back to a 0-100
                // scale that matches PercentComplete.
                if (uuid == Guid.Empty || totalsteps == -1)
                    return 100;
                else
                    return totalsteps;
            }
        }

        /// <summary>
        /// Get the number of steps completed in the operation.
        /// </summary>
        /// <seealso cref="TotalSteps"/>
        /// <seealso cref="PercentComplete"/>
        public long StepsCompleted
        {
            get
            {
                if (uuid == Guid.Empty)
                    return 100;
                // Without a server step count, the percent stands in, so StepsCompleted/TotalSteps
                // still gives the fraction done, e.g. 40/100.
                if (stepscompleted == -1)
                    return percent;
                else
                    return stepscompleted;
            }
        }

        /// <summary>
        /// Gets the error code for the long operation.
        /// </summary>
        public int ErrorCode { get { return errorCode; } }

        /// <summary>
        /// Gets a value indicating whether the operation was canceled by the user
        /// </summary>
        /// <seealso cref="Cancel"/>
        public bool IsCanceled { get { return canceled; } }

        /// <summary>
        /// Gets a value indicate whether the operation is complete.
        /// </summary>
        public bool IsCompleted { get { return percent == 100; } }

        /// <summary>
        /// Gets a value indicating whether this object is in a valid state, i.e. represents a 
        /// real operation.
        /// </summary>
        /// <seealso cref="ILongOperation.Id">ILongOperation.Id</seealso>
        public bool IsOpen
        {
            // Canceling also counts as closed here, even though the server resource stays until
            // Close or Dispose.
            get { return uuid != Guid.Empty && session != null && !canceled; }
        }

        /// <summary>
        /// Gets the <see cref="OperationType"/> of the long operation.
        /// </summary>
        public OperationType Type { get { return type; } }

        /// <summary>
        /// Gets the session which created the object.
        /// </summary>
        /// <seealso cref="ILongOperation.Session">ILongOperation.Session</seealso>
        public SessionInfo Session { get { return sess; } }

        /// <summary>
        /// Returns the log file path, if there is a log file.
        /// </summary>
        public string LogFileName { get; private set; }

        /// <summary>
        /// Returns a value indicated whether the long operation has a log file.
        /// </summary>
        /// <seealso cref="GetLogFile"/>
        public bool HasLog { get { return !string.IsNullOrEmpty(this.LogFileName); } }

        /// <summary>
        /// Returns the toal number of warnings generated during the long operation.
        /// </summary>
        public int WarningCount { get; private set; }

        /// <exclude/>
        public string Uuid
        {
            get { return uuid.ToString(); }
        }

        #region Constructors and internal methods

        internal LongOperation(Session session)
        {
            this.session = session;
        }

        internal LongOperation(Guid uuid, Session session)
            : this(session)
        {
            this.uuid = uuid;
            // -1 is the "not reported" marker that TotalSteps and StepsCompleted check for;
            // FromXml overwrites it only if the server sends the element.
            this.totalsteps = -1;
            this.stepscompleted = -1;
        }

        /// <summary>
        /// Initializes a new instance of the LongOperation class.
        /// </summary>
        /// <param name="uuid">Unique identifier of the long operation</param>
        /// <param name="session">Session object</param>
        public static LongOperation Get(Guid uuid, Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session"); ;

            // The constructor already sets uuid; Refresh then pulls the current status, so a bad
            // id or server error throws before the object is returned.
            LongOperation lo = new LongOperation(uuid, session);
            lo.uuid = uuid;
            lo.Refresh();
            return lo;
        }
        #endregion

        /// <summary>
        /// Gets the log file from the server for the long operation.
        /// </summary>
        /// <returns>A Stream object containing the log file.</returns>
        /// <remarks>
        /// The caller should close the returned stream to release resources.
        /// </remarks>
        public Stream GetLogFile()
        {
            return this.HasLog ? new ObnevioReadStream(GetLogUri(), this.session) : null;
        }

        /// <summary>
        /// Cancels a batch operation.
        /// </summary>
        /// <remarks>
        /// If the same operation has already been canceled, there is no effect.
        /// </remarks>
        /// <exception cref="InvalidOperationException">
        /// The object has already been closed.
        /// </exception>
        /// <exception cref="ObnevioRepositoryException">
        /// An exception occurs on the server.
        /// </exception>
        /// <exception cref="ProtocolException">
        /// Communication fails.
        /// </exception>
        public void Cancel()
        {
            if (session == null)
                throw new InvalidOperationException("The LongOperation has already been closed.");

            // Without authentication, after a cancel, or once closed this is a no-op, so calling
            // Cancel again sends nothing.
            if (session.IsAuthenticated && !canceled && uuid != Guid.Empty)
            {
                using (var request = session.CreateRequest(GetCancelUri()))
                {
                    request.Method = "POST";

                    using (var response = session.SendRequest(request))
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                            throw ProtocolUtil.DecodeError(response);

                        // Set only after the server answers OK, so a failed request leaves the
                        // operation open to retry.
                        canceled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Closes the long operation from the server.
        /// </summary>
        /// <remarks>
        /// After closing the operation, the object's Type property still returns the correct
        /// type of the long operation.  However, calling Cancel() or Refresh() on the object
        /// throws an InvalidOperationException; calling Close() has no effect.  Calling the IsOpen property returns
        /// <c>false</c>; calling IsCanceled property returns the last known status, e.g. <c>true</c>
        /// if the operation was canceled before calling Close().
        /// </remarks>
        /// <exception cref="ObnevioRepositoryException">
        /// An exception occurs on the server.
        /// </exception>
        /// <exception cref="ProtocolException">
        /// Communication fails.
        /// </exception>
        public void Close()
        {
            // Close is a no-op when already closed, which lets Dispose run after an explicit
            // Close.
            if (session != null && session.IsAuthenticated && uuid != Guid.Empty)
            {
                using (var request = session.CreateRequest(GetUri()))
                {
                    request.Method = "DELETE";

                    using (var response = session.SendRequest(request))
                    {
                        // Deleting expects 204 No Content, unlike status and cancel requests,
                        // which expect 200 OK.
                        if (response.StatusCode != HttpStatusCode.NoContent)
                            throw ProtocolUtil.DecodeError(response);

                        // Clearing both fields marks the object closed; type, IsCanceled and the
                        // other cached values are kept.
                        uuid = Guid.Empty;
                        session = null;
                    }
                }
            }
        }

        /// <summary>
        /// Get the current status of the long operation from the server.
        /// </summary>
        /// <remarks>
        /// Using this method allows to monitor the progress of a long operation.
        /// </remarks>
        /// <exception cref="InvalidOperationException">Object already closed.</exception>
        /// <seealso cref="PercentComplete"/>
        /// <seealso cref="StepsCompleted"/>
        /// <seealso cref="TotalSteps"/>
        /// <seealso cref="ElapsedTime"/>
        public void Refresh()
        {
            if (session == null)
                throw new InvalidOperationException("The LongOperation has already been closed.");

            //  don't attempt to update if canceled or not open
            if (session.IsAuthenticated && !canceled && uuid != Guid.Empty)
            {
                using (var request = session.CreateRequest(GetUri()))
                {
                    using (var response = session.SendRequest(request))
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                            throw ProtocolUtil.DecodeError(response);

                        // An empty OK body cannot hold an opstatus element, so it is treated as
                        // malformed rather than leaving stale values.
                        if (response.ContentLength == 0)
                        {
                            throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                        }

                        using(Stream responseStream = response.GetResponseStream())
                        using (XmlReader reader = XmlUtil.GetStdReader(responseStream))
                        {
                            // If no opstatus element is found, the cached values are left
                            // unchanged without error.
                            if (reader.ReadToFollowing("opstatus", XmlUtil.LfNamespace))
                                FromXml(reader);
                        }
                    }
                }
            }
        }

        private HttpUrl GetUri()
        {
            var url = new HttpUrl("/+LF/op");
            url.AddPathComponent(uuid);
            return url;
        }

        private HttpUrl GetLogUri()
        {
            var url = new HttpUrl("/+LF/log");
            url.AddPathComponent(uuid);
            return url;
        }

        /// <summary>
        /// The reader must be on the opstatus start element; otherwise nothing is read. Elements
        /// not listed are skipped, and fields absent from the reply keep their earlier values.
        /// </summary>
        internal void FromXml(XmlReader reader)
        {
            if (reader.LocalName == "opstatus" && reader.NamespaceURI == XmlUtil.LfNamespace && reader.NodeType == XmlNodeType.Element)
            {
                if (!reader.IsEmptyElement)
                {
                    while (!reader.EOF && !(reader.LocalName == "opstatus" && reader.NamespaceURI == XmlUtil.LfNamespace && reader.NodeType == XmlNodeType.EndElement))
                    {
                        if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace)
                        {
                            if (reader.LocalName == "percent")
                            {
                                percent = XmlConvert.ToInt32(reader.ReadString());
                            }
                            else if (reader.LocalName == "errorcode")
                            {
                                errorCode = (int) ProtocolUtil.DecodeErrorCode(reader.ReadString());
                            }
                            else if (reader.LocalName == "timebegan")
                            {
                                began = XmlConvert.ToDateTime(reader.ReadString(), XmlDateTimeSerializationMode.Utc);
                            }
                            else if (reader.LocalName == "elapsed")
                            {
                                // The server sends elapsed time as whole seconds, e.g. 125 becomes
                                // 00:02:05.
                                elapsed = new TimeSpan(0, 0, XmlConvert.ToInt32(reader.ReadString()));
                            }
                            else if (reader.LocalName == "totalsteps")
                            {
                                totalsteps = XmlConvert.ToInt64(reader.ReadString());
                            }
                            else if (reader.LocalName == "stepscompleted")
                            {
                                stepscompleted = XmlConvert.ToInt64(reader.ReadString());
                            }
                            else if (reader.LocalName == "optype")
                            {
                                type = (OperationType)XmlConvert.ToInt32(reader.ReadString());
                            }
                            else if (reader.LocalName == "opid")
                            {
                                // The server may replace the id; an empty Guid here makes the
                                // object behave as closed.
                                uuid = XmlConvert.ToGuid(reader.ReadString());
                            }
                            else if (reader.LocalName == "sess" && !reader.IsEmptyElement)
                            {
                                sess = new SessionInfo(reader, null);
                            }
                            else if (reader.LocalName == "warningcount" && !reader.IsEmptyElement)
                            {
                                this.WarningCount = XmlConvert.ToInt32(reader.ReadString());
                            }
                            else if (reader.LocalName == "logfilename" && !reader.IsEmptyElement)
                            {
                                this.LogFileName = reader.ReadString();
                            }
                        }

                        // ReadString leaves the reader on the end tag of the value element, and
                        // this advances past it; the loop stops at the closing opstatus tag or at
                        // the end of input.
                        reader.Read();
                    }
                }
            }
        }

        OperationType type = OperationType.Unknown;

        private HttpUrl GetCancelUri()
        {
            return new HttpUrl("/+LF/cancelop/" + uuid.ToString());
        }

        #region IDisposable Members

        void IDisposable.Dispose()
        {
            this.Close();
        }

        #endregion
    }
}

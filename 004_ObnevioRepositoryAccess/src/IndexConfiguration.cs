using System;
using System.Xml;

using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// Encapsulates an indexing engine configuration.
	/// </summary>
	public sealed class IndexConfiguration : MarshalByRefObject
	{
		#region Inner Types

		[Flags]
		private enum IndexConfigProperties
		{
			None = 0,
			
			AutoIndex = 1,
			
			// ResetIndex is write only.
			Reset = 2,
		}
		#endregion

		#region Private Fields

		/// <summary>
		/// The changed-property flags are not serialized, so a copy starts with no pending changes.
		/// </summary>
		[NonSerialized]
		private IndexConfigProperties setprops;
		private bool isAutoIndex;
		#endregion
	
		#region Public Properties

		/// <summary>
		/// Gets the session used to connect to the server.
		/// </summary>
		public Session Session
		{
			get;
			private set;
		}

        /// <summary>
        /// Gets whether this object is in a connected state.
        /// </summary>
        public bool IsConnected
        {
            get { return this.Session != null && this.Session.IsAuthenticated; }
        }
		/// <summary>
		/// Gets or sets whether the engine will continuously process the Index Queue.
		/// </summary>
		public bool WillAutoIndex
		{
			get { return isAutoIndex; }
			set 
			{ 
				// Only a real change is noted, so setting the current value leaves Save with
				// nothing to send.
				if (value != isAutoIndex)
				{
					isAutoIndex = value;
					NoteProperty(IndexConfigProperties.AutoIndex);
				}
			}
		}
		#endregion

		#region Ctors

		/// <summary>
        /// Constructs an instance of an <see cref="IndexConfiguration"/> from the session.
		/// </summary>
        /// <param name="session">The connection settings to access the server.</param>
		/// <exception cref="InvalidConnectionException">Unable to connect to 
		/// the specified repository because there was some problem with the 
		/// connection settings.</exception>
        /// <exception cref="ObnevioRepositoryException">A server side exception has occurred.</exception>
		public IndexConfiguration(Session session)
		{
			if (session == null)
			{
				throw new ArgumentNullException("session");
			}

			Session = session;
			// Reading from the server here means a new instance always starts with the server's
			// values and no pending changes.
			Refresh(false);
		}
		#endregion

		#region Session flow methods

        /// <summary>
        /// Refresh the settings from the server.
        /// </summary>
        /// <param name="keepChanges">True if local changes take priority over existing settings on the server.</param>
        public void Refresh(bool keepChanges)
        {
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }

            using (HttpClient.HttpRequest req = Session.CreateRequest(new HttpUrl("/+LF/idxconfig")))
            {
                using (HttpClient.HttpResponse resp = Session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }

                    XmlReader xmlrd = XmlUtil.GetStdReader(resp.GetResponseStream());
                    if (!xmlrd.ReadToFollowing("index-configuration", XmlUtil.LfNamespace))
                    {
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                    }
                    while (true)
                    {
                        if (xmlrd.NodeType == XmlNodeType.Element)
                        {
                            if (xmlrd.NamespaceURI == XmlUtil.LfNamespace)
                            {
                                if (xmlrd.LocalName == "auto-index")
                                {
                                    // A local AutoIndex change survives only when keepChanges is
                                    // true and the value was actually changed.
                                    if (!IsPropertyModified(IndexConfigProperties.AutoIndex) || !keepChanges)
                                    {
                                        // The server marks auto-index on with "1"; any other text
                                        // reads as off.
                                        isAutoIndex = xmlrd.ReadString() == "1";
                                    }
                                }
                            }
                        }
                        // Reading moves forward until the end of the document, so the auto-index
                        // element may appear anywhere after the root.
                        xmlrd.Read();
                        if (xmlrd.EOF)
                        {
                            break;
                        }
                    }
                    xmlrd.Close();
                }
            }
            // With keepChanges the change flags stay set so the next Save still sends the local
            // values.
            if (!keepChanges)
            {
                setprops = IndexConfigProperties.None;
            }
        }

        /// <summary>
        /// Clears the index queue on the server.
        /// </summary>
        public void ClearQueue()
        {
            using (HttpClient.HttpRequest req = Session.CreateRequest(new HttpUrl("/+LF/indexstatus")))
            {
                req.Method = HttpVerb.DELETE;
                using (HttpClient.HttpResponse resp = Session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                }
            }
        }

        /// <summary>
        /// Save the settings to the server.
        /// </summary>
        public void Save()
        {
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }
			
			// With nothing changed, Save makes no request.
			if (setprops == IndexConfigProperties.None)
			{
				return;
			}
			SaveToServer();
            // The flags are cleared only after the server has accepted the save; on failure they
            // stay set for a retry.
            setprops = IndexConfigProperties.None;
        }

        /// <summary>
        /// Resets server settings on the server to default values.
        /// </summary>
        public void ResetToDefault()
        {
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }
            // Writes reset-index to request XML.
            setprops = IndexConfigProperties.Reset;
            SaveToServer();
            setprops = IndexConfigProperties.None;
        }

        /// <summary>
        /// Gets the status of the queue.
        /// </summary>
        /// <returns>Indexing status.</returns>
		public IndexingStatus GetIndexingStatus()
        {
            if(!IsConnected)
            {
                throw new NoConnectionException();
            }

            IndexingStatusReport report = new IndexingStatusReport();
            report.Refresh(Session);
            return report.Status;
		}

        /// <summary>
        /// Gets the status of the queue, as well as number of files indexed and number of remaining files left in the queue.
        /// </summary>
        /// <returns>Instance of detailed indexing status report.</returns>
        public IndexingStatusReport GetIndexingStatusReport()
        {
			if (!IsConnected)
            {
                throw new NoConnectionException();
            }

			// The detailed report needs server version 8.3 or later, while GetIndexingStatus works
			// on any version.
			if (Session.LFVersion < LFVersion.LF_83)
            {
                throw new UnsupportedFeatureException(LFVersion.LF_83);
            }

            IndexingStatusReport report = new IndexingStatusReport();
            report.Refresh(Session);
            return report;
        }

        /// <summary>
        /// Gets the current number of files, avulsions, or audible annotations on the Index queue.
        /// </summary>
        /// <returns>The number of files, avulsions, or audible annotations on the Index queue.</returns>
        public int GetIndexQueueLength()
        {
            bool unused;
            return GetIndexQueueLength(out unused);
        }

        /// <summary>
        /// Gets the current number of files, avulsions, or audible annotations on the Index queue.
        /// </summary>
        /// <param name="isAccurate">Whether the length is computed.</param>
        /// <returns>The number of files, avulsions, or audible annotations on the Index queue.</returns>
        public int GetIndexQueueLength(out bool isAccurate)
        {
            // If the server omits the accuracy element, the length is reported as accurate.
            isAccurate = true;
            int len = 0;

            using (HttpClient.HttpRequest req = Session.CreateRequest(new HttpUrl("/+LF/indexlength")))
            {
                using (HttpClient.HttpResponse resp = Session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                    // An empty body is treated as a bad reply rather than a length of zero.
                    if (resp.ContentLength == 0)
                    {
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                    }
                    XmlReader xmlrd = XmlUtil.GetStdReader(resp.GetResponseStream());
                    while (xmlrd.Read())
                    {
                        if (xmlrd.NodeType == XmlNodeType.Element 
							&& xmlrd.NamespaceURI == XmlUtil.LfNamespace)
                        {
                            if (xmlrd.LocalName == "index-queue-length")
                            {
                                len = XmlConvert.ToInt32(xmlrd.ReadString());
                            }
                            else if (xmlrd.LocalName == "index-queue-len-accurate")
                            {
                                isAccurate = XmlUtil.ToBoolean(xmlrd.ReadString());
                            }
                        }
                    }
                    return len;
                }
            }
        }

        /// <summary>
        /// Pauses indexing on the server.
        /// </summary>
        public void PauseIndexing()
        {
            SendIndexingRequest("paused", Session);
        }

        /// <summary>
        /// Resumes indexing on the server if indexing is paused.
        /// </summary>
        public void ResumeIndexing()
        {
            SendIndexingRequest("normal", Session);
        }

        /// <summary>
        /// Tells the server to start queuing all or non-indexed documents.
        /// </summary>
        public void Reindex(IndexOption indexOpt)
        {
            // None sends no request.
            if (indexOpt == IndexOption.None)
            {
                return;
            }
            SendReindexRequest(indexOpt, Session);
        }

        /// <summary>
        /// Mark all entries as not indexed.
        /// </summary>
        public void MarkAllNotIndexed()
        {
            // Marks all entries to be not indexed.
            using (HttpClient.HttpRequest req = Session.CreateRequest(new HttpUrl("/+LF/entry/all")))
            {
                req.Method = HttpVerb.XMARKINDEXED;
                // "F" sets the indexed flag to false on every entry.
                req.Headers.Add("X-LF-IsIndexed", "F");
                using (HttpClient.HttpResponse resp = Session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                }
            }
        }
	
		#endregion

		#region Internal stuff
		
        private void SaveToServer()
        {
            using (HttpClient.HttpRequest req = Session.CreateRequest(new HttpUrl("/+LF/idxconfig")))
			{
                req.Method = HttpVerb.PUT;
                req.ContentType = "application/xml; charset=\"utf-8\"";

                XmlWriter xmlwr = XmlWriter.Create(req.GetRequestStream());
                xmlwr.WriteStartElement(XmlUtil.LfPrefix, "index-configuration", XmlUtil.LfNamespace);
                // Reset takes priority: when it is set, no auto-index value is written in the same
                // request.
                if ((setprops & IndexConfigProperties.Reset) != 0)
                {
                    xmlwr.WriteElementString("reset-index", XmlUtil.LfNamespace, null);
                }
                else if ((setprops & IndexConfigProperties.AutoIndex) != 0)
                {
                    // The request writes "T" or "F", while Refresh reads "1" as on.
                    xmlwr.WriteElementString("auto-index", XmlUtil.LfNamespace, WillAutoIndex ? "T" : "F");
                }
                xmlwr.WriteEndElement();
                xmlwr.Close();

                using (HttpClient.HttpResponse resp = Session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                    if (resp.ContentLength == 0)
                    {
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                    }
                    XmlReader xmlrd = XmlUtil.GetStdReader(resp.GetResponseStream());
					
                    if (!xmlrd.ReadToFollowing("index-configuration", XmlUtil.LfNamespace))
                    {
                        xmlrd.Close();
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                    }
					
					// The setter is used here, so a value differing from the local one sets the
					// AutoIndex flag again; Save then clears it afterwards.
					if (xmlrd.ReadToFollowing("auto-index", XmlUtil.LfNamespace))
					{
                    	WillAutoIndex = XmlConvert.ToBoolean(xmlrd.ReadElementContentAsString());
					}
                    xmlrd.Close();
				}
            }
        }
        private void NoteProperty(IndexConfigProperties prop)
        {
            setprops |= prop;
        }

        private bool IsPropertyModified(IndexConfigProperties prop)
        {
            // True only when every bit in prop is set.
            return (setprops & (IndexConfigProperties)prop) == (IndexConfigProperties)prop;
        }

        /// <summary>
        /// Sends a request that sets the status of the indexing engine.
        /// </summary>
        /// <param name="status">The indexing status to set.</param>
        /// <param name="session">The connection settings to access the server.</param>
        private static void SendIndexingRequest(string status, Session session)
        {
            using (HttpClient.HttpRequest req = session.CreateRequest(new HttpUrl("/+LF/indexstatus")))
            {
                req.Method = HttpVerb.POST;
                req.ContentType = "application/xml; charset=\"utf-8\"";

                XmlWriter xmlwr = XmlWriter.Create(req.GetRequestStream());
                xmlwr.WriteStartElement(XmlUtil.LfPrefix, "index-status-info", XmlUtil.LfNamespace);
                xmlwr.WriteStartElement("index-status", XmlUtil.LfNamespace);
                xmlwr.WriteString(status);
                xmlwr.WriteEndElement();
                xmlwr.WriteEndElement();
                xmlwr.Close();

                using (HttpClient.HttpResponse resp = session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                }
            }
        }

        private static void SendReindexRequest(IndexOption indexOpt, Session session)
        {
            // Any option other than IndexAll asks the server to queue only entries that are not
            // yet indexed.
            using (HttpClient.HttpRequest req = session.CreateRequest(new HttpUrl("/+LF/index/rep?indexall=" + (indexOpt == IndexOption.IndexAll ? "1" : "0"))))
            {
                req.Method = HttpVerb.POST;
                using (HttpClient.HttpResponse resp = session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                }
            }
        }
		#endregion
	}
}

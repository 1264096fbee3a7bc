using System;
using System.Xml;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    // ==================================================================
    //
    // ServerTimeStampAuthority : ITimeStampAuthority
    //
    // ==================================================================

    /// <summary>
    /// Uses the server to fetch the time-stamping information.
    /// </summary>
    public class ServerTimeStampAuthority : ITimeStampAuthority
    {
        /// <summary>
        /// Each flag marks one locally edited property, so that Refresh can keep that value instead
        /// of the server's.
        /// </summary>
        [Flags]
        private enum ServerTSAProperties : int
        {
            DllPath = 0x0001,
            StoreName = 0x0002,
            Thumbprint = 0x0004,
            TsaPath = 0x0008,
            IsEnabled = 0x0010,
            Timeout = 0x0020,

            /// <summary>
            /// All is the set Save assigns after a delete, so that every property counts as
            /// modified on the now-new object.
            /// </summary>
            All = DllPath | StoreName | Thumbprint | TsaPath | IsEnabled | Timeout
        }

        string name, dllpath, storeName, thumbprint, tsapath;
        int timeout;
        bool enabled, willDelete, isNew;
        Server svr;
        // If any properties are set locally, this records it, so if we refresh
        // we keep our local properties.
        [NonSerialized]
        ServerTSAProperties setProps;

        /// <summary>
        /// Creates a new ServerTimeStampAuthority.
        /// </summary>
        /// <param name="server">Server to connect to.</param>
        public ServerTimeStampAuthority(Server server)
        {
            if (server == null)
                throw new ArgumentNullException("server");

            svr = server;
            isNew = true;
        }


        /// <summary>
        /// Gets whether or not this object has been committed to the server.
        /// If the object is new but not yet "Commited", the object cannnot be used for tasks, such as Verifying.
        /// </summary>
        public bool IsNew { get { return isNew; } }

        /// <summary>
        /// Gets whether or not this object has been changed locally.
        /// </summary>
        public bool IsModified
        {
            // Any locally set flag makes the object count as modified, even when the new value
            // matches the server's.
            get { return (setProps != 0); }
        }

        /// <summary>
        /// Gets or sets the name of this object.
        /// </summary>
        public string Name
        {
            get { return name; }
            set
            {
                // The name is the object's key in its URI, so it can only be set before the first
                // commit.
                if (!IsNew)
                    throw new InvalidOperationException("Only new objects supports this operation.");

                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException("Invalid name.", "value");

                name = value;
            }
        }

        /// <summary>
        /// Gets or sets the path to the time-stamping dll.
        /// </summary>
        public string DllPath
        {
            get { return dllpath; }
            set
            {
                // Assigning the same value again does not mark the property as modified.
                if (dllpath != value)
                {
                    dllpath = value;
                    NoteModification(ServerTSAProperties.DllPath);
                }
            }
        }

        /// <summary>
        /// Gets or sets the registry location of the store used for validation.
        /// </summary>
        /// <remarks>
        /// This property is used for specifying the registry key that contains the certificates used 
        /// for TSA validation purposes.
        /// </remarks>
        public string StoreName
        {
            get { return storeName; }
            set
            {
                if (storeName != value)
                {
                    storeName = value;
                    NoteModification(ServerTSAProperties.StoreName);
                }
            }
        }

        /// <summary>
        /// Gets or sets the thumbprint value for identifying the certificate
        /// needed for connecting to the TSA.
        /// </summary>
        public string ThumbPrint
        {
            get { return thumbprint; }
            set
            {
                if (thumbprint != value)
                {
                    thumbprint = value;
                    NoteModification(ServerTSAProperties.Thumbprint);
                }
            }
        }

        /// <summary>
        /// Gets or sets the URL for connecting to the external time-stamping server.
        /// </summary>
        public string TSAPath
        {
            get { return tsapath; }
            set
            {
                if (tsapath != value)
                {
                    tsapath = value;
                    NoteModification(ServerTSAProperties.TsaPath);
                }
            }
        }

        /// <summary>
        /// Gets or sets the timeout value, in seconds, for connecting to the TSA.
        /// </summary>
        public int Timeout
        {
            get { return timeout; }
            set
            {
                if (timeout != value)
                {
                    timeout = value;
                    NoteModification(ServerTSAProperties.Timeout);
                }
            }
        }

        /// <summary>
        /// Gets or sets the enabled state of the TSA instance.
        /// </summary>
        public bool IsEnabled
        {
            get { return enabled; }
            set
            {
                if (enabled != value)
                {
                    enabled = value;
                    NoteModification(ServerTSAProperties.IsEnabled);
                }
            }
        }

        /// <summary>
        /// Specifies that, when saved, the object it should be deleted rather than committed.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">This instance is not attached to a server.</exception>
        public void Delete()
        {
            // Delete only marks the object; nothing is removed until Save. A new object has no
            // name on the server to delete.
            if (IsNew)
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);

            willDelete = true;
        }

        /// <summary>
        /// Refreshes the data in this object.
        /// </summary>
        /// <param name="keepChanges">Specifies whether to preserve changes made locally.</param>
        /// <exception cref="System.InvalidOperationException">This instance has not been committed to the server.</exception>
        /// <exception cref="NoConnectionException">No longer connected to the server. </exception>
        public void Refresh(bool keepChanges)
        {
            if (IsNew)
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);

            if (svr == null)
                throw new NoConnectionException();

            // We retrieve all the properties so that we can fill in the unmodified ones.
            setProps = keepChanges ? setProps : 0;
            // The full server copy is always fetched, and only unmarked properties are taken from
            // it.
            ServerTimeStampAuthority newProps = svr.GetTimeStampAuthority(name);

            // Should we purge edits?
            if (!keepChanges)
            {
                willDelete = false;
                setProps = 0;
            }

            // Should we have some modifications stored locally?
            if (!IsPropertyModified(ServerTSAProperties.DllPath)) this.dllpath = newProps.dllpath;
            // Name and isNew are never refreshed, because the name is the lookup key.
            if (!IsPropertyModified(ServerTSAProperties.IsEnabled)) this.enabled = newProps.enabled;
            if (!IsPropertyModified(ServerTSAProperties.StoreName)) this.storeName = newProps.storeName;
            if (!IsPropertyModified(ServerTSAProperties.Thumbprint)) this.thumbprint = newProps.thumbprint;
            if (!IsPropertyModified(ServerTSAProperties.Timeout)) this.timeout = newProps.timeout;
            if (!IsPropertyModified(ServerTSAProperties.TsaPath)) this.tsapath = newProps.tsapath;
        }

        /// <summary>
        /// Saves the specified object, creating or updating as appropriate.
        /// </summary>
        /// <exception cref="NoConnectionException">No longer connected to the server. </exception>
        public void Save()
        {
            if (svr == null)
                throw new NoConnectionException();

            // A pending delete takes priority over any edits. Afterwards the object is new again,
            // with every property marked, so a later Save re-creates it with the same values.
            if (willDelete)
            {
                svr.DeleteTimeStampAuthority(name);
                // willDelete is cleared, so calling Save again sends a create rather than another
                // delete.
                willDelete = false;
                isNew = true;
                setProps = ServerTSAProperties.All;
            }
            else if (IsNew || IsModified)
            {
                ServerSession serverSess = svr.GetServerSess();
                using (HttpRequest request = serverSess.CreateRequest(GetUri()))
                {
                    request.Method = HttpVerb.PUT;

                    // ToXml writes the body. The URI is the collection path while the object is
                    // new, and the named path after that.
                    using (HttpResponse response = serverSess.SendRequest(request, ToXml, null))
                    {
                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                            throw ProtocolUtil.DecodeError(response);
                    }
                }

                // The object counts as committed only after a 200 response. On failure the
                // exception leaves isNew and the marks unchanged.
                isNew = false;
                setProps = 0;
            }
        }

        /// <summary>
        /// Requests a timestamp for the given data (not supported).
        /// </summary>
        /// <param name="data">Data to time-stamp.</param>
        /// <returns>Timestamp for the data.</returns>
        public byte[] RequestTimestamp(byte[] data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Verifies the timestamp on a document signature.
        /// </summary>
        /// <param name="signature">Signature to verify.</param>
        /// <exception cref="System.InvalidOperationException"><paramref name="signature"/> is new.</exception>
        /// <exception cref="NoConnectionException">
        /// The session owning <paramref name="signature"/> is no longer connected to the 
        /// server.</exception>
        public bool VerifyTimestamp(DocumentSignatureInfo signature)
        {
            if (signature == null)
                throw new ArgumentNullException("signature");

            // A new signature has no server id to send.
            if (signature.IsNew)
                throw new InvalidOperationException("New objects doesn't support this operation.");

            if (!signature.IsConnected)
                throw new NoConnectionException();

            // Find our URI.
            HttpUrl url = GetUri();

            // This overload talks to the server through the signature's session rather than this
            // object's server connection.
            using (HttpRequest request = signature.Session.CreateRequest(url))
            {
                // A custom HTTP method name selects verification on the TSA resource.
                request.Method = "XLFVERIFYTIMESTAMP";
                request.ContentType = ProtocolUtil.XmlContentType;

                // Create the request.
                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                writer.WriteStartElement(XmlUtil.LfPrefix, ProtocolUtil.DocumentSignatureElem, XmlUtil.LfNamespace);
                writer.WriteElementString(XmlUtil.LfPrefix, ProtocolUtil.IdElem, XmlUtil.LfNamespace, XmlConvert.ToString(signature.Id));
                writer.WriteEndElement();
                // Closing the writer flushes the body before the request is sent.
                writer.Close();


                // Send the request.
                using (HttpResponse response = signature.Session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }
                }
            }

            // A result of false is never returned. Any failure the server reports is thrown from
            // DecodeError instead.
            return true;
        }

        /// <summary>
        /// Verifies the timestamp on a document signature.
        /// </summary>
        /// <param name="digitalTimestamp">Signature value and timstamp data to verify.</param>
        /// <param name="cutoffTime">Time at which the certificates must have been valid.</param>
        /// <returns>True if the server verified the timestamp.</returns>
        /// <exception cref="NoConnectionException"><see cref="Server"/> is disconnected.</exception>
        public bool VerifyTimestamp(IRawTimeStamp digitalTimestamp, DateTime cutoffTime)
        {
            if (svr == null)
                throw new NoConnectionException();

            // All three parts are required, because each one is Base64-encoded or read in the
            // body.
            if (digitalTimestamp == null || digitalTimestamp.Value == null || digitalTimestamp.DigitalTimestamp == null)
                throw new ArgumentException("Invalid digital time stamp");

            ServerSession serverSess = svr.GetServerSess();
            using (HttpRequest request = serverSess.CreateRequest(GetUri()))
            {
                request.Method = "XLFVERIFYTIMESTAMP";
                // The timestamp and cutoff are handed to RawTimestampToXml in this array, in this
                // order.
                using (HttpResponse response = serverSess.SendRequest(request, 
                    RawTimestampToXml, new object[] { digitalTimestamp, cutoffTime }))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                }
            }

            // As in the other overload, a result of false is never returned, and failure is thrown
            // instead.
            return true;
        }


        // ==========================================================================
        //
        // Internal Members
        //
        // ==========================================================================

        internal void FromXml(XmlReader reader)
        {
            while (!reader.EOF)
            {
                // Stops at the end of the TSA profile element and leaves the reader on that end
                // tag.
                if (reader.NodeType == XmlNodeType.EndElement &&
                    reader.LocalName == ProtocolUtil.TSAProfile &&
                    reader.NamespaceURI == XmlUtil.LfNamespace)
                    return;   // We read all the information needed.

                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace)
                {
                    switch (reader.LocalName)
                    {
                        // Reading a name marks the object as committed, so later URIs are built
                        // from that name.
                        case ProtocolUtil.NameElem:
                            name = reader.ReadString();
                            isNew = false;
                            break;

                        case ProtocolUtil.TSADLLElem:
                            dllpath = reader.ReadString();
                            break;

                        case ProtocolUtil.TSAStoreNameElem:
                            storeName = reader.ReadString();
                            break;

                        case ProtocolUtil.TSAThumbPrintElem:
                            thumbprint = reader.ReadString();
                            break;

                        case ProtocolUtil.TSAPathElem:
                            tsapath = reader.ReadString();
                            break;

                        case ProtocolUtil.TSATimeoutElem:
                            timeout = XmlConvert.ToInt32(reader.ReadString());
                            break;

                        case ProtocolUtil.Enable:
                            {
                                string val = reader.ReadString();
                                // Only "1" and "T" count as enabled. Any other text, including
                                // "true", reads as disabled.
                                enabled = (val == "1" || val == "T");
                            }
                            // Unrecognised elements are not skipped. The Read below steps into
                            // their content.
                            break;
                    }
                }
                reader.Read();
            }
        }

        private void ToXml(XmlWriter writer, object[] objects)
        {
            writer.WriteStartElement(XmlUtil.LfPrefix, ProtocolUtil.TSAProfile, XmlUtil.LfNamespace);

            // The name goes into the body only on create. After that the name is already part of
            // the URI.
            if (isNew)
            {
                writer.WriteElementString(XmlUtil.LfPrefix, ProtocolUtil.NameElem, XmlUtil.LfNamespace, name);
            }

            writer.WriteElementString(XmlUtil.LfPrefix, ProtocolUtil.TSADLLElem, XmlUtil.LfNamespace, dllpath);
            // Enabled is written as "1" or "0", which FromXml reads back correctly.
            writer.WriteElementString(XmlUtil.LfPrefix, ProtocolUtil.Enable, XmlUtil.LfNamespace, enabled ? "1" : "0");
            writer.WriteElementString(XmlUtil.LfPrefix, ProtocolUtil.TSAStoreNameElem, XmlUtil.LfNamespace, storeName);
            writer.WriteElementString(XmlUtil.LfPrefix, ProtocolUtil.TSAThumbPrintElem, XmlUtil.LfNamespace, thumbprint);
            writer.WriteElementString(XmlUtil.LfPrefix, ProtocolUtil.TSATimeoutElem, XmlUtil.LfNamespace, XmlConvert.ToString(timeout));
            writer.WriteElementString(XmlUtil.LfPrefix, ProtocolUtil.TSAPathElem, XmlUtil.LfNamespace, tsapath);

            writer.WriteEndElement();    // </lf:tsaprofile>
        }

        private void RawTimestampToXml(XmlWriter writer, object[] objects)
        {
            // Convert all objects to local types.
            IRawTimeStamp digitalTimestamp = (IRawTimeStamp)objects[0];
            DateTime cutoffTime = (DateTime)objects[1];

            // Local fields.
            string cutoffTimeString = cutoffTime.ToUniversalTime().ToString("R");

            // Create the request.

            writer.WriteStartElement(XmlUtil.LfPrefix, ProtocolUtil.DigitalTimestampElem, XmlUtil.LfNamespace);
            writer.WriteElementString(XmlUtil.LfPrefix, ProtocolUtil.SignatureValueElem, XmlUtil.LfNamespace,
                Convert.ToBase64String(digitalTimestamp.Value));
            writer.WriteElementString(XmlUtil.LfPrefix, ProtocolUtil.DigitalTimestampDataElem, XmlUtil.LfNamespace,
                Convert.ToBase64String(digitalTimestamp.DigitalTimestamp));
            writer.WriteElementString(XmlUtil.LfPrefix, ProtocolUtil.CutoffTimeElem, XmlUtil.LfNamespace,
                cutoffTimeString);
            writer.WriteEndElement();
        }

        private HttpUrl GetUri()
        {
            // A new object posts to the collection path, while a committed one is addressed by its
            // name.
            if (!isNew)
            {
                return GetUri(name);
            }
            else
            {
                return new HttpUrl(ProtocolUtil.PATH_tsa);
            }
        }

        internal static HttpUrl GetUri(string name)
        {
            HttpUrl url = new HttpUrl(ProtocolUtil.PATH_tsa);
            url.AddPathComponent(name);

            return url;
        }

        private void NoteModification(ServerTSAProperties property)
        {
            setProps |= property;
        }

        private bool IsPropertyModified(ServerTSAProperties property)
        {
            return ((setProps & property) != 0);
        }
    }
}

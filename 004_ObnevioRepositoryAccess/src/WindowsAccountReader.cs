namespace Obnevio.RepositoryAccess {
    using System;
    using System.Xml;
    using Obnevio.HttpClient;
    using Obnevio.RepositoryAccess.Properties;

    using SID = System.Security.Principal.SecurityIdentifier;
    
    /// <summary>
    /// Allows for reading of Windows account information from the Enterprise Applications Server.
    /// </summary>
    public sealed class WindowsAccountReader : ObnevioObjectReader<TrusteeInfo> {
		/// <summary>
		/// A null session marks the reader as closed, and Close sets it to null last.
		/// </summary>
		private Session session;
        private HttpRequest request;
        private HttpResponse response;
        private XmlReader reader;

        /// <summary>
        /// Determines if the collection is closed.
        /// </summary>
        /// <value><b>true</b> if the collection is closed; <b>false</b> otherwise.</value>
        public override bool IsClosed {
			// Closed is keyed only on the session, so the other fields are expected to be non-null
			// whenever this returns false.
			get { return (session == null); }
		}

        /// <summary>
        /// Sends the request at once through Reset, so the object exists only if the server
        /// answered OK with a col element.
        /// </summary>
        internal WindowsAccountReader(HttpUrl uri, Session session) {
            this.session = session;
            bool ok = false;
            try {
                request = session.CreateRequest(uri);
                Reset();
                ok = true;
            } finally {
                if (!ok) {
                    if (reader != null)
                        reader.Close();
                    if (response != null)
                        response.Close();
                    if (request != null)
                        request.Close();
                }
            }
        }

        /// <summary>
        /// Closes the collection.
        /// </summary>
        public override void Close() {
            if (!IsClosed) {
                current = null;
                // Closes the reader before the response stream it reads from, and the response
                // before the request that produced it.
                if (reader != null) { reader.Close(); reader = null; }
                if (response != null) { response.Close(); response = null; }
                request.Close(); request = null;
                session = null;
            }
        }

        /// <summary>
        /// Reads the next record of information items.
        /// </summary>
        /// <returns><b>true</b> if a record could be read; <b>false</b> if the collection was at the end.</returns>
        public override bool Read() {
            if (IsClosed)
                throw new InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);
            // Each winacct element that follows in the common namespace is one record. When there
            // is no further element, the collection has ended.
            if (!reader.ReadToFollowing("winacct", XmlUtil.LfNamespace))
                return false;
            current = new TrusteeInfo(session);
            current.FromXml(reader);
            return true;
        }

        /// <summary>
        /// Resets the reader back to the beginning of the collection.
        /// </summary>
        public override void Reset() {
            // Reset reissues the same request, so every enumeration costs a new round trip to the
            // server.
            if (IsClosed)
                throw new InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);
			// The previous reader and response must be released before a new response is
			// requested, or the old connection would stay open.
			if (reader != null) {
				reader.Close();
				reader = null;
			}
			if (response != null) {
				response.Close();
				response = null;
			}
			response = session.SendRequest(request);
			if (response.StatusCode != System.Net.HttpStatusCode.OK) {
				// The error is decoded before the response is closed and the error thrown, so the caller is
				// left with no open response.
				Exception error = ProtocolUtil.DecodeError(response);
				response.Close();
				response = null;
				throw error;
			}
			reader = XmlUtil.GetStdReader(response.GetResponseStream());
			// The reader is positioned inside the col container, so the following Read calls find
			// records only after it.
			if (!reader.ReadToFollowing("col", XmlUtil.LfNamespace))
				throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
			current = null;
        }
	}
}

using System.Xml;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// A reader for information about trustees that comes from an LDAP directory.
    /// </summary>
    public sealed class LdapAccountReferenceReader : ObnevioObjectReader<TrusteeInfo>
    {
        private Session session;
        private HttpRequest request;
        private HttpResponse response;
        private XmlReader reader;

        internal LdapAccountReferenceReader(HttpUrl uri, Session session)
        {
            this.session = session;
            bool success = false;
            try
            {
                this.request = session.CreateRequest(uri);
                Reset();
                success = true;
            }
            finally
            {
                if (!success)
                {
                    // The fields are closed here if construction fails, because the caller never
                    // receives the object and so cannot call Close.
                    if (this.reader != null) this.reader.Close();
                    if (this.response != null) this.response.Close();
                    if (this.request != null) this.request.Close();
                }
            }
        }

        /// <summary>
        /// True if the enumeration is closed; otherwise, false. The <see cref="IsClosed" /> property is false 
        /// if the enumeration has been neither closed by a call to <see cref="Close()" /> nor by exhaustion; however, 
        /// even when <see cref="IsClosed" /> is false, the end of the enumeration may not have been 
        /// reached.
        /// </summary>
        public override bool IsClosed
        {
            get
            {
                // A null session marks the reader as closed, and Close is the only place that sets
                // it to null.
                return this.session == null;
            }
        }

        /// <summary>
        /// Halts any remaining iteration and releases all resources 
        /// associated with this reader. 
        /// </summary>
        /// <remarks>
        /// Calling this method is equivalent to discarding the
        /// reader. <para/>
        /// If more data is available from the server than was
        /// read, the data is not drained.  This may result in
        /// longer that necessary processing time at the server
        /// because this connection will wait for the server to
        /// read the data that is still in the pipeline.
        /// </remarks>
        public override void Close()
        {
            if (!this.IsClosed)
            {
                // The current record is cleared so that it is not read after the reader has been
                // closed.
                this.current = null;

                if (this.reader != null) this.reader.Close();
                this.reader = null;

                if (this.response != null) this.response.Close();
                this.response = null;

                this.request.Close();
                this.request = null;

                this.session = null;
            }
        }

        /// <summary>
        /// Sets the reader so that it is located immediately before
        /// the first row of data and aborts any remaining iteration
        /// of the rows.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">The reader has been closed.</exception>
        /// <exception cref="ObnevioException">There was an exception on the server.</exception>
        public override void Reset()
        {
            if (this.IsClosed)
            {
                throw new System.InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);
            }
            if (this.reader != null)
            {
                this.reader.Close();
                this.reader = null;
            }
            if (this.response != null)
            {
                this.response.Close();
                this.response = null;
            }
            // Each Reset sends the same request again and reads a new response instead of
            // rewinding the old stream.
            this.response = this.session.SendRequest(this.request);

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                // The error is decoded from the response before it is closed, and it is left
                // in the field for Close to handle.
                var error = ProtocolUtil.DecodeError(this.response);
                this.response.Close();
                throw error;
            }
            this.reader = XmlUtil.GetStdReader(response.GetResponseStream());

            // Reset advances past the "col" element so that Read starts scanning for "ldapacct"
            // records after it; a response without that element is treated as malformed.
            if (!this.reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }

            current = null;
        }

        /// <summary>
        /// Advances the reader to the next record in the set of response records.<para/>
        /// </summary>
        /// <returns>
        /// Returns a Boolean value. True indicates record is available; 
        /// False indicates no more records to read
        /// </returns>
        /// <exception cref="ObnevioException">There was an exception on the server.</exception>
        public override bool Read()
        {
            if (IsClosed)
            {
                throw new System.InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);
            }

            // Returning false leaves the reader open, so the caller still has to call Close to
            // release the response.
            if (!this.reader.ReadToFollowing("ldapacct", "http://obnevio.com/namespaces/cr/"))
            {
                return false;
            }

            // Each record gets its own TrusteeInfo, which keeps the session and reads its fields
            // from the XML at the current position.
            current = new TrusteeInfo(session);
            current.FromXml(reader);

            return true;
        }
    }
}

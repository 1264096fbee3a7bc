namespace Obnevio.RepositoryAccess
{
    using System;
    using System.Xml;

    /// <summary>
    /// Used to enumerate <see cref="StampInfo"/> objects.
    /// </summary>
    /// <remarks>
    /// Example, to enumerate all stamps for document 123:
    /// <code><![CDATA[Repository repo = ...;
    /// EntryStampManager esm = repo.EntryStampManager;
    /// using (StampInfoReader reader = esm.StampInfoReader)
    /// {
    ///     while (reader.Read())
    ///     {
    ///         StampInfo stampInfo = reader.Current;
    ///     }
    /// }]]></code>
    /// </remarks>
    public sealed class StampInfoReader : ObnevioObjectReader<StampInfo>
    {
        /// <summary>
        /// The session object used on this operation.
        /// </summary>
        private Session session;

        /// <summary>
        /// The HTTP request used on this operation.
        /// </summary>
        private HttpClient.HttpRequest request;

        /// <summary>
        /// The HTTP response used on this operation.
        /// </summary>
        private HttpClient.HttpResponse response;

        /// <summary>
        /// The XMLReader used to read the server reply.
        /// </summary>
        private XmlReader reader;

        /// <summary>
        /// Gets a value indicating whether the reader is closed.
        /// </summary>
        public override bool IsClosed
        {
            get
            {
                // The reader counts as closed once Close has cleared the session.
                return this.session == null;
            }
        }

        /// <summary>
        /// Initializes a new instance of the StampInfoReader class.
        /// </summary>
        /// <param name="uri">The request uri.</param>
        /// <param name="session">The sesion used on this operation.</param>
        internal StampInfoReader(HttpUrl uri, Session session)
        {
            this.session = session;
            // If the request or Reset throws, whatever was opened so far is released before the
            // exception leaves the constructor.
            bool success = false;
            try
            {
                this.request = session.CreateRequest(uri);
                // The request is sent here through Reset, so construction already waits on the
                // server reply.
                this.Reset();
                success = true;
            }
            finally
            {
                if (!success)
                {
                    if (this.reader != null)
                    {
                        this.reader.Close();
                    }

                    if (this.response != null)
                    {
                        this.response.Close();
                    }

                    if (this.request != null)
                    {
                        this.request.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Closes the reader and frees all associated resources.
        /// </summary>
        public override void Close()
        {
            if (this.IsClosed)
            {
                return;
            }

            // Current is cleared so a closed reader never exposes the last stamp.
            this.current = null;

            // destroy the reader
            if (this.reader != null)
            {
                this.reader.Close();
            }

            this.reader = null;

            // destroy response & request
            if (this.response != null)
            {
                this.response.Close();
            }

            this.response = null;
            // The request is never null here, because the constructor fails unless it was created.
            this.request.Close();
            this.request = null;

            // finally close the session
            this.session = null;
        }

        /// <summary>
        /// Reads the next StampInfo object, if any.
        /// </summary>
        /// <returns>True if there are more stamps. False if not.</returns>
        /// <exception cref="System.InvalidOperationException">Thrown if this object has been Close()'d.</exception>
        public override bool Read()
        {
            if (this.IsClosed)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            }

            // check end of text and end of entrylist
            if (this.reader.EOF || (this.reader.NodeType == XmlNodeType.EndElement && this.reader.LocalName == "col"))
            {
                return false;
            }

            // Everything that is not a publicstamp or personalstamp element in the repository
            // namespace is skipped.
            while (!this.reader.EOF)
            {
                // is this a new entry?
                if (this.reader.NodeType == XmlNodeType.Element && this.reader.NamespaceURI == "http://obnevio.com/namespaces/cr/" && (this.reader.LocalName == "publicstamp" || this.reader.LocalName == "personalstamp"))
                {
                    // yep
                    break;
                }
                else
                {
                    // no, continue
                    this.reader.Read();
                    continue;
                }
            }

            // are we EOF?
            if (this.reader.EOF)
            {
                return false;
            }

            // Read relies on FromXml moving the reader off this element. If it does not, the next
            // call parses the same stamp again.
            this.current = new StampInfo(this.session);
            this.current.FromXml(this.reader);
            return true;
        }

        /// <summary>
        /// Resets to read all possible entries.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Thrown if this object has been Close()'d.</exception>
        public override void Reset()
        {
            if (this.IsClosed)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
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

            // Every Reset sends the same request again, and reading starts over from the new
            // reply.
            this.response = this.session.SendRequest(this.request);
            if (this.response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                this.response.Close();
                throw ProtocolUtil.DecodeError(this.response);
            }

            this.reader = XmlUtil.GetStdReader(this.response.GetResponseStream());
            // The reply must contain a col element in the repository namespace. Otherwise
            // MalformedDataException is thrown.
            if (!this.reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
            {
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
            }

            // This steps past the col start tag, so the first Read begins at its content.
            this.reader.Read();
            this.current = null;
        }
    }
}

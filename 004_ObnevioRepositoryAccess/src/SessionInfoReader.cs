using System;
using System.Xml;
using System.Diagnostics;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents a read-only, forward-only result-set of SessionInfo objects.
    /// </summary>
    /// <seealso cref="SessionInfo"/>
    public sealed class SessionInfoReader : ObnevioObjectReader<SessionInfo>
    {
        #region public properties

        /// <summary>
        /// Gets if the operation is complete and the <see cref="Close"/> method does not need to be called.
        /// </summary>
        public override Boolean IsClosed { get { return session == null; } }

        #endregion public properties
        #region implementation

        /// <summary>
        /// Sends the request straight away through Reset. If anything fails, whatever was opened is
        /// closed before the exception propagates.
        /// </summary>
        internal SessionInfoReader(HttpUrl uri, Session session)
        {
            // The session is assigned first so that Reset does not see the reader as closed.
            this.session = session;

            Boolean initSuccessful = false;

            try
            {
                this.request = session.CreateRequest(uri);

                this.Reset();
                initSuccessful = true;
            }
            finally
            {
                if (!initSuccessful)
                {
                    if (this.reader != null)
                        this.reader.Close();

                    if (this.response != null)
                        this.response.Close();

                    if (this.request != null)
                        this.request.Close();
                }
            }
        }

        private Session session;

        private HttpRequest request;
        private HttpResponse response;

        private XmlReader reader;

        /// <summary>
        /// Closes the reader, releasing any resources being held on the client or the server.
        /// Use this method to release, as quickly as possible, resources that cannot be garbage collected.
        /// The reader must be closed before its parent Session object can be used again.
        /// </summary>
        /// <remarks><para>Closing a reader early does not affect query logs kept about who is reading content.</para></remarks>
        public override void Close()
        {
            // Close can be called more than once. Once it has run, session is null, IsClosed
            // reports true, and later calls return here.
            if (this.IsClosed)
                return;

            this.current = null;

            // Resources are released in reverse order of creation: reader, then response, then
            // request.
            if (this.reader != null)
                this.reader.Close();
            this.reader = null;

            if (this.response != null)
                this.response.Close();
            this.response = null;

            this.request.Close();
            this.request = null;

            this.session = null;
        }

        /// <summary>
        /// Reads a SessionInfo in the SessionInfoReader.
        /// </summary>
        /// <returns><see langword="true"/> if the reader was successfully advanced to the next searchResult; <see langword="false"/> if there are no more results.</returns>
        public override Boolean Read()
        {
            if (this.IsClosed)
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);

            // The result set ends at the closing "col" element, or at the end of the document.
            if (reader.EOF ||
                (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "col"))
                return false;

            // We are already startit "sess" Element (Some liberty is taken when we first create the SessionInfoReader to save some state)
            if ((reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/" && reader.LocalName == "sess") ||
                reader.ReadToFollowing("sess", "http://obnevio.com/namespaces/cr/"))
            {
                // SessionInfo reads its data from the shared XmlReader, so the reader's position
                // after this call decides where the next Read starts.
                this.current = new SessionInfo(this.reader, session);
            }
            else
            {
                Debug.Assert(current == null);
                return false; // Most likely an empty list
            }

            return true;
        }

        /// <summary>
        /// Reset reader back to the beginning of the result set
        /// </summary>
        public override void Reset()
        {
            if (this.IsClosed)
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);

            // clean up connections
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

            this.response = session.SendRequest(request);
            // Any status other than 200 is turned into an exception decoded from the response.
            if ((int)this.response.StatusCode != 200)
            {
                Exception error = ProtocolUtil.DecodeError(this.response);
                this.response.Close();
                this.response = null;
                throw error;
            }

			this.reader = XmlUtil.GetStdReader(response.GetResponseStream());
            // A response without a "col" element is rejected as malformed.
            if (!reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
            
            // Moves past the "col" start tag onto its first child, so Read can check for "sess" or
            // for an empty collection.
            reader.Read();

            this.current = null;
        }

        #endregion implementation
    }
}

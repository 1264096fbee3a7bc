using System;
using System.Net;
using System.Xml;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess.Discussions
{
    /// <summary>
    /// Provides the ability to load Topics from the server in a cursor-like manner.
    /// </summary>
    public sealed class TopicInfoReader : ObnevioObjectReader<TopicInfo>
    {
        /// <summary>
        /// A null session marks the reader as closed. Close clears the session last, after
        /// releasing the HTTP objects.
        /// </summary>
        private Session session;
        private HttpRequest request;
        private HttpResponse response;
        private XmlReader reader;


        /// <summary>
        /// Gets whether or not this Enumerator is closed for reading.
        /// </summary>
        public override bool IsClosed
        {
            get { return session == null; }
        }

        /// <summary>
        /// Sends the request at once through Reset. If that fails, the finally block closes
        /// whatever was opened, because the caller never gets an object to close.
        /// </summary>
        internal TopicInfoReader(HttpUrl uri, Session session)
        {
            this.session = session;

            bool ok = false;
            try
            {
                request = session.CreateRequest(uri);
                Reset();
                ok = true;
            }
            finally
            {
                if (!ok)
                {
                    if (reader != null) reader.Close();
                    if (response != null) response.Close();
                    if (request != null) request.Close();
                }
            }
        }

        /// <summary>
        /// Closes the internal cursor. 
        /// </summary>
        public override void Close()
        {
            if (!IsClosed)
            {
                // Close is idempotent, and after it every Read or Reset throws
                // InvalidOperationException.
                current = null;
                if (reader != null) reader.Close();
                reader = null;
                if (response != null) response.Close();
                response = null;
                request.Close();
                request = null;
                session = null;
            }
        }

        /// <summary>
        /// Attempts to read the next entry from the XML stream.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// This invocation of this EnumEntries has had Close() called on it.
        /// </exception>
        public override bool Read()
        {
            if (IsClosed)
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);

            // This scans forward for the next topic element in the repository namespace. At the
            // end of the stream it returns false, and current keeps the last topic that was read.
            if (!reader.ReadToFollowing("topic", XmlUtil.LfNamespace))
                return false;

            current = new TopicInfo(session);
            // FromXml consumes the topic, which leaves the reader ready to find the next one.
            current.FromXml(reader);

            return true;
        }

        /// <summary>
        /// Resets the reader to it's beginning.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// This invocation of this EnumEntries has had Close() called on it.
        /// </exception>
        public override void Reset()
        {
            // Reset sends the whole request again and re-reads from the beginning of a new
            // response, so earlier results are lost.
            if (IsClosed)
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);

            if (reader != null)
            {
                reader.Close();
                reader = null;
            }

            if (response != null)
            {
                response.Close();
                response = null;
            }

            // The same HttpRequest object is sent again on every Reset.
            response = session.SendRequest(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                response.Close();
                throw ProtocolUtil.DecodeError(response);
            }

            reader = XmlUtil.GetStdReader(response.GetResponseStream());
            
            // The root must be <col>.
            if (!reader.ReadToFollowing(ProtocolUtil.ColElem, XmlUtil.LfNamespace))
            {
                // When the body has no col root the response stays open here. It is released later
                // by Close or by the constructor's cleanup.
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
            }

            current = null;
        }
    }
}

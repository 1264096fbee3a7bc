using System;
using System.Xml;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents a read-only, forward-only result-set of the long operations running on the
    /// repository.
    /// </summary>
    /// <seealso cref="LongOperation"/>
    public sealed class LongOperationReader : ObnevioObjectReader<LongOperation>
    {
        private Session session;
        private HttpRequest request;
        private HttpResponse response;
        private XmlReader reader;

        internal LongOperationReader(HttpUrl uri, Session session)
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
                    if (this.reader != null) this.reader.Close();
                    if (this.response != null) this.response.Close();
                    if (this.request != null) this.request.Close();
                }
            }
        }

        /// <summary>
        /// True if the reader has been closed; otherwise, false.
        /// </summary>
        public override bool IsClosed
        {
            get { return this.session == null; }
        }

        /// <summary>
        /// Releases the reply and the request. The operations themselves keep running.
        /// </summary>
        public override void Close()
        {
            if (!this.IsClosed)
            {
                this.current = null;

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
        }

        /// <summary>
        /// Sends the request again and positions the reader before the first operation.
        /// </summary>
        /// <exception cref="InvalidOperationException">The reader has been closed.</exception>
        public override void Reset()
        {
            if (this.IsClosed)
            {
                throw new InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);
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
            this.response = this.session.SendRequest(this.request);

            if ((int)this.response.StatusCode != 200)
            {
                this.response.Close();
                throw ProtocolUtil.DecodeError(this.response);
            }
            this.reader = XmlUtil.GetStdReader(response.GetResponseStream());

            current = null;
        }

        /// <summary>
        /// Advances to the next operation; each one is an "opstatus" element of the reply.
        /// </summary>
        /// <returns>True if an operation was read; false at the end of the list.</returns>
        public override bool Read()
        {
            if (IsClosed)
            {
                throw new InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);
            }

            if (!this.reader.ReadToFollowing("opstatus", "http://obnevio.com/namespaces/cr/"))
            {
                return false;
            }

            // The id comes from the opid element; FromXml stops on the opstatus end tag.
            LongOperation operation = new LongOperation(Guid.Empty, this.session);
            operation.FromXml(this.reader);
            current = operation;

            return true;
        }
    }
}

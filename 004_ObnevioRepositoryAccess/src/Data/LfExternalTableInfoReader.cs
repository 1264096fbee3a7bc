using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Xml;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Data
{
    /// <summary>
    /// Defines a forward-only, read-only reader of <see cref="T:LfExternalTableInfo"/> objects using a <see cref="T:XmlReader"/>.
    /// </summary>
    public class LfExternalTableInfoReader : ObnevioObjectReader<LfExternalTableInfo>
    {
        /// <summary>
        /// A null session is what marks the reader as closed, so it is cleared last in Close and
        /// every other member checks it first.
        /// </summary>
        private Session session;

        private HttpRequest request;
        private HttpResponse response;
        private XmlReader reader;

        /// <summary>
        /// Returns whether or not this <see cref="T:LfExternalTableInfoReader"/> is closed.
        /// </summary>
        /// <value><b>true</b> if the Reader is closed, <b>false</b> otherwise.</value>
        public override bool IsClosed
        {
            get { return this.session == null; }
        }

        /// <summary>
        /// Creates a new instance of a <see cref="T:LfExternalTableInfoReader"/>.
        /// </summary>
        /// <param name="uri">The URI of the enumerator request.</param>
        /// <param name="session">The session.</param>
        /// <exception cref="T:System.InvalidOperationException">If the reader is closed.</exception>
        /// <exception cref="T:System.ObjectDisposedException">If session object has been garbage collected.</exception>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "Read")]
        internal LfExternalTableInfoReader(HttpUrl uri, Session session)
        {
            this.session = session;

            // The flag is set only after Reset succeeds, so the finally block releases partly
            // built resources only when construction throws.
            bool constructed = false;
            try
            {
                this.request = session.CreateRequest(uri);
                // Reset sends the request and positions the reader inside the outer list element,
                // so the constructor leaves the cursor ready for the first Read.
                Reset();
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    // Each handle is checked because the failure may come before the request, the
                    // response or the reader has been created.
                    if (this.reader != null)
                        this.reader.Close();
                    if (this.response != null)
                        this.response.Close();
                    if (this.request != null)
                        this.request.Close();
                }
            }
        }

        /// <summary>
        /// Releases the resources associated with this reader.
        /// </summary>
        /// <exception cref="T:System.IO.IOException">If a connection error occurs.</exception>
        public override void Close()
        {
            if (!IsClosed)
            {
                // The current item is dropped before the handles close so that it cannot be read
                // from a reader that has been shut.
                current = null;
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
        /// Reads the next upcoming <see cref="LfExternalTableInfo"/>. 
        /// Call <see cref="Current"/> to get the returned item.
        /// </summary>
        /// <returns><b>true</b> if another object was read, <b>false</b> otherwise </returns>
        /// <exception cref="T:System.InvalidOperationException">If the <see cref="T:IEnumerableReader"/> is closed.</exception>
        /// <exception cref="T:ObnevioBadDataException">If a protocol error occurs.</exception>
        /// <exception cref="T:ObnevioServerException">If a server error occurs.</exception>
        /// <exception cref="T:System.IO.IOException">If a connection error occurs.</exception>
        /// <exception cref="T:System.ObjectDisposedException">If session object has been garbage collected.</exception>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope",
            Justification = "These locals are disposed later. If they throw exceptions they're doing it before we create a disposable object.")]
        public override bool Read()
        {
            if (IsClosed)
                throw new InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);

            // This skips to the next item element anywhere after the cursor; when none is left it
            // returns false and the current item stays unchanged.
            if (this.reader.ReadToFollowing("external-db", XmlUtil.LfNamespace))
            {
                current = new LfExternalTableInfo();
                // Each item keeps the session so it can make further requests of its own later.
                current.Session = this.session;
                current.FromXml(this.reader);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reset the reader.
        /// </summary>
        /// <exception cref="T:System.Net.WebException">If a connection error occurs.</exception>
        /// <exception cref="T:ObnevioServerException">If a server error occurs.</exception>
        /// <exception cref="T:ObnevioBadDataException">If the response has malformed data.</exception>
        /// <exception cref="T:System.ObjectDisposedException">If session object has been garbage collected.</exception>
        /// <exception cref="T:System.InvalidOperationException">If the <see cref="T:IEnumerableReader"/> is closed.</exception>
        public override void Reset()
        {
            if (IsClosed)
                throw new InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);

            // The old reader and response are closed before the same request is sent again, so one
            // request object serves every reset.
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

            // Any status other than success is turned into the server's decoded error, after the
            // response is closed.
            if ((int)this.response.StatusCode != (int)System.Net.HttpStatusCode.OK)
            {
                this.response.Close();
                throw ProtocolUtil.DecodeError(this.response);
            }

            this.reader = XmlUtil.GetStdReader(this.response.GetResponseStream());

            // strip off some guff at the top
            if (!this.reader.ReadToFollowing("external-dbs", XmlUtil.LfNamespace))
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            // After a reset nothing is current until the next Read.
            current = null;
        }
    }
}

/*
 * Enumerates custom audit reasons from the repository server, one per Read. The constructor builds
 * a single request for the custom audit list and calls Reset, which sends it and moves an XML
 * reader to the first col element. Each Read then advances to the next customauditreason element
 * and fills a new CustomAuditReason from it. Close releases the reader, response and request and
 * clears the session, which is all IsClosed checks.
 */
using System;
using System.Xml;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess.Audit
{
    /// <summary>
    /// A forward only enumerator class for the custom audit reason query results.
    /// </summary>
    public sealed class CustomAuditReasonReader : ObnevioObjectReader<CustomAuditReason>
    {
        /// <summary>
        /// Every element looked up in the response must be in this namespace, because
        /// ReadToFollowing matches the name and the namespace together.
        /// </summary>
        private const string CR_NAMESPACE = "http://obnevio.com/namespaces/cr/";

        private Session session;
        private HttpRequest request;
        private HttpResponse response;
        private System.Xml.XmlReader reader;

        /// <summary>
        /// Whether or not the current enumerator is closed.
        /// </summary>
        public override bool IsClosed
        {
            // The closed state rests only on session, which Close clears last; once it is null,
            // Read and Reset throw.
            get { return session == null; }
        }


        public CustomAuditReasonReader(Session session)
        {
            this.session = session;

            // clean up these instance variables in case of an exception.
            bool success = false;
            try
            {
                // The request is created once and kept; each Reset sends this same request again.
                request = session.CreateRequest(new HttpUrl("/+LF/customaudit"));
                Reset();
                success = true;
            }
            finally
            {
                // If Reset throws, whatever it had opened is closed here before the exception
                // leaves, since no caller ever gets a reference with which to close it.
                if (!success)
                {
                    if (reader != null)
                        reader.Close();

                    if (response != null)
                        response.Close();

                    if (request != null)
                        request.Close();
                }
            }

        }

        /// <inheritdoc />
        public override void Close()
        {
            if (!IsClosed)
            {
                current = null;
                if (reader != null)
                    reader.Close();
                reader = null;
                if (response != null)
                    response.Close();
                response = null;
                request.Close();
                request = null;
                session = null;
            }
        }

        /// <inheritdoc />
        public override bool Read()
        {
            if (IsClosed)
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);

            // Returns false once no further reason element follows, and current keeps the last
            // reason read.
            if (!reader.ReadToFollowing("customauditreason", CR_NAMESPACE))
                return false;

            current = new CustomAuditReason(session);
            // FromXml reads from the shared reader, so the next Read continues from wherever it
            // stopped.
            current.FromXml(reader);
            return true;
        }

        /// <inheritdoc />
        public override void Reset()
        {
            if (IsClosed)
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);

            // The earlier reader and response are closed first, so a second Reset starts over from
            // the top of a fresh response.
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

            response = session.SendRequest(request);
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                // On a status other than OK, Reset ends with the decoded server error and does not
                // parse a body.
                response.Close();
                throw ProtocolUtil.DecodeError(response);
            }

            reader = XmlUtil.GetStdReader(response.GetResponseStream());
            // A response without a col element is rejected as malformed.
            if (!reader.ReadToFollowing("col", CR_NAMESPACE))
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

            // Nothing is current until the first Read after a Reset.
            current = null;
        }
    }
}

/*
 * Streams form logic rule records from a server response. The constructor creates one request and
 * calls Reset, which sends it, checks for HTTP 200 and positions an XML reader just past the "col"
 * element. Each Read advances to the next "formlogicrule" element and builds a new
 * FormLogicRuleInfo from it into current. A null session marks the reader as closed. Close
 * releases the reader, response and request, after which Read and Reset throw. Calling Reset again
 * re-sends the same request and restarts from the first record.
 */
using System;
using System.Xml;
using System.Diagnostics.CodeAnalysis;

using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Provides for the sequential reading of <see cref="Obnevio.RepositoryAccess.FormLogicRuleInfo"/> objects from a Repository Server.
    /// </summary>
    public class FormLogicRuleInfoReader : ObnevioObjectReader<FormLogicRuleInfo>
    {
        /// <summary>
        /// Set only by the constructor and cleared by Close; IsClosed is true exactly when this is
        /// null.
        /// </summary>
        private Session session;
        private HttpRequest request;
        private HttpResponse response;
        private XmlReader reader;

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
        public override bool IsClosed
        {
            get { return session == null; }
        }

        /// <summary>
        /// Constructs a new form logic rule info reader
        /// </summary>
        /// <param name="uri">The HttpURL to be used for querying the Obnevio server</param>
        /// <param name="session">Session instance used for accessing the server.</param>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
        internal FormLogicRuleInfoReader(HttpUrl uri, Session session)
        {
            this.session = session;

            // ok stays false if CreateRequest or Reset throws, so the finally block closes
            // whatever was opened before the exception reaches the caller.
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
                    if (reader != null)
                        reader.Close();
                    if (response != null)
                        response.Close();
                    if (request != null)
                        request.Close();
                }
            }
        }

        /// <inheritdoc/>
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

                // No null check is needed here, because a reader that is not closed always has a
                // request from the constructor.
                request.Close();
                request = null;

                session = null;
            }
        }

        /// <inheritdoc/>
        public override bool Read()
        {
            if (IsClosed)
                throw new InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_OPERATION_NOT_RUNNING);

            // ReadToFollowing returns false at the end of the document, so Read reports no more
            // records and leaves current as it was.
            if (!reader.ReadToFollowing(
                "formlogicrule", "http://obnevio.com/namespaces/cr/"))
                return false;

            current = new FormLogicRuleInfo(session);
            current.FromXml(reader);
            return true;
        }

        /// <inheritdoc/>
        public override void Reset()
        {
            if (IsClosed)
                throw new InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_OPERATION_NOT_RUNNING);

            // Closing the previous reader and response first means a repeated Reset does not leave
            // the earlier stream open.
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
            // Any status other than 200, including other 2xx codes, is turned into an exception
            // decoded from the response.
            if ((int)response.StatusCode != 200)
            {
                response.Close();
                throw ProtocolUtil.DecodeError(response);
            }

            reader = XmlUtil.GetStdReader(response.GetResponseStream());
            // A response without a "col" element is rejected as malformed before any Read happens.
            if (!reader.ReadToFollowing(
                "col", "http://obnevio.com/namespaces/cr/"))
                throw new MalformedDataException(Obnevio.RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);

            // current stays null until the first successful Read.
            current = null;
        }
    }
}

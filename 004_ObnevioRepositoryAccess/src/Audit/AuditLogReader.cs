/*
 * Streams audit log entries from the server. The constructor builds one GET request for
 * "/+LF/auditlog", and Reset sends it, requires status 200 and moves an XML reader past the first
 * LF "col" element. Each Read then moves on to the next "auditlog" element and builds an AuditLog
 * from that shared reader. Reset can be called again to resend the same request and start over.
 * Close releases the request, reader and response and nulls the session, which is what IsClosed
 * tests, so Read and Reset throw after Close.
 */
using System;
using System.Xml;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Audit
{
    /// <summary>
    /// This class returns one <see cref="AuditLog"/> on the class method <see cref="ObnevioObjectReader{T}.Read"/>
    /// </summary>
    public sealed class AuditLogReader : ObnevioObjectReader<AuditLog>
    {
        #region Constructor
        Session session;

        Obnevio.HttpClient.HttpRequest request;
        Obnevio.HttpClient.HttpResponse response;
        XmlReader reader;

        /// <summary>
        /// Returns true if the session is closed or cannot be accessed.
        /// </summary>
        public override bool IsClosed
        {
            get { return session == null; }
        }

        internal AuditLogReader(Session session)
        {
            this.session = session;
            // If Reset throws during construction, the finally block closes whatever request,
            // reader or response was already created.
            bool success = false;

            try
            {
                request = session.CreateRequest(new HttpUrl("/+LF/auditlog"));
                request.Method = "GET";
                Reset();
                success = true;
            }
            finally
            {
                if (!success)
                {
                    if (request != null)
                        request.Close();
                    if (reader != null)
                        reader.Close();
                    if (response != null)
                        response.Close();
                }
            }
        }
        #endregion


        #region Ops

        public override void Close()
        {
            if (!IsClosed)
            {
                current = null;
                request.Close();
                request = null;
                reader.Close();
                reader = null;
                response.Close();
                response = null;
                session = null;
            }
        }
        /// <summary>
        /// Returns true if an audit log entry was read.
        /// </summary>
        public override bool Read()
        {
            if (IsClosed)
                throw new InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);

            if (reader.ReadToFollowing("auditlog", XmlUtil.LfNamespace))
            {
                // AuditLog reads from the shared reader, so the point where it stops is where the
                // next ReadToFollowing begins its search.
                current = new AuditLog(session, reader);
                return true;
            }
            else
                return false;
        }

        public override void Reset()
        {
            if (IsClosed)
                throw new InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);

            if (reader != null)
                reader.Close();
            if (response != null)
                response.Close();
            // A second Reset first closes the old reader and response and then sends the same
            // request object again.
            response = session.SendRequest(request);

            if ((int)response.StatusCode != 200)
            {
                response.Close();
                throw ProtocolUtil.DecodeError(response);
            }
            reader = XmlUtil.GetStdReader(response.GetResponseStream());
            // A response with no LF "col" element is treated as malformed. Otherwise the first
            // Read searches for entries only after it.
            if (!reader.ReadToFollowing("col", XmlUtil.LfNamespace))
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

            // After a reset there is no current entry until Read succeeds.
            current = null;
        }
        #endregion
    }
}

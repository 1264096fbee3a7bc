using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Xml;

using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Audit
{
    /// <summary>
    /// Provides a forward-only, read-only reader for a collection of <see cref="AuditReason"/>.
    /// </summary>
    public sealed class AuditReasonReader : ObnevioObjectReader<AuditReason>
    {
        private Session session;
        private HttpClient.HttpRequest request;
        private HttpClient.HttpResponse response;
        private XmlReader reader;
        private SecurityIdentifier acctRef;

        /// <summary>
        /// Gets a value indicating if the reader is in the closed state.
        /// </summary>
        public override bool IsClosed
        {
            // The reader counts as closed once the session reference is cleared, so Close sets
            // session to null last and every other member checks this first.
            get { return (session == null); }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditReasonReader"/> class with the specified account 
        /// <paramref name="acctRef"/>, <paramref name="type"/> and <paramref name="session"/>.
        /// </summary>
        internal AuditReasonReader(SecurityIdentifier acctRef, AuditEventType type, Session session)
        {
            this.session = session;
            this.acctRef = acctRef;

            // Success is set only after Reset has sent the request and positioned the reader; if
            // any step throws, the finally block closes whatever was opened so far and the
            // exception propagates.
            bool success = false;

            try
            {
                // The query carries the account's SID string and the numeric value of the audit
                // event type.
                HttpUrl url = new HttpUrl("/+LF/auditreason");
                url.InsertQuery("sid", acctRef.Value);
                url.InsertQuery("auditevent", (int)type);
                request = session.CreateRequest(url);

                // Reset sends the request and moves to the collection element, so a freshly built
                // reader is already positioned before the first item.
                Reset();
                success = true;
            }
            finally
            {
                if (!success)
                {
                    if (reader != null) reader.Close();
                    if (response != null) response.Close();
                    if (request != null) request.Close();
                }
            }
        }

        /// <summary>
        /// Closes this <see cref="AuditReasonReader"/> and releases any system resources associated 
        /// with the reader.
        /// </summary>
        public override void Close()
        {
            if (!IsClosed)
            {
                // Clearing current first means Item holds no stale reason once the reader is
                // closed.
                current = null;
                if (reader != null) reader.Close();
                reader = null;
                if (response != null) response.Close();
                response = null;
                if (request != null) request.Close();
                request = null;
                // Session is cleared last because IsClosed depends on it; a second call to Close
                // then does nothing.
                session = null;
            }
        }

        /// <summary>
        /// Advances this <see cref="AuditReasonReader"/> to the next item of the collection.
        /// </summary>
        /// <returns><b>true</b> if there is a next item; <b>false</b> if there are no more items.</returns>
        public override bool Read()
        {
            if (IsClosed)
                throw new InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_OPERATION_NOT_RUNNING);

            // ReadToFollowing scans forward from the current position, so each call picks up the
            // next auditreason element after the one already read; false means the collection is
            // exhausted.
            if (!reader.ReadToFollowing("auditreason", "http://obnevio.com/namespaces/cr/"))
                return false;

            // Each item gets a new AuditReason tied to the account and session; earlier items are
            // not reused.
            current = new AuditReason(acctRef, session);
            current.FromXml(reader);
            return true;
        }

        /// <summary>
        /// Reinitializes this <see cref="AuditReasonReader"/> with the previously specified account ID <paramref name="acctRef"/> 
        /// and <paramref name="type"/>.
        /// </summary>
        public override void Reset()
        {
            if (IsClosed)
                throw new InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_OPERATION_NOT_RUNNING);

            // The reader and response from an earlier pass are closed before the same request is
            // sent again, so Reset can rerun the query without leaking the previous stream.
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
            // Any status other than OK closes the response before the error is decoded and thrown.
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                response.Close();
                throw ProtocolUtil.DecodeError(response);
            }

            reader = XmlUtil.GetStdReader(response.GetResponseStream());

            // The response must contain a col element; otherwise the data is treated as malformed.
            // Reading items starts after this element.
            if (!reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
                throw new MalformedDataException(Obnevio.RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);

            // Clearing current makes Item empty until the next Read.
            current = null;
        }
    }
}

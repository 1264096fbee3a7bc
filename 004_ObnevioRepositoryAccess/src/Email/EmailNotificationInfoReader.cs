/*
 * Streams email notification records in one of two modes, chosen by the constructor: repository
 * mode uses a Session, and server mode uses the server session obtained from a Server. Reset sends
 * the stored request, requires 200 OK and moves the XML reader into the col element. Read then
 * finds each emailnotification element and parses it into a repository or server info object,
 * depending on which mode field is set. The reader counts as closed only when both server and
 * session are null, and Close clears every field.
 */
using System;

namespace Obnevio.RepositoryAccess.Email
{
    public class EmailNotificationInfoReader : ObnevioObjectReader<EmailNotificationInfo>
    {
        private HttpClient.HttpRequest request;
        private HttpClient.HttpResponse response;
        private System.Xml.XmlReader reader;

        private Session session;
        private ServerSession serverSession;
        private Server server;

        public override bool IsClosed { get { return (server == null && session == null); } }

        internal EmailNotificationInfoReader (Session sess)
        {
            bool success = false;
            try
            {
                session = sess;
                // This differs from the server constructor's request only in the second argument
                // passed to EmailNotification.GetUri.
                request = sess.CreateRequest(EmailNotification.GetUri(0, false));
                Reset();
                success = true;
            }
            finally
            {
                if (!success)
                {
                    if (reader != null)
                        reader.Close();
                    if (response != null)
                        response.Close();
                    if (request != null)
                        request.Close();
                    // Clearing session on failure makes IsClosed true, because server is never set
                    // in this mode.
                    session = null;
                }
            }
        }

        internal EmailNotificationInfoReader (Server server)
        {
            bool success = false;
            try
            {
                this.server = server;
                // serverSession is set only by this constructor. Reset uses it to decide which
                // session sends the request.
                this.serverSession = server.GetServerSess();
                request = serverSession.CreateRequest(EmailNotification.GetUri(0, true));
                Reset();
                success = true;
            }
            finally
            {
                if (!success)
                {
                    if (reader != null)
                        reader.Close();
                    if (response != null)
                        response.Close();
                    if (request != null)
                        request.Close();
                    // Clearing server on failure makes IsClosed true, because session is never set
                    // in this mode.
                    this.server = null;
                }
            }
        }

        public override void Close ()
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
                // request is null-checked here because a constructor that failed before creating
                // it can still leave fields behind.
                if (request != null)
                    request.Close();
                request = null;
                session = null;
                serverSession = null;
                server = null;
            }
        }

        public override bool Read ()
        {
            if (IsClosed)
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);

            if (!reader.ReadToFollowing("emailnotification", XmlUtil.LfNamespace))
                return false;
            // session is non-null only in repository mode, so it alone selects the concrete info
            // type created for each element.
            if(session != null)
                current = new RepositoryEmailNotificationInfo(session);
            else
                current = new ServerEmailNotificationInfo(server);
            // When FromXml returns false, Read returns false and enumeration ends early. current
            // keeps the object that was assigned to it.
            if (!current.FromXml(reader))
                return false;
            return true;
        }

        public override void Reset ()
        {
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
            // Server mode calls the three-argument SendRequest with two null arguments; repository
            // mode calls the single-argument overload.
            if (serverSession != null)
                response = serverSession.SendRequest(request, null, null);
            else
                response = session.SendRequest(request);
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                response.Close();
                throw ProtocolUtil.DecodeError(response);
            }
            reader = XmlUtil.GetStdReader(response.GetResponseStream());
            // A response without a col element raises MalformedDataException, and the reader is
            // left open for Close to release.
            if (!reader.ReadToFollowing("col", XmlUtil.LfNamespace))
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
            // current is reset so that nothing from the previous pass is visible until the next
            // Read.
            current = null;
        }
    }
}

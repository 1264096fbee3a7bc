/*
 * Streams discussion watches out of one HTTP response. The constructor creates the request once,
 * and Reset sends it, requires 200 OK and positions an XML reader inside the col element. Each
 * Read then moves to the next dwatch element and parses it into a new DiscussionWatch held in
 * current. Calling Reset again resends the same request and starts over from the first watch. The
 * reader counts as closed once session is null; after that, Read and Reset throw
 * InvalidOperationException.
 */
using System;
using System.Xml;

namespace Obnevio.RepositoryAccess.Discussions
{
    public sealed class DiscussionWatchReader : ObnevioObjectReader<DiscussionWatch>
    {
        private Session session;
        private HttpClient.HttpRequest request;
        private HttpClient.HttpResponse response;
        private System.Xml.XmlReader reader;

        public override bool IsClosed { get { return session == null; } }

        internal DiscussionWatchReader (HttpUrl uri, Session session)
        {
            this.session = session;
            bool success = false;
            try
            {
                request = session.CreateRequest(uri);
                Reset();
                success = true;
            }
            finally
            {
                // If CreateRequest or the first Reset throws, the caller never receives this
                // object and cannot call Close. The finally block therefore releases whatever was
                // opened.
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

        public override void Close ()
        {
            if (!IsClosed)
            {
                current = null;
                // Reader and response may be null after a failed Reset; request is always set
                // while the reader is open.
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

        public override bool Read ()
        {
            if (IsClosed)
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);

            // ReadToFollowing searches forward from the current position, so each call finds the
            // next watch and returns false after the last one.
            if (!reader.ReadToFollowing("dwatch", XmlUtil.LfNamespace))
                return false;
            current = new DiscussionWatch();
            current.FromXml(reader);
            return true;
        }

        public override void Reset ()
        {
            if (IsClosed)
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);

            // The previous reader and response are released before the request is resent, so only
            // one response is open at a time.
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
            // The error is decoded while the response is still open. The response is then closed
            // and nulled so that Close does not close it a second time.
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                var error = ProtocolUtil.DecodeError(response);
                response.Close();
                response = null;
                throw error;
            }
            reader = XmlUtil.GetStdReader(response.GetResponseStream());
            // A response without a col element raises MalformedDataException.
            if (!reader.ReadToFollowing("col", XmlUtil.LfNamespace))
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
            // current is cleared so that no item from a previous pass is left visible.
            current = null;
        }
    }
}

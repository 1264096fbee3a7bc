/*
 * Streams classification levels from a server listing as ClassificationLevelInfo objects. The
 * constructor creates a request for the given URI and calls Reset, which sends it, demands status
 * 200 and positions an XML reader on the col element. Read then moves to each following classlevel
 * element and lets a new info object parse it. Close releases reader, response and request and
 * clears the session that IsClosed checks.
 */
using System;
using System.Xml;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    public sealed class ClassificationLevelInfoReader : ObnevioObjectReader<ClassificationLevelInfo>
    {
        private Session session;

        private HttpRequest request;

        private HttpResponse response;

        private XmlReader reader;

        public override bool IsClosed => session == null;

        internal ClassificationLevelInfoReader(HttpUrl uri, Session session)
        {
            this.session = session;
            // On any exception before succeeded is set, the finally block closes what was opened,
            // because the half-built reader is never returned for the caller to Close.
            bool succeeded = false;
            try
            {
                request = session.CreateRequest(uri);
                Reset();
                succeeded = true;
            }
            finally
            {
                if (!succeeded)
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }

                    if (response != null)
                    {
                        response.Close();
                    }

                    if (request != null)
                    {
                        request.Close();
                    }
                }
            }
        }

        public override void Close()
        {
            if (!IsClosed)
            {
                current = null;
                // Reader and response may be null here, since a failed Reset leaves them cleared.
                reader?.Close();
                reader = null;
                response?.Close();
                response = null;
                request.Close();
                request = null;
                session = null;
            }
        }

        public override bool Read()
        {
            if (IsClosed)
            {
                throw new InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);
            }

            if (!reader.ReadToFollowing("classlevel", "http://obnevio.com/namespaces/cr/"))
            {
                return false;
            }

            current = new ClassificationLevelInfo(session);
            current.FromXml(reader);
            return true;
        }

        public override void Reset()
        {
            if (IsClosed)
            {
                throw new InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);
            }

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
            if ((int)response.StatusCode != 200)
            {
                var error = ProtocolUtil.DecodeError(response);
                response.Close();
                response = null;
                // The error is decoded before the response is closed, then the response is dropped
                // so Close does not close it a second time.
                throw error;
            }

            reader = XmlUtil.GetStdReader(response.GetResponseStream());
            // A reply without a col element is treated as malformed rather than as an empty list.
            if (!reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }

            current = null;
        }
    }
}

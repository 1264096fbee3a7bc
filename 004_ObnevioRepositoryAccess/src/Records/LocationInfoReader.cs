/*
 * Streams location records from one HTTP request. The constructor creates the request and sends it
 * through Reset. Read then moves the XML reader to each location element and parses it into a
 * fresh LocationInfo. Close releases the reader, response and request. Reset can be called again
 * to resend the same request and start over. A null session marks the reader as closed.
 */
using System;
using System.Xml;
using Obnevio.HttpClient;
using System.Net;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Records
{
    public sealed class LocationInfoReader : ObnevioObjectReader<LocationInfo>
    {
        private const string CrNamespace = "http://obnevio.com/namespaces/cr/";

        private Session session;
        private HttpRequest request;
        private HttpResponse response;
        private XmlReader reader;

        public override bool IsClosed
        {
            get { return session == null; }
        }

        internal LocationInfoReader(HttpUrl uri, Session session)
        {
            this.session = session;
            // If Reset throws, whichever of the reader, response and request were created are
            // closed here, because the caller never receives the object and so cannot call Close.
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
                // Clearing current first means no record stays reachable after the reader is
                // closed.
                current = null;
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
            // Returns false once no further location element follows in the response, which ends
            // iteration.
            if (!reader.ReadToFollowing("location", CrNamespace))
            {
                return false;
            }
            // Each record is a new object bound to this session. FromXml leaves the reader on the
            // record's end tag, so the next search finds the following location.
            current = new LocationInfo(session);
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
            // The same request object is sent again, so Reset restarts the listing from the first
            // record.
            response = session.SendRequest(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                response.Close();
                throw ProtocolUtil.DecodeError(response);
            }
            reader = XmlUtil.GetStdReader(response.GetResponseStream());
            // The response must contain a col element in the cr namespace before any location;
            // otherwise it is rejected as malformed.
            if (!reader.ReadToFollowing("col", CrNamespace))
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }
            // Nothing is current until the first Read.
            current = null;
        }
    }
}

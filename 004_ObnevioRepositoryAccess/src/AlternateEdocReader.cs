/*
 * Streams the alternate electronic documents of one entry version from the server as AlternateEdoc
 * objects. The constructor builds a request on the entry URI with an altedoc query and calls
 * Reset, which sends it and opens an XML reader over the response. Read then steps to each altedoc
 * element and parses it into current. Close releases reader, response and request and clears the
 * session, which is what IsClosed tests.
 */
using System;
using System.Xml;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    public class AlternateEdocReader : ObnevioObjectReader<AlternateEdoc>
    {
        private Session session_;

        private HttpRequest request;

        private HttpResponse response;

        private XmlReader reader;

        private int entryId_;

        private int version_;

        public override bool IsClosed => session_ == null;

        internal AlternateEdocReader(int entryId, int version, Session session)
        {
            // If building or sending the request throws, the finally block closes whatever was
            // opened so far, since the caller never gets the object to Close.
            bool succeeded = false;
            session_ = session;
            entryId_ = entryId;
            version_ = version;
            try
            {
                HttpUrl uri = Entry.GetUri(entryId, version);
                uri.InsertQuery("altedoc");
                request = session_.CreateRequest(uri);
                // A positive version is fetched by PROPFIND; zero or below uses XREPORT with a
                // header listing the report and list formats the client accepts, and Reset reads
                // that reply through ReportReader.
                if (version_ > 0)
                {
                    request.Method = "PROPFIND";
                }
                else
                {
                    request.Method = "XREPORT";
                    request.Headers.Add("X-LF-Protocol", "report=3,2,1;lst=6,5,4,3,2,1");
                }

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
                reader.Close();
                reader = null;
                response.Close();
                response = null;
                request.Close();
                request = null;
                session_ = null;
            }
        }

        public override bool Read()
        {
            if (reader.EOF)
            {
                return false;
            }

            if (reader.ReadToFollowing("altedoc", "http://obnevio.com/namespaces/cr/"))
            {
                // Each match gets a fresh AlternateEdoc for the same entry and version, with an
                // empty string as its second argument, and it parses its own fields from the
                // reader.
                current = new AlternateEdoc(entryId_, "", version_, session_);
                current.FromXml(reader);
                return true;
            }

            return false;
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
            }

            if (response != null)
            {
                response.Close();
            }

            response = session_.SendRequest(request);
            // Both 200 and 207 count as success here.
            if ((int)response.StatusCode != 200 && (int)response.StatusCode != 207)
            {
                response.Close();
                throw ProtocolUtil.DecodeError(response);
            }

            if (version_ > 0)
            {
                reader = XmlUtil.GetStdReader(response.GetResponseStream());
            }
            else
            {
                reader = XmlUtil.GetStdReader(new ReportReader(response.GetResponseStream()));
            }

            reader.Read();
            current = null;
        }
    }
}

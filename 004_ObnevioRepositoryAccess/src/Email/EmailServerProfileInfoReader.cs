/*
 * Reads email server profile records from the XML body of an HTTP response. The constructor builds
 * a request from the session and calls Reset, which sends it, requires a 200 status and moves the
 * XmlReader to the "col" element. Read then moves to each later "emailserverprofile" element and
 * parses it into the current record. A null session marks the reader as closed, and Read and Reset
 * throw once it is.
 */
using System;
using System.Xml;

namespace Obnevio.RepositoryAccess.Email
{
    /// <summary>
    ///     A reader which reads EmailServerProfileInfo column information from a connected repository.
    ///     This reader must be closed after use. 
    /// </summary>
    public class EmailServerProfileInfoReader : ObnevioObjectReader<EmailServerProfileInfo>
    {
        Session session;
        Obnevio.HttpClient.HttpRequest request;
        Obnevio.HttpClient.HttpResponse response;
        XmlReader reader;

        public override bool IsClosed
        {
            get { return session == null; }
        }

        internal EmailServerProfileInfoReader(HttpUrl uri, Session session)
        {
            this.session = session;
            // If CreateRequest or Reset throws, the finally block closes whatever was already
            // opened, because the caller never receives an object it could close.
            bool success = false;
            try
            {
                request = session.CreateRequest(uri);
                Reset();
                success = true;
            }
            finally
            {
                if (!success)
                {
                    if (reader != null) { reader.Close(); }
                    if (response != null) { response.Close(); }
                    if (request != null) { request.Close(); }
                }
            }
        }

        /// <summary>
        ///     Closes the EmailServerProfileInfoReader object
        /// </summary>
        public override void Close()
        {
            if (!IsClosed)
            {
                current = null;
                if (reader != null) { reader.Close(); }
                reader = null;
                if (response != null) { response.Close(); }
                response = null;
                // The request is not null-checked because a constructed, unclosed reader always
                // holds one.
                request.Close();
                request = null;

                session = null;
            }
        }

        /// <summary>
        ///     Advances the EmailServerProfileInfoReader to the next record.
        /// </summary>
        /// <returns>
        ///     <c>true</c> if there are more EmailServerProfileInfo records to read; else <c>false</c>.
        /// </returns>
        public override bool Read()
        {
            if (IsClosed) { throw new InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_OPERATION_NOT_RUNNING); }
            if (!reader.ReadToFollowing("emailserverprofile", "http://obnevio.com/namespaces/cr/")) { return false; }
            current = new EmailServerProfileInfo(session);
            // The current record is set before FromXml runs, and FromXml's result is returned, so
            // a record that fails to parse makes Read return false.
            return current.FromXml(reader);
        }


        public override void Reset()
        {
            if (IsClosed) { throw new InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_OPERATION_NOT_RUNNING); }
            // The previous reader and response are closed first, so calling Reset again re-sends
            // the same request without leaking the old stream.
            if (reader != null) { reader.Close(); reader = null; }
            if (response != null) { response.Close(); response = null; }
            response = session.SendRequest(request);
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                Exception error = ProtocolUtil.DecodeError(response);
                response.Close();
                throw error;
            }
            reader = XmlUtil.GetStdReader(response.GetResponseStream());
            // A response without a "col" element is treated as malformed.
            if (!reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
            {
                throw new MalformedDataException(Obnevio.RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
            }
            // Clears any record from an earlier pass so nothing stale shows after a restart.
            current = null;
        }
    }
}

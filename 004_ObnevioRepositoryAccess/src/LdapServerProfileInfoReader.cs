using System;
using System.Xml;
using Obnevio.RepositoryAccess.Admin;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// A read-only forward-only cursor for reading a list of LDAP server profiles.
    /// </summary>
    public sealed class LdapServerProfileInfoReader : ObnevioObjectReader<LdapServerProfileInfo>
    {
        Session session;
        Obnevio.HttpClient.HttpRequest request;
        Obnevio.HttpClient.HttpResponse response;
        XmlReader reader;

        /// <summary>
        /// The request is sent at once through Reset. If any step throws, everything opened so far
        /// is closed, because the caller never receives an object it could Close.
        /// </summary>
        internal LdapServerProfileInfoReader(HttpUrl uri, Session session)
        {
            this.session = session;
            bool succeed = false;
            try
            {
                request = session.CreateRequest(uri);
                Reset();
                succeed = true;
            }
            finally
            {
                if (!succeed)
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

        /// <summary>
        /// Closes the reader and its underlying connection to the server.
        /// </summary>
        public override void Close()
        {
            // Close can be called more than once. IsClosed tests the session, so the session is
            // cleared last.
            if (!IsClosed)
            {

                this.current = null;

                reader.Close();
                reader =null;

                response.Close();
                response = null;

                request.Close();
                request = null;

                this.session = null;
            }
        }

        /// <summary>
        /// Indicates whether the reader has been closed.
        /// </summary>
        public override bool IsClosed { get { return (this.session == null); } }

        /// <summary>
        /// Advances the reader to the next row of data.
        /// </summary>
        /// <returns>
        /// <b>true</b> if there are more rows of data to read; <b>false</b> if no more rows of data.
        /// </returns>
        public override bool Read()
        {
            if (IsClosed)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            }
            // Searches forward for the next profile element in the namespace; each match yields a
            // new LdapServerProfileInfo that reads its own data from the reader.
            if (reader.ReadToFollowing("ldapserverprofile", "http://obnevio.com/namespaces/cr/"))
            {
                this.current = new LdapServerProfileInfo(this.session);
                this.current.FromXml(reader);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Resets the reader to its initial state - before the first row of data in the set.
        /// </summary>
        public override void Reset()
        {
            if (IsClosed)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            }
            // Reset sends the same request again, so the previous reader and response are released
            // first.
            if (reader != null)
                reader.Close();
            if (response != null)
                response.Close();

            response = session.SendRequest(request);
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                try
                {
                    throw ProtocolUtil.DecodeError(response);
                }
                finally
                {
                    response.Close();
                }
            }

            reader = XmlUtil.GetStdReader(response.GetResponseStream());
            // Leaves the reader inside the col element so that Read finds profiles after it; a
            // response without col is treated as malformed.
            if (!reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
            {
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
            }
            // Current stays null until the first successful Read.
            current = null;
        }
    }
}

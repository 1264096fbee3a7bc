using System.Xml;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// A reader for the user and group accounts of a repository.
    /// </summary>
    /// <seealso cref="Account.EnumAll(Session)"/>
    public sealed class AccountInfoReader : ObnevioObjectReader<AccountInfo>
    {
        private Session session;
        private HttpRequest request;
        private HttpResponse response;
        private XmlReader reader;

        internal AccountInfoReader(HttpUrl uri, Session session)
        {
            this.session = session;
            bool success = false;
            try
            {
                this.request = session.CreateRequest(uri);
                Reset();
                success = true;
            }
            finally
            {
                if (!success)
                {
                    // The caller never receives the object when construction fails, so what was
                    // opened is closed here.
                    if (this.reader != null) this.reader.Close();
                    if (this.response != null) this.response.Close();
                    if (this.request != null) this.request.Close();
                }
            }
        }

        /// <summary>
        /// True if the reader has been closed; otherwise, false.
        /// </summary>
        public override bool IsClosed
        {
            get { return this.session == null; }
        }

        /// <summary>
        /// Releases the reply and the request; unread accounts are discarded.
        /// </summary>
        public override void Close()
        {
            if (!this.IsClosed)
            {
                this.current = null;

                if (this.reader != null)
                    this.reader.Close();
                this.reader = null;

                if (this.response != null)
                    this.response.Close();
                this.response = null;

                this.request.Close();
                this.request = null;

                this.session = null;
            }
        }

        /// <summary>
        /// Sends the request again and positions the reader before the first account.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">The reader has been closed.</exception>
        public override void Reset()
        {
            if (this.IsClosed)
            {
                throw new System.InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);
            }
            if (this.reader != null)
            {
                this.reader.Close();
                this.reader = null;
            }
            if (this.response != null)
            {
                this.response.Close();
                this.response = null;
            }
            this.response = this.session.SendRequest(this.request);

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                this.response.Close();
                throw ProtocolUtil.DecodeError(this.response);
            }
            this.reader = XmlUtil.GetStdReader(response.GetResponseStream());

            current = null;
        }

        /// <summary>
        /// Advances to the next account; each one is a "trustee" element of the reply.
        /// </summary>
        /// <returns>True if an account was read; false at the end of the list.</returns>
        public override bool Read()
        {
            if (IsClosed)
            {
                throw new System.InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);
            }

            if (!this.reader.ReadToFollowing("trustee", "http://obnevio.com/namespaces/cr/"))
            {
                return false;
            }

            // FromXml creates a UserInfo or a GroupInfo from the trustee type and leaves the
            // reader on the trustee end tag, so the next search starts after it.
            AccountInfo info = null;
            AccountInfo.FromXml(this.reader, ref info, this.session);
            current = info;

            return true;
        }
    }
}

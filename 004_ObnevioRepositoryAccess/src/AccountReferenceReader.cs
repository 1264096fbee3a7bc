using System.Xml;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// A reader for the account references listed in one element of a trustee, such as the members
    /// of a group.
    /// </summary>
    /// <seealso cref="Account.EnumGroupMembers(int, Session)"/>
    public sealed class AccountReferenceReader : ObnevioObjectReader<AccountReference>
    {
        private Session session;
        private HttpRequest request;
        private HttpResponse response;
        private XmlReader reader;
        /// <summary>
        /// The name of the element holding the references, for example "members".
        /// </summary>
        private string listName;
        /// <summary>
        /// The depth of the references, one below the list element; -1 when the list is empty or
        /// missing.
        /// </summary>
        private int itemDepth;

        internal AccountReferenceReader(string listName, HttpUrl uri, Session session)
        {
            this.session = session;
            this.listName = listName;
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
        /// Releases the reply and the request; unread references are discarded.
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
        /// Sends the request again and positions the reader before the first reference.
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

            // A trustee without the list element, or with an empty one, has no references.
            itemDepth = -1;
            if (this.reader.ReadToFollowing(listName, "http://obnevio.com/namespaces/cr/") && !this.reader.IsEmptyElement)
            {
                itemDepth = this.reader.Depth + 1;
            }

            current = null;
        }

        /// <summary>
        /// Advances to the next reference: a trustee, winacct or ldapacct element of the list.
        /// </summary>
        /// <returns>True if a reference was read; false at the end of the list.</returns>
        public override bool Read()
        {
            if (IsClosed)
            {
                throw new System.InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);
            }
            if (itemDepth < 0)
            {
                return false;
            }

            while (this.reader.Read() && this.reader.Depth >= itemDepth)
            {
                if (this.reader.NodeType == XmlNodeType.Element && this.reader.Depth == itemDepth
                    && this.reader.NamespaceURI == "http://obnevio.com/namespaces/cr/"
                    && (this.reader.LocalName == "trustee" || this.reader.LocalName == "winacct" || this.reader.LocalName == "ldapacct"))
                {
                    // The subtree reader keeps the reference from reading past its own element;
                    // closing it leaves this reader on the element's end.
                    using (XmlReader item = this.reader.ReadSubtree())
                    {
                        item.Read();
                        current = new AccountReference(item);
                    }
                    return true;
                }
            }

            // The end tag of the list has been reached.
            itemDepth = -1;
            current = null;
            return false;
        }
    }
}

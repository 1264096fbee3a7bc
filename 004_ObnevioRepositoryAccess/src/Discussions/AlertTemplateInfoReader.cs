using System;
using System.Xml;
using System.Diagnostics.CodeAnalysis;

using Obnevio.RepositoryAccess.Common;

namespace Obnevio.RepositoryAccess.Discussions
{
    #region AlertTemplateInfo: Reader

    /// <summary>
    /// Object for reading a list of alert templates in the Repository
    /// that a user has access to.
    /// </summary>
    /// <remarks>
    ///  <para>This object does not support multiple reads from the repository. Each call to Read()
    ///   will read only the next item in the query.  If you write a method that, for example,
    ///   loops through this collection three times, the method will make at least three calls to the 
    ///   server.   Call this class's Reset method to read the query from the beginning.
    ///   </para>
    /// </remarks>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Object must exist for the duration of the session.")]
    public sealed class AlertTemplateInfoReader : ObnevioObjectReader<AlertTemplateInfo>
    {
        #region Private Members & Constructors
        /// <summary>
        /// A null session is what marks this reader as closed; Close sets it last.
        /// </summary>
        private Session session;
        private Obnevio.HttpClient.HttpRequest request;
        private Obnevio.HttpClient.HttpResponse response;
        private XmlReader reader;

        override public bool IsClosed
        {
            get { return session == null; }
        }

        internal AlertTemplateInfoReader(HttpUrl uri, Session session)
        {
            this.session = session;

            // If the first request fails in the constructor, the handles opened so far are closed
            // here, because the caller never gets an object to close.
            bool success = false;
            try
            {
                request = session.CreateRequest(uri);
                Reset();
                success = true;
            }
            finally
            {
                if (success == false)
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
        #endregion

        #region Methods

        public override void Close()
        {
            if (IsClosed)
                return;

            // Reader and response may be missing if a Reset failed, so each is closed only
            // when it is open.
            current = null;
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

        public override bool Read()
        {
            if (IsClosed)
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);

            // Each call moves forward to the next alertempl element only, so there is no going
            // back without Reset.
            if (!reader.ReadToFollowing("alertempl", XmlUtil.LfNamespace))
                return false;

            current = new AlertTemplateInfo(session);
            current.FromXml(reader);
            return true;
        }

        public override void Reset()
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

            // Reset sends the same request again, so every pass over the list makes a new round
            // trip to the server.
            response = session.SendRequest(request);
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                response.Close();
                throw ProtocolUtil.DecodeError(response);
            }

            reader = XmlUtil.GetStdReader(response.GetResponseStream());
            // A response without a col element is rejected at once, so Read never runs on a body
            // of an unexpected shape.
            if (!reader.ReadToFollowing("col", XmlUtil.LfNamespace))
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

            current = null;
        }

        #endregion

    }
    #endregion
}

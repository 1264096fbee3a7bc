/*
 * Streams CutoffCriterionInfo objects out of an HTTP response. The constructor builds a request
 * from the session and calls Reset, which sends the request, checks for an OK status and positions
 * an XmlReader past the "col" element. Each Read then advances to the next "coffcrit" element and
 * builds the current item from it. Close releases the reader, response and request and clears the
 * session, which is what IsClosed tests, so Read and Reset throw once it has run.
 */
using System;
using System.Xml;

using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess.Records
{
    public sealed class CutoffCriterionInfoReader : ObnevioObjectReader<CutoffCriterionInfo>
    {
        #region Properties

        public override bool IsClosed
        {
            get
            {
                // Only Close sets the session to null, so a null session is the closed marker.
                return this.session == null;
            }
        }

        #endregion

        #region Constructor

        internal CutoffCriterionInfoReader(HttpUrl uri, Session session)
        {
            this.session = session;
            // Becomes true only after Reset returns; if creating the request or Reset throws, the
            // finally block closes whatever was already opened, because the caller never gets the
            // object to close it.
            bool succeed = false;
            try
            {
                this.request = session.CreateRequest(uri);
                this.Reset();
                succeed = true;
            }
            finally
            {
                if (!succeed)
                {
                    if (this.reader != null)
                    {
                        this.reader.Close();
                    }

                    if (this.response != null)
                    {
                        this.response.Close();
                    }

                    if (this.request != null)
                    {
                        this.request.Close();
                    }
                }
            }
        }

        #endregion

        #region ObnevioObjectReader members

        /// <inheritdoc/>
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

        /// <inheritdoc/>
        public override bool Read()
        {
            if (this.IsClosed)
            {
                throw new System.InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            }

            // ReadToFollowing returns false when the stream has no further "coffcrit" element, so
            // Read returns false once every item has been consumed.
            if (!this.reader.ReadToFollowing("coffcrit", "http://obnevio.com/namespaces/cr/"))
            {
                // No more element
                return false;
            }

            this.current = new CutoffCriterionInfo(this.session);
            this.current.FromXml(this.reader);
            return true;
        }

        /// <inheritdoc/>
        public override void Reset()
        {
            if (this.IsClosed)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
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

            // The same request is sent again on each Reset, so every call restarts enumeration
            // from the first item.
            this.response = this.session.SendRequest(this.request);

            if (this.response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                // The error is decoded from the response before the response is closed.
                var error = ProtocolUtil.DecodeError(this.response);
                this.response.Close();
                throw error;
            }

            this.reader = XmlUtil.GetStdReader(this.response.GetResponseStream());
            // A successful response that lacks a "col" element is treated as malformed.
            if (!this.reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
            {
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
            }

            // No item is current until the next Read.
            this.current = null;
        }

        #endregion

        #region Private Fields

        private Session session;
        private HttpRequest request;
        private HttpResponse response;
        private XmlReader reader;

        #endregion
    }
}

/*
 * Streams volume records from a URL supplied by the caller. The constructor creates the request
 * and calls Reset. Reset sends the request, requires status 200, and places an XML reader on the
 * first "col" element. Each Read finds the next "volume" element and builds a VolumeInfo from it
 * with the same session. The reader counts as closed when session is null. Close frees the reader,
 * the response and the request.
 */
using System;
using System.Xml;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Common;

namespace Obnevio.RepositoryAccess {
    public sealed class VolumeInfoReader : ObnevioObjectReader<VolumeInfo> {

        #region Private members

        private Session session;
        private HttpRequest request;
        private HttpResponse response;
        private XmlReader reader;
        #endregion

        #region IEnumerator implementation

        public override bool IsClosed {
            get { return (session == null); }
        }

        /// <summary>
        /// If Reset throws, the finally block closes the reader, response and request it had
        /// created, and the exception propagates.
        /// </summary>
        internal VolumeInfoReader(HttpUrl uri, Session session) {
            this.session = session;
            bool succeeded = false;
            try {
                request = session.CreateRequest(uri);
                this.Reset();
                succeeded = true;
            }
            finally {
                if (!succeeded) {
                    if (this.reader != null) this.reader.Close();
                    if (this.response != null) this.response.Close();
                    if (this.request != null) this.request.Close();
                }
            }
        }


        public override void Close() {
            if (!IsClosed) {
                current = null;
                if (reader != null) { reader.Close(); reader = null; }
                if (response != null) { response.Close(); response = null; }
                // Once the constructor succeeds, request is set for as long as the reader stays
                // open.
                request.Close(); request = null;
                session = null;
            }
        }


        public override bool Read() {
            if (IsClosed) throw new InvalidOperationException(RepositoryAccess.Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            // Returns false at the end of the document. The search runs forward across the whole
            // remaining stream.
            if (!reader.ReadToFollowing("volume", "http://obnevio.com/namespaces/cr/")) return false;
            current = new VolumeInfo(this.session);
            current.FromXml(reader);
            return true;
        }


        public override void Reset() {
            if (IsClosed) throw new InvalidOperationException(RepositoryAccess.Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            if (reader != null) { reader.Close(); reader = null; }
            if (response != null) { response.Close(); response = null; }
            // Reset sends the request again, so reading restarts from the first volume.
            response = session.SendRequest(request);
            if ((int)response.StatusCode != 200) {
                // The error is decoded before the response is closed. Clearing the field stops a
                // later Close from closing it a second time.
                Exception error = ProtocolUtil.DecodeError(response);
                response.Close(); response = null;
                throw error;
            }
            reader = XmlUtil.GetStdReader(response.GetResponseStream());

            // If no "col" element is found, a MalformedDataException is thrown.
            if (!reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
                throw new MalformedDataException(RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
            // Current stays null until Read succeeds.
            current = null;
        }


        #endregion
    }
}

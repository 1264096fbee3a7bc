/*
 * Streams user-area records from the server one at a time. The constructor builds a request for
 * "/+LF/uarea", filtered by a security identifier when one is given, and calls Reset. Reset sends
 * the request, requires status 200, opens an XML reader and moves it to the first "col" element.
 * Each Read then moves on to the next "userarea" element and parses it into a new UserAreaInfo.
 * The reader counts as closed once session is null. Close releases the XML reader, the response
 * and the request, in that order.
 */
using System;
using System.Xml;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Common;

namespace Obnevio.RepositoryAccess {
    public sealed class UserAreaInfoReader : ObnevioObjectReader<UserAreaInfo> {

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

        internal UserAreaInfoReader(Session session) : this(null, session) { }

        /// <summary>
        /// If the constructor fails, the finally block closes whatever it had already opened. The
        /// exception still propagates, so no instance is returned.
        /// </summary>
        internal UserAreaInfoReader(System.Security.Principal.SecurityIdentifier sid, Session session) {
            this.session = session;
            bool succeeded = false;
            try {
                HttpUrl u = new HttpUrl("/+LF/uarea");
                // Without a sid the query has no filter.
                if (sid != null) u.InsertQuery("sid", sid.Value);
                request = session.CreateRequest(u);
                Reset();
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
                // No null check is needed here: while the reader is open, the constructor has
                // already set request.
                request.Close(); request = null;
                session = null;
            }
        }


        public override bool Read() {
            if (IsClosed) throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            // Returns false once no further "userarea" element follows anywhere in the rest of the
            // response.
            if (!reader.ReadToFollowing("userarea", "http://obnevio.com/namespaces/cr/")) return false;
            current = new UserAreaInfo(this.session);
            current.FromXml(reader, false);
            return true;
        }


        public override void Reset() {
            if (IsClosed) throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            if (reader != null) { reader.Close(); reader = null; }
            if (response != null) { response.Close(); response = null; }
            // The same request is sent again, so each Reset starts over on a fresh response.
            response = session.SendRequest(request);
            // Any status other than 200 is turned into an exception by ProtocolUtil.DecodeError.
            if ((int)response.StatusCode != 200) {
                response.Close();
                throw ProtocolUtil.DecodeError(response);
            }
            reader = XmlUtil.GetStdReader(response.GetResponseStream());
			// A response without a "col" element counts as malformed, even before any rows are
			// read.
			if (!reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
			// There is no current item until the first successful Read.
			current = null;
		}


		#endregion
	}
}

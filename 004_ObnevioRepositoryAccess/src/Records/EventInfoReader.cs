using System;
using L = Obnevio.RepositoryAccess.Properties.Resources;
using System.Xml;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess.Records
{
    /// <summary>
    /// This API is in BETA.  Return type for method <see cref="FolderEntry.ListEvents"/>.  
    /// See <see cref="EventInfo"/> for list of events that get returned.
    /// </summary>
    public sealed class EventInfoReader : ObnevioObjectReader<EventInfo>
    {

        /// <summary>
        /// A null session marks the reader as closed. Close clears it last.
        /// </summary>
        private Session session;
        private HttpRequest request;
        private HttpResponse response;
        private XmlReader reader;

        /// <summary>
        /// Gets a value that indicates whether the EventInfoReader is closed.
        /// </summary>
        public override bool IsClosed
        {
            get { return this.session == null; }
        }


        /// <summary>
        /// Constructor for EventInfoReader
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="session"></param>
        internal EventInfoReader(HttpUrl uri, Session session)
        {
            // This must be set before Reset, which throws while session is still null.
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
                // On failure nothing stays open. The reader is closed before the response it reads
                // from, and the response before the request.
                if (!success)
                {
                    if (reader != null)
                        this.reader.Close();
                    if (response != null)
                        response.Close();
                    if (request != null)
                        this.request.Close();
                }
            }
        }

        /// <summary>
        /// Closes an EventInfoReader, releasing resources used by the EventInfoReader.
        /// </summary>
        public override void Close()
        {
            if (!IsClosed)
            {
                this.current = null;
                // The reader reads the response stream, so it is closed first, then the response,
                // then the request.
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
        /// Goes to the next <see cref="EventInfo"/> within a list of EventInfos.
        /// </summary>
        /// <returns><b>true</b> if there are more row; <b>false</b> if there are no more rows.</returns>
        public override bool Read()
        {
            if (IsClosed)
                throw new InvalidOperationException(L.EIC_OPERATION_NOT_RUNNING);
            // Each call moves on to the next eventtype element in the namespace. At the end it
            // returns false and leaves current holding the last item.
            if (!reader.ReadToFollowing("eventtype", "http://obnevio.com/namespaces/cr/"))
                return false;
            
            // Each row gets a fresh EventInfo, which reads itself from the current element.
            this.current = new EventInfo(this.session);
            this.current.FromXml(reader);
            return true;
        }

        /// <summary>
        /// Restart reading a list of EventInfos from the beginning.
        /// </summary>
        public override void Reset()
        {
            if (IsClosed)
                throw new InvalidOperationException(L.EIC_OPERATION_NOT_RUNNING);
            // The old reader and response are closed before the request is sent again, so reading
            // restarts from the first event.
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
            // Any status other than 200 is turned into an exception by ProtocolUtil.DecodeError.
            if ((int)response.StatusCode != 200)
            {
                this.response.Close();
                throw ProtocolUtil.DecodeError(response);
            }
            reader = XmlUtil.GetStdReader(response.GetResponseStream());
            // This positions the reader on the col element, and events are searched for after it.
            // If col is missing, the response is not treated as an event list.
            if (!reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
                throw new MalformedDataException(L.EIC_BAD_RESPONSE); 
            // There is no current item until Read succeeds.
            this.current = null;
        }
    }
}

using System;
using System.Xml;

using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Reads a collection of <see cref="FieldInfo"/>s from a Obnevio Server entry listing.
    /// </summary>
    /// <remarks>
    /// To get an instance of a <b>FieldInfoReader</b>, use the <see cref="Session.ListFields(String, FieldCollectionType)"/> method.
    /// This class only provides forward-only sequential read and does not support throughput
    /// scheduling.
    /// </remarks>
    public sealed class FieldInfoReader : ObnevioObjectReader<FieldInfo>
    {
        private Session session;
        private HttpRequest request;
        private HttpResponse response;
        /// <summary>
        /// Positioned inside the response collection, just past its col element after Reset.
        /// </summary>
        private XmlReader reader;

        /// <summary>
        /// Gets whether this <b>FieldInfoReader</b> is closed.
        /// </summary>
        /// <returns>True if closed, False if not</returns>
        public override bool IsClosed
        {
            get
            {
                return session == null;
            }
        }

        /// <summary>
        /// If the request or the first fetch fails, everything opened so far is closed before the
        /// exception leaves, since the caller never receives an object to Close. The type argument
        /// is not used here.
        /// </summary>
        internal FieldInfoReader(HttpUrl url, FieldCollectionType type, Session session)
        {
            this.session = session;

            bool init = false;
            try
            {
                request = session.CreateRequest(url);
                Reset();
                init = true;
            }
            finally
            {
                if (!init)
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

        /// <summary>
        /// Closes this <b>FieldInfoReader</b> and releases any system resources associated with it. Closing
        /// this <b>FieldInfoReader</b> discards any unread items. Calling this method does not close the
        /// <see cref="Session"/> that it is attached to.
        /// </summary>
        /// <remarks>
        /// The <see cref="Session"/> associated with a <b>FieldInfoReader</b> is never closed even if
        /// that <b>FieldInfoReader</b> is never read from to the end.
        /// </remarks>
        public override void Close()
        {
            if (!IsClosed)
            {
                // Close is idempotent because IsClosed depends only on session being null.
                current = null;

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

                request.Close();
                request = null;

                session = null;
            }
        }

        /// <summary>
        /// Advances this <b>FieldInfoReader</b> to the next item.
        /// </summary>
        /// <returns>True if an item is available, False if no item is available</returns>
        /// <remarks>
        /// The <b>FieldInfoReader</b> starts at a position prior to the position that will be returned
        /// by the initial call to this method.
        ///
        /// Until the first call of this method, the <see cref="ObnevioObjectReader{T}.Current"/> property returns
        /// <b>null</b>.
        ///
        /// This operation is serial on the <b>FieldInfoReader</b> which may potentially impose a performance
        /// penalty since a separate HTTP request may be carried out to fetch each record. If performance
        /// is a concern, consider using the to-collections methods.
        /// </remarks>
        public override bool Read()
        {
            if (IsClosed)
            {
                throw new InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);
            }

            // Each prop element in the listing namespace is one field; reaching the end of the
            // document ends the listing.
            if (!reader.ReadToFollowing("prop", XmlUtil.LfNamespace))
            {
                return false;
            }

            current = new FieldInfo(session);
            // FromXml consumes the current element, so the next ReadToFollowing starts after it.
            current.FromXml(reader);

            return true;
        }

        /// <summary>
        /// Reverts this <b>FieldInfoReader</b> to its initial state.
        /// </summary>
        /// <remarks>
        /// Resets the <b>FieldInfoReader</b> and will again list all entries in the
        /// original collection. This has the effect that the next call to the <see cref="Read"/> method
        /// returns the first entry.
        /// </remarks>
        public override void Reset()
        {
            // Each Reset reissues the same request to the server and discards the previous
            // response.
            if (IsClosed)
            {
                throw new InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);
            }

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

            response = session.SendRequest(request);
            // Only 200 is accepted; any other status is decoded into a server error.
            if ((int)response.StatusCode != 200)
            {
                Exception error = ProtocolUtil.DecodeError(response);
                response.Close();
                response = null;
                throw error;
            }
            reader = XmlUtil.GetStdReader(response.GetResponseStream());
            // A response without a col element is treated as malformed instead of as an empty
            // listing.
            if (!reader.ReadToFollowing("col", XmlUtil.LfNamespace))
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }

            //reset current
            current = null;
        }
    }
}

using System;
using System.Xml;

using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Reads a collection of <see cref="SearchHitHighlight"/>s from a Obnevio Server search result.
    /// </summary>
    /// <remarks>
    /// <para>To get an instance of a <b>SearchHitHighlightReader</b>, use the <see cref="Document.GetSearchHitHighlights(Search, int, int)"/>
    /// or <see cref="Document.GetSearchHitHighlights(Search, int, int, int, int)"/> method.
    /// This class only provides forward-only sequential read and does not support throughput
    /// scheduling.</para>
    /// </remarks>
    public class SearchHitHighlightReader : ObnevioObjectReader<SearchHitHighlight>
    {
        private Session session;
        private HttpRequest request;
        private HttpResponse response;
        private XmlReader reader;
        /// <summary>
        /// Kept with pageNumber at construction; pageNumber is passed to each highlight.
        /// </summary>
        private int entryId;
        private int pageNumber;

        /// <summary>
        /// Gets whether this <b>SearchHitHighlightReader</b> is closed.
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
        /// Builds a search words query for one document page. start and count select the range of
        /// hits and are passed to the server unchanged.
        /// </summary>
        internal SearchHitHighlightReader(Search search, int entryId, int pageNumber, int start, int count, Session session)
        {
            this.session = session;
            this.entryId = entryId;
            this.pageNumber = pageNumber;

            bool init = false;
            try
            {
                var httpUrl = new HttpUrl("/+LF/search/words");
                httpUrl.AddPathComponent(search.SearchUuid);
                httpUrl.InsertQuery("docid", entryId);
                httpUrl.InsertQuery("pagenum", pageNumber);
                httpUrl.InsertQuery("start", start);
                httpUrl.InsertQuery("count", count);

                request = session.CreateRequest(httpUrl);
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
        /// Closes this <b>SearchHitHighlightReader</b> and releases any system resources associated with it. Closing
        /// this <b>SearchHitHighlightReader</b> discards any unread items. Calling this method does not close the
        /// <see cref="Session"/> that it is attached to.
        /// </summary>
        /// <remarks>
        /// The <see cref="Session"/> associated with a <b>SearchHitHighlightReader</b> is never closed even if
        /// that <b>SearchHitHighlightReader</b> is never read from to the end.
        /// </remarks>
        public override void Close()
        {
            if (!IsClosed)
            {
                current = null;

                if (reader != null)
                {
                    reader.Close();
                }
                reader = null;

                if (response != null)
                {
                    response.Close();
                }
                response = null;

                request.Close();
                request = null;

                session = null;
            }
        }

        /// <summary>
        /// Advances this <b>SearchHitHighlightReader</b> to the next item.
        /// </summary>
        /// <returns>True if an item is available, False if no item is available</returns>
        /// <remarks>
        /// The <b>SearchHitHighlightReader</b> starts at a position prior to the position that will be returned
        /// by the initial call to this method.
        ///
        /// Until the first call of this method, the <see cref="ObnevioObjectReader{T}.Current"/> property returns
        /// <b>null</b>.
        ///
        /// This operation is serial on the <b>SearchHitHighlightReader</b> which may potentially impose a performance
        /// penalty since a separate HTTP request may be carried out to fetch each highlighted result info. If performance
        /// is a concern, consider using the to-collections methods.
        /// </remarks>
        public override bool Read()
        {
            if (IsClosed)
            {
                throw new InvalidOperationException(Resources.EIC_OPERATION_NOT_RUNNING);
            }

            // The reader may already sit on the closing word-founds tag or the end of the stream
            // after the previous highlight was parsed.
            if (reader.EOF ||
                reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "word-founds")
            {
                return false;
            }

            // Constructing SearchHitHighlight can leave the reader on the next word-found element
            // already. Searching forward in that case would skip it, so the search runs only when
            // the reader is not already on one.
            if (!(reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace &&
                  reader.LocalName == "word-found"))
            {
                // Nothing further matches, so the list is finished.
                if (!reader.ReadToFollowing("word-found", XmlUtil.LfNamespace))
                {
                    return false;
                }
            }

            // The highlight reads from the shared reader, which advances it.
            current = new SearchHitHighlight(pageNumber, reader);
            return true;
        }

        /// <summary>
        /// Reverts this <b>SearchHitHighlightReader</b> to its initial state.
        /// </summary>
        /// <remarks>
        /// Resets the <b>SearchHitHighlightReader</b> and will again list all entries in the
        /// original collection. This has the effect that the next call to the <see cref="Read"/> method
        /// returns the first entry.
        /// </remarks>
        public override void Reset()
        {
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
            if ((int)response.StatusCode != 200)
            {
                response.Close();
                throw ProtocolUtil.DecodeError(response);
            }

            reader = XmlUtil.GetStdReader(response.GetResponseStream());
            // Without word-founds, the response is malformed.
            if (!reader.ReadToFollowing("word-founds", XmlUtil.LfNamespace))
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }
            //skip the word-founds start element
            reader.Read();

            //reset current
            current = null;
        }
    }
}

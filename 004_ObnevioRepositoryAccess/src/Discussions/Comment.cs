namespace Obnevio.RepositoryAccess.Discussions
{
    using System;
    using System.Linq;
    using System.Xml;
    using System.IO;
    using System.Globalization;

    using Obnevio.HttpClient;

    /// <summary>
    ///     Defines an attachment associated with a comment.
    /// </summary>
    public class CommentAttachment
    {
        /// <summary>
        ///     Document associated with the comment.
        /// </summary>
        public int DocumentId { get; internal set; }

        /// <summary>
        ///    Text description of the attachment.
        /// </summary>
        public string Description { get; internal set; }

        /// <summary>
        ///     Length of attachment.
        /// </summary>
        public long FileSize { get; internal set; }

        internal void FromXml(XmlReader reader)
        {
            if (reader.MoveToFirstAttribute())
            {
                do
                {
                    // Attributes are matched by local name only; unknown ones are ignored, and
                    // malformed numbers throw from XmlConvert.
                    if (reader.LocalName == "tocid")
                        DocumentId = XmlConvert.ToInt32(reader.Value);
                    else if (reader.LocalName == "descrip")
                        Description = reader.Value;
                    else if (reader.LocalName == "size")
                        FileSize = XmlConvert.ToInt64(reader.Value);
                }
                while (reader.MoveToNextAttribute());
            }
        }
    }

    /// <summary>
    ///     Provides methods to manipulate comments.
    /// </summary>
    public static class Comment
    {
        /// <summary>
        /// Creates the specified comment.
        /// </summary>
        /// <param name="info">The comment to create.</param>
        /// <param name="session">The session.</param>
        /// <returns>The created comment.</returns>
        /// <remarks>Refresh the comment to get the comment's ID.</remarks>
        public static CommentInfo Create(CommentInfo info, Session session)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            if (session == null)
                throw new ArgumentNullException("session");

            // The caller's object is copied, so the original is never bound to the session or
            // given an ID.
            CommentInfo newComment = new CommentInfo(info);
            newComment.mySession = session;
            newComment.Save();
            return newComment;
        }

        /// <summary>
        /// Deletes the specified comment.
        /// </summary>
        /// <param name="commentId">The comment's ID.</param>
        /// <param name="session">The session.</param>
        public static void Delete(int commentId, Session session)
        {
            if (commentId < 1)
                throw new ArgumentOutOfRangeException("commentId");

            if (session == null)
                throw new ArgumentNullException("session");

            DeleteFromServer(GetUri(commentId), session);
        }

        /// <summary>
        /// Gets a comment.
        /// </summary>
        /// <param name="commentId">The comment's ID.</param>
        /// <param name="session">The session.</param>
        /// <returns>The retrieved comment.</returns>
        public static CommentInfo GetInfo(int commentId, Session session)
        {
            if (commentId < 1)
                throw new ArgumentOutOfRangeException("commentId");

            if (session == null)
                throw new ArgumentNullException("session");

            CommentInfo comment = new CommentInfo(commentId, session);
            comment.Refresh(false);
            return comment;
        }

        /// <summary>
        /// Gets an enumerator of a topic's comments.
        /// </summary>
        /// <param name="topicId">The topic's ID.</param>
        /// <param name="sortDir">The sort direction of the retrieved comments.</param>
        /// <param name="beginIndex">A position in the results to begin retrieval. The first position is 1.</param>
        /// <param name="endIndex">A position in the results to end retrieval. Specify <b>-1</b> to obtain all remaining entries.</param>
        /// <param name="session">The session.</param>
        /// <returns>An enumerator of comments for the specified topic.</returns>
        public static CommentInfoReader Enum(int topicId, SortDirection sortDir, int beginIndex, int endIndex, Session session)
        {
            // No range or null checks here, unlike the folder overload.
            TopicInfo topic = new TopicInfo(topicId, session);
            return topic.GetComments(sortDir, beginIndex, endIndex);
        }

        /// <summary>
        /// Gets an enumerator of a folder's comments.
        /// </summary>
        /// <param name="folderId">The folder's ID.</param>
        /// <param name="beginDate">The begin date of the comments to be retrieved.</param>
        /// <param name="endDate">The end date of the comments to be retrieved.</param>
        /// <param name="sortDir">The sort direction of the retrieved comments.</param>
        /// <param name="beginIndex">A position in the results to begin retrieval. The first position is 1.</param>
        /// <param name="endIndex">A position in the results to end retrieval. Specify <b>-1</b> to obtain all remaining entries.</param>
        /// <param name="session">The session.</param>
        /// <returns>An enumerator of comments for the specified folder.</returns>
        public static CommentInfoReader Enum(int folderId, DateTime beginDate, DateTime endDate, SortDirection sortDir, int beginIndex, int endIndex, Session session)
        {
            if (folderId < 1)
                throw new ArgumentOutOfRangeException("folderId");

            HttpUrl uri = new HttpUrl("/+LF/comment");
            uri.InsertQuery("tocid", folderId);
            // The r format gives RFC1123 dates, which are culture independent and readable by the
            // server.
            uri.InsertQuery("btime", string.Format(CultureInfo.InvariantCulture, "{0:r}", beginDate));
            uri.InsertQuery("etime", string.Format(CultureInfo.InvariantCulture, "{0:r}", endDate));
            uri.InsertQuery("bidx", beginIndex);
            uri.InsertQuery("eidx", endIndex);
            // Sort order is sent as 1 for ascending and 0 for anything else.
            uri.InsertQuery("sortasc", sortDir == SortDirection.Ascending ? "1" : "0");

            return new CommentInfoReader(uri, session);
        }

        #region Internal Methods

        internal static void GetFromServer(CommentInfo info, HttpUrl uri, Session session)
        {
            using (HttpRequest req = session.CreateRequest(uri))
            {
                using (HttpResponse response = session.SendRequest(req))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);

                    using (XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream()))
                    {
                        // The XML top element is <comment>.  We look for the
                        // element "comment", our local name, and populate
                        // our comment accordingly.

                        if (reader.ReadToFollowing("comment", XmlUtil.LfNamespace))
                            info.FromXml(reader);
                    }
                }
            }
        }

        internal static void SaveToServer(CommentInfo info, HttpUrl uri, bool create, Session session)
        {
            using (HttpRequest req = session.CreateRequest(uri))
            {
                // Create uses POST and expects 201 Created; updates use PUT and expect 200, with
                // Overwrite set to match.
                req.Method = create ? HttpVerb.POST : HttpVerb.PUT;
                req.ContentType = "application/xml; charset=\"utf-8\"";
                req.Headers.Add("Overwrite", create ? "F" : "T");

                // Generate the comment object as XML, placing it in
                // the body of the request
                using (XmlWriter writer = XmlWriter.Create(req.GetRequestStream()))
                    info.ToXml(writer, create);

                using (HttpResponse response = session.SendRequest(req))
                {
                    if (response.StatusCode != (create ? System.Net.HttpStatusCode.Created : System.Net.HttpStatusCode.OK))
                        throw ProtocolUtil.DecodeError(response);

                    if (create)
                    {
                        // Now we update our comment ID field with the response from the
                        // server if we were trying to save a new comment.

                        string vals = response.GetResponseHeader("X-LF-ID");
                        // The new ID is only learned from the X-LF-ID header; without it the
                        // comment would be stored but unaddressable, so this is treated as a bad
                        // response.
                        if (vals != null)
                            info.Id = int.Parse(vals, NumberStyles.Integer, CultureInfo.InvariantCulture);
                        else
                            throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE); // no such header
                    }
                }
            }
        }

        internal static void DeleteFromServer(HttpUrl uri, Session session)
        {
            using (HttpRequest req = session.CreateRequest(uri))
            {
                req.Method = HttpVerb.DELETE;
                using (HttpResponse response = session.SendRequest(req))
                {
                    // OK and NoContent both mean the delete succeeded.
                    if (response.StatusCode != System.Net.HttpStatusCode.OK && response.StatusCode != System.Net.HttpStatusCode.NoContent)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }

        internal static HttpUrl GetUri(int id)
        {
            HttpUrl uri = new HttpUrl("/+LF/comment");
            uri.AddPathComponent(id);
            return uri;
        }

        #endregion
    }
}

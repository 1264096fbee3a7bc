using System;
using System.Xml;
using System.Globalization;
using System.Resources;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Provides access to tags.
    /// </summary>
    public static class Tag
    {
        #region public methods

        /// <overloads>
        /// Creates the tags.
        /// </overloads>
        /// 
        /// <summary>
        /// Creates the tag.
        /// </summary>
        /// <param name="info">
        /// <see cref="TagInfo"/> object that defines the new tag.
        /// </param>
        /// <param name="autoRename">
        /// Whether to automatically rename the tag to avoid conflict with existing tags.
        /// </param>
        /// <param name="session">
        /// The session.
        /// </param>
        /// <returns>
        /// A <see cref="TagInfo"/> object describing the new tag.
        /// </returns>
        public static TagInfo Create(TagInfo info, bool autoRename, Session session)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            // A TagInfo that already belongs to a session is refused, so a tag read from the
            // server cannot be created again by mistake.
            if (info.Session != null)
                throw new InvalidOperationException("Object must not have a session assigned.");

            if (session == null)
                throw new ArgumentNullException("session");

            // Works on a copy bound to the given session. The caller's object is left untouched,
            // and the returned copy carries the final name and ID.
            TagInfo savedObj = new TagInfo(info);
            savedObj.mySession = session;

            if (autoRename)
            {
                bool tryAgain = true;
                int count = 0;
                // The loop retries on name clashes and has no upper bound. Any exception other
                // than DuplicateObjectException ends it.
                while (tryAgain)
                {
                    try
                    {
                        // The URI is rebuilt from the current name on each try, because the name
                        // changes between attempts.
                        SaveToServer(savedObj, GetUri(savedObj.Name), true, session);
                        tryAgain = false;
                    }
                    catch (DuplicateObjectException)
                    {
                        // Each candidate is built from the original info.Name plus a growing
                        // counter, with the name limited to 63 characters. The suffixes do not
                        // pile up from try to try.
                        savedObj.Name = LFUtil.GetCandidateName(info.Name, ++count, 63);
                    }
                }
            }
            else
                SaveToServer(savedObj, GetUri(savedObj.Name), true, session);

            return savedObj;
        }


        /// <summary>
        /// Updates the tag settings by specifying a tag ID.
        /// </summary>
        /// <param name="tagId">
        /// Tag ID.
        /// </param>
        /// <param name="info">
        /// <see cref="TagInfo"/> object that defines the new state of the tag.
        /// </param>
        /// <param name="session">
        /// The session.
        /// </param>
        public static void Update(int tagId, TagInfo info, Session session)
        {
            // Tag IDs start at 1, so zero and negative IDs are rejected before any request is
            // sent.
            if (tagId < 1)
                throw new ArgumentOutOfRangeException("tagId");

            if (info == null)
                throw new ArgumentNullException("info");

            if (session == null)
                throw new ArgumentNullException("session");

            // create is false, so the server is asked to overwrite an existing tag and must reply
            // with 200.
            SaveToServer(info, GetUri(tagId), false, session);
        }

        /// <summary>
        /// Deletes the tag by specifying a tag ID.
        /// </summary> 
        /// <param name="tagId">
        /// Tag ID.
        /// </param>
        /// <param name="session">
        /// The session.
        /// </param>
        public static void Delete(int tagId, Session session)
        {
            if (tagId < 1)
                throw new ArgumentOutOfRangeException("tagId");

            if (session == null)
                throw new ArgumentNullException("session");

            DeleteFromServer(GetUri(tagId), session);
        }

        /// <summary>
        /// Deletes the tag by specifying a tag name.
        /// </summary> 
        /// <param name="tagName">
        /// Tag name.
        /// </param>
        /// <param name="session">
        /// The session.
        /// </param>
        public static void Delete(string tagName, Session session)
        {
            if (string.IsNullOrEmpty(tagName))
                throw new ArgumentException("Tag name cannot be null or empty.", "tagName");

            if (session == null)
                throw new ArgumentNullException("session");

            DeleteFromServer(GetUri(tagName), session);
        }

        /// <overloads>
        /// Represents tags by their IDs or names in the repository
        /// </overloads>
        /// <summary>
        /// Gets a <see cref="TagInfo"/> by specifying a tag ID.
        /// </summary>
        /// <param name="tagId">Tag ID.</param>
        /// <param name="session">Session.</param>
        /// <returns>
        /// A <see cref="TagInfo"/> contains information about the tag with the given ID.
        /// </returns>
        /// 
        public static TagInfo GetInfo(int tagId, Session session)
        {
            if (tagId < 1)
                throw new ArgumentOutOfRangeException("tagId");

            if (session == null)
                throw new ArgumentNullException("session");

            // The object is bound to the session before Refresh loads its state from the server.
            TagInfo info = new TagInfo(tagId, session);
            info.Refresh(false);

            return info;
        }

        /// <summary>
        /// Gets a <see cref="TagInfo"/> by specifying a tag name.
        /// </summary>
        /// <param name="tagName">Tag name</param>
        /// <param name="session">Session</param>
        /// <returns>
        /// A <see cref="TagInfo"/> contains information about the tag with the given name.
        /// </returns>
        /// 
        public static TagInfo GetInfo(string tagName, Session session)
        {
            if (string.IsNullOrEmpty(tagName))
                throw new ArgumentException("Tag name cannot be null or empty.", "tagName");

            if (session == null)
                throw new ArgumentNullException("session");

            TagInfo info = new TagInfo(tagName, session);
            info.Refresh(false);

            return info;
        }

        /// <overloads>
        /// Gets and sets access control information of the tags.
        /// </overloads>
        /// <summary>
        /// Gets access control information of the tag.
        /// </summary>
        /// <param name="tagId">Tag ID.</param>
        /// <param name="session">Session.</param>
        /// <returns>
        /// A <see cref="TagEntrySecurity"/> contains access control information of
        /// the tag with the given ID.
        /// </returns>
        /// 
        public static TagEntrySecurity GetAccessControl(int tagId, Session session)
        {
            if (tagId < 1)
                throw new ArgumentOutOfRangeException("tagId");

            if (session == null)
                throw new ArgumentNullException("session");

            TagEntrySecurity tes = new TagEntrySecurity();
            // Only the Access rights section is requested.
            ObnevioObjectSecurity.GetSecurityFromServer(tes, GetUri(tagId), LFRightsSections.Access, session);
            return tes;
        }

        /// <summary>
        /// Gets access control information of the tag.
        /// </summary>
        /// <param name="tagName">Tag name</param>
        /// <param name="session">Session</param>
        /// <returns>
        /// A <see cref="TagEntrySecurity"/> contains access control information of
        /// the tag with the given name.
        /// </returns>
        /// 
        public static TagEntrySecurity GetAccessControl(string tagName, Session session)
        {
            if (string.IsNullOrEmpty(tagName))
                throw new ArgumentException("Tag name cannot be null or empty.", "tagName");

            if (session == null)
                throw new ArgumentNullException("session");

            TagEntrySecurity tes = new TagEntrySecurity();
            ObnevioObjectSecurity.GetSecurityFromServer(tes, GetUri(tagName), LFRightsSections.Access, session);
            return tes;
        }

        /// <summary>
        /// Sets access control information of the tag by specifing its ID.
        /// </summary>
        /// <param name="tagId">Tag ID</param>
        /// <param name="tagRights">
        /// <see cref="TagEntrySecurity"/> object that defines new access control information.
        /// </param>
        /// <param name="session">Session</param>
        /// 
        public static void SetAccessControl(int tagId, TagEntrySecurity tagRights, Session session)
        {
            if (tagId < 1)
                throw new ArgumentOutOfRangeException("tagId");

            if (tagRights == null)
                throw new ArgumentNullException("tagRights");

            if (session == null)
                throw new ArgumentNullException("session");

            // The cast reaches the static member that TagEntrySecurity shares with its base type.
            ObnevioObjectSecurity.SaveSecurityToServer((ObnevioObjectSecurity)tagRights, GetUri(tagId), session);
        }

        /// <summary>
        /// Sets the access control information of the tag by specifing its name.
        /// </summary>
        /// <param name="tagName">Tag name</param>
        /// <param name="tagRights">
        /// <see cref="TagEntrySecurity"/> that defines new access control information.
        /// </param>
        /// <param name="session">Session</param>
        /// 
        public static void SetAccessControl(string tagName, TagEntrySecurity tagRights, Session session)
        {
            if (string.IsNullOrEmpty(tagName))
                throw new ArgumentException("Tag name cannot be null or empty.", "tagName");

            if (tagRights == null)
                throw new ArgumentNullException("tagRights");

            if (session == null)
                throw new ArgumentNullException("session");

            ObnevioObjectSecurity.SaveSecurityToServer((ObnevioObjectSecurity)tagRights, GetUri(tagName), session);
        }

        /// <overloads>
        /// Enumerates tags.
        /// </overloads>
        /// 
        /// <summary>
        /// Enumerates all tags defined in the repository.
        /// </summary>
        /// <param name="session">Session</param>
        /// <returns>
        /// A <see cref="TagInfoReader"/> that is used to enumerate through the tags.
        /// </returns>
        /// 
        public static TagInfoReader EnumAll(Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            return new TagInfoReader(GetUri(), session);
        }

        /// <summary>
        /// Enumerates the tags that the session's account is authorized to view.
        /// </summary>
        /// <param name="session">Session</param>
        /// <returns>
        /// A <see cref="TagInfoReader"/> that is used to enumerate through the tags.
        /// </returns>
        /// 
        public static TagInfoReader EnumAuthorized(Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            // Delegates to the session, unlike EnumAll, which reads the plain tag collection URI.
            return session.EnumAuthorizedTags();
        }

        #endregion public methods

        #region internal methods

        internal static void GetFromServer(TagInfo info, HttpUrl uri, Session session)
        {
            using (HttpRequest req = session.CreateRequest(uri))
            {
                using (HttpResponse resp = session.SendRequest(req))
                {
                    // Only 200 counts as success. Any other status is turned into an exception
                    // decoded from the response.
                    if ((int)resp.StatusCode != 200)
                        throw ProtocolUtil.DecodeError(resp);

                    XmlReader rdr = XmlUtil.GetStdReader(resp.GetResponseStream());
                    // If the response has no tag element, info is left unchanged and no error is
                    // raised.
                    if (rdr.ReadToFollowing("tag", XmlUtil.LfNamespace))
                        info.FromXml(rdr);
                    rdr.Close();
                }
            }
        }

        internal static void SaveToServer(TagInfo info, HttpUrl uri, bool create,
            Session session)
        {
            using (HttpRequest req = session.CreateRequest(uri))
            {
                req.Method = "PUT";
                req.ContentType = "application/xml; charset=\"utf-8\"";
                // The Overwrite header encodes the mode: "F" refuses to replace an existing tag on
                // create, and "T" allows it on update.
                req.Headers.Add("Overwrite", create ? "F" : "T");

                // The body must be fully written and the writer closed before SendRequest, or the
                // request would go out incomplete.
                XmlWriter wrt = XmlWriter.Create(req.GetRequestStream());
                info.ToXml(wrt, create);
                wrt.Close();

                using (HttpResponse resp = session.SendRequest(req))
                {
                    // Create succeeds only with 201 and update only with 200. Any other status,
                    // including the other success code, throws.
                    if ((int)resp.StatusCode !=  (create ? 201 : 200))
                        throw ProtocolUtil.DecodeError(resp);

                    if (create)
                    {
                        // The new ID comes from a response header parsed with the invariant
                        // culture. If the header is absent, info.Id is left unchanged.
                        string tagIdStr = resp.GetResponseHeader("X-LF-ID");
                        if (tagIdStr != null)
                            info.Id = int.Parse(tagIdStr, NumberStyles.Integer, CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        internal static void DeleteFromServer(HttpUrl uri, Session session)
        {
            using (HttpRequest req = session.CreateRequest(uri))
            {
                req.Method = "DELETE";
                // Both 200 and 204 count as a successful deletion.
                using (HttpResponse resp = session.SendRequest(req))
                {
                    // Status codes are the same as folder deletions
                    if ((int)resp.StatusCode != 200 && (int)resp.StatusCode != 204)
                        throw ProtocolUtil.DecodeError(resp);
                }
            }
        }

        internal static HttpUrl GetUri()
        {
            return new HttpUrl(ProtocolUtil.PathLfPrefix + "/tag");
        }

        internal static HttpUrl GetUri(int tagId)
        {
            HttpUrl uri = GetUri();
            // The ID goes in the query string and is formatted with the invariant culture, so the
            // URL does not depend on the local number format.
            uri.InsertQuery(ProtocolUtil.IdQueryKey, tagId.ToString(CultureInfo.InvariantCulture));
            return uri;
        }

        internal static HttpUrl GetUri(string tagName)
        {
            HttpUrl uri = GetUri();
            // The name is added as a path segment after the tag collection path.
            uri.AddPathComponent(tagName);
            return uri;
        }

        #endregion internal methods

    }
}

using System;
using System.Globalization;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;

using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Common;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Discussions
{
    /// <summary>
    /// This class allows you to retrieve and modify topic info.
    /// </summary>
    public static class Topic
    {
        /// <summary>
        /// Creates a new topic with the specified TopicInfo.
        /// </summary>
        /// <param name="info">The topic info to be used for the new topic.
        /// </param>
        /// <param name="session">The session to use.</param>
        /// <returns>New TopicInfo for new topic.</returns>
        public static TopicInfo Create(TopicInfo info, Session session)
        {
            if (info == null)
                throw new ArgumentNullException("info");
            if (session == null)
                throw new ArgumentNullException("session");
            // Works on a copy, so the caller's info is never bound to the session or given the new
            // ID.
            TopicInfo newInfo = new TopicInfo(info);
            newInfo.mySession = session;
            newInfo.Save();
            return newInfo;
        }

        /// <summary>
        /// Deletes the specified topic.
        /// </summary>
        /// <param name="topicId">The ID of the topic to delete.</param>
        /// <param name="session">The session to use.</param>
        public static void Delete(int topicId, Session session)
        {
            // IDs start at 1; 0 is kept for the "default" URI that holds repository-wide topic
            // settings.
            if (topicId < 1)
                throw new ArgumentOutOfRangeException("topicId");
            if (session == null)
                throw new ArgumentNullException("session");
            DeleteFromServer(GetUri(topicId), session);
        }

        /// <summary>
        /// Creates a TopicInfo from the topic found at the specified ID.
        /// </summary>
        /// <param name="topicId">The ID of the topic whose TopicInfo
        /// is to be retrieved.</param>
        /// <param name="session">The session to use.</param>
        /// <returns>The topic info for the specified topic.</returns>
        public static TopicInfo GetInfo(int topicId, Session session)
        {
            if (topicId < 1)
                throw new ArgumentOutOfRangeException("topicId");
            if (session == null)
                throw new ArgumentNullException("session");
            var topic = new TopicInfo(topicId, session);
            // Loads the topic data from the server now, so an ID that does not exist fails here
            // rather than later.
            topic.Refresh(false);
            return topic;
        }

        /// <summary>
        /// Creates a TopicInfoReader from the specified discussion.
        /// </summary>
        /// <param name="discussionId">The ID of the discussion whose
        /// topics are to be enumerated.</param>
        /// <param name="sortDir">The sort direction to use for enumeration.</param>
        /// <param name="beginIndex">Descendant topic number to start enumerating at.</param>
        /// <param name="endIndex">Descendant topic number to stop enumerating at.</param>
        /// <param name="session">The session to use.</param>
        /// <returns>A TopicInfoReader for the specifed discussion.</returns>
        public static TopicInfoReader Enum(int discussionId, SortDirection sortDir, int beginIndex, int endIndex, Session session)
        {
            // Neither discussionId nor session is checked here; invalid values go on to
            // DiscussionInfo unchanged.
            var discussion = new DiscussionInfo(discussionId, session);
            return discussion.GetTopics(sortDir, beginIndex, endIndex);
        }

        /// <summary>
        /// Adds a new watch for a topic.
        /// </summary>
        /// <param name="topicId">The ID of the topic for which to add new watch.</param>
        /// <param name="newWatch">The watch to add.</param>
        /// <param name="session">The session to use.</param>
        public static void AddNewWatch(int topicId, DiscussionWatch newWatch, Session session)
        {
            if (topicId < 1)
                throw new ArgumentOutOfRangeException("topicId");
            if (newWatch == null)
                throw new ArgumentNullException("newWatch");
            if (session == null)
                throw new ArgumentNullException("session");
            var uri = GetUri(topicId);
            // The watch collection is a "watch" query on the topic URI, and adding is passed to
            // the shared discussion code.
            uri.InsertQuery("watch");
            Discussion.AddNewWatch(uri, newWatch, session);
        }

        /// <summary>
        /// Removes a topic watch.
        /// </summary>
        /// <param name="topicId">The ID of the topic from which to remove the watch.</param>
        /// <param name="sid">The SID associated with the watch to remove.</param>
        /// <param name="session">The session to use.</param>
        public static void RemoveWatch(int topicId, SecurityIdentifier sid, Session session)
        {
            if (topicId < 1)
                throw new ArgumentOutOfRangeException("topicId");
            if (sid == null)
                throw new ArgumentNullException("sid");
            if (session == null)
                throw new ArgumentNullException("session");
            var uri = GetUri(topicId);
            // A single watch is named by its SID string in the query, and deleting it uses the
            // discussion delete path.
            uri.InsertQuery("watch", sid.Value);
            Discussion.DeleteFromServer(uri, session);
        }

        #region access control
        // security methods

        /// <summary>
        /// Gets a <see cref="TopicSecurity"/> object that can be used to access
        /// and modify the ACL and owner of a topic. All rights, including
        /// WriteOwner, permitted to the current user are included in the access
        /// control object.
        /// </summary>
        /// <param name="topicId">The ID of the topic whose security is to be retrieved.</param>
        /// <param name="session">The session to use.</param>
        /// <returns>TopicSecurity object representing the ACL for the topic.</returns>
        public static TopicSecurity GetAccessControl(int topicId, Session session)
        {
            if (topicId < 1)
                throw new ArgumentOutOfRangeException("topicId");
            if (session == null)
                throw new ArgumentNullException("session");
            TopicSecurity security = new TopicSecurity();
            // Common requests the ACL and owner; the effective-rights methods request
            // CurrentUserRights from the same URI.
            ObnevioObjectSecurity.GetSecurityFromServer(security, GetUri(topicId), LFRightsSections.Common, session);
            return security;
        }

        /// <summary>
        /// Sets the explicit ACL and owner for a topic. Although a DACL has to be
        /// present, its contents are optional, and allow you to remove all entries
        /// from the DACL. If owner is null, the owner is not replaced.
        /// </summary>
        /// <param name="topicId">The ID of the topic whose security is to be set.</param>
        /// <param name="topicSecurity">The TopicSecurity object to use when setting
        /// the security.</param>
        /// <param name="session">The session to use.</param>
        public static void SetAccessControl(int topicId, TopicSecurity topicSecurity, Session session)
        {
            if (topicId < 1)
                throw new ArgumentOutOfRangeException("topicId");
            if (topicSecurity == null)
                throw new ArgumentNullException("topicSecurity");
            if (session == null)
                throw new ArgumentNullException("session");
            // The cast is an upcast for the shared save helper; the owner and DACL rules in the
            // summary depend on that helper.
            ObnevioObjectSecurity.SaveSecurityToServer((ObnevioObjectSecurity)topicSecurity, GetUri(topicId), session);
        }

        /// <summary>
        /// Gets the current user's effective rights for the specified topic.
        /// </summary>
        /// <param name="topicId">The ID of the topic whose effective rights are to be determined.</param>
        /// <param name="session">The session to use.</param>
        /// <returns>TopicRights that the current user has.
        /// </returns>
        public static TopicRights GetEffectiveRights(int topicId, Session session)
        {
            if (topicId < 1)
                throw new ArgumentOutOfRangeException("topicId");
            if (session == null)
                throw new ArgumentNullException("session");
            TopicSecurity security = new TopicSecurity();
            ObnevioObjectSecurity.GetSecurityFromServer(security, GetUri(topicId), LFRightsSections.CurrentUserRights, session);
            return security.EffectiveRights;
        }

        /// <summary>
        /// Checks the ACL of the topic to determine the specified account's
        /// effective rights to the topic.
        /// </summary>
        /// <param name="topicId">The ID of the topic whose ACL is to be checked for
        /// rights.</param>
        /// <param name="lfAcct">The Obnevio account whose rights to check.</param>
        /// <param name="session">The session to use.</param>
        /// <returns>The ACL's explicit rights for the specified trustee for
        /// the specified topic.</returns>
        public static TopicRights GetAclDisplayRights(int topicId, AccountReference lfAcct, Session session)
        {
            // This overload has no topicId range check, unlike the others; the ID goes straight
            // into GetUri.
            if (lfAcct == null)
                throw new ArgumentNullException("lfAcct");
            if (session == null)
                throw new ArgumentNullException("session");
            TopicSecurity security = new TopicSecurity();
            // true requests the ACL display rights for the trustee; the GetEffectiveRights
            // overload passes false to the same helper.
            return (TopicRights)ObnevioObjectSecurity.GetOtherTrusteeRights(security, GetUri(topicId), lfAcct, true, session);
        }

        /// <summary>
        /// Checks the ACL of the topic to determine the specified account's
        /// effective rights to the topic.
        /// </summary>
        /// <param name="topicId">The ID of the topic whose ACL is to be checked for
        /// rights.</param>
        /// <param name="ident">An identity object representing the user or group whose rights to check.</param>
        /// <param name="session">The session to use.</param>
        /// <returns>The ACL's explicit rights for the specified trustee for
        /// the specified topic.</returns>
        public static TopicRights GetAclDisplayRights(int topicId, IdentityReference ident, Session session)
        {
            if (topicId < 1)
                throw new ArgumentOutOfRangeException("topicId");
            if (ident == null)
                throw new ArgumentNullException("ident");
            if (session == null)
                throw new ArgumentNullException("session");
            // Translate throws when the identity cannot be mapped to a SID, and that error reaches
            // the caller.
            SecurityIdentifier sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
            return GetAclDisplayRights(topicId, new AccountReference(sid, session), session);
        }

        /// <summary>
        /// Checks the ACL of the topic to determine the specified account's
        /// effective rights to the topic.
        /// </summary>
        /// <param name="topicId">The ID of the topic whose ACL is to be checked for
        /// rights.</param>
        /// <param name="lfAcct">The Obnevio account whose rights to check.</param>
        /// <param name="session">The session to use.</param>
        /// <returns>The user's effective rights for the
        /// specified trustee for the specified topic.</returns>
        public static TopicRights GetEffectiveRights(int topicId, AccountReference lfAcct, Session session)
        {
            if (topicId < 1)
                throw new ArgumentOutOfRangeException("topicId");
            if (lfAcct == null)
                throw new ArgumentNullException("lfAcct");
            if (session == null)
                throw new ArgumentNullException("session");
            TopicSecurity security = new TopicSecurity();
            return (TopicRights)ObnevioObjectSecurity.GetOtherTrusteeRights(security, GetUri(topicId), lfAcct, false, session);
        }

        /// <summary>
        /// Checks the ACL of the topic to determine the specified account's
        /// effective rights to the topic.
        /// </summary>
        /// <param name="topicId">The ID of the topic whose ACL is to be checked for
        /// rights.</param>
        /// <param name="ident">An identity object representing the user or group whose rights to check.</param>
        /// <param name="session">The session to use.</param>
        /// <returns>The user's effective rights for the
        /// specified trustee for the specified topic.</returns>
        public static TopicRights GetEffectiveRights(int topicId, IdentityReference ident, Session session)
        {
            if (topicId < 1)
                throw new ArgumentOutOfRangeException("topicId");
            if (ident == null)
                throw new ArgumentNullException("ident");
            if (session == null)
                throw new ArgumentNullException("session");
            SecurityIdentifier sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
            return GetEffectiveRights(topicId, new AccountReference(sid, session), session);
        }

        /// <summary>
        /// Gets the inherited ACL for all topics in the repository.
        /// </summary>
        /// <param name="session">The session to use.</param>
        /// <returns>TopicSecurity object representing the inherited ACL.</returns>
        public static TopicSecurity GetDefaultAccessControl(Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");
            TopicSecurity security = new TopicSecurity();
            // ID 0 maps to the "default" path, which holds the ACL that new topics inherit.
            ObnevioObjectSecurity.GetSecurityFromServer(security, GetUri(0), LFRightsSections.Access, session);
            return security;
        }

        /// <summary>
        /// Sets inherited ACL and owner for all topics in the repository.
        /// Although a DACL has to be present, its contents are optional, and
        /// allow you to remove all entries from the DACL. If owner is null,
        /// the owner is not replaced.
        /// </summary>
        /// <param name="topicSecurity">The TopicSecurity object containing the
        /// new inherited ACL to set.</param>
        /// <param name="session">The session to use.</param>
        public static void SetDefaultAccessControl(TopicSecurity topicSecurity, Session session)
        {
            if (topicSecurity == null)
                throw new ArgumentNullException("topicSecurity");
            if (session == null)
                throw new ArgumentNullException("session");
            ObnevioObjectSecurity.SaveSecurityToServer((ObnevioObjectSecurity)topicSecurity, GetUri(0), session);
        }

        /// <summary>
        /// Gets the effective rights the current user can inherit for any
        /// added topics in the repository.
        /// </summary>
        /// <param name="session">The session to use.</param>
        /// <returns>TopicRights that can be inherited.</returns>
        public static TopicRights GetDefaultEffectiveRights(Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");
            TopicSecurity security = new TopicSecurity();
            ObnevioObjectSecurity.GetSecurityFromServer(security, GetUri(0), LFRightsSections.CurrentUserRights, session);
            return security.EffectiveRights;
        }

        /// <summary>
        /// Checks the ACL of the default topic security to determine the specified
        /// account's effective rights to any added topic.
        /// </summary>
        /// <param name="lfAcct">The Obnevio account whose rights to check.</param>
        /// <param name="session">The session to use.</param>
        /// <returns>The account's explicit rights for the specified trustee
        /// for any added topic.</returns>
        public static TopicRights GetDefaultAclDisplayRights(AccountReference lfAcct, Session session)
        {
            if (lfAcct == null)
                throw new ArgumentNullException("lfAcct");
            if (session == null)
                throw new ArgumentNullException("session");
            TopicSecurity security = new TopicSecurity();
            return (TopicRights)ObnevioObjectSecurity.GetOtherTrusteeRights(security, GetUri(0), lfAcct, true, session);
        }

        /// <summary>
        /// Checks the ACL of the default topic security to determine the specified
        /// account's effective rights to any added topic.
        /// </summary>
        /// <param name="ident">An identity object representing the user or group whose rights to check.</param>
        /// <param name="session">The session to use.</param>
        /// <returns>The account's explicit rights for the specified trustee
        /// for any added topic.</returns>
        public static TopicRights GetDefaultAclDisplayRights(IdentityReference ident, Session session)
        {
            if (ident == null)
                throw new ArgumentNullException("ident");
            if (session == null)
                throw new ArgumentNullException("session");
            SecurityIdentifier sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
            return GetDefaultAclDisplayRights(new AccountReference(sid, session), session);
        }

        #endregion

        #region helpers
        // helper methods

        internal static void GetFromServer(TopicInfo info, HttpUrl uri, Session session)
        {
            // Both request and response are disposed here; the caller only supplies the info to
            // fill in.
            using (var request = session.CreateRequest(uri))
            {
                using (var response = session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    // If the response has no topic element, info stays unchanged and no error is
                    // raised.
                    if (reader.ReadToFollowing("topic", "http://obnevio.com/namespaces/cr/"))
                        info.FromXml(reader);
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// create selects between POST, which must return 201 Created and an X-LF-ID, and PUT,
        /// which must return 200 OK.
        /// </summary>
        internal static void SaveToServer(TopicInfo info, HttpUrl uri, Boolean create, Session session)
        {
            using (var request = session.CreateRequest(uri))
            {
                request.Method = (create ? "POST" : "PUT");
                request.ContentType = "application/xml; charset=\"utf-8\"";
                // The Overwrite header tells the server whether an existing topic may be replaced:
                // never on create, always on update.
                request.Headers.Add("Overwrite", (create ? "F" : "T"));
                var requestStream = request.GetRequestStream();
                XmlWriter writer = XmlWriter.Create(requestStream);
                info.ToXml(writer, create);
                // The writer is closed before sending so the whole XML body is flushed into the
                // request stream.
                writer.Close();
                using (var response = session.SendRequest(request))
                {
                    if (response.StatusCode != (create ? HttpStatusCode.Created : HttpStatusCode.OK))
                        throw ProtocolUtil.DecodeError(response);
                    if (create)
                    {
                        // The server reports the new ID only in this header; a missing header is
                        // treated as a malformed response.
                        string idStr = response.GetResponseHeader("X-LF-ID");
                        if (idStr != null)
                            info.Id = Int32.Parse(idStr, NumberStyles.Integer, CultureInfo.InvariantCulture);
                        else
                            throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                    }
                }
            }
        }

        internal static void DeleteFromServer(HttpUrl uri, Session session)
        {
            using (var request = session.CreateRequest(uri))
            {
                request.Method = "DELETE";
                using (var response = session.SendRequest(request))
                {
                    // Both 200 and 204 count as a successful delete.
                    if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.NoContent)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }

        internal static HttpUrl GetUri(int id)
        {
            var uri = new HttpUrl("/+LF/topic");
            // Example: GetUri(0) gives "/+LF/topic/default" and GetUri(5) gives "/+LF/topic/5".
            if (id == 0)
                uri.AddPathComponent("default");
            else uri.AddPathComponent(id);
            return uri;
        }
        #endregion
    }
}

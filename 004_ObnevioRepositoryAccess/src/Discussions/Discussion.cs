using System;
using System.Security.Principal;
using System.Xml;
using HttpClient = global::Obnevio.HttpClient;
using System.Globalization;
using System.Net;

namespace Obnevio.RepositoryAccess.Discussions
{
    /// <summary>
    /// Provides methods for creating, deleting, and managing security on discussions, as well as
    /// enumerating existing discussions.
    /// </summary>
    /// <remarks>
    /// A discussion allows users to comment on an entry, and to edit and delete the comments they
    /// create.  If a user other than a discussion's owner replies to it, the owner will see a message
    /// informing her that the discussion has a new reply. Users are notified when they are the owners
    /// of discussions containing comments either replying to their own comments or marked as assigned
    /// to them.  A comment may contain a link to either an entry in the repository or to a URL outside
    /// of it.  If the user accesses such a link in Client, Client will open the entry or URL. You do
    /// not create discussion objects directly. Instead, you call the Create method to add a
    /// discussion to the repository.
    /// </remarks>
    public static class Discussion
    {
        /// <summary>
        ///  Creates a new discussion in the repository.
        /// </summary>
        /// <param name="info">The DiscussionInfo object containing the properties for the new discussion.</param>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <returns>The DiscussionInfo Object, containing the properties for the new discussion.</returns>
        /// <remarks>The comments stored in discussionInfo are not written to the repository</remarks>
        /// <seealso cref="DiscussionInfo" />
        /// <exception cref="ArgumentNullException">Thrown when info or session are null</exception>
        public static DiscussionInfo Create (DiscussionInfo info, Session session)
        {
            // The caller's info is copied, so the returned object rather than the argument
            // receives the new ID from Save.
            if (info == null)
                throw new ArgumentNullException("info");
            if (session == null)
                throw new ArgumentNullException("session");

            DiscussionInfo newDisc = new DiscussionInfo(info);
            // The session is attached directly to the copy before Save, which needs a connected
            // object.
            newDisc.mySession = session;
            newDisc.Save();
            return newDisc;
        }

        /// <summary>
        ///  Removes a discussion from the repository.
        /// </summary>
        /// <param name="discussionId">The ID of the discussion to be deleted.</param>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when discussionId is less than 1</exception>
        /// <exception cref="ArgumentNullException">Thrown when session is null</exception>
        public static void Delete (int discussionId, Session session)
        {
            // IDs below 1 are rejected because GetUri maps 0 to the "default" discussion path.
            if (discussionId < 1)
                throw new ArgumentOutOfRangeException("discussionId");
            if (session == null)
                throw new ArgumentNullException("session");

            DeleteFromServer(GetUri(discussionId), session);
        }

        /// <summary>
        /// Returns information about an existing discussion.
        /// </summary>
        /// <param name="discussionId">The ID of the discussion.</param>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <returns>An instance of the DiscussionInfo class containing the discussion's properties.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when discussionId is less than 1</exception>
        /// <exception cref="ArgumentNullException">Thrown when session is null</exception>
        public static DiscussionInfo GetInfo (int discussionId, Session session)
        {
            if (discussionId < 1)
                throw new ArgumentOutOfRangeException("discussionId");
            if (session == null)
                throw new ArgumentNullException("session");

            DiscussionInfo newInfo = new DiscussionInfo(discussionId, session);
            // Refresh(false) discards any local state and loads every property from the server.
            newInfo.Refresh(false);
            return newInfo;
        }

        /// <summary>
        /// Enumerates through the discussions in a folder.
        /// </summary>
        /// <param name="folderId">The ID of the folder. Enter 1 to enumerate discussions from the root of the repository.</param>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <returns>A DiscussionInfoReader object that allows you to enumerate a folder's discussions.</returns>
        /// <seealso cref="DiscussionInfoReader" />
        /// <exception cref="ArgumentOutOfRangeException">Thrown when folderId is less than 1</exception>
        /// <exception cref="ArgumentNullException">Thrown when session is null</exception>
        public static DiscussionInfoReader Enum (int folderId, Session session)
        {
            return Enum(folderId, true, session);
        }

        /// <summary>
        /// Enumerates through the discussions in a folder.
        /// </summary>
        /// <param name="folderId">The ID of the folder. Enter 1 to enumerate discussions from the root of the
        /// repository.</param>
        /// <param name="includeDescendents">Flag indicating whether to enumerate discussions in subfolders.</param>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <returns>A DiscussionInfoReader object that allows you to enumerate a folder's discussions.</returns>
        /// <seealso cref="DiscussionInfoReader" />
        /// <exception cref="ArgumentOutOfRangeException">Thrown when folderId is less than 1</exception>
        /// <exception cref="ArgumentNullException">Thrown when session is null</exception>
        public static DiscussionInfoReader Enum (int folderId, bool includeDescendents, Session session)
        {
            if (folderId < 1)
                throw new ArgumentOutOfRangeException("folderId");
            if (session == null)
                throw new ArgumentNullException("session");

            // Discussions are listed through the folder entry URL with a "discussion" query, for
            // example /+LF/entry/5?discussion&recursive=1.
            HttpUrl uri = new HttpUrl("/+LF/entry");
            uri.AddPathComponent(folderId);

            uri.InsertQuery("discussion");

            // The recursive query is added only when true; leaving it out yields the folder's own
            // discussions.
            if (includeDescendents)
                uri.InsertQuery("recursive", 1);

            return new DiscussionInfoReader(uri, session);
        }

        /// <summary>
        /// Watch a discussion and receive notification when admin-specified events occur within a discussion.
        /// </summary>
        /// <param name="discussionId">The ID of the discussion that you want to watch.</param>
        /// <param name="newWatch">The DiscussionWatch object describing the watch to add.</param>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when discussionId is less than 1</exception>
        /// <exception cref="ArgumentNullException">Thrown when session is null or newWatch is null</exception>
        public static void AddNewWatch (int discussionId, DiscussionWatch newWatch, Session session)
        {
            if (discussionId < 1)
               throw new ArgumentOutOfRangeException("discussionId");
            if (newWatch == null)
               throw new ArgumentNullException("newWatch");
            if (session == null)
                throw new ArgumentNullException("session");

            // The watch is posted to the discussion URL with a bare "watch" query.
            HttpUrl uri = GetUri(discussionId);
            uri.InsertQuery("watch");
            AddNewWatch(uri, newWatch, session);
        }

        /// <summary>
        /// Remove a discussion watch from a repository discussion and its descendant comments.
        /// </summary>
        /// <param name="discussionId">The ID of the discussion that you want to watch.</param>
        /// <param name="sid">The SecurityIdentifier object of the watch you wish to remove.</param>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when discussionId is less than 1</exception>
        /// <exception cref="ArgumentNullException">Thrown when session is null or sid is null</exception>
        public static void RemoveWatch (int discussionId, SecurityIdentifier sid, Session session)
        {
            if (discussionId < 1)
                throw new ArgumentOutOfRangeException("discussionId");
            if (sid == null)
                throw new ArgumentNullException("sid");
            if (session == null)
                throw new ArgumentNullException("session");

            HttpUrl uri = GetUri(discussionId);
            // The watch to remove is named by the SID string in the query value, and it is removed
            // with a DELETE on that URL.
            uri.InsertQuery("watch", sid.Value);
            DeleteFromServer(uri, session);
        }

        #region Discussion Security

        /// <summary>
        /// Gets the discussion's authoritative security from the repository.
        /// </summary>
        /// <param name="discussionId">The ID of the discussion.</param>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <returns>An instance of the DiscussionSecurity class contianing the discussion's authoritative
        /// security from the repository.</returns>
        /// <seealso cref="DiscussionSecurity" />
        /// <remarks>Discussion security is a list of trustees and each trustee's permissions. Use this method to
        /// get the discussion's security. To modify the permissions of an existing discussion, edit the
        /// DiscussionSecurity object and call the SetAccessControl method. Getting the discussion from the repository
        /// refreshes the EffectiveRights property of the DiscussionInfo object.</remarks>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when discussionId is less than 1</exception>
        /// <exception cref="ArgumentNullException">Thrown when session is null</exception>
        public static DiscussionSecurity GetAccessControl (int discussionId, Session session)
        {
            if (discussionId < 1)
                throw new ArgumentOutOfRangeException("discussionId");
            if (session == null)
                throw new ArgumentNullException("session");

            DiscussionSecurity discSec = new DiscussionSecurity();
            // The Common section holds the discussion's access control list.
            ObnevioObjectSecurity.GetSecurityFromServer(discSec, GetUri(discussionId), LFRightsSections.Common, session);
            return discSec;
        }

        /// <summary>
        /// Sets the discussion's security. Note this replaces all existing security on a discussion
        /// </summary>
        /// <param name="discussionId">The ID of the discussion.</param>
        /// <param name="discussionSecurity">An instance of the DiscussionSecurity class containing the
        /// discussion's security.</param>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <seealso cref="DiscussionSecurity" />
        /// <remarks>Setting the discussion's access control list does not refresh the EffectiveRights
        /// property of the DiscussionInfo object to which it belongs. This is because the
        /// EffectiveRights property of the DiscussionInfo object is a live value, getting
        /// and setting its value interacts with the repository in real-time. Therefore the DiscussionInfo
        /// object must get refreshed so that its EffectiveRights value is valid.</remarks>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when discussionId is less than 1</exception>
        /// <exception cref="ArgumentNullException">Thrown when session is null or discussionSecurity is null</exception>
        public static void SetAccessControl (int discussionId, DiscussionSecurity discussionSecurity,
            Session session)
        {
            if (discussionId < 1)
                throw new ArgumentOutOfRangeException("discussionId");
            if (discussionSecurity == null)
                throw new ArgumentNullException("discussionSecurity");
            if (session == null)
                throw new ArgumentNullException("session");

            // The whole security object is written, replacing the discussion's existing entries.
            ObnevioObjectSecurity.SaveSecurityToServer(discussionSecurity, GetUri(discussionId), session);
        }

        /// <summary>
        /// Gets the effective rights of the user attached to the Session object against a discussion.
        /// </summary>
        /// <param name="discussionId">The ID of the discussion.</param>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <returns>An instance of the DiscussionRights class that represents effective rights of the user against the discussion.</returns>
        /// <remarks>Effective rights refers to the cumulative rights of the user attached to the Session
        /// object against the discussion.  Effective rights are computed using the rights of users and groups in a user's
        /// security identification list and the rights of the user's groups against the discussion.</remarks>
        /// <seealso cref="DiscussionRights" />
        /// <exception cref="ArgumentOutOfRangeException">Thrown when discussionId is less than 1</exception>
        /// <exception cref="ArgumentNullException">Thrown when session is null</exception>
        public static DiscussionRights GetEffectiveRights (int discussionId, Session session)
        {
            if (discussionId < 1)
                throw new ArgumentOutOfRangeException("discussionId");
            if (session == null)
                throw new ArgumentNullException("session");

            DiscussionSecurity discSec = new DiscussionSecurity();
            ObnevioObjectSecurity.GetSecurityFromServer(discSec, GetUri(discussionId),
                LFRightsSections.CurrentUserRights, session);
            return discSec.EffectiveRights;
        }

        /// <summary>
        /// Gets the rights assigned to a trustee against a discussion via the discussion's access control list.  This
        /// rights data represents the authoritative rights for a trustee against a discussion
        /// </summary>
        /// <param name="discussionId">The ID of the discussion.</param>
        /// <param name="lfAcct">The AccountReference object of the trustee.</param>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <returns>The DiscussionRights that represents the trustee's authoritative rights against the discussion.</returns>
        /// <seealso cref="DiscussionRights" />
        public static DiscussionRights GetAclDisplayRights (int discussionId, AccountReference lfAcct, Session session)
        {
            // Unlike the other overloads, discussionId is not range-checked here; GetUri(0) would
            // address the default discussion.
            if (lfAcct == null)
                throw new ArgumentNullException("lfAcct");
            if (session == null)
                throw new ArgumentNullException("session");

            DiscussionSecurity discSec = new DiscussionSecurity();
            return (DiscussionRights)ObnevioObjectSecurity.
                GetOtherTrusteeRights(discSec, GetUri(discussionId), lfAcct, true, session);
        }

        /// <summary>
        /// Gets the rights assigned to a trustee against a discussion via the discussion's access control list.
        /// </summary>
        /// <param name="discussionId">The id of the discussion.</param>
        /// <param name="ident">The IdentityReference object of the target account.</param>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <returns>The DiscussionRights that represents the authoritative rights for the trustee against the discussion.</returns>
        /// <seealso cref="DiscussionRights" />
        public static DiscussionRights GetAclDisplayRights (int discussionId, IdentityReference ident, Session session)
        {
            if (discussionId < 1)
                throw new ArgumentOutOfRangeException("discussionId");
            if (ident == null)
                throw new ArgumentNullException("ident");
            if (session == null)
                throw new ArgumentNullException("session");

            //get the SecurityIdentifier for the target account
            SecurityIdentifier sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
            return GetAclDisplayRights(discussionId, new AccountReference(sid, session), session);
        }

        /// <summary>
        /// Gets a discussion's effective rights for a trustee.
        /// </summary>
        /// <param name="discussionId">The ID of the discussion.</param>
        /// <param name="lfAcct">The AccountReference that represents the target account.</param>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <returns>The DiscussionRights for the trustee against the discussion.</returns>
        /// <remarks>Effective rights refers to the cumulative rights of the user attached to the Session
        /// object against the discussion.  Effective rights are computed using the rights of users and groups in a user's
        /// security identification list and the rights of the user's groups against the discussion.</remarks>
        /// <seealso cref="DiscussionRights" />
        public static DiscussionRights GetEffectiveRights(int discussionId, AccountReference lfAcct, Session session)
        {
            if (discussionId < 1)
                throw new ArgumentOutOfRangeException("discussionId");
            if (lfAcct == null)
                throw new ArgumentNullException("lfAcct");
            if (session == null)
                throw new ArgumentNullException("session");

            DiscussionSecurity discSec = new DiscussionSecurity();
            return (DiscussionRights)ObnevioObjectSecurity.
                GetOtherTrusteeRights(discSec, GetUri(discussionId), lfAcct, false, session);
        }

        /// <summary>
        /// Gets a discussion's effective rights for a trustee.
        /// </summary>
        /// <param name="discussionId">The ID of the discussion.</param>
        /// <param name="ident">The IdentityReference of the target account for which the rights are enumerated.</param>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <returns>The DiscussionRights for the trustee against the discussion.</returns>
        /// <remarks>Effective rights refers to the cumulative rights of the user attached to the Session
        /// object against the discussion.  Effective rights are computed using the rights of users and groups in a user's
        /// security identification list and the rights of the user's groups against the discussion.</remarks>
        /// <seealso cref="DiscussionRights" />
        public static DiscussionRights GetEffectiveRights (int discussionId, IdentityReference ident, Session session)
        {
            if (discussionId < 1)
                throw new ArgumentOutOfRangeException("discussionId");
            if (ident == null)
                throw new ArgumentNullException("ident");
            if (session == null)
                throw new ArgumentNullException("session");

            //get the SecurityIdentifier for the target account
            SecurityIdentifier sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
            return GetEffectiveRights(discussionId, new AccountReference(sid, session), session);
        }

        /// <summary>
        /// Gets the authoritative security of discussions from the repository.
        /// </summary>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <returns>An instance of the DiscussionSecurity class contianing the authoritative security of
        /// discussions from the repository.</returns>
        /// <seealso cref="DiscussionSecurity" />
        /// <remarks>Discussion security is a list of trustees and each trustee's permissions. Use this method to
        /// get the discussion defaults. To modify the permissions of an existing discussion, edit the
        /// DiscussionSecurity object and call the discussion's SetAccessControl method. Getting the discussion defaults from the repository
        /// refreshes the EffectiveRights property of the DiscussionInfo object.</remarks>
        /// <exception cref="ArgumentNullException">Thrown when session is null</exception>
        public static DiscussionSecurity GetDefaultAccessControl (Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            DiscussionSecurity discSec = new DiscussionSecurity();
            // ID 0 builds the "default" discussion URL, which holds the default security applied
            // to discussions.
            ObnevioObjectSecurity.GetSecurityFromServer(discSec, GetUri(0), LFRightsSections.Access, session);
            return discSec;
        }

        /// <summary>
        /// Sets the authoritative discussion defaults. Note this replaces all existing security on discussions
        /// </summary>
        /// <param name="discussionSecurity">An instance of the DiscussionSecurity class containing the
        /// discussion's default security.</param>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <seealso cref="DiscussionSecurity" />
        /// <remarks>Setting the discussion defaults' access control list does not refresh the EffectiveRights
        /// property of the DiscussionInfo objects to which they belong. This is because the
        /// EffectiveRights property of the DiscussionInfo object is a live value, getting
        /// and setting its value interacts with the repository in real-time. Therefore the DiscussionInfo
        /// objects must get refreshed so that its EffectiveRights value is valid.</remarks>
        /// <exception cref="ArgumentNullException">Thrown when session or discussionSecurity are null</exception>
        public static void SetDefaultAccessControl (DiscussionSecurity discussionSecurity,
            Session session)
        {
            if (discussionSecurity == null)
                throw new ArgumentNullException("discussionSecurity");
            if (session == null)
                throw new ArgumentNullException("session");
            // The defaults are written through the same "default" URL used when reading them.
            ObnevioObjectSecurity.SaveSecurityToServer(discussionSecurity, GetUri(0), session);
        }

        /// <summary>
        /// Gets the effective rights of the user attached to the Session object against discussions.
        /// </summary>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <returns>An instance of the DiscussionRights class that represents effective rights of the user against discussions.</returns>
        /// <remarks>Effective rights refers to the cumulative rights of the user attached to the Session
        /// object against discussions.  Effective rights are computed using the rights of users and groups in a user's
        /// security identification list and the rights of the user's groups against discussions.</remarks>
        /// <seealso cref="DiscussionRights" />
        /// <exception cref="ArgumentNullException">Thrown when session is null</exception>
        public static DiscussionRights GetDefaultEffectiveRights (Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            DiscussionSecurity discSec = new DiscussionSecurity();
            ObnevioObjectSecurity.GetSecurityFromServer(discSec, GetUri(0), LFRightsSections.CurrentUserRights, session);
            return discSec.EffectiveRights;
        }

        /// <summary>
        /// Gets the rights assigned to a trustee against discussions via the default discussion access control list.  This
        /// rights data represents the authoritative rights for a trustee against discussions
        /// </summary>
        /// <param name="lfAcct">The AccountReference object of the trustee.</param>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <returns>The DiscussionRights that represents the trustee's authoritative rights against discussions.</returns>
        /// <seealso cref="DiscussionRights" />
        public static DiscussionRights GetDefaultAclDisplayRights (AccountReference lfAcct, Session session)
        {
            if (lfAcct == null)
                throw new ArgumentNullException("lfAcct");
            if (session == null)
                throw new ArgumentNullException("session");

            DiscussionSecurity discSec = new DiscussionSecurity();
            // The defaults URL is used, so these are the rights listed for the trustee in the
            // default access control list.
            return (DiscussionRights)ObnevioObjectSecurity.
                GetOtherTrusteeRights(discSec, GetUri(0), lfAcct, true, session);
        }

        /// <summary>
        /// Gets the rights assigned to a trustee against discussions via the discussion default access control list.
        /// </summary>
        /// <param name="ident">The IdentityReference object of the target account.</param>
        /// <param name="session">The Session object that contains a user's connection to a Obnevio Server.</param>
        /// <returns>The DiscussionRights that represents the authoritative rights for the trustee against discussions.</returns>
        /// <seealso cref="DiscussionRights" />
        public static DiscussionRights GetDefaultAclDisplayRights (IdentityReference ident,
            Session session)
        {
            if (ident == null)
                throw new ArgumentNullException("ident");
            if (session == null)
                throw new ArgumentNullException("session");

            //get the SecurityIdentifier for the target account
            SecurityIdentifier sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
            return GetDefaultAclDisplayRights(new AccountReference(sid, session), session);
        }

        #endregion Discussion Security

        #region Internal Methods

        /// <summary>
        /// The XmlWriter is closed before sending, which flushes the body into the request stream.
        /// </summary>
        internal static void AddNewWatch (HttpUrl uri, DiscussionWatch newWatch, Session session)
        {
            using (HttpClient.HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "POST";
                request.ContentType = "application/xml; charset=\"utf-8\"";
                System.Xml.XmlWriter xw = System.Xml.XmlWriter.Create(request.GetRequestStream());
                newWatch.ToXml(xw);
                xw.Close();
                using (HttpClient.HttpResponse response = session.SendRequest(request))
                {
                    // Only 200 counts as success for adding a watch; 201 or 204 is treated as an
                    // error.
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }

        /// <summary>
        /// Deletion accepts 200 or 204, since either status means the watch is gone.
        /// </summary>
        internal static void RemoveWatch (HttpUrl uri, SecurityIdentifier sid, Session session)
        {
            using (HttpClient.HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "DELETE";
                using (HttpClient.HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK && 
                       response.StatusCode != HttpStatusCode.NoContent)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }

        internal static void SaveToServer (DiscussionInfo info, HttpUrl uri, bool create, Session session)
        {
            using (HttpClient.HttpRequest request = session.CreateRequest(uri))
            {
                // POST creates a new discussion and PUT replaces an existing one; the Overwrite
                // header "F" or "T" matches that choice.
                request.Method = create ? "POST" : "PUT";
                request.ContentType = "application/xml; charset=\"utf-8\"";
                request.Headers.Add("Overwrite", create ? "F" : "T");
                System.Xml.XmlWriter xw = System.Xml.XmlWriter.Create(request.GetRequestStream());
                info.ToXml(xw, create);
                xw.Close();
                using (HttpClient.HttpResponse response = session.SendRequest(request))
                {
                    // Creation must answer 201 and an update must answer 200; any other status is
                    // an error.
                    if ((!create && response.StatusCode != HttpStatusCode.OK) ||
                        (create && response.StatusCode != HttpStatusCode.Created))
                        throw ProtocolUtil.DecodeError(response);

                    if (create)
                    {
                        // The new ID comes from the X-LF-ID header and is parsed with the
                        // invariant culture, so "42" becomes 42 whatever the locale.
                        string newUri = response.GetResponseHeader("X-LF-ID");
                        if (newUri != null)
                        {
                            info.Id = int.Parse(newUri, NumberStyles.Integer, CultureInfo.InvariantCulture);
                        }
                        else
                            throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                    }
                }
            }
        }

        internal static void GetFromServer (DiscussionInfo info, HttpUrl uri, Session session)
        {
            using (HttpClient.HttpRequest request = session.CreateRequest(uri))
            {
                using (HttpClient.HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);

                    System.Xml.XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    // If no "discussion" element is present, info is left unchanged and no error
                    // is raised.
                    if (reader.ReadToFollowing("discussion", XmlUtil.LfNamespace))
                        info.FromXml(reader);
                    reader.Close();
                }
            }
        }

        internal static void DeleteFromServer (HttpUrl uri, Session session)
        {
            using (HttpClient.HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "DELETE";
                using (HttpClient.HttpResponse response = session.SendRequest(request))
                {
                    // Either 200 or 204 is accepted as a successful delete.
                    if (response.StatusCode != HttpStatusCode.OK && 
                       response.StatusCode != HttpStatusCode.NoContent)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }

        internal static HttpUrl GetUri (int id)
        {
            HttpUrl uri = new HttpUrl("/+LF/discussion");

            // ID 0 maps to /+LF/discussion/default and any other value maps to
            // /+LF/discussion/{id}; negative IDs are not rejected here.
            if (id == 0)
                uri.AddPathComponent("default");
            else
                uri.AddPathComponent(id);

            return uri;
        }
        #endregion
    }
}

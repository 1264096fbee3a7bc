using System;
using System.Xml;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// This class provides utility methods for working with search plans.
    /// </summary>
    public static class SearchPlan
    {
        /// <summary>
        /// Creates a new search plan on the server.
        /// </summary>
        /// <param name="info">An unsent search plan info</param>
        /// <param name="session">Session the method is to use.</param>
        /// <returns>An attached ISearchPlanInfo.</returns>
        public static SearchPlanInfo Create(SearchPlanInfo info, Session session)
        {
            // The caller's object is never attached. A copy is made, bound to the session and
            // posted, so info stays unsent and can be reused.
            if (info == null)
                throw new ArgumentNullException("info");

            // Only an object that no session owns may be created, which stops an existing plan
            // from being posted a second time.
            if (info.Session != null)
                throw new InvalidOperationException("Object must not have a session assigned.");

            if (session == null)
                throw new ArgumentNullException("session");

            // The copy must take the session before SaveToServer runs, because the server's reply
            // is read back into that copy.
            var newInfo = new SearchPlanInfo(info);
            newInfo.mySession = session;
            SaveToServer(newInfo, GetUri(), true, session);

            return newInfo;
        }

        /// <summary>
        /// Updates the specified search plan.
        /// </summary>
        /// <param name="searchPlanId">Id of the search plan to update</param>
        /// <param name="info">The information about the search plan.</param>
        /// <param name="session">The current session.</param>
        public static void Update(int searchPlanId, SearchPlanInfo info, Session session)
        {
            // Ids start at 1, so 0 and negative ids are rejected before any request is sent.
            if (searchPlanId < 1)
                throw new ArgumentOutOfRangeException("searchPlanId");

            if (info == null)
                throw new ArgumentNullException("info");

            if (session == null)
                throw new ArgumentNullException("session");

            // Sends a PUT to the plan's id URI. Any body the server returns is read back into
            // info, overwriting its fields.
            SaveToServer(info, GetUri(searchPlanId), false, session);
        }

        /// <summary>
        /// Deletes an existing search plan.
        /// </summary>
        /// <param name="searchPlanId">The id of the search plan to delete.</param>
        /// <param name="session">Session the method is to use.</param>
        public static void Delete(int searchPlanId, Session session)
        {
            if (searchPlanId < 1)
                throw new ArgumentOutOfRangeException("searchPlanId");

            if (session == null)
                throw new ArgumentNullException("session");

            // Delete accepts both 200 and 204. Any other status is raised through DecodeError.
            DeleteFromServer(GetUri(searchPlanId), session);
        }

        /// <summary>
        /// Deletes the specified search plan.
        /// </summary>
        /// <param name="searchPlanName">Name of the search plan to delete.</param>
        /// <param name="session">Session the method is to use.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="session"/> is null.</exception>
        /// <exception cref="System.ArgumentException"><paramref name="searchPlanName"/> is null or empty.</exception>
        public static void Delete(string searchPlanName, Session session)
        {
            // The error message speaks of a tag name, but the argument it checks is the plan name.
            if (string.IsNullOrEmpty(searchPlanName))
                throw new ArgumentException("Tag name cannot be null or empty.", "searchPlanName");

            if (session == null)
                throw new ArgumentNullException("session");

            // Deleting by name addresses the plan through a path segment, while deleting by id
            // uses a query parameter.
            DeleteFromServer(GetUri(searchPlanName), session);
        }

        /// <summary>
        /// Gets the information about an existing search plan.
        /// </summary>
        /// <param name="searchPlanId">The id if the search plan to load.</param>
        /// <param name="session">Session to use for loading the search plan.</param>
        public static SearchPlanInfo GetInfo(int searchPlanId, Session session)
        {
            if (searchPlanId < 1)
                throw new ArgumentOutOfRangeException("searchPlanId");

            if (session == null)
                throw new ArgumentNullException("session");

            // The info is bound to the session before loading, so the returned object is already
            // attached.
            var info = new SearchPlanInfo(session);
            GetFromServer(info, GetUri(searchPlanId), session);

            return info;
        }

        /// <summary>
        /// Gets the information about an existing search plan.
        /// </summary>
        /// <param name="searchPlanName">The name of the search plan to load.</param>
        /// <param name="session">Session to use for loading the search plan.</param>
        public static SearchPlanInfo GetInfo(string searchPlanName, Session session)
        {
            if (string.IsNullOrEmpty(searchPlanName))
                throw new ArgumentException("Tag name cannot be null or empty.", "searchPlanName");

            if (session == null)
                throw new ArgumentNullException("session");

            var info = new SearchPlanInfo(session);
            GetFromServer(info, GetUri(searchPlanName), session);

            return info;
        }

        /// <summary>
        /// Returns an Reader containing SearchPlanInfos of all Search Plans.
        /// </summary>
        /// <param name="session">Session to use for retrieving the search plans.</param>
        public static SearchPlanInfoReader EnumAll(Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            // The reader sends its first request from its own constructor, so server errors
            // surface here.
            return new SearchPlanInfoReader(new HttpUrl(ProtocolUtil.PATH_searchplan), session);
        }

        // ==========================================================================
        //
        // Common Methods
        //
        // ==========================================================================

        internal static void GetFromServer(SearchPlanInfo info, HttpUrl uri, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            using (HttpResponse response = session.SendRequest(request))
            {
                // Only 200 counts as success. Other statuses are turned into exceptions by
                // DecodeError before the body is parsed.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    throw ProtocolUtil.DecodeError(response);

                // Move to the search plan element and let FromXml read its content.
                XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                // A body that has no search-plan element in the repository namespace counts as
                // malformed.
                if (!reader.ReadToFollowing("search-plan", XmlUtil.LfNamespace))
                {
                    throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                }

                // The reader is left on the search-plan start tag, which is where FromXml begins.
                info.FromXml(reader);
                reader.Close();
            }
        }

        /// <summary>
        /// Sends a DELETE to the given URI and treats 200 or 204 as success.
        /// </summary>
        internal static void DeleteFromServer(HttpUrl uri, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = HttpVerb.DELETE;

                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK &&
                        response.StatusCode != System.Net.HttpStatusCode.NoContent)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }
                }
            }
        }

        internal static void SaveToServer(SearchPlanInfo info, HttpUrl uri, bool create, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                // A create is sent as POST to the collection URI, and an update as PUT to the
                // plan's own URI.
                request.Method = create ? HttpVerb.POST : HttpVerb.PUT;
                request.ContentType = ProtocolUtil.XmlContentType;

                // The writer has to be closed before SendRequest so that the whole XML body is
                // flushed into the request stream.
                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                // The create flag is passed to ToXml so that it can write a body suited to a new
                // plan.
                info.ToXml(writer, create);
                writer.Close();

                using (HttpResponse response = session.SendRequest(request))
                {
                    // A create may answer 201 and an update 200, so both are accepted.
                    if (response.StatusCode != System.Net.HttpStatusCode.Created && response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }

                    // Read the response.
                    if (response.ContentLength > 0)
                    {
                        // A body is parsed only when ContentLength is positive. An empty or
                        // unknown length leaves info as it was.
                        XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                        info.FromXml(reader);
                        reader.Close();
                    }
                }
            }
        }


        internal static HttpUrl GetUri()
        {
            return new HttpUrl(ProtocolUtil.PATH_searchplan);
        }

        /// <summary>
        /// The id travels as an "id" query parameter on the collection path.
        /// </summary>
        internal static HttpUrl GetUri(int id)
        {
            HttpUrl url = GetUri();
            url.InsertQuery("id", id);
            return url;
        }

        /// <summary>
        /// The name is added as a path component on the collection path.
        /// </summary>
        internal static HttpUrl GetUri(string name)
        {
            HttpUrl url = GetUri();
            url.AddPathComponent(name);
            return url;
        }

    }
}

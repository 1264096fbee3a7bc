using System;
using System.Xml;

using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess.Records
{
    /// <summary>
    /// Provides utility methods for managing volume locations.
    /// </summary>
    public static class Location
    {
        /// <summary>
        /// Creates a new Location with the specified information.
        /// </summary>
        /// <param name="info">The Location information.</param>
        /// <param name="autoRename">If true, automatically pick a new name (based on the specified name) if there is a conflict when saving.</param>        
        /// <returns>The saved Location information.</returns>
        public static LocationInfo Create(LocationInfo info, bool autoRename, Session session)
        {
            if (info == null)
                throw new ArgumentNullException("info");
            if (session == null)
                throw new ArgumentNullException("session");

            // Works on a copy, so the caller's info is not changed even when a rename happens.
            LocationInfo clone = new LocationInfo(info);
            clone.mySession = session;

            if (autoRename)
            {
                bool started = true;
                int attempt = 0;
                while (started)
                {
                    try
                    {
                        clone.Save();
                        started = false;
                    }
                    catch (ObnevioRepositoryException ex)
                    {
                        // Error 9198 is retried with a new candidate name, counting up from 1 and
                        // capped at 255 characters. Any other error is rethrown. The loop has no
                        // attempt limit.
                        if (ex.ErrorCode == ObnevioResource.LFCR_E_LOCATION_DUP)
                        {
                            clone.Name = LFUtil.GetCandidateName(info.Name, ++attempt, 255);
                        }
                        else
                            throw;
                    }
                }
            }
            else
                clone.Save();

            return clone;
        }

        /// <summary>
        /// Updates an existing Location. Use <see cref="Location.GetInfo(int, Session)"/> to obtain the information for the specified Location.
        /// </summary>
        /// <param name="locationId">The location ID of the Location to update.</param>
        /// <param name="info">The LocationInfo object containing the new data.</param>        
        public static void Update(int locationId, LocationInfo info, Session session)
        {
            if (locationId < 1)
                throw new ArgumentOutOfRangeException("locationId");
            if (info == null)
                throw new ArgumentNullException("info");
            if (session == null)
                throw new ArgumentNullException("session");

            // Sends a PUT, and the server reply is not parsed back into info.
            SaveToServer(info, GetUri(locationId), false, session);
        }

        /// <summary>
        /// Updates an existing Location. Use <see cref="Location.GetInfo(string, Session)"/> to obtain the information for the specified Location.
        /// </summary>
        /// <param name="locationName">The name of the Location to update.</param>
        /// <param name="info">The LocationInfo object containing the new data.</param>        
        public static void Update(string locationName, LocationInfo info, Session session)
        {
            if (String.IsNullOrEmpty(locationName))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "locationName");
            if (info == null)
                throw new ArgumentNullException("info");
            if (session == null)
                throw new ArgumentNullException("session");

            SaveToServer(info, GetUri(locationName), false, session);
        }

        /// <summary>
        /// Deletes an existing Location.
        /// </summary>
        /// <param name="locationId">The ID of the Location to delete.</param>
        public static void Delete(int locationId, Session session)
        {
            if (locationId < 1)
                throw new ArgumentOutOfRangeException("locationId");
            if (session == null)
                throw new ArgumentNullException("session");

            DeleteFromServer(GetUri(locationId), session);
        }

        /// <summary>
        /// Deletes an existing Location.
        /// </summary>
        /// <param name="locationName">The name of the Location to delete.</param>
        public static void Delete(string locationName, Session session)
        {
            if (String.IsNullOrEmpty(locationName))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "locationName");
            if (session == null)
                throw new ArgumentNullException("session");

            DeleteFromServer(GetUri(locationName), session);
        }

        /// <summary>
        /// Retrieves information about the specified Location.
        /// </summary>
        /// <param name="locationId">The Location ID of the Location to retrieve.</param>
        /// <returns></returns>
        public static LocationInfo GetInfo(int locationId, Session session)
        {
            if (locationId < 1)
                throw new ArgumentOutOfRangeException("locationId");
            if (session == null)
                throw new ArgumentNullException("session");

            LocationInfo info = new LocationInfo(locationId, session);
            info.Refresh(false);
            return info;
        }

        /// <summary>
        /// Retrieves information about the specified Location.
        /// </summary>
        /// <param name="locationName">The external name of the Location.</param>
        /// <returns></returns>
        public static LocationInfo GetInfo(string locationName, Session session)
        {
            if (String.IsNullOrEmpty(locationName))
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "locationName");
            if (session == null)
                throw new ArgumentNullException("session");

            LocationInfo info = new LocationInfo(locationName, session);
            info.Refresh(false);
            return info;
        }

        /// <summary>
        /// Retrieves information about all repository locations.
        /// </summary>
        /// <returns>A <b>LocationInfoReader</b> object.</returns>
        public static LocationInfoReader EnumAll(Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            return new LocationInfoReader(GetUri(), session);
        }

        /// <summary>
        /// Retrieves information for the specified LocationInfo object.
        /// </summary>
        /// <remarks>
        /// For internal use only.
        /// </remarks>
        /// <param name="info">The LocationInfo object.</param>
        /// <param name="uri">The URI.</param>
        /// <param name="session">The session.</param>
        internal static void GetFromServer(LocationInfo info, HttpUrl uri, Session session)
        {
            using (HttpRequest req = session.CreateRequest(uri))
            {
                req.Method = "GET";
                req.ContentType = @"application/xml; charset=""utf-8""";

                using (HttpResponse res = session.SendRequest(req))
                {
                    // Only 200 counts as success, and other codes are decoded into an exception.
                    // If there is no location element, info stays unchanged.
                    if (res.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(res);
                    }

                    XmlReader reader = XmlUtil.GetStdReader(res.GetResponseStream());
                    if (reader.ReadToFollowing("location", "http://obnevio.com/namespaces/cr/"))
                    {
                        info.FromXml(reader);
                    }
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Saves the specified LocationInfo object to the server.
        /// </summary>
        /// <param name="info">The LocationInfo object.</param>
        /// <param name="uri">The URI.</param>
        /// <param name="isCreate">if set to <c>true</c> the object is being created.</param>
        /// <param name="session">The session.</param>
        internal static void SaveToServer(LocationInfo info, HttpUrl uri, bool isCreate, Session session)
        {

            using (HttpRequest req = session.CreateRequest(uri))
            {
                // POST creates and PUT updates. Both 200 and 201 are accepted.
                req.Method = isCreate ? "POST" : "PUT";
                req.ContentType = @"application/xml; charset=""utf-8""";

                XmlWriter writer = XmlWriter.Create(req.GetRequestStream());
                info.ToXml(writer);
                // The writer must be closed before sending so the body is fully flushed.
                writer.Close();

                using (HttpResponse res = session.SendRequest(req))
                {
                    if (res.StatusCode != System.Net.HttpStatusCode.Created && res.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(res);
                    }

                    // Parse the response
                    if (isCreate)
                    {
                        XmlReader reader = XmlUtil.GetStdReader(res.GetResponseStream());
                        if (reader.ReadToFollowing("location", "http://obnevio.com/namespaces/cr/"))
                        {
                            info.FromXml(reader);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the specified Location on the server.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <param name="session">The session.</param>
        internal static void DeleteFromServer(HttpUrl uri, Session session)
        {
            using (HttpRequest req = session.CreateRequest(uri))
            {
                req.Method = "DELETE";

                using (HttpResponse res = session.SendRequest(req))
                {
                    if (res.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(res);
                }
            }
        }

        internal static HttpUrl GetUri()
        {
            return new HttpUrl("/+LF/location");
        }

        internal static HttpUrl GetUri(int locationId)
        {
            HttpUrl result = new HttpUrl("/+LF/location");
            // Looks up by id through a query parameter, while lookup by name uses a path
            // component.
            result.InsertQuery("id", locationId);
            return result;
        }

        internal static HttpUrl GetUri(string locationName)
        {
            HttpUrl result = new HttpUrl("/+LF/location");
            result.AddPathComponent(locationName);
            return result;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Xml;
using System.Security.Principal;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Provides methods for managing user areas.
    /// </summary>
    public static class UserArea
    {
        /// <summary>
        /// Create a new user area.
        /// </summary>
        /// <param name="info">Specifies properties for a new user area.</param>
        /// <param name="session">The session in which this operation is executed in.</param>
        /// <returns>Returns the newly created user area.</returns>
        public static UserAreaInfo Create(UserAreaInfo info, Session session)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // Works on a copy, so the caller's info is neither bound to the session nor changed by
            // Save.
            UserAreaInfo uai = new UserAreaInfo(info);
            uai.mySession = session;
            uai.Save();
            return uai;
        }

        /// <summary>
        /// Update the existing user area.
        /// </summary>
        /// <param name="userAreaId">Identifies the user area to update.</param>
        /// <param name="info">Specifies new properties for the user area on the server.</param>
        /// <param name="session">The session in which this operation is executed in.</param>
        public static void Update(int userAreaId, UserAreaInfo info, Session session)
        {
            // Ids below 1 are rejected before any request is sent.
            if (userAreaId < 1)
            {
                throw new ArgumentOutOfRangeException("userAreaId");
            }
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // The copy is sent with Overwrite T, so an existing area is updated rather than
            // created.
            UserAreaInfo info2 = new UserAreaInfo(info);
            SaveToServer(info2, GetUri(userAreaId), false, session);
        }

        /// <summary>
        /// Deletes the existing user area from the server.
        /// </summary>
        /// <param name="userAreaId">Identifies the user area to delete</param>
        /// <param name="session">The session in which this operation is executed in.</param>
        public static void Delete(int userAreaId, Session session)
        {
            if (userAreaId < 1)
            {
                throw new ArgumentOutOfRangeException("userAreaId");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            DeleteFromServer(GetUri(userAreaId), session);
        }

        /// <summary>
        /// Deletes the existing user area from the server.
        /// </summary>
        /// <param name="userAreaName">The name of user area to delete.</param>
        /// <param name="session">The session in which this operation is executed in.</param>
        public static void Delete(string userAreaName, Session session)
        {
            if (string.IsNullOrEmpty(userAreaName))
            {
                throw new ArgumentException(Resources.EIC_INVALID_NAME, "userAreaName");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            DeleteFromServer(GetUri(userAreaName), session);
        }

        /// <summary>
        /// Retrieves the properties of an existing user area from the server.
        /// </summary>
        /// <param name="userAreaId">Identifies the user area to retrieve properties for</param>
        /// <param name="session">The session in which this operation is executed in.</param>
        public static UserAreaInfo GetInfo(int userAreaId, Session session)
        {
            if (userAreaId < 1)
            {
                throw new ArgumentOutOfRangeException("userAreaId");
            }

            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            UserAreaInfo info = new UserAreaInfo(userAreaId, session);
            // Loads properties from the server now; a missing area surfaces as the error decoded
            // from the response.
            info.Refresh(false);
            return info;
        }

        /// <summary>
        /// Retrieves the properties of an existing user area from the server.
        /// </summary>
        /// <param name="userAreaName">The name of user area to retrieve properties for.</param>
        /// <param name="session">The session in which this operation is executed in.</param>
        public static UserAreaInfo GetInfo(string userAreaName, Session session)
        {
            if (string.IsNullOrEmpty(userAreaName))
            {
                throw new ArgumentException(Resources.EIC_INVALID_NAME, "userAreaName");
            }

            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            UserAreaInfo info = new UserAreaInfo(userAreaName, session);
            info.Refresh(false);
            return info;
        }

        /// <summary>
        /// Enumerate all user areas; user does not have to have access to existing user area.
        /// </summary>
        /// <param name="session">The session in which this operation is executed in.</param>
        /// <returns>Returns a <see cref="UserAreaInfoReader" /> using which user areas can be enumerated.</returns>
        public static UserAreaInfoReader EnumAll(Session session)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // The reader is returned unread; requests depend on how the reader enumerates.
            return new UserAreaInfoReader(session);
        }

        /// <summary>
        /// Enumerate user areas the user has access to.
        /// </summary>
        /// <param name="sid">
        /// The SID of the user to enumerate user areas from. Windows domain SIDs 
        /// are not currently supported (the user account must be a Obnevio user).
        /// </param>
        /// <param name="session">The session in which this operation is executed in.</param>
        /// <returns>Returns a <see cref="UserAreaInfoReader" /> using which user areas can be enumerated.</returns>
        public static UserAreaInfoReader EnumAll(SecurityIdentifier sid, Session session)
        {
            if (sid == null)
            {
                throw new ArgumentNullException("sid");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            return new UserAreaInfoReader(sid, session);
        }

        /// <summary>
        /// Deletes an existing user area with the specified URI from the server.
        /// Performs the HTTP DELETE against the standard Repository Access Service URI for user areas.
        /// </summary>
        /// <param name="uri">URI that identifies the user area to delete.</param>
        /// <param name="session">The session in which this operation is executed in.</param>
        internal static void DeleteFromServer(HttpUrl uri, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "DELETE";
                using (HttpResponse response = session.SendRequest(request))
                {
                    // Only 204 counts as success; any other status, including 200, is decoded into
                    // an exception.
                    if (response.StatusCode != System.Net.HttpStatusCode.NoContent) // expects 204
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }
                }
            }

        }

        /// <summary>
        /// Retrieves the properties of an existing user area with the specified URI from the server.
        /// Performs the HTTP GET against the standard Repository Access Service URI for user areas.
        /// </summary>
        /// <param name="info">Returns the properties of the user area.</param>
        /// <param name="uri">URI that identifies the user area to retrieve user area properties from</param>
        /// <param name="session">The session in which this operation is executed in.</param>
        internal static void GetFromServer(UserAreaInfo info, HttpUrl uri, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "GET";
                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK) // expects 200
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }
                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    // If no userarea element is found, info is left unchanged without error.
                    if (reader.ReadToFollowing("userarea", "http://obnevio.com/namespaces/cr/"))
                    {
                        info.FromXml(reader, false);
                    }
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Saves the properties of an existing user area to the server.  
        /// Performs an HTTP POST against the standard Repository Access Service URI for user areas.
        /// </summary>
        /// <param name="info">Contains the user area properties to save to the server.</param>
        /// <param name="uri">URI that identifies the user area to save properties for.</param>
        /// <param name="isCreate">Specifies whether user area will be created or not.</param>
        /// <param name="session">The session in which this operation is executed in.</param>
        internal static void SaveToServer(UserAreaInfo info, HttpUrl uri, bool isCreate, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "POST";
                request.ContentType = request.ContentType = "application/xml; charset=\"utf-8\"";
                ((IDictionary<string, object>)request.Headers).Add("Overwrite", isCreate ? "F" : "T");
                // The body must be fully written and closed before SendRequest, or the request
                // goes out incomplete.
                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                info.ToXml(writer);
                writer.Close();
                HttpResponse response = session.SendRequest(request);
                try
                {
                    // Create needs 201 and reads the returned area back so server-assigned values
                    // reach info.
                    if (isCreate)
                    {
                        if (response.StatusCode != System.Net.HttpStatusCode.Created) // expects 201
                        {
                            throw ProtocolUtil.DecodeError(response);
                        }

                        XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                        if (reader.ReadToFollowing("userarea", "http://obnevio.com/namespaces/cr/"))
                        {
                            info.FromXml(reader, true);
                        }
                        reader.Close();
                    }
                    else
                    {
                        // Update accepts 204, 200 or 207; a 207 can still carry per-item failures,
                        // checked next.
                        if (response.StatusCode != System.Net.HttpStatusCode.NoContent
                                && response.StatusCode != System.Net.HttpStatusCode.OK
                                && response.StatusCode != (System.Net.HttpStatusCode)207)
                        {
                            throw ProtocolUtil.DecodeError(response);
                        }
                        if (response.StatusCode == (System.Net.HttpStatusCode)207)
                        {
                            ProtocolUtil.CheckMultiStatusError(response);
                        }
                    }
                }
                finally
                {
                    if (response != null)
                    {
                        response.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Gets the URI for retrieving the list of user areas.
        /// </summary>
        /// <returns>Return URI for retrieving user areas.</returns>
        internal static HttpUrl GetUri()
        {
            return new HttpUrl("/+LF/uarea");
        }

        /// <summary>
        /// Gets the URI for retrieving user area by ID.
        /// </summary>
        /// <param name="id">ID of the user area.</param>
        /// <returns>Return URI for retrieving user area by ID</returns>
        internal static HttpUrl GetUri(int id)
        {
            HttpUrl uri = new HttpUrl("/+LF/uarea");
            // Lookup by id goes in the query string, while lookup by name is a path segment.
            uri.InsertQuery("id", id);
            return uri;
        }

        /// <summary>
        /// Gets the URI for retrieving user area by name
        /// </summary>
        /// <param name="name">Name of the user area.</param>
        /// <returns>Return user area by name</returns>
        internal static HttpUrl GetUri(string name)
        {
            HttpUrl uri = new HttpUrl("/+LF/uarea");
            uri.AddPathComponent(name);
            return uri;
        }
    }
}

using System.Xml;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Linq;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Provides an abstraction to send CreateLdapServerProfile, GetLdapServerProfile, DeleteLdapServerProfile type requests to and from the server.
    /// </summary>
    public static class LdapServerProfile
    {
        #region Public Static Interfaces

        /// <summary>
        /// Creates an LDAP server profile on the server given new LdapServerProfile information.
        /// </summary>
        /// <param name="info">The information of the new LdapServerProfile.</param>
        /// <param name="session">The connection settings to access the server.</param>
        /// <returns>Newly created LDAP server profile on the specified connection.</returns>
        public static LdapServerProfileInfo Create(LdapServerProfileInfo info, Session session)
        {
            if (info == null)
            {
                throw new System.ArgumentNullException("info");
            }
            if (session == null)
            {
                throw new System.ArgumentNullException("session");
            }

            // The caller's object is copied so saving never changes the info that was passed in.
            LdapServerProfileInfo newProfile = new LdapServerProfileInfo(info);
            newProfile.Session = session;
            newProfile.Save();
            return newProfile;
        }

        /// <summary>
        /// Update the existing LdapServerProfile on the server with given LdapServerProfile information.
        /// </summary>
        /// <param name="profileId">Id of the entry whose configurations to replace.</param>
        /// <param name="info">The new LdapServerProfile information.</param>
        /// <param name="session">The connection settings to access the server.</param>
        public static void Update(int profileId, LdapServerProfileInfo info, Session session)
        {
            if (profileId < 1)
            {
                throw new System.ArgumentOutOfRangeException("profileId");
            }
            if (info == null)
            {
                throw new System.ArgumentNullException("info");
            }
            if (session == null)
            {
                throw new System.ArgumentNullException("session");
            }

            // Passing false means an update, so the server reply is not read back into info.
            SaveToServer(info, GetUri(profileId), false, session);
        }

        /// <summary>
        /// Gets the LdapServerProfileInfo for the specified LdapServerProfile on the server.
        /// </summary>
        /// <param name="profileId">Id of the LdapServerProfile to get information for.</param>
        /// <param name="session">The connection settings to access the server.</param>
        public static LdapServerProfileInfo GetInfo(int profileId, Session session)
        {
            if (profileId < 1)
            {
                throw new System.ArgumentOutOfRangeException("profileId");
            }
            if (session == null)
            {
                throw new System.ArgumentNullException("session");
            }

            LdapServerProfileInfo ldapServerProfileInfo = new LdapServerProfileInfo(profileId, session);
            ldapServerProfileInfo.Refresh(false);
            return ldapServerProfileInfo;
        }

        /// <summary>
        /// Gets the LdapServerProfileInfo for the specified LdapServerProfile on the server.
        /// </summary>
        /// <param name="profileName">Name of the LdapServerProfile to get information for.</param>
        /// <param name="session">The connection settings to access the server.</param>
        public static LdapServerProfileInfo GetInfo(string profileName, Session session)
        {
            if (string.IsNullOrEmpty(profileName))
            {
                throw new System.ArgumentException("Profile name cannot be null or empty.", "profileName");
            }
            if (session == null)
            {
                throw new System.ArgumentNullException("session");
            }

            LdapServerProfileInfo ldapServerProfileInfo = new LdapServerProfileInfo(profileName, session);
            ldapServerProfileInfo.Refresh(false);
            return ldapServerProfileInfo;
        }

        /// <summary>
        /// Deletes an LdapServerProfile on the server given its ID.
        /// </summary>
        /// <param name="profileId">ID of the LdapServerProfile to delete.</param>
        /// <param name="session">The connection settings to access the server.</param>
        public static void Delete(int profileId, Session session)
        {
            if (profileId < 1)
            {
                throw new System.ArgumentOutOfRangeException("profileId");
            }
            if (session == null)
            {
                throw new System.ArgumentNullException("session");
            }

            DeleteFromServer(GetUri(profileId), session);
        }

        /// <summary>
        /// Deletes an LdapServerProfile on the server given its name.
        /// </summary>
        /// <param name="profileName">Name of the LdapServerProfile to delete.</param>
        /// <param name="session">The connection settings to access the server.</param>
        public static void Delete(string profileName, Session session)
        {
            if (string.IsNullOrEmpty(profileName))
            {
                throw new System.ArgumentException("Profile name cannot be null or empty.", "profileName");
            }
            if (session == null)
            {
                throw new System.ArgumentNullException("session");
            }

            DeleteFromServer(GetUri(profileName), session);
        }

        /// <summary>
        /// Get an <see cref="LdapServerProfileInfoReader"/> instance of all of the LdapServerProfile on the server.
        /// </summary>
        /// <param name="session">The connection settings to access the server.</param>
        /// <returns>An enumeration over all of the LdapServerProfiles on the server.</returns>
        public static LdapServerProfileInfoReader EnumLdapServerProfiles(Session session)
        {
            if (session == null)
            {
                throw new System.ArgumentNullException("session");
            }

            return new LdapServerProfileInfoReader(GetUri(), session);
        }

        /// <summary>
        /// Invoke the DELETE command sent to the specified URI.
        /// </summary>
        /// <param name="uri">The URI where the DELETE command should be sent to.</param>
        /// <param name="session">The connection settings to access the server.</param>
        internal static void DeleteFromServer(HttpUrl uri, Session session)
        {
            using (HttpClient.HttpRequest req = session.CreateRequest(uri))
            {
                req.Method = HttpVerb.DELETE;
                using (HttpClient.HttpResponse resp = session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the specified information to an XmlWriter and then commits it to the server.
        /// </summary>
        /// <param name="info">Information of the LdapServerProfile.</param>
        /// <param name="uri">The URI to where the PUT command should be sent to.</param>
        /// <param name="create">Indicates if the object is for creating a new LDAP server profile or updating an existing one.</param>
        /// <param name="session">The connection settings to access the server.</param>
        internal static void SaveToServer(LdapServerProfileInfo info, HttpUrl uri, bool create, Session session)
        {
            using (HttpClient.HttpRequest req = session.CreateRequest(uri))
            {
                // Both create and update use PUT; only the create flag, passed into the XML and
                // used below, tells them apart.
                req.Method = HttpVerb.PUT;
                req.ContentType = "application/xml; charset=\"utf-8\"";

                XmlWriter xmlWriter = XmlWriter.Create(req.GetRequestStream());
                // Writes the LDAP server profile information to the handle.
                info.ToXml(xmlWriter, create);
                xmlWriter.Close();

                using (HttpClient.HttpResponse resp = session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                    // Only a create reads the reply back, so the info picks up the ID the server
                    // assigned.
                    if (create)
                    {
                        // Update LDAP server profile information if ID changed.
                        XmlReader xmlrdr = XmlUtil.GetStdReader(resp.GetResponseStream());
                        info.FromXml(xmlrdr);
                        xmlrdr.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Gets LDAP server profile information from the server given the URI.
        /// </summary>
        /// <param name="profile">LDAP server profile information.</param>
        /// <param name="url">The URI to where the GET command should be sent to.</param>
        /// <param name="session">The connection settings to access the server.</param>
        internal static void GetFromServer(LdapServerProfileInfo profile, HttpUrl url, Session session)
        {
            using (HttpClient.HttpRequest req = session.CreateRequest(url))
            {
                req.Method = HttpVerb.GET;
                using (HttpClient.HttpResponse resp = session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                    else
                    {
                        // The reply is handed straight to FromXml without first seeking a root
                        // element, unlike the disposition schedule code.
                        XmlReader xmlrdr = XmlUtil.GetStdReader(resp.GetResponseStream());
                        profile.FromXml(xmlrdr);
                        xmlrdr.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Gets an URI identifying the LDAP server profile collection.
        /// </summary>
        /// <returns>URI of the LDAP server profile collection.</returns>
        internal static HttpUrl GetUri()
        {
            return new HttpUrl("/+LF/ldapserverprofile");
        }

        /// <summary>
        /// Constructs an URI identifying a specificing LdapServerProfile info by its ID.
        /// </summary>
        /// <param name="id">The ID of the LdapServerProfileInfo.</param>
        /// <returns>URI of the specified LDAP server profile.</returns>
        internal static HttpUrl GetUri(int id)
        {
            // The collection address is built fresh on each call, so adding the query never
            // changes a shared value.
            HttpUrl url = GetUri();
            url.InsertQuery("id", id);
            return url;
        }

        /// <summary>
        /// Constructs an URI identifying a specificing LdapServerProfile info by its name.
        /// </summary>
        /// <param name="name">The name of the LdapServerProfileInfo.</param>
        /// <returns>URI of the specified LDAP server profile.</returns>
        internal static HttpUrl GetUri(string name)
        {
            HttpUrl url = GetUri();
            url.AddPathComponent(name);
            return url;
        }
        #endregion
    }
}

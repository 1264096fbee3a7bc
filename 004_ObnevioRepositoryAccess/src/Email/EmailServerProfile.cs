using System;
using System.Xml;
using System.Security.Principal;
using System.Net;

using Obnevio.HttpClient;
using Resources = Obnevio.RepositoryAccess.Properties.Resources;

namespace Obnevio.RepositoryAccess.Email
{
    /// <summary>
    /// Class for managing email server profiles (add, modify, remove, etc.)
    /// </summary>
    public static class EmailServerProfile
    {
        /// <summary>
        /// Create a new email server profile.
        /// </summary>
        /// <param name="info">An instance of <see cref="EmailServerProfileInfo"/> object that contains profile info of the new email server profile.
        /// Only properties with corresponding <c>Set</c> methods need to be specified; it is not necessary to initialize 
        /// the entire <see cref="EmailServerProfileInfo"/> object.
        /// </param>
        /// <param name="autoRename">whether to modify the name to a unique name.</param>
        /// <param name="session">Session associated with the request.</param>
        /// <returns>The created email server profile.</returns>
        public static EmailServerProfileInfo Create(EmailServerProfileInfo info, bool autoRename, Session session)
        {
            if (info == null)
                throw new ArgumentNullException("info");
            if (session == null)
                throw new ArgumentNullException("session");

            // The profile is saved from a copy, so the caller's info is left untouched even when
            // the name is changed below.
            EmailServerProfileInfo ret = new EmailServerProfileInfo(info);
            ret.mySession = session;
            if (autoRename)
            {
                bool retry = true;
                int seed = 0;
                while (retry)
                {
                    try
                    {
                        ret.Save();
                        retry = false;
                    }
                    catch (DuplicateObjectException)
                    {
                        // Each clash tries a candidate with seed 1, 2, 3 and so on, limited to 63
                        // characters. The candidate is always built from the original info.Name,
                        // so suffixes do not pile up. Only DuplicateObjectException causes a
                        // retry, and there is no limit on attempts.
                        ret.Name = LFUtil.GetCandidateName(info.Name, ++seed, 63);
                    }
                }
            }
            else
            {
                // Without autoRename, a name clash reaches the caller.
                ret.Save();
            }
            return ret;
        }

        /// <summary>
        /// Update the information of an email server profile.
        /// </summary>
        /// <param name="profId">ID of a email server profile that is going to be updated.</param>
        /// <param name="info">An <see cref="EmailServerProfileInfo"/> object that contains profile info of the new email server profile.
        /// Only properties with corresponding <c>Set</c> methods need to be specified; it is not necessary to initialize 
        /// the entire <see cref="EmailServerProfileInfo"/> object.
        /// </param>
        /// <param name="session">Session associated with the request.</param>
        public static void Update(int profId, EmailServerProfileInfo info, Session session)
        {
            if (profId < 1)
                throw new ArgumentOutOfRangeException("profId");

            if (info == null)
                throw new ArgumentNullException("info");

            if (session == null)
                throw new ArgumentNullException("session");

            // Saves with create false, so the request carries Overwrite T and the reply is not
            // read back into info.
            SaveToServer(info, GetUri(profId), false, session);
        }

        /// <summary>
        /// Delete the profile from the repository. After deletion, the ID of the profile may be recycled.
        /// </summary>
        /// <param name="profId">ID of a email server profile that is going to be deleted.</param>
        /// <param name="session">Session associated with the request.</param>
        public static void Delete(int profId, Session session)
        {
            if (profId < 1)
                throw new ArgumentOutOfRangeException("profId");

            if (session == null)
                throw new ArgumentNullException("session");

            DeleteFromServer(GetUri(profId), session);
        }

        /// <summary>
        /// Obtain an <see cref="EmailServerProfileInfo"/> object that contains information of an email server profile.
        /// </summary>
        /// <param name="profId">ID of a email server profile.</param>
        /// <param name="session">Session associated with the request.</param>
        /// <returns>The requested email server profile information</returns>
        public static EmailServerProfileInfo GetInfo(int profId, Session session)
        {
            if (profId < 1)
                throw new ArgumentOutOfRangeException("profId");

            if (session == null)
                throw new ArgumentNullException("session");

            EmailServerProfileInfo ret = new EmailServerProfileInfo(session);
            GetFromServer(ret, GetUri(profId), session);
            return ret;
        }

        /// <summary>
        /// Get an <see cref="EmailServerProfileInfo"/> object that contains information of an email server profile.
        /// </summary>
        /// <param name="profName">Name of an email server profile.</param>
        /// <param name="session">Session associated with the request.</param>
        /// <returns>The requested email server profile information.</returns>
        public static EmailServerProfileInfo GetInfo(string profName, Session session)
        {
            if (string.IsNullOrEmpty(profName))
                throw new ArgumentException(Resources.EIC_INVALID_NAME, "profName");

            if (session == null)
                throw new ArgumentNullException("session");

            EmailServerProfileInfo ret = new EmailServerProfileInfo(session);
            GetFromServer(ret, GetUri(profName), session);
            return ret;
        }

        /// <summary>
        /// Get all email server profiles in the repository.
        /// </summary>
        /// <param name="session">Session associated with the request.</param>
        /// <returns>Request a reader for <c>EmailServerProfileInfo</c></returns>
        public static EmailServerProfileInfoReader EnumAll(Session session)
        {
            return new EmailServerProfileInfoReader(GetUri(), session);
        }

        internal static void GetFromServer(EmailServerProfileInfo info, HttpUrl uri, Session session)
        {
            using (Obnevio.HttpClient.HttpRequest req = session.CreateRequest(uri))
            {
                using (Obnevio.HttpClient.HttpResponse resp = session.SendRequest(req))
                {
                    if (resp.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }

                    System.Xml.XmlReader reader = XmlUtil.GetStdReader(resp.GetResponseStream());
                    info.FromXml(reader);
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Same as the session overload, but it goes through the server's own session, and
        /// SendRequest is given no body writer.
        /// </summary>
        internal static void GetFromServer(EmailServerProfileInfo info, HttpUrl uri, Server server)
        {
            ServerSession s = server.GetServerSess();

            using (HttpRequest req = s.CreateRequest(uri))
            {
                using (HttpResponse resp = s.SendRequest(req, null, null))
                {
                    if (resp.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }

                    XmlReader reader = XmlUtil.GetStdReader(resp.GetResponseStream());
                    info.FromXml(reader);
                    reader.Close();
                }
            }
        }

        internal static void DeleteFromServer(HttpUrl uri, Session session)
        {
            using (Obnevio.HttpClient.HttpRequest req = session.CreateRequest(uri))
            {
                req.Method = "DELETE";
                using (Obnevio.HttpClient.HttpResponse resp = session.SendRequest(req))
                {
                    // Both 200 and 204 count as success.
                    if (resp.StatusCode != HttpStatusCode.OK && resp.StatusCode != HttpStatusCode.NoContent)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                }
            }
        }

        /// <summary>
        /// The address is sent as the text of one LF:address element. XmlWriter escapes any markup
        /// characters in it.
        /// </summary>
        internal static void SendTestMessage(HttpUrl uri, string address, Session session)
        {
            using (Obnevio.HttpClient.HttpRequest req = session.CreateRequest(uri))
            {
                req.Method = "XTEST";
                req.ContentType = "application/xml; charset=\"utf-8\"";
                XmlWriter writer = XmlWriter.Create(req.GetRequestStream());
                writer.WriteStartElement("LF", "address", "http://obnevio.com/namespaces/cr/");
                writer.WriteString(address);
                writer.WriteEndElement();
                writer.Close();

                using (Obnevio.HttpClient.HttpResponse resp = session.SendRequest(req))
                {
                    if (resp.StatusCode != HttpStatusCode.OK && resp.StatusCode != HttpStatusCode.NoContent)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                }
            }
        }

        /// <summary>
        /// Here SendRequest writes the body by calling info.SendTestMessageXml with the address as
        /// its only argument.
        /// </summary>
        internal static void SendTestMessage(EmailServerProfileInfo info, HttpUrl uri, string address, Server server)
        {
            ServerSession session = server.GetServerSess();

            using (Obnevio.HttpClient.HttpRequest req = session.CreateRequest(uri))
            {
                req.Method = "XTEST";
                req.ContentType = "application/xml; charset=\"utf-8\"";

                using (Obnevio.HttpClient.HttpResponse resp = session.SendRequest(req, info.SendTestMessageXml, new object[] { address }))
                {
                    if (resp.StatusCode != HttpStatusCode.OK && resp.StatusCode != HttpStatusCode.NoContent)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                }
            }
        }

        /// <summary>
        /// Both create and update use PUT. A create sends Overwrite F and an update sends Overwrite
        /// T. On create the reply is parsed back into info, so values the server assigned end up on
        /// the same object.
        /// </summary>
        internal static void SaveToServer(EmailServerProfileInfo info, HttpUrl uri, bool create, Session session)
        {
            using (Obnevio.HttpClient.HttpRequest req = session.CreateRequest(uri))
            {
                req.Method = "PUT";
                req.ContentType = "application/xml; charset=\"utf-8\"";
                req.Headers.Add("Overwrite", create ? "F" : "T");

                XmlWriter writer = XmlWriter.Create(req.GetRequestStream());

                // The create flag reaches ToXml as the only element of the object array.
                info.ToXml(writer, new object[] { create });

                writer.Close();

                using (Obnevio.HttpClient.HttpResponse resp = session.SendRequest(req))
                {
                    if (resp.StatusCode != HttpStatusCode.Created && resp.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }

                    if (create)
                    {
                        XmlReader reader = XmlUtil.GetStdReader(resp.GetResponseStream());
                        info.FromXml(reader);
                        reader.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the session overload, this one never reads the reply back, even on create.
        /// </summary>
        internal static void SaveToServer(EmailServerProfileInfo info, HttpUrl uri, bool create, Server server)
        {
            ServerSession session = server.GetServerSess();

            using (Obnevio.HttpClient.HttpRequest req = session.CreateRequest(uri))
            {
                req.Method = "PUT";
                req.ContentType = "application/xml; charset=\"utf-8\"";

                req.Headers.Add("Overwrite", create ? "F" : "T");

                using (Obnevio.HttpClient.HttpResponse resp = session.SendRequest(req, info.ToXml, new object[] { create }))
                {
                    if (resp.StatusCode != HttpStatusCode.Created && resp.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                }
            }
        }

        /// <summary>
        /// A new HttpUrl is built on each call because the overloads below and their callers add to
        /// it in place.
        /// </summary>
        internal static HttpUrl GetUri()
        {
            return new HttpUrl("/+LF/emailserverprofile");
        }
        internal static HttpUrl GetUri(int id)
        {
            HttpUrl strRet = GetUri();
            strRet.InsertQuery("id", id);
            return strRet;
        }
        internal static HttpUrl GetUri(string name)
        {
            HttpUrl strRet = GetUri();
            // A name goes into the path, while an ID goes into the id query.
            strRet.AddPathComponent(name);
            return strRet;
        }
    }
}

using System.Diagnostics.CodeAnalysis;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess.Email
{
    //-----------------------------------------------------------------------
    /// <summary>
    /// Provides static methods for <see cref="EmailNotificationInfo"/> objects
    /// on a repository.
    /// </summary>
    //-----------------------------------------------------------------------
    public static class EmailNotification
    {
        //-----------------------------------------------------------------------
        /// <summary>
        /// Gets an object which contains the notification information
        /// that describes the repository email notifications.
        /// </summary>
        /// <remarks>
        /// <para>The object returned by this class consists of the
        /// data from the server at the time the Get is returned.
        /// Any changes made to that object do not get applied on the server, until
        /// the <see cref="EmailNotificationInfo.Save"/> method
        /// is called.</para>
        /// </remarks>
        /// <param name="type">The type of repository email notification to get.</param>
        /// <param name="session">The session to run the query.</param>
        /// <returns>A <b>RepositoryEmailNotificationInfo</b> object which refers to the <paramref name="type"/> 
        /// object. The returned object is <see cref="RepositoryAccess.Session"/> dependent.</returns>
        //-----------------------------------------------------------------------
        public static RepositoryEmailNotificationInfo GetInfo(RepositoryEmailNotificationType type, Session session)
        {
            RepositoryEmailNotificationInfo notification = new RepositoryEmailNotificationInfo(session);

            GetFromServer(notification, GetUri((int)type, false), null, session);

            return notification;
        }
    
        //-----------------------------------------------------------------------
        /// <summary>
        /// Gets an object which contains the notification information
        /// that describes the server email notifications.
        /// </summary>
        /// <remarks>
        /// <para>The object returned by this class consists of the
        /// data from the server at the time the Get is returned.
        /// Any changes made to that object do not get applied on the server, until
        /// the <see cref="EmailNotificationInfo.Save"/> method
        /// is called.</para>
        /// </remarks>
        /// <param name="type">The type of server email notification to get.</param>
        /// <param name="server">The server from which to get the notification information.</param>
        /// <returns>A <b>ServerEmailNotificationInfo</b> object which refers to the <paramref name="type"/> 
        /// object. The returned object is <see cref="Server"/> dependent.</returns>
        //-----------------------------------------------------------------------
        public static ServerEmailNotificationInfo GetInfo(ServerEmailNotificationType type, Server server)
        {
            ServerEmailNotificationInfo notification = new ServerEmailNotificationInfo(server);

            GetFromServer(notification, GetUri((int)type, true), server, null);

            return notification;
        }

        /// <summary>
        /// Returns a collection of notification info objects used to specify
        /// email notification for managed repository events.
        /// </summary>
        /// <param name="session">The session for the repository.</param>
        /// <returns>A <see cref="EmailNotificationInfoReader"/> object.</returns>
        public static EmailNotificationInfoReader EnumRepositoryEmailNotifications(Session session) {
            return new EmailNotificationInfoReader(session);
        }

         /// <summary>
        /// Returns a collection of notification info objects used to specify
        /// email notification for managed server events.
        /// </summary>
        /// <param name="server">The server context for the repository.</param>
        /// <returns>A <see cref="EmailNotificationInfoReader"/> object.</returns>
        public static EmailNotificationInfoReader EnumServerEmailNotifications(Server server) {
            return new EmailNotificationInfoReader(server);
        }


        /// <summary>
        /// Exactly one of server or session is used: server when it is non-null, otherwise session.
        /// </summary>
        internal static void GetFromServer(EmailNotificationInfo info, HttpUrl uri, Server server, Session session) {
            ServerSession serverSession = null;
            if (server != null) {
                serverSession = server.GetServerSess();
            }
            // A ServerSession is obtained only for server-level requests.
            using (HttpRequest request = server != null ? serverSession.CreateRequest(uri) : session.CreateRequest(uri)) {
                using (HttpResponse response = server != null ? serverSession.SendRequest(request, null,null) : session.SendRequest(request)) {

                    if ((int)response.StatusCode != 200) {
                        throw ProtocolUtil.DecodeError(response);
                    }

                    System.Xml.XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());

                    info.FromXml(reader);
                    reader.Close();
                }
            }
        }

        internal static void SaveToServer(EmailNotificationInfo info, HttpUrl uri, Server server, Session session) {

            bool use_session = server == null;
            ServerSession serverSession = null;

            if (!use_session) {
                serverSession = server.GetServerSess();
            }

            using (HttpRequest request = use_session ? session.CreateRequest(uri) : serverSession.CreateRequest(uri)) {
                request.Method = "PUT";
                request.ContentType = "application/xml; charset=\"utf-8\"";

                // Session requests get their body written here. Server requests pass info.ToXml to
                // SendRequest, which writes the body.
                if (use_session)
                {
                    System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(request.GetRequestStream());
                    info.ToXml(writer, null);
                    writer.Close();
                }

                using (HttpResponse response = use_session ? session.SendRequest(request) 
                    : serverSession.SendRequest(request, info.ToXml, null)) {
                    if ((int)response.StatusCode != 200) {
                        throw ProtocolUtil.DecodeError(response);
                    }
                }

            }

        }

        internal static HttpUrl GetUri(int type, bool server)
        {
            HttpUrl url = new HttpUrl("/+LF/emailnotification");

            url.InsertQuery("class", server ? "server" : "repository");
            // A type of 0 leaves out the type query.
            if (type != 0)
            {
                url.InsertQuery("type", type);
            }

            return url;
        }
    }

}

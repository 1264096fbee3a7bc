using System;

namespace Obnevio.RepositoryAccess.Email
{
    /// <summary>
    /// Specifies information about an enterprise-level email notification.
    /// </summary>
    public sealed class ServerEmailNotificationInfo : EmailNotificationInfo
    {
        /// <summary>
        /// Sets the server object, doesn't initialize notificationtype
        /// </summary>
        /// <param name="server">Server object containing information necessary to send email.</param>
        internal ServerEmailNotificationInfo(Server server) : base() 
        {
            // This constructor skips the null check and leaves NotificationType at whatever the
            // base constructor sets, so Type is only meaningful once a caller assigns it.
            this.serv = server;
        }

        /// <summary>
        /// Creates a ServerEmailNotificationInfo specifying the specified
        /// information for sending email notifications.
        /// </summary>
        /// <param name="server">Server object containing information necessary to send email.</param>
        /// <param name="type">Server notification type.</param>
        public ServerEmailNotificationInfo(Server server, ServerEmailNotificationType type) : base()
        {
            if (server == null)
            {
                throw new ArgumentNullException("server");
            }

            this.serv = server;
            // The enum is stored as its underlying int in the base class; Type casts it back, so
            // any int stored there round-trips unchanged.
            this.NotificationType = (int)type;
        }

        /// <summary>
        /// Specifies the email notification type.
        /// </summary>
        public ServerEmailNotificationType Type
        {
            get { return (ServerEmailNotificationType)NotificationType; }
        }

        /// <summary>
        /// Retrieves the Server object containing the email server parameters that will be used to send email.
        /// </summary>
        public Server Server
        {
            get { return serv; }
        }
    }
}

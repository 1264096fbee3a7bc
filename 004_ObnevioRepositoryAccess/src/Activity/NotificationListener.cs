using System;
using System.Globalization;
using System.Threading;

namespace Obnevio.RepositoryAccess.Activity
{
    /// <summary>
    /// Receives the server's notifications of repository activity for a session, over an LRNP
    /// connection to the server's notification port.
    /// </summary>
    /// <remarks>
    /// Each subscription is one LRNP channel; a notification comes in on the channel of the
    /// subscription it matches, and <see cref="Notification.GetActivityRecord"/> turns it into its
    /// <see cref="ActivityRecord"/>. An LRNP error response from the server ends the connection and
    /// is thrown as a <see cref="NotificationException"/>. Logging the session out closes the
    /// listener.
    /// </remarks>
    /// <seealso cref="ReleaseEntryActivity"/>
    public sealed class NotificationListener : IDisposable
    {
        private const int PollPeriod = 100;

        private readonly LrnpSession lrnp;

        public NotificationListener(Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");
            lrnp = new LrnpSession(session);
        }

        public Session Session
        {
            get { return lrnp.Session; }
        }

        public bool IsConnected
        {
            get { return lrnp.IsConnected; }
        }

        /// <summary>
        /// Subscribes to activities on an entry (SingleEntry), on a folder and all it holds
        /// (FolderTree) or on the whole repository (All, which ignores entryId), connecting first
        /// when needed.
        /// </summary>
        /// <returns>The subscription id that the notifications for it carry.</returns>
        public int Subscribe(NotificationActivities activities, NotificationSubscriptionScope scope, int entryId, NotificationSubscriptionOptions options)
        {
            if (scope != NotificationSubscriptionScope.All && entryId < 1)
                throw new ArgumentOutOfRangeException("entryId");
            if (!lrnp.IsConnected)
            {
                lrnp.Connect();
                // A refused handshake leaves the session unconnected with the server's message.
                if (!lrnp.IsConnected)
                    throw new NotificationException(lrnp.ErrorMessage);
            }
            string uri = scope == NotificationSubscriptionScope.All ? "/" : "/+LF/entry/" + entryId.ToString(CultureInfo.InvariantCulture);
            string depth = scope == NotificationSubscriptionScope.SingleEntry ? "0" : "infinity";
            LrnpChannel channel = lrnp.CreateNewChannel(String.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}\r\n", uri, depth, (int)activities, (int)options));
            return channel.ChannelId;
        }

        public void Unsubscribe(int subscriptionId)
        {
            lrnp.CloseChannel(subscriptionId);
        }

        /// <summary>
        /// Returns the next notification, waiting up to the given time for one; null when none
        /// came.
        /// </summary>
        /// <exception cref="NotificationException">The server sent an LRNP error response.</exception>
        public Notification WaitForNotification(int millisecondsTimeout)
        {
            if (!lrnp.IsConnected)
                throw new NoConnectionException();
            DateTime end = DateTime.UtcNow.AddMilliseconds(millisecondsTimeout);
            while (true)
            {
                // Frames are taken into the queues first, so an error frame is thrown here.
                lrnp.EnqueueNotifications();
                if (lrnp.GetQueuedFrameCount() > 0)
                {
                    LrnpFrame frame = lrnp.WaitForMessage(0);
                    Notification notification = new Notification();
                    if (frame.Type == MessageType.MSG && notification.ParseNotification(frame, lrnp.Session.LFVersion))
                        return notification;
                    continue;
                }
                if (DateTime.UtcNow >= end)
                    return null;
                Thread.Sleep(PollPeriod);
            }
        }

        public void Close()
        {
            lrnp.Close();
        }

        void IDisposable.Dispose()
        {
            Close();
        }
    }
}

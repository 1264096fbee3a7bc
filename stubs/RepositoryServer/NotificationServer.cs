// Stand-in for the repository server's notification service that 004's NotificationListener
// connects to: LRNP over plain TCP on a port of its own on 127.0.0.1 (the notificationport of the
// server information report). A frame is "TYPE channel message . seqno size\r\n<payload>END\r\n",
// each payload starting with the LRNP content-type header. The client shakes hands (HLO with its
// session token, then RPY), subscribes on channel 0 ("SUBSCRIBE n" and a line "<uri> <depth>
// <activities> <options>", answered on channel 0 and then on the new channel n) and closes channels
// ("CLOSE n"; CLOSE 0 ends the connection). Each entry activity a subscription covers is sent on
// its channel as a MSG "NOTIFICATION <uri> <session> <op> <seqno> <sid> ...". A request the server
// cannot take is answered with an ERR whose text starts with a three-digit code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    /// <summary>
    /// One client connection: its session once the handshake is done and its subscriptions by
    /// channel.
    /// </summary>
    internal sealed class NotificationClient
    {
        public TcpClient Tcp;
        public Stream Stream;
        public RepositorySession Session;
        public Dictionary<int, NotificationSubscription> Subscriptions = new Dictionary<int, NotificationSubscription>();
        public uint SequenceNumber;
        public int NextMessage;

        public void Send(string type, int channel, int message, string text)
        {
            string payload = RepositoryServer.LrnpContentType + text;
            byte[] frame = Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} . {3} {4}\r\n{5}END\r\n",
                type, channel, message, SequenceNumber, payload.Length, payload));
            lock (this)
            {
                SequenceNumber += (uint)payload.Length;
                try
                {
                    Stream.Write(frame, 0, frame.Length);
                }
                catch (IOException)
                {
                    // The client went away; its reader thread ends the connection.
                }
            }
        }
    }

    /// <summary>
    /// What a channel is subscribed to: an entry (null for the whole repository) and, with Tree,
    /// all it holds; the activity bits and the options (1: other sessions only).
    /// </summary>
    internal sealed class NotificationSubscription
    {
        public string Uri;
        public Entry Entry;
        public bool Tree;
        public int Activities;
        public int Options;
    }

    public sealed partial class RepositoryServer
    {
        internal const string LrnpContentType = "Content-type: application/vnd.obnevio.lrnp\r\n\r\n";

        private const int CreateEntryActivity = 1 << 0;
        private const int DeleteEntryActivity = 1 << 1;
        private const int CopyEntryActivity = 1 << 2;
        private const int MoveEntryActivity = 1 << 3;
        private const int SetFieldValueActivity = 1 << 5;
        private const int UnsetFieldValueActivity = 1 << 6;
        private const int AssignTemplateActivity = 1 << 7;
        private const int ReleaseEntryActivity = 1 << 22;

        private readonly TcpListener notificationListener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<NotificationClient> notificationClients = new List<NotificationClient>();
        private long activitySequenceNumber;

        public int NotificationPort
        {
            get { return ((IPEndPoint)notificationListener.LocalEndpoint).Port; }
        }

        private void StartNotifications()
        {
            notificationListener.Start();
            new Thread(AcceptNotificationClients) { IsBackground = true, Name = "RepositoryServer notifications" }.Start();
        }

        private void StopNotifications()
        {
            notificationListener.Stop();
            lock (notificationClients)
            {
                foreach (NotificationClient client in notificationClients)
                {
                    client.Tcp.Close();
                }
                notificationClients.Clear();
            }
        }

        private void AcceptNotificationClients()
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = notificationListener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                NotificationClient client = new NotificationClient { Tcp = tcp, Stream = tcp.GetStream() };
                lock (notificationClients)
                {
                    notificationClients.Add(client);
                }
                new Thread(() => ServeNotificationClient(client)) { IsBackground = true }.Start();
            }
        }

        private void ServeNotificationClient(NotificationClient client)
        {
            try
            {
                string type, body;
                int channel, message;
                while (ReadLrnpFrame(client.Stream, out type, out channel, out message, out body))
                {
                    if (!AnswerLrnpFrame(client, type, channel, message, body))
                    {
                        break;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            lock (notificationClients)
            {
                notificationClients.Remove(client);
            }
            client.Tcp.Close();
        }

        /// <summary>
        /// Reads one frame; the body is the payload after the content-type header. False at the
        /// end of the stream or on a frame that is not well formed.
        /// </summary>
        private static bool ReadLrnpFrame(Stream stream, out string type, out int channel, out int message, out string body)
        {
            type = null;
            channel = message = 0;
            body = null;
            StringBuilder line = new StringBuilder();
            int c;
            while ((c = stream.ReadByte()) >= 0 && c != '\n')
            {
                line.Append((char)c);
            }
            string[] fields = line.ToString().TrimEnd('\r').Split(' ');
            int size;
            if (c < 0 || fields.Length != 6 || !int.TryParse(fields[1], out channel) || !int.TryParse(fields[2], out message)
                || !int.TryParse(fields[5], out size) || size < 0)
            {
                return false;
            }
            type = fields[0];
            byte[] payload = new byte[size + 5];
            for (int read = 0, n; read < payload.Length; read += n)
            {
                if ((n = stream.Read(payload, read, payload.Length - read)) == 0)
                {
                    return false;
                }
            }
            string text = Encoding.ASCII.GetString(payload);
            if (!text.EndsWith("END\r\n", StringComparison.Ordinal))
            {
                return false;
            }
            text = text.Substring(0, size);
            int header = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            body = header < 0 ? text : text.Substring(header + 4);
            return true;
        }

        /// <summary>
        /// Answers a frame; false when the connection is to end.
        /// </summary>
        private bool AnswerLrnpFrame(NotificationClient client, string type, int channel, int message, string body)
        {
            if (type == "HLO")
            {
                // "LRNP/1.1", "sesstoken=...", the client's host name.
                string[] lines = body.Split(new[] { "\r\n" }, StringSplitOptions.None);
                string token = lines.Length > 1 && lines[1].StartsWith("sesstoken=", StringComparison.Ordinal) ? lines[1].Substring(10) : null;
                lock (repository)
                {
                    try
                    {
                        client.Session = repository.FindSession(token);
                    }
                    catch (RepositoryError)
                    {
                        client.Send("ERR", 0, message, "535 Not logged in.\r\n");
                        return true;
                    }
                }
                client.Send("HLO", 0, message, "LRNP/1.1\r\n");
                return true;
            }
            if (client.Session == null)
            {
                client.Send("ERR", 0, message, "530 The handshake comes first.\r\n");
                return true;
            }
            if (type == "RPY")
            {
                client.Send("RPY", 0, message, "1.1\r\n");
                return true;
            }
            string[] words = body.Split(new[] { "\r\n" }, 2, StringSplitOptions.None)[0].Split(' ');
            int subscription;
            if (type != "MSG" || channel != 0 || words.Length != 2 || !int.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out subscription))
            {
                client.Send("ERR", 0, message, "500 Not understood.\r\n");
                return true;
            }
            if (words[0] == "CLOSE")
            {
                lock (client)
                {
                    client.Subscriptions.Remove(subscription);
                }
                client.Send("RPY", 0, message, "OK\r\n");
                return subscription != 0;
            }
            if (words[0] == "SUBSCRIBE")
            {
                string error;
                NotificationSubscription subscribed = ReadSubscription(body.Substring(body.IndexOf("\r\n", StringComparison.Ordinal) + 2), out error);
                if (subscribed == null || subscription == 0)
                {
                    client.Send("ERR", 0, message, error ?? "501 Bad channel.\r\n");
                    return true;
                }
                lock (client)
                {
                    client.Subscriptions[subscription] = subscribed;
                }
                client.Send("RPY", 0, message, "OK\r\n");
                client.Send("RPY", subscription, message, "SUBSCRIBED " + subscription.ToString(CultureInfo.InvariantCulture) + "\r\n");
                return true;
            }
            client.Send("ERR", 0, message, "500 Unknown command " + words[0] + ".\r\n");
            return true;
        }

        /// <summary>
        /// Reads "&lt;uri&gt; &lt;depth&gt; &lt;activities&gt; &lt;options&gt;": the uri is "/" for the whole
        /// repository or /+LF/entry/{id}, the depth 0 or infinity.
        /// </summary>
        private NotificationSubscription ReadSubscription(string line, out string error)
        {
            error = null;
            string[] fields = line.Trim().Split(' ');
            int activities, options, id = 0;
            if (fields.Length != 4 || (fields[1] != "0" && fields[1] != "infinity")
                || !int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out activities)
                || !int.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out options)
                || (fields[0] != "/" && !(fields[0].StartsWith("/+LF/entry/", StringComparison.Ordinal) && int.TryParse(fields[0].Substring(11), NumberStyles.None, CultureInfo.InvariantCulture, out id))))
            {
                error = "501 Bad subscription \"" + line.Trim() + "\".\r\n";
                return null;
            }
            Entry entry = null;
            if (id != 0)
            {
                lock (repository)
                {
                    if (!repository.Entries.TryGetValue(id, out entry))
                    {
                        error = "550 Entry " + fields[0].Substring(11) + " not found.\r\n";
                        return null;
                    }
                }
            }
            return new NotificationSubscription { Uri = fields[0], Entry = entry, Tree = fields[1] == "infinity", Activities = activities, Options = options };
        }

        /// <summary>
        /// Sends an entry activity to the subscriptions that cover it: CREATE, DELETE (before the
        /// entry goes), MOVE (after it moved from oldPath), COPY (entry the copy of source) or
        /// RELEASE (changes to the entry, activityMask telling which).
        /// </summary>
        private void Notify(RepositorySession session, string operation, Entry entry, string oldPath = null, Entry source = null, int activityMask = 0)
        {
            string type = entry.IsFolder ? "F" : "D";
            string id = entry.Id.ToString(CultureInfo.InvariantCulture);
            string fields;
            int activity;
            switch (operation)
            {
                case "CREATE":
                    activity = CreateEntryActivity;
                    fields = string.Join(" ", entry.UrlPath, entry.Uuid, id, "0", type);
                    break;
                case "DELETE":
                    activity = DeleteEntryActivity;
                    fields = string.Join(" ", entry.UrlPath, entry.Uuid, id, type);
                    break;
                case "MOVE":
                    activity = MoveEntryActivity;
                    fields = string.Join(" ", entry.UrlPath, oldPath, entry.Uuid, id, type);
                    break;
                case "COPY":
                    activity = CopyEntryActivity;
                    fields = string.Join(" ", entry.UrlPath, entry.Uuid, id, source.UrlPath, source.Uuid, source.Id.ToString(CultureInfo.InvariantCulture), type);
                    break;
                default:
                    activity = ReleaseEntryActivity;
                    fields = string.Join(" ", activityMask.ToString(CultureInfo.InvariantCulture), entry.UrlPath, entry.Uuid, id, "0", type);
                    break;
            }
            long sequenceNumber = ++activitySequenceNumber;
            List<NotificationClient> clients;
            lock (notificationClients)
            {
                clients = notificationClients.ToList();
            }
            foreach (NotificationClient client in clients)
            {
                List<KeyValuePair<int, NotificationSubscription>> matching;
                lock (client)
                {
                    matching = client.Subscriptions.Where(s => Covers(s.Value, activity, entry, oldPath, client.Session, session)).ToList();
                }
                foreach (KeyValuePair<int, NotificationSubscription> subscription in matching)
                {
                    client.Send("MSG", subscription.Key, client.NextMessage++, string.Join(" ", "NOTIFICATION", subscription.Value.Uri,
                        session.Id.ToString(CultureInfo.InvariantCulture), operation, sequenceNumber.ToString(CultureInfo.InvariantCulture),
                        session.User.Sid, fields));
                }
            }
        }

        /// <summary>
        /// The activities of a PROPPATCH: field values set or removed, a template assigned.
        /// </summary>
        private static int FieldActivities(List<XElement> setProps, XElement remove)
        {
            return (setProps.Any(p => p.Name.Namespace == Protocol.Fields) ? SetFieldValueActivity : 0)
                | (remove != null && remove.HasElements ? UnsetFieldValueActivity : 0)
                | (setProps.Any(p => p.Name == Protocol.Cr + "pset") ? AssignTemplateActivity : 0);
        }

        private static bool Covers(NotificationSubscription subscription, int activity, Entry entry, string oldPath, RepositorySession subscriber, RepositorySession actor)
        {
            if ((subscription.Activities & activity) == 0 || ((subscription.Options & 1) != 0 && subscriber == actor))
            {
                return false;
            }
            if (subscription.Entry == null || entry == subscription.Entry)
            {
                return true;
            }
            // A move also counts where the entry was.
            return subscription.Tree && (entry.IsWithin(subscription.Entry)
                || (oldPath != null && oldPath.StartsWith(subscription.Entry.UrlPath.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)));
        }
    }
}

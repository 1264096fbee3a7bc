// Stand-in for the repository server's e-mail settings: the e-mail server profiles
// (/+LF/emailserverprofile: GET lists them or answers one by ?id= or name, PUT with Overwrite: F
// creates one by name, PUT with Overwrite: T changes the elements sent, DELETE removes, XTEST sends
// a test message through the profile's SMTP server) and the e-mail notifications of the repository
// (/+LF/emailnotification?class=repository[&type=n]: GET, PUT of the parts sent; class=server for a
// server session, see ServerRequests.cs). The clients write
// isssl as T/F and a notification's state as LF:enabled, and read isssl as 1/0 and LF:enable; the
// server takes the one and answers the other.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    /// <summary>
    /// One notification of the repository: whether it is sent, through which profile, to whom.
    /// </summary>
    internal sealed class EmailNotificationSetting
    {
        public int Type;
        public bool Enabled;
        public int ProfileId;
        public List<string> Addresses = new List<string>();
        public Dictionary<string, string> Options = new Dictionary<string, string>();
    }

    public sealed partial class RepositoryServer
    {
        /// <summary>
        /// The repository's notification types (1 to 8).
        /// </summary>
        private const int RepositoryNotificationTypes = 8;
        private const int IOError = 9004;

        private readonly XmlObjectStore emailProfiles = new XmlObjectStore("emailserverprofile", "name", ErrorCode.AlreadyExists, ErrorCode.EntryNotFound);
        private readonly Dictionary<int, EmailNotificationSetting> notifications = new Dictionary<int, EmailNotificationSetting>();

        private Response EmailServerProfileRequest(Request request, List<string> rest)
        {
            CurrentSession(request);
            XElement profile = rest.Count > 0 && request.Method == "PUT" && request.Header("Overwrite") == "F" ? null : emailProfiles.Find(request, rest);
            switch (request.Method)
            {
                case "GET":
                    return Xml(200, profile == null ? new XElement(Cr + "col", LfPrefix(), emailProfiles.Items.Select(ProfileXml)) : ProfileXml(profile));
                case "PUT":
                    XElement sent = ParseBody(request);
                    if (profile == null)
                    {
                        if (rest.Count == 0)
                        {
                            throw new RepositoryError(405, ErrorCode.InvalidOperation, "A profile is created by its name.");
                        }
                        XElement created = new XElement(Cr + "emailserverprofile", new XAttribute("name", rest[0]),
                            new XElement(Cr + "isssl", "F"), new XElement(Cr + "port", 25), new XElement(Cr + "passwd", ""),
                            new XElement(Cr + "servername", ""), new XElement(Cr + "username", ""));
                        return Xml(201, ProfileXml(emailProfiles.Add(ChangeProfile(created, sent))));
                    }
                    emailProfiles.Replace(profile, ChangeProfile(new XElement(profile), sent));
                    return new Response(200);
                case "DELETE":
                    XElement gone = ExistingObject(profile, emailProfiles);
                    emailProfiles.Remove(gone);
                    foreach (EmailNotificationSetting setting in notifications.Values.Where(n => n.ProfileId == XmlObjectStore.Id(gone)))
                    {
                        setting.ProfileId = 0;
                    }
                    return new Response(204);
                case "XTEST":
                    SendTestMessage(ExistingObject(profile, emailProfiles), ParseBody(request).Value);
                    return new Response(204);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on e-mail server profiles");
        }

        /// <summary>
        /// The profile with the elements of the client's body in place of its own; the name
        /// element is kept as the name attribute.
        /// </summary>
        private static XElement ChangeProfile(XElement profile, XElement sent)
        {
            foreach (XElement element in sent.Elements().Where(e => e.Name.Namespace == Cr))
            {
                if (element.Name.LocalName == "name")
                {
                    profile.SetAttributeValue("name", element.Value);
                }
                else if (element.Name.LocalName == "port")
                {
                    profile.SetElementValue(element.Name, ParseInt(element.Value, "port"));
                }
                else
                {
                    profile.SetElementValue(element.Name, element.Value);
                }
            }
            return profile;
        }

        /// <summary>
        /// A profile as the clients read it: each value an element, the password left out.
        /// </summary>
        private static XElement ProfileXml(XElement profile)
        {
            return new XElement(Cr + "emailserverprofile", LfPrefix(),
                new XElement(Cr + "id", XmlObjectStore.Id(profile)),
                new XElement(Cr + "name", (string)profile.Attribute("name")),
                new XElement(Cr + "isssl", (string)profile.Element(Cr + "isssl") == "T" ? "1" : "0"),
                new XElement(Cr + "port", (string)profile.Element(Cr + "port")),
                new XElement(Cr + "servername", (string)profile.Element(Cr + "servername")),
                new XElement(Cr + "username", (string)profile.Element(Cr + "username")));
        }

        /// <summary>
        /// Sends the test message through the profile's SMTP server, to the address given or
        /// else to the profile's user; a server that cannot be reached or refuses it is an I/O
        /// error.
        /// </summary>
        private void SendTestMessage(XElement profile, string address)
        {
            string user = (string)profile.Element(Cr + "username");
            string from = user.Contains("@") ? user : "repository@" + repository.Name;
            try
            {
                using (SmtpClient client = new SmtpClient((string)profile.Element(Cr + "servername"), (int)profile.Element(Cr + "port")))
                {
                    client.EnableSsl = (string)profile.Element(Cr + "isssl") == "T";
                    if (user.Length > 0)
                    {
                        client.Credentials = new System.Net.NetworkCredential(user, (string)profile.Element(Cr + "passwd"));
                    }
                    client.Send(from, address.Length > 0 ? address : from, "Test message from repository " + repository.Name,
                        "This message was sent to test the e-mail server profile \"" + (string)profile.Attribute("name") + "\".");
                }
            }
            catch (Exception e)
            {
                if (!(e is SmtpException || e is FormatException || e is InvalidOperationException))
                {
                    throw;
                }
                throw new RepositoryError(500, IOError, "The test message was not sent: " + e.Message);
            }
        }

        /// <summary>
        /// The repository's notifications: ?class=repository, and ?type= for one of them.
        /// </summary>
        private Response EmailNotificationRequest(Request request)
        {
            CurrentSession(request);
            List<int> types = NotificationTypes(request).ToList();
            string type = request.QueryValue("type");
            if (type == null)
            {
                return Xml(200, new XElement(Cr + "col", LfPrefix(), types.Select(t => NotificationXml(Notification(t)))));
            }
            int number = ParseInt(type, "notification type");
            if (!types.Contains(number))
            {
                throw RepositoryError.NotFound("Notification " + type);
            }
            EmailNotificationSetting setting = Notification(number);
            if (request.Method == "PUT")
            {
                XElement sent = ParseBody(request);
                XElement profile = sent.Element(Cr + "emailserverprofile");
                int profileId = profile == null ? setting.ProfileId : (int)profile.Attribute("id");
                if (profileId != 0 && emailProfiles.Find(profileId) == null)
                {
                    throw RepositoryError.NotFound("E-mail server profile " + profileId.ToString(CultureInfo.InvariantCulture));
                }
                setting.ProfileId = profileId;
                if (sent.Element(Cr + "enabled") != null)
                {
                    setting.Enabled = (string)sent.Element(Cr + "enabled") == "1";
                }
                if (sent.Element(Cr + "addresses") != null)
                {
                    setting.Addresses = sent.Element(Cr + "addresses").Elements(Cr + "address").Select(a => a.Value).ToList();
                }
                if (sent.Element(Cr + "options") != null)
                {
                    setting.Options = sent.Element(Cr + "options").Elements(Cr + "option").ToDictionary(o => (string)o.Attribute("name"), o => (string)o.Attribute("v") ?? "");
                }
                return new Response(200);
            }
            return Xml(200, NotificationXml(setting));
        }

        private EmailNotificationSetting Notification(int type)
        {
            EmailNotificationSetting setting;
            if (!notifications.TryGetValue(type, out setting))
            {
                setting = new EmailNotificationSetting { Type = type };
                notifications[type] = setting;
            }
            return setting;
        }

        private static XElement NotificationXml(EmailNotificationSetting setting)
        {
            return new XElement(Cr + "emailnotification", LfPrefix(),
                new XElement(Cr + "emailtype", setting.Type),
                new XElement(Cr + "enable", setting.Enabled ? "1" : "0"),
                new XElement(Cr + "emailserverprofile", new XAttribute("id", setting.ProfileId)),
                new XElement(Cr + "addresses", setting.Addresses.Select(a => new XElement(Cr + "address", a))),
                new XElement(Cr + "options", setting.Options.Select(o => new XElement(Cr + "option", new XAttribute("name", o.Key), new XAttribute("v", o.Value)))));
        }
    }
}

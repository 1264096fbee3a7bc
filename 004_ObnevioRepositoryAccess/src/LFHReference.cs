/*
 * Parses a reference URI, read as the text of the current XML element, into a reference kind and a
 * destination. An absolute path under one of three fixed prefixes yields a SID, account or LDAP
 * reference, and the remainder of the path becomes the destination. Any other URI is treated as a
 * repository link: the session's scheme and host prefix (with or without port) is stripped, and
 * the rest is converted with `ProtocolUtil.ToUserPath`.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Security.Principal;
using System.Globalization;

namespace Obnevio.RepositoryAccess
{
    class LfHReference
    {
        private const string sidPath = "/lf/sid/";
        private const string trusteePath = "/lf/+LF/trustee/";
        private const string ldapPath = "/lf/ldap/id/";


        public LfHReference(XmlReader reader, Session session)
        {
            // `new Uri` accepts only an absolute URI, so relative text causes a
            // `UriFormatException`.
            Uri uri = new Uri(reader.ReadString());
            string path = ProtocolUtil.UnescapeDataString(uri.AbsolutePath);


            if (path.StartsWith(sidPath))
            {
                Type = ReferenceType.Sid;
                Destination = path.Substring(sidPath.Length);
                return;
            }
            else if(path.StartsWith(trusteePath))
            {
                Type = ReferenceType.LfAccount;
                Destination = path.Substring(trusteePath.Length);
                return;
            }
            else if(path.StartsWith(ldapPath))
            {
                Type = ReferenceType.LdapAccount;
                Destination = path.Substring(ldapPath.Length);
                return;
            }

            // In the link case `Type` is never assigned and keeps its default. The prefixes use
            // the session's scheme and IDN host name, and the port is `SecurePort` when the
            // session is secure.
            string stdHtttpsPrefix = session.IsSecure ? "https://" : "http://";
            string linkPath = stdHtttpsPrefix + session.Repository.GetIdnName();
            string linkPathWithPort = stdHtttpsPrefix + session.Repository.GetIdnName() + ":" +
                (session.IsSecure ? session.Repository.SecurePort.ToString(CultureInfo.InvariantCulture) : session.Repository.Port.ToString(CultureInfo.InvariantCulture));

            // The prefix with the port is tried first, because the shorter prefix also matches it.
            // With port 443, testing the shorter prefix first would leave ":443" at the start of
            // the destination.
            path = ProtocolUtil.UnescapeDataString(uri.OriginalString);
            if (path.StartsWith(linkPathWithPort))
            {
                Destination = ProtocolUtil.ToUserPath(path.Substring(linkPathWithPort.Length));
            }
            else if (path.StartsWith(linkPath))
            {
                Destination = ProtocolUtil.ToUserPath(path.Substring(linkPath.Length));
            }
            else
            {
                // A link to any other host passes the whole unescaped string to `ToUserPath`.
                Destination = ProtocolUtil.ToUserPath(path);
            }
        }

        public ReferenceType Type { get; private set; }
        public string Destination { get; private set; }
    }
}

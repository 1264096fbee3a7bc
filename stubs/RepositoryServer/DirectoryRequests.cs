// Stand-in for the LDAP directories the repository server reaches through its LDAP server
// profiles. The stand-in cannot reach a directory server: it keeps one directory of its own, read
// from an LDIF file (LoadDirectory, or --ldif on the command line), and every profile searches it.
// This part answers /+LF/ldapserverprofile (list, read, create, change, delete) and the
// XQUERYLDAP search on /+LF/ldapquery/execute, evaluating the LDAP filter on the entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    internal enum DirectoryEntryKind
    {
        User = 1,
        Group = 2,
        Location = 3,
    }

    internal sealed class DirectoryEntry
    {
        public string Dn;
        public Dictionary<string, List<string>> Attributes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public DirectoryEntryKind Type
        {
            get
            {
                List<string> classes = Values("objectClass");
                if (classes.Any(c => c.Equals("person", StringComparison.OrdinalIgnoreCase) || c.Equals("user", StringComparison.OrdinalIgnoreCase)))
                {
                    return DirectoryEntryKind.User;
                }
                if (classes.Any(c => c.StartsWith("group", StringComparison.OrdinalIgnoreCase)))
                {
                    return DirectoryEntryKind.Group;
                }
                return DirectoryEntryKind.Location;
            }
        }

        /// <summary>
        /// The name a user signs in with: the user principal name, else the mail address, else
        /// the common name.
        /// </summary>
        public string FriendlyName
        {
            get { return Values("userPrincipalName").Concat(Values("mail")).Concat(Values("cn")).FirstOrDefault() ?? Dn; }
        }

        public List<string> Values(string attribute)
        {
            List<string> values;
            return Attributes.TryGetValue(attribute, out values) ? values : new List<string>();
        }

        /// <summary>
        /// Whether the entry lies under a base DN: within it (one level down) or anywhere below.
        /// </summary>
        public bool IsUnder(string baseDn, bool directly)
        {
            string suffix = "," + baseDn;
            if (!Dn.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return !directly || Dn.Substring(0, Dn.Length - suffix.Length).Replace("\\,", "").IndexOf(',') < 0;
        }
    }

    internal sealed class LdapProfile
    {
        public int Id;
        public string Name;
        public string ServerName = "";
        public string DnBase = "";
        public int Port = 389;
        public int SchemaType;
        public int AuthType;
        public bool IsSsl;
        public string UserName = "";
        public string Password = "";
    }

    public sealed partial class RepositoryServer
    {
        private readonly List<DirectoryEntry> directory = new List<DirectoryEntry>();
        private readonly List<LdapProfile> ldapProfiles = new List<LdapProfile>();
        private int nextLdapProfileId = 1;

        /// <summary>
        /// Reads the directory's entries from an LDIF file: "dn:" lines and "attribute: value"
        /// lines ("attribute:: base64"), entries separated by blank lines.
        /// </summary>
        public void LoadDirectory(string ldifPath)
        {
            lock (repository)
            {
                DirectoryEntry entry = null;
                foreach (string line in File.ReadAllLines(ldifPath).Concat(new[] { "" }))
                {
                    if (line.Trim().Length == 0)
                    {
                        if (entry != null)
                        {
                            directory.Add(entry);
                        }
                        entry = null;
                        continue;
                    }
                    // Folded lines, which RFC 2849 continues after a single leading space, are not
                    // joined to the line before: each is read as a line of its own, and one with
                    // no colon is dropped. A value given as a URL reference with ":<" is kept as
                    // the text after the first colon, "<" included, and is not fetched.
                    int colon = line.IndexOf(':');
                    if (line.StartsWith("#", StringComparison.Ordinal) || colon <= 0)
                    {
                        continue;
                    }
                    string name = line.Substring(0, colon);
                    string value = line.Substring(colon + 1);
                    value = value.StartsWith(":", StringComparison.Ordinal)
                        ? Encoding.UTF8.GetString(Convert.FromBase64String(value.Substring(1).Trim()))
                        : value.Trim();
                    if (name.Equals("dn", StringComparison.OrdinalIgnoreCase))
                    {
                        entry = new DirectoryEntry { Dn = value };
                    }
                    else if (entry != null)
                    {
                        if (!entry.Attributes.ContainsKey(name))
                        {
                            entry.Attributes[name] = new List<string>();
                        }
                        entry.Attributes[name].Add(value);
                    }
                }
            }
        }

        /// <summary>
        /// The directory entry of a distinguished name or a user's sign-in name, or null.
        /// </summary>
        private DirectoryEntry FindDirectoryEntry(string name)
        {
            return directory.FirstOrDefault(e => string.Equals(e.Dn, name, StringComparison.OrdinalIgnoreCase))
                ?? directory.FirstOrDefault(e => e.Type == DirectoryEntryKind.User && string.Equals(e.FriendlyName, name, StringComparison.OrdinalIgnoreCase));
        }

        private Response LdapProfileRequest(Request request, List<string> rest)
        {
            CurrentSession(request);
            LdapProfile profile = null;
            if (rest.Count > 0)
            {
                profile = ldapProfiles.FirstOrDefault(p => string.Equals(p.Name, rest[0], StringComparison.OrdinalIgnoreCase));
            }
            else if (request.QueryValue("id") != null)
            {
                int id = ParseInt(request.QueryValue("id"), "profile id");
                profile = ldapProfiles.FirstOrDefault(p => p.Id == id);
            }
            bool named = rest.Count > 0 || request.QueryValue("id") != null;
            switch (request.Method)
            {
                case "GET":
                    if (!named)
                    {
                        return Xml(200, Collection(ldapProfiles.Select(LdapProfileXml)));
                    }
                    return Xml(200, WithLfPrefix(LdapProfileXml(ExistingProfile(profile))));
                case "PUT":
                    XElement body = ParseBody(request);
                    if (profile == null)
                    {
                        if (rest.Count == 0)
                        {
                            ExistingProfile(null);
                        }
                        profile = new LdapProfile { Id = nextLdapProfileId++, Name = rest[0] };
                        ldapProfiles.Add(profile);
                    }
                    foreach (XElement element in body.Elements())
                    {
                        string value = element.Value;
                        switch (element.Name.LocalName)
                        {
                            case "name":
                                if (ldapProfiles.Any(p => p != profile && string.Equals(p.Name, value, StringComparison.OrdinalIgnoreCase)))
                                {
                                    throw RepositoryError.NameConflict(value);
                                }
                                profile.Name = value;
                                break;
                            case "servername": profile.ServerName = value; break;
                            case "dnbase": profile.DnBase = value; break;
                            case "port": profile.Port = ParseInt(value, "port"); break;
                            case "ldapschematype": profile.SchemaType = ParseInt(value, "schema type"); break;
                            case "ldapauthtype": profile.AuthType = ParseInt(value, "authentication type"); break;
                            case "isssl": profile.IsSsl = value == "T"; break;
                            case "username": profile.UserName = value; break;
                            case "authdata": profile.Password = Password(value); break;
                        }
                    }
                    return Xml(200, WithLfPrefix(LdapProfileXml(profile)));
                case "DELETE":
                    ldapProfiles.Remove(ExistingProfile(profile));
                    return new Response(200);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on an LDAP server profile");
        }

        private static LdapProfile ExistingProfile(LdapProfile profile)
        {
            if (profile == null)
            {
                throw RepositoryError.NotFound("LDAP server profile");
            }
            return profile;
        }

        private static XElement WithLfPrefix(XElement xml)
        {
            xml.Add(LfPrefix());
            return xml;
        }

        private static XElement LdapProfileXml(LdapProfile profile)
        {
            return new XElement(Cr + "ldapserverprofile",
                new XElement(Cr + "id", profile.Id),
                new XElement(Cr + "name", profile.Name),
                new XElement(Cr + "servername", profile.ServerName),
                new XElement(Cr + "dnbase", profile.DnBase),
                new XElement(Cr + "port", profile.Port),
                new XElement(Cr + "ldapschematype", profile.SchemaType),
                new XElement(Cr + "ldapauthtype", profile.AuthType),
                new XElement(Cr + "isssl", profile.IsSsl ? "1" : "0"),
                new XElement(Cr + "username", profile.UserName));
        }

        /// <summary>
        /// XQUERYLDAP /+LF/ldapquery/execute: the entries under the search base (the profile's
        /// base DN unless one is named) in the scope asked, of the kinds asked, that match the
        /// filter; ?type=children asks for the base's direct children.
        /// </summary>
        private Response LdapQueryRequest(Request request, List<string> rest)
        {
            CurrentSession(request);
            if (request.Method != "XQUERYLDAP" || rest.Count != 1 || rest[0] != "execute")
            {
                throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on an LDAP query");
            }
            XElement query = ParseBody(request);
            XElement profileId = query.Elements(Cr + "ldapserverprofile").Elements(Cr + "id").FirstOrDefault();
            LdapProfile profile = ExistingProfile(ldapProfiles.FirstOrDefault(p => profileId != null && p.Id.ToString(CultureInfo.InvariantCulture) == profileId.Value));
            string searchBase = (string)query.Element(Cr + "searchbase") ?? profile.DnBase;
            int scope = request.QueryValue("type") == "children" ? 1 : ParseInt((string)query.Element(Cr + "searchscope") ?? "2", "search scope");
            int kinds = ParseInt((string)query.Element(Cr + "flags") ?? "0", "search flags");
            LdapFilter filter = new LdapFilter((string)query.Element(Cr + "searchfilter") ?? "(objectClass=*)");
            List<string> attributes = query.Elements(Cr + "ldapattributes").Elements(Cr + "ldapattribute").Select(a => (string)a.Attribute("name")).ToList();

            IEnumerable<DirectoryEntry> found = directory.Where(e =>
                (scope == 0 ? string.Equals(e.Dn, searchBase, StringComparison.OrdinalIgnoreCase) : e.IsUnder(searchBase, scope == 1))
                && (kinds == 0 || (kinds & (1 << ((int)e.Type - 1))) != 0)
                && filter.Matches(e));
            XElement results = Collection(found.Select(e =>
            {
                XElement xml = new XElement(Cr + "directoryentry",
                    new XElement(Cr + "name", e.Dn),
                    new XElement(Cr + "directoryentrytype", (int)e.Type));
                if (request.QueryValue("loadvals") == "1")
                {
                    xml.Add(new XElement(Cr + "ldapattributes", e.Attributes
                        .Where(a => attributes.Count == 0 || attributes.Contains(a.Key, StringComparer.OrdinalIgnoreCase))
                        .Select(a => new XElement(Cr + "ldapattribute", new XAttribute("name", a.Key), new XAttribute("type", 6),
                            a.Value.Select(v => new XElement(Cr + "v", v))))));
                }
                return xml;
            }));
            return Xml(200, results);
        }
    }

    /// <summary>
    /// An LDAP search filter (RFC 4515): and, or, not, equality with * wildcards, presence,
    /// greater-or-equal and less-or-equal, compared without regard to case.
    /// </summary>
    internal sealed class LdapFilter
    {
        private readonly string text;
        private int position;
        private readonly Func<DirectoryEntry, bool> test;

        public LdapFilter(string filter)
        {
            text = filter.Trim();
            if (!text.StartsWith("(", StringComparison.Ordinal))
            {
                text = "(" + text + ")";
            }
            test = Parse();
            if (position != text.Length)
            {
                throw Bad();
            }
        }

        public bool Matches(DirectoryEntry entry)
        {
            return test(entry);
        }

        private Func<DirectoryEntry, bool> Parse()
        {
            Expect('(');
            Func<DirectoryEntry, bool> result;
            char op = Peek();
            if (op == '&' || op == '|')
            {
                position++;
                List<Func<DirectoryEntry, bool>> parts = new List<Func<DirectoryEntry, bool>>();
                while (Peek() == '(')
                {
                    parts.Add(Parse());
                }
                result = op == '&' ? (Func<DirectoryEntry, bool>)(e => parts.All(p => p(e))) : e => parts.Any(p => p(e));
            }
            else if (op == '!')
            {
                position++;
                Func<DirectoryEntry, bool> inner = Parse();
                result = e => !inner(e);
            }
            else
            {
                int close = text.IndexOf(')', position);
                if (close < 0)
                {
                    throw Bad();
                }
                result = Item(text.Substring(position, close - position));
                position = close;
            }
            Expect(')');
            return result;
        }

        private static Func<DirectoryEntry, bool> Item(string item)
        {
            int equals = item.IndexOf('=');
            if (equals <= 0)
            {
                throw new RepositoryError(400, ErrorCode.BadSyntax, "Bad LDAP filter item \"" + item + "\"");
            }
            // Values are compared as written: RFC 4515 escapes such as \2a are not decoded, so
            // they match only those three characters, where an LDAP server reads \2a as one
            // literal asterisk.
            string value = item.Substring(equals + 1);
            char before = item[equals - 1];
            if (before == '>' || before == '<' || before == '~')
            {
                string attribute = item.Substring(0, equals - 1);
                int sign = before == '>' ? 1 : -1;
                // Values are ordered as text, so for >= the value "999" counts as greater than
                // "1000" because '9' sorts after '1'. A directory server orders an integer
                // attribute numerically, by its ordering rule, and would find 999 lower.
                return e => e.Values(attribute).Any(v => before == '~' ? string.Equals(v, value, StringComparison.OrdinalIgnoreCase)
                    : Math.Sign(string.Compare(v, value, StringComparison.OrdinalIgnoreCase)) != -sign);
            }
            // An extensible match such as (cn:dn:=x) reaches this line with the name "cn:dn:". No
            // attribute name read from LDIF can hold a colon, so such an item matches no entry
            // here, where an LDAP server evaluates it as an extensible match.
            string name = item.Substring(0, equals);
            if (value == "*")
            {
                return e => e.Values(name).Count > 0;
            }
            string[] pieces = value.Split('*');
            return e => e.Values(name).Any(v => WildcardMatch(v, pieces));
        }

        private static bool WildcardMatch(string value, string[] pieces)
        {
            if (pieces.Length == 1)
            {
                return string.Equals(value, pieces[0], StringComparison.OrdinalIgnoreCase);
            }
            if (!value.StartsWith(pieces[0], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            int at = pieces[0].Length;
            for (int i = 1; i < pieces.Length - 1; i++)
            {
                int found = value.IndexOf(pieces[i], at, StringComparison.OrdinalIgnoreCase);
                if (found < 0)
                {
                    return false;
                }
                at = found + pieces[i].Length;
            }
            string last = pieces[pieces.Length - 1];
            return value.Length - at >= last.Length && value.EndsWith(last, StringComparison.OrdinalIgnoreCase);
        }

        private char Peek()
        {
            if (position >= text.Length)
            {
                throw Bad();
            }
            return text[position];
        }

        private void Expect(char c)
        {
            if (Peek() != c)
            {
                throw Bad();
            }
            position++;
        }

        private RepositoryError Bad()
        {
            return new RepositoryError(400, ErrorCode.BadSyntax, "Bad LDAP filter \"" + text + "\"");
        }
    }
}

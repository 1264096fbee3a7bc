// Stand-in for the repository server's trustees: its user and group accounts (a user's login
// record is the server's User), the directory (LDAP) accounts it has been told about, their
// security settings (privileges, feature rights, audit masks) and group membership. This part
// answers /+LF/trustee (list, read, create, change, delete), /+LF/addmembers and
// /+LF/delmembers, /+LF/changepasswd, /+LF/ldapacct and /+LF/setacctsec. The first user the
// server was started with is the repository's administrator and holds every privilege.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    internal enum TrusteeKind
    {
        User,
        Group,
        Ldap,
    }

    /// <summary>
    /// The privilege bits the server checks (the same bits as 004's Privileges).
    /// </summary>
    internal static class Privilege
    {
        public const uint Trustee = 1 << 0;
        public const uint Volume = 1 << 1;
        public const uint Metadata = 1 << 2;
        public const uint EntryAccess = 1 << 3;
        public const uint ViewAudit = 1 << 7;
        public const uint ConfigureAudit = 1 << 9;
        public const uint SetPrivileges = 1 << 12;
        public const uint ClassificationLevels = 1 << 19;
        public const uint Tag = 1 << 22;
        public const uint All = 0x7FFFFF;
    }

    internal sealed class Trustee
    {
        public int Id;
        public TrusteeKind Kind;
        /// <summary>
        /// The account name; for a directory account its distinguished name.
        /// </summary>
        public string Name;
        public string Sid;
        /// <summary>
        /// A user's login record.
        /// </summary>
        public User User;
        /// <summary>
        /// A directory account's entry.
        /// </summary>
        public DirectoryEntry Directory;
        public string Description = "";
        public int Flags;
        public uint Privileges;
        public uint FeatureRights;
        public uint AuditMask;
        public bool AuditMaskAssigned;
        public bool ReadonlyAccess;
        public int TempPassword = -1;
        public DateTime? PasswordChanged;
        /// <summary>
        /// A directory account has security settings of its own once they were set.
        /// </summary>
        public bool IsSecured = true;
        public List<Trustee> Members = new List<Trustee>();
    }

    public sealed partial class RepositoryServer
    {
        // Directory accounts' SIDs: S-1-9-<kind>-...-<rid>, the kind's low bytes being ab dc ba
        // (repository accounts' are ad dc ba, see Repository.NewAccountSid).
        private const string LdapSidPrefix = "S-1-9-12246187-1111111111-2222222222-3333333333-0-";

        private readonly List<Trustee> trustees = new List<Trustee>();
        private int nextTrusteeId = 1;
        private int nextLdapRid = 1000;

        /// <summary>
        /// All trustees; users added to the repository otherwise (those the server was started
        /// with first) are taken in when next asked for.
        /// </summary>
        private List<Trustee> Trustees
        {
            get
            {
                foreach (User user in repository.Users.Values.Where(u => !trustees.Any(t => t.User == u)).ToList())
                {
                    Trustee trustee = AddTrustee(TrusteeKind.User, user.Name, user.Sid);
                    trustee.User = user;
                    trustee.Privileges = trustee.Id == 1 ? Privilege.All : 0;
                }
                return trustees;
            }
        }

        private Trustee AddTrustee(TrusteeKind kind, string name, string sid)
        {
            Trustee trustee = new Trustee { Id = nextTrusteeId++, Kind = kind, Name = name, Sid = sid };
            trustees.Add(trustee);
            return trustee;
        }

        private string NewLdapSid()
        {
            return LdapSidPrefix + (nextLdapRid++).ToString(CultureInfo.InvariantCulture);
        }

        private Trustee TrusteeOf(RepositorySession session)
        {
            return Trustees.First(t => t.User == session.User);
        }

        /// <summary>
        /// The trustee of a name, SID or directory name, or null.
        /// </summary>
        private Trustee FindTrustee(string key)
        {
            Trustee trustee = Trustees.FirstOrDefault(t => string.Equals(t.Sid, key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(t.Name, key, StringComparison.OrdinalIgnoreCase));
            if (trustee == null && !key.StartsWith(LdapSidPrefix, StringComparison.Ordinal))
            {
                DirectoryEntry entry = FindDirectoryEntry(key);
                if (entry != null && entry.Type != DirectoryEntryKind.Location)
                {
                    trustee = LdapTrustee(entry);
                }
            }
            return trustee;
        }

        private Trustee ExistingTrustee(string key)
        {
            Trustee trustee = key == null ? null : FindTrustee(key);
            if (trustee == null)
            {
                throw new RepositoryError(404, ErrorCode.TrusteeNotFound, "No trustee \"" + key + "\"");
            }
            return trustee;
        }

        /// <summary>
        /// The trustee of a directory entry, taken in (with a SID of its own) when first named.
        /// </summary>
        private Trustee LdapTrustee(DirectoryEntry entry)
        {
            Trustee trustee = Trustees.FirstOrDefault(t => t.Directory == entry);
            if (trustee == null)
            {
                trustee = AddTrustee(TrusteeKind.Ldap, entry.Dn, NewLdapSid());
                trustee.Directory = entry;
                trustee.IsSecured = false;
            }
            return trustee;
        }

        private IEnumerable<Trustee> GroupsOf(Trustee trustee)
        {
            return Trustees.Where(t => t.Kind == TrusteeKind.Group && t.Members.Contains(trustee));
        }

        /// <summary>
        /// A trustee and every group it is in, directly or through other groups.
        /// </summary>
        private HashSet<Trustee> WithGroups(Trustee trustee)
        {
            HashSet<Trustee> all = new HashSet<Trustee> { trustee };
            Queue<Trustee> next = new Queue<Trustee>(all);
            while (next.Count > 0)
            {
                foreach (Trustee group in GroupsOf(next.Dequeue()).Where(all.Add))
                {
                    next.Enqueue(group);
                }
            }
            return all;
        }

        private void RequirePrivilege(RepositorySession session, uint privilege)
        {
            if ((TrusteeOf(session).Privileges & privilege) != privilege)
            {
                throw new RepositoryError(403, ErrorCode.AccessDenied, "Access denied.");
            }
        }

        private Response TrusteeRequest(Request request, List<string> rest)
        {
            RepositorySession session = CurrentSession(request);
            // A trustee is named in the path (name or SID) or by ?id=.
            string key = rest.Count > 0 ? rest[0] : request.QueryValue("id");
            if (rest.Count == 0 && key != null)
            {
                key = Trustees.Where(t => t.Id == ParseInt(key, "trustee id")).Select(t => t.Sid).FirstOrDefault() ?? "";
            }
            switch (request.Method)
            {
                case "GET":
                    HashSet<string> fields = new HashSet<string>((request.QueryValue("fields") ?? "").Split('|'));
                    if (key == null)
                    {
                        string type = request.QueryValue("tt");
                        IEnumerable<Trustee> accounts = Trustees.Where(t => t.Kind != TrusteeKind.Ldap
                            && (type == null || (type == "user") == (t.Kind == TrusteeKind.User)));
                        return Xml(200, Collection(accounts.Select(t => TrusteeXml(t, fields))));
                    }
                    return Xml(200, WithLfPrefix(TrusteeXml(ExistingTrustee(key), fields)));
                case "PUT":
                    return PutTrustee(request, session, key);
                case "DELETE":
                    RequirePrivilege(session, Privilege.Trustee);
                    Trustee deleted = ExistingTrustee(key);
                    trustees.Remove(deleted);
                    foreach (Trustee group in trustees)
                    {
                        group.Members.Remove(deleted);
                    }
                    if (deleted.User != null)
                    {
                        repository.Users.Remove(deleted.Name);
                    }
                    Audit(session, AuditEvent.DeleteAccount, deleted.Name);
                    return new Response(204);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on a trustee");
        }

        /// <summary>
        /// A trustee as the server lists it: the name, id and SID always, the other fields asked
        /// for (all of them when none are named). A directory account is an ldapacct element.
        /// </summary>
        private XElement TrusteeXml(Trustee trustee, ICollection<string> fields)
        {
            bool all = fields.All(string.IsNullOrEmpty);
            Func<string, bool> wanted = f => all || fields.Contains(f);
            XElement xml;
            if (trustee.Kind == TrusteeKind.Ldap)
            {
                xml = LdapAccountXml(trustee);
            }
            else
            {
                xml = new XElement(Cr + "trustee", new XAttribute("name", trustee.Name));
                xml.Add(new XElement(Cr + "id", trustee.Id));
                xml.Add(new XElement(Cr + "sid", trustee.Sid));
                if (wanted("tt"))
                {
                    xml.Add(new XElement(Cr + "tt", trustee.Kind == TrusteeKind.User ? "user" : "group"));
                }
            }
            if (wanted("descrip"))
            {
                xml.Add(new XElement(Cr + "descrip", trustee.Description));
            }
            if (wanted("readonlyaccess"))
            {
                xml.Add(new XElement(Cr + "readonlyaccess", trustee.ReadonlyAccess ? "T" : "F"));
            }
            if (wanted("priv"))
            {
                xml.Add(new XElement(Cr + "priv", trustee.Privileges));
            }
            if (wanted("uif"))
            {
                xml.Add(new XElement(Cr + "uif", trustee.FeatureRights));
            }
            if (wanted("flags"))
            {
                xml.Add(new XElement(Cr + "flags", trustee.Flags));
            }
            if (wanted("auditmaskassigned"))
            {
                xml.Add(new XElement(Cr + "auditmaskassigned", trustee.AuditMaskAssigned ? "T" : "F"));
            }
            if (wanted("auditmask"))
            {
                xml.Add(new XElement(Cr + "auditmask", trustee.AuditMask));
            }
            if (wanted("issecured"))
            {
                xml.Add(new XElement(Cr + "issecured", trustee.IsSecured ? "T" : "F"));
            }
            if (trustee.User != null && wanted("lastlogon") && trustee.User.LastLogIn.HasValue)
            {
                xml.Add(new XElement(Cr + "lastlogon", trustee.User.LastLogIn.Value.ToString("r", CultureInfo.InvariantCulture)));
            }
            if (trustee.PasswordChanged.HasValue && wanted("passwdchanged"))
            {
                xml.Add(new XElement(Cr + "passwdchanged", trustee.PasswordChanged.Value.ToString("r", CultureInfo.InvariantCulture)));
            }
            if (trustee.Kind == TrusteeKind.User && wanted("temppassword"))
            {
                xml.Add(new XElement(Cr + "temppassword", trustee.TempPassword));
            }
            if (trustee.Kind == TrusteeKind.Group && wanted("members"))
            {
                xml.Add(new XElement(Cr + "members", trustee.Members.Select(MemberXml)));
            }
            if (wanted("groups"))
            {
                xml.Add(new XElement(Cr + "groups", GroupsOf(trustee).Select(g => new XElement(Cr + "trustee", new XAttribute("name", g.Name)))));
            }
            if (wanted("linkedaccts"))
            {
                xml.Add(new XElement(Cr + "linkedaccts"));
            }
            if (wanted("tags"))
            {
                xml.Add(new XElement(Cr + "tags"));
            }
            return xml;
        }

        private XElement MemberXml(Trustee member)
        {
            if (member.Kind == TrusteeKind.Ldap)
            {
                return LdapAccountXml(member);
            }
            return new XElement(Cr + "trustee", new XAttribute("name", member.Name), new XAttribute("sid", member.Sid),
                new XElement(Cr + "tt", member.Kind == TrusteeKind.User ? "user" : "group"));
        }

        private static XElement LdapAccountXml(Trustee trustee)
        {
            return new XElement(Cr + "ldapacct",
                new XAttribute("name", trustee.Directory.FriendlyName),
                new XAttribute("distinguishedname", trustee.Name),
                new XAttribute("sid", trustee.Sid),
                new XAttribute("isuser", trustee.Directory.Type == DirectoryEntryKind.User ? "1" : "0"));
        }

        /// <summary>
        /// PUT with Overwrite "F" creates an account (201, its id and SID in X-LF-ID and X-LF-SID);
        /// otherwise it changes an existing trustee's settings.
        /// </summary>
        private Response PutTrustee(Request request, RepositorySession session, string key)
        {
            XElement body = ParseBody(request);
            string name = (string)body.Attribute("name") ?? key;
            Trustee trustee = key == null ? null : FindTrustee(key);
            if (request.Header("Overwrite") == "F")
            {
                RequirePrivilege(session, Privilege.Trustee);
                if (trustee != null || (name != null && FindTrustee(name) != null))
                {
                    throw RepositoryError.NameConflict(name);
                }
                if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '\\', '@', '/' }) >= 0)
                {
                    throw RepositoryError.BadRequest(ErrorCode.InvalidName, "Invalid account name \"" + name + "\"");
                }
                if ((string)body.Element(Cr + "tt") == "group")
                {
                    trustee = AddTrustee(TrusteeKind.Group, name, repository.NewAccountSid());
                }
                else
                {
                    repository.AddUser(name, "");
                    trustee = Trustees.First(t => t.User == repository.Users[name]);
                }
                ApplyTrustee(session, trustee, body);
                Audit(session, AuditEvent.CreateAccount, name);
                return new Response(201).With("X-LF-ID", trustee.Id.ToString(CultureInfo.InvariantCulture)).With("X-LF-SID", trustee.Sid);
            }
            trustee = trustee ?? ExistingTrustee(key);
            RequirePrivilege(session, Privilege.Trustee);
            name = (string)body.Attribute("name");
            if (name != null && name != trustee.Name && trustee.Kind != TrusteeKind.Ldap)
            {
                if (FindTrustee(name) != null)
                {
                    throw RepositoryError.NameConflict(name);
                }
                if (trustee.User != null)
                {
                    repository.Users.Remove(trustee.Name);
                    repository.Users[name] = trustee.User;
                    trustee.User.Name = name;
                }
                trustee.Name = name;
            }
            ApplyTrustee(session, trustee, body);
            Audit(session, AuditEvent.ModifyAccount, trustee.Name);
            return new Response(200);
        }

        /// <summary>
        /// Takes the settings a trustee element carries; changing privileges needs the privilege
        /// to set them.
        /// </summary>
        private void ApplyTrustee(RepositorySession session, Trustee trustee, XElement body)
        {
            foreach (XElement element in body.Elements())
            {
                string value = element.Value;
                switch (element.Name.LocalName)
                {
                    case "descrip": trustee.Description = value; break;
                    case "readonlyaccess": trustee.ReadonlyAccess = value == "T"; break;
                    case "uif": trustee.FeatureRights = uint.Parse(value, CultureInfo.InvariantCulture); break;
                    case "auditmask": trustee.AuditMask = uint.Parse(value, CultureInfo.InvariantCulture); break;
                    case "auditmaskassigned": trustee.AuditMaskAssigned = value == "T"; break;
                    case "flags": trustee.Flags = ParseInt(value, "account flags"); break;
                    case "temppassword": trustee.TempPassword = ParseInt(value, "temporary password age"); break;
                    case "priv":
                        uint privileges = uint.Parse(value, CultureInfo.InvariantCulture);
                        if (privileges != trustee.Privileges)
                        {
                            RequirePrivilege(session, Privilege.SetPrivileges);
                            trustee.Privileges = privileges;
                        }
                        break;
                    case "passwd":
                        if (trustee.User == null)
                        {
                            throw RepositoryError.BadRequest(ErrorCode.InvalidOperation, "Only a user has a password.");
                        }
                        trustee.User.Password = Password(value);
                        trustee.PasswordChanged = DateTime.UtcNow;
                        break;
                }
            }
            trustee.IsSecured = true;
        }

        /// <summary>
        /// A password as the client sends it: Base64 of its UTF-16 bytes.
        /// </summary>
        private static string Password(string value)
        {
            return Encoding.Unicode.GetString(Convert.FromBase64String(value));
        }

        /// <summary>
        /// POST /+LF/addmembers?name=group and /+LF/delmembers with a list of trustee names.
        /// </summary>
        private Response MembershipRequest(Request request, bool add)
        {
            RepositorySession session = CurrentSession(request);
            RequirePrivilege(session, Privilege.Trustee);
            Trustee group = ExistingTrustee(request.QueryValue("name"));
            if (group.Kind != TrusteeKind.Group)
            {
                throw RepositoryError.BadRequest(ErrorCode.InvalidOperation, "\"" + group.Name + "\" is not a group.");
            }
            foreach (XElement element in ParseBody(request).Elements(Cr + "trustee"))
            {
                Trustee member = ExistingTrustee((string)element.Attribute("name"));
                if (!add)
                {
                    group.Members.Remove(member);
                }
                else if (member != group && !group.Members.Contains(member))
                {
                    group.Members.Add(member);
                }
            }
            Audit(session, AuditEvent.ChangeGroupMembership, group.Name);
            return new Response(200);
        }

        /// <summary>
        /// POST /+LF/changepasswd: the session's user changes its own password, naming the old one.
        /// </summary>
        private Response ChangePassword(Request request)
        {
            RepositorySession session = CurrentSession(request);
            XElement body = ParseBody(request);
            XElement old = body.Element(Cr + "oldpasswd");
            if (old == null || Password(old.Value) != session.User.Password)
            {
                Audit(session, AuditEvent.ChangePassword, session.User.Name, success: false);
                throw new RepositoryError(403, ErrorCode.BadCredentials, "The old password is wrong.");
            }
            session.User.Password = Password((string)body.Element(Cr + "passwd") ?? "");
            TrusteeOf(session).PasswordChanged = DateTime.UtcNow;
            Audit(session, AuditEvent.ChangePassword, session.User.Name);
            return new Response(200);
        }

        /// <summary>
        /// GET /+LF/ldapacct/name (a distinguished or sign-in name) or ?sid= reads a directory
        /// account.
        /// </summary>
        private Response LdapAccountRequest(Request request, List<string> rest)
        {
            CurrentSession(request);
            HashSet<string> fields = new HashSet<string>((request.QueryValue("fields") ?? "").Split('|'));
            string key = rest.Count > 0 ? rest[0] : request.QueryValue("sid");
            if (key == null)
            {
                throw new RepositoryError(501, ErrorCode.UnrecognizedOperation, "Listing directory accounts is not served by this stand-in.");
            }
            Trustee trustee = ExistingTrustee(key);
            if (trustee.Kind != TrusteeKind.Ldap)
            {
                throw new RepositoryError(404, ErrorCode.TrusteeNotFound, "\"" + key + "\" is no directory account.");
            }
            return Xml(200, WithLfPrefix(TrusteeXml(trustee, fields)));
        }

        /// <summary>
        /// POST /+LF/setacctsec: security settings of a directory account, in a collection.
        /// </summary>
        private Response SetAccountSecurity(Request request)
        {
            RepositorySession session = CurrentSession(request);
            RequirePrivilege(session, Privilege.Trustee);
            foreach (XElement account in ParseBody(request).Elements(Cr + "ldapacct"))
            {
                Trustee trustee = ExistingTrustee((string)account.Attribute("sid"));
                ApplyTrustee(session, trustee, account);
                Audit(session, AuditEvent.ModifyAccount, trustee.Name);
            }
            return new Response(200);
        }
    }
}

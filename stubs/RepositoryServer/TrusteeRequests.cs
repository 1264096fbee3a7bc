// Stand-in for the repository server's trustees: its user and group accounts (a user's login
// record is the server's User), the directory (LDAP) accounts it has been told about, their
// security settings (privileges, feature rights, audit masks) and group membership. This part
// answers /+LF/trustee (list, read, create, change, delete), /+LF/addmembers and
// /+LF/delmembers, /+LF/changepasswd, /+LF/ldapacct and /+LF/setacctsec. The first user the
// server was started with is the repository's administrator and holds every privilege.
// Windows accounts are trustees known by their SID alone, kept like the directory accounts once
// given something (the stand-in reaches no Windows domain); one the server was started with to
// sign in with Negotiate (ServerRequests.cs) is its user's trustee. Any trustee has
// attributes (PROPFIND/PROPPATCH ?sid= LF:lfprops on /+LF/trustee, /+LF/ldapacct and
// /+LF/winacct), watermarks (/+LF/watermark, /+LF/addwatermark, /+LF/delwatermark) and assigned
// tags (/+LF/assigntag, /+LF/unassigntag); /+LF/delacctsec clears what a Windows or directory
// account was given. /+LF/winacct reads and lists Windows accounts, /+LF/linkacct and
// /+LF/unlinkacct link them to repository accounts, /+LF/winauth and /+LF/ldapauth grant, deny
// and revoke log-on access of Windows and directory accounts, and POST /+LF/lfnameduser sets a
// user's named-user status.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    internal enum TrusteeKind
    {
        User,
        Group,
        Ldap,
        Windows,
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
        public const uint Discussions = 1 << 29;
        public const uint All = 0x3FFFFFFF;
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
        /// <summary>
        /// A user's named-user status (as 004's NamedUserStatus: 0 none, 1 read-only, 2
        /// read-write).
        /// </summary>
        public int NamedUserStatus = 2;
        /// <summary>
        /// The SIDs of the Windows accounts linked to a repository account.
        /// </summary>
        public List<string> LinkedSids = new List<string>();
        public List<int> TagIds = new List<int>();
        public List<string> Watermarks = new List<string>();
        public Dictionary<string, string> Attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public bool LogOnGranted;
        public bool LogOnDenied;
    }

    public sealed partial class RepositoryServer
    {
        // Directory accounts' SIDs: S-1-9-<kind>-...-<rid>, the kind's low bytes being ab dc ba
        // (repository accounts' are ad dc ba, see Repository.NewAccountSid).
        private const string LdapSidPrefix = "S-1-9-12246187-1111111111-2222222222-3333333333-0-";

        private readonly List<Trustee> trustees = new List<Trustee>();
        private readonly List<Trustee> windowsAccounts = new List<Trustee>();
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
            // A trustee is named in the path (name or SID), by ?id= or by ?sid=.
            string key = rest.Count > 0 ? rest[0] : request.QueryValue("id");
            if (rest.Count == 0 && key != null)
            {
                key = Trustees.Where(t => t.Id == ParseInt(key, "trustee id")).Select(t => t.Sid).FirstOrDefault() ?? "";
            }
            key = key ?? request.QueryValue("sid");
            switch (request.Method)
            {
                case "PROPFIND":
                case "PROPPATCH":
                    return AttributeRequest(request, session, ExistingTrustee(key));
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
        /// for (all of them when none are named). A directory account is an ldapacct element, a
        /// Windows account (or, listed as one, a Windows user's) a winacct element.
        /// </summary>
        private XElement TrusteeXml(Trustee trustee, ICollection<string> fields, bool windows = false)
        {
            bool all = fields.All(string.IsNullOrEmpty);
            Func<string, bool> wanted = f => all || fields.Contains(f);
            XElement xml;
            if (trustee.Kind == TrusteeKind.Ldap)
            {
                xml = LdapAccountXml(trustee);
            }
            else if (trustee.Kind == TrusteeKind.Windows || windows)
            {
                xml = WindowsAccountXml(trustee.Sid);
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
            // Whether a directory or Windows account was given settings is told with it always
            // (004 asks for no such field).
            if (wanted("issecured") || trustee.Kind == TrusteeKind.Ldap || trustee.Kind == TrusteeKind.Windows)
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
            if (trustee.Kind == TrusteeKind.User && wanted("lfnameduserstatus"))
            {
                xml.Add(new XElement(Cr + "lfnameduserstatus", trustee.NamedUserStatus));
            }
            if (trustee.Kind == TrusteeKind.Group && wanted("members"))
            {
                xml.Add(new XElement(Cr + "members", trustee.Members.Select(MemberXml)));
            }
            if (wanted("groups") && (trustee.Kind == TrusteeKind.Ldap || trustee.Kind == TrusteeKind.Windows))
            {
                xml.Add(new XElement(Cr + "groups", DirectoryGroupsOf(trustee).Select(LdapAccountXml)));
            }
            else if (wanted("groups"))
            {
                xml.Add(new XElement(Cr + "groups", GroupsOf(trustee).Select(g => new XElement(Cr + "trustee", new XAttribute("name", g.Name)))));
            }
            if (wanted("linkedaccts"))
            {
                // A repository account lists the Windows accounts linked to it, a Windows account
                // the repository accounts it is linked to.
                xml.Add(new XElement(Cr + "linkedaccts", trustee.LinkedSids.Select(WindowsAccountXml),
                    Trustees.Where(t => t.LinkedSids.Contains(trustee.Sid)).Select(MemberXml)));
            }
            if (wanted("tags"))
            {
                xml.Add(new XElement(Cr + "tags", repository.Tags.Where(t => trustee.TagIds.Contains(t.Id)).Select(t => new XElement(Cr + "tag",
                    new XAttribute("id", t.Id), new XAttribute("name", t.Name), new XAttribute("secure", t.IsSecure ? "1" : "0")))));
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

        /// <summary>
        /// A Windows account: its SID is its name too.
        /// </summary>
        private static XElement WindowsAccountXml(string sid)
        {
            return new XElement(Cr + "winacct", new XAttribute("name", sid), new XAttribute("sid", sid));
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
        /// account, PROPFIND and PROPPATCH its attributes; ?type= lists directory accounts.
        /// </summary>
        private Response LdapAccountRequest(Request request, List<string> rest)
        {
            RepositorySession session = CurrentSession(request);
            HashSet<string> fields = new HashSet<string>((request.QueryValue("fields") ?? "").Split('|'));
            string key = rest.Count > 0 ? rest[0] : request.QueryValue("sid");
            if (key == null)
            {
                return Xml(200, Collection(OfListType(Trustees.Where(t => t.Kind == TrusteeKind.Ldap), request.QueryValue("type")).Select(t => TrusteeXml(t, fields))));
            }
            Trustee trustee = ExistingTrustee(key);
            if (trustee.Kind != TrusteeKind.Ldap)
            {
                throw new RepositoryError(404, ErrorCode.TrusteeNotFound, "\"" + key + "\" is no directory account.");
            }
            if (request.Method == "PROPFIND" || request.Method == "PROPPATCH")
            {
                return AttributeRequest(request, session, trustee);
            }
            return Xml(200, WithLfPrefix(TrusteeXml(trustee, fields)));
        }

        /// <summary>
        /// GET /+LF/winacct?sid= reads a Windows account (or a directory account), PROPFIND and
        /// PROPPATCH its attributes; ?type= lists Windows accounts, the Windows users the server
        /// was started with among them.
        /// </summary>
        private Response WindowsAccountRequest(Request request)
        {
            RepositorySession session = CurrentSession(request);
            HashSet<string> fields = new HashSet<string>((request.QueryValue("fields") ?? "").Split('|'));
            string sid = request.QueryValue("sid");
            if (sid == null)
            {
                return Xml(200, Collection(OfListType(WindowsAccounts, request.QueryValue("type")).Select(t => TrusteeXml(t, fields, true))));
            }
            Trustee trustee = AccountOfSid(sid, request.Method == "PROPPATCH");
            if (request.Method == "PROPFIND" || request.Method == "PROPPATCH")
            {
                return AttributeRequest(request, session, trustee);
            }
            return Xml(200, WithLfPrefix(TrusteeXml(trustee, fields)));
        }

        /// <summary>
        /// The accounts of a list type: secured (given security settings), granted or denied
        /// log-on access.
        /// </summary>
        private static IEnumerable<Trustee> OfListType(IEnumerable<Trustee> accounts, string type)
        {
            switch (type)
            {
                case "secured":
                    return accounts.Where(t => t.IsSecured);
                case "granted":
                    return accounts.Where(t => t.LogOnGranted);
                case "denied":
                    return accounts.Where(t => t.LogOnDenied);
            }
            throw RepositoryError.BadRequest(ErrorCode.OutOfRange, "Bad account list type \"" + type + "\"");
        }

        /// <summary>
        /// Whether a SID is a Windows one: at most five sub-authorities (repository and directory
        /// accounts' have six).
        /// </summary>
        private static bool IsWindowsSid(string sid)
        {
            try
            {
                return sid != null && new SecurityIdentifier(sid).BinaryLength <= 28;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// The Windows account of a SID: the trustee of a Windows user the server was started
        /// with, else one kept from when it is first named by a change (keep); a SID only read is
        /// answered without being kept.
        /// </summary>
        private Trustee WindowsAccount(string sid, bool keep = true)
        {
            if (!IsWindowsSid(sid))
            {
                throw new RepositoryError(404, ErrorCode.TrusteeNotFound, "\"" + sid + "\" is no Windows account.");
            }
            Trustee trustee = WindowsAccounts.FirstOrDefault(t => string.Equals(t.Sid, sid, StringComparison.OrdinalIgnoreCase));
            if (trustee == null)
            {
                trustee = new Trustee { Kind = TrusteeKind.Windows, Name = sid, Sid = sid, IsSecured = false };
                if (keep)
                {
                    windowsAccounts.Add(trustee);
                }
            }
            return trustee;
        }

        /// <summary>
        /// The Windows accounts known: the trustees of the Windows users the server was started
        /// with, then those kept.
        /// </summary>
        private IEnumerable<Trustee> WindowsAccounts
        {
            get { return Trustees.Where(t => t.User != null && windowsUsers.Contains(t.Name)).Concat(windowsAccounts); }
        }

        /// <summary>
        /// The trustee of a SID: a repository or directory account, else a Windows account.
        /// </summary>
        private Trustee AccountOfSid(string sid, bool keep = true)
        {
            return (sid == null ? null : FindTrustee(sid)) ?? WindowsAccount(sid, keep);
        }

        /// <summary>
        /// The directory groups a directory account is in (a group's member values name its
        /// members), directly or through other groups.
        /// </summary>
        private List<Trustee> DirectoryGroupsOf(Trustee trustee)
        {
            List<DirectoryEntry> groups = new List<DirectoryEntry>();
            Queue<string> next = new Queue<string>();
            if (trustee.Directory != null)
            {
                next.Enqueue(trustee.Directory.Dn);
            }
            while (next.Count > 0)
            {
                string dn = next.Dequeue();
                foreach (DirectoryEntry group in directory.Where(e => e.Type == DirectoryEntryKind.Group && !groups.Contains(e)
                    && e.Values("member").Contains(dn, StringComparer.OrdinalIgnoreCase)).ToList())
                {
                    groups.Add(group);
                    next.Enqueue(group.Dn);
                }
            }
            return groups.Select(LdapTrustee).ToList();
        }

        /// <summary>
        /// POST /+LF/setacctsec: security settings of directory and Windows accounts, in a
        /// collection.
        /// </summary>
        private Response SetAccountSecurity(Request request)
        {
            RepositorySession session = CurrentSession(request);
            RequirePrivilege(session, Privilege.Trustee);
            foreach (XElement account in ParseBody(request).Elements().Where(e => e.Name == Cr + "ldapacct" || e.Name == Cr + "winacct"))
            {
                string sid = (string)account.Attribute("sid");
                Trustee trustee = account.Name == Cr + "winacct" ? WindowsAccount(sid) : ExistingTrustee(sid);
                ApplyTrustee(session, trustee, account);
                Audit(session, AuditEvent.ModifyAccount, trustee.Name);
            }
            return new Response(200);
        }

        /// <summary>
        /// PROPFIND (LF:lfprops) answers a trustee's attributes, all or those ?filter= names
        /// (comma-separated); PROPPATCH sets those of D:set and removes those of D:remove. Values
        /// are kept as the client sends them (escaped).
        /// </summary>
        private Response AttributeRequest(Request request, RepositorySession session, Trustee trustee)
        {
            XElement prop = new XElement(Dav + "prop");
            if (request.Method == "PROPFIND")
            {
                string filter = request.QueryValue("filter");
                HashSet<string> names = filter == null ? null : new HashSet<string>(filter.Split(',').Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);
                prop.Add(new XElement(Cr + "lfprops", trustee.Attributes.Where(a => names == null || names.Contains(a.Key))
                    .Select(a => new XElement(Cr + "prop", new XAttribute("name", a.Key), new XElement(Cr + "v", a.Value)))));
            }
            else
            {
                RequirePrivilege(session, Privilege.Trustee);
                XElement update = ParseBody(request);
                foreach (XElement set in update.Elements(Dav + "set").Elements(Dav + "prop").Elements())
                {
                    trustee.Attributes[XmlConvert.DecodeName(set.Name.LocalName)] = set.Value;
                    prop.Add(new XElement(set.Name));
                }
                foreach (XElement remove in update.Elements(Dav + "remove").Elements(Dav + "prop").Elements())
                {
                    trustee.Attributes.Remove(XmlConvert.DecodeName(remove.Name.LocalName));
                    prop.Add(new XElement(remove.Name));
                }
                Audit(session, AuditEvent.ModifyAccount, trustee.Name);
            }
            return Xml(207, new XElement(Dav + "multistatus", new XAttribute(XNamespace.Xmlns + "D", Protocol.DavNamespace), LfPrefix(),
                new XElement(Dav + "response",
                    new XElement(Dav + "href", request.Path),
                    new XElement(Dav + "propstat", prop, new XElement(Dav + "status", "HTTP/1.1 200 OK")))));
        }

        /// <summary>
        /// GET /+LF/watermark?sid= lists a trustee's watermarks; POST /+LF/addwatermark and
        /// /+LF/delwatermark (?sid=&amp;watermark=) add and remove one.
        /// </summary>
        private Response WatermarkRequest(Request request, string area)
        {
            RepositorySession session = CurrentSession(request);
            Trustee trustee = AccountOfSid(request.QueryValue("sid"), area != "watermark");
            if (area == "watermark")
            {
                return Xml(200, Collection(trustee.Watermarks.Select(w => new XElement(Cr + "watermark", new XAttribute("text", w)))));
            }
            RequirePrivilege(session, Privilege.Trustee);
            string watermark = request.QueryValue("watermark");
            if (string.IsNullOrEmpty(watermark))
            {
                throw RepositoryError.BadRequest(ErrorCode.InvalidName, "A watermark needs a text.");
            }
            if (area == "delwatermark")
            {
                trustee.Watermarks.Remove(watermark);
            }
            else if (!trustee.Watermarks.Contains(watermark))
            {
                trustee.Watermarks.Add(watermark);
            }
            Audit(session, AuditEvent.ModifyAccount, trustee.Name);
            return new Response(200);
        }

        /// <summary>
        /// POST /+LF/assigntag and /+LF/unassigntag (?tagid=&amp;sid=): a tag assigned to a trustee.
        /// </summary>
        private Response TagAssignment(Request request, bool assign)
        {
            RepositorySession session = CurrentSession(request);
            RequirePrivilege(session, Privilege.Trustee);
            Trustee trustee = AccountOfSid(request.QueryValue("sid"));
            TagDef tag = FindTag(request.QueryValue("tagid"));
            if (!assign)
            {
                trustee.TagIds.Remove(tag.Id);
            }
            else if (!trustee.TagIds.Contains(tag.Id))
            {
                trustee.TagIds.Add(tag.Id);
            }
            Audit(session, AuditEvent.ModifyAccount, trustee.Name);
            return new Response(200);
        }

        /// <summary>
        /// POST /+LF/delacctsec: clears what the Windows or directory accounts of the collection
        /// were given: their audit reasons, security settings, tags and watermarks, as the query
        /// asks.
        /// </summary>
        private Response DeleteAccountSecurity(Request request)
        {
            RepositorySession session = CurrentSession(request);
            RequirePrivilege(session, Privilege.Trustee);
            foreach (XElement account in ParseBody(request).Elements().Where(e => e.Name == Cr + "ldapacct" || e.Name == Cr + "winacct"))
            {
                Trustee trustee = AccountOfSid((string)account.Attribute("sid"));
                if (trustee.Kind != TrusteeKind.Ldap && !IsWindowsSid(trustee.Sid))
                {
                    throw RepositoryError.BadRequest(ErrorCode.InvalidOperation, "Only a Windows or directory account's security is deleted.");
                }
                if (request.QueryValue("auditreasons") == "1")
                {
                    auditReasons.RemoveAll(r => r.Sid == trustee.Sid);
                }
                if (request.QueryValue("security") == "1")
                {
                    trustee.Privileges = trustee.FeatureRights = trustee.AuditMask = 0;
                    trustee.AuditMaskAssigned = trustee.ReadonlyAccess = trustee.IsSecured = false;
                }
                if (request.QueryValue("tags") == "1")
                {
                    trustee.TagIds.Clear();
                }
                if (request.QueryValue("watermarks") == "1")
                {
                    trustee.Watermarks.Clear();
                }
                Audit(session, AuditEvent.ModifyAccount, trustee.Name);
            }
            return new Response(200);
        }

        /// <summary>
        /// POST /+LF/linkacct and /+LF/unlinkacct (?user= or ?group=): Windows accounts, named by
        /// their SIDs, linked to a repository account or unlinked.
        /// </summary>
        private Response LinkRequest(Request request, bool link)
        {
            RepositorySession session = CurrentSession(request);
            RequirePrivilege(session, Privilege.Trustee);
            Trustee account = ExistingTrustee(request.QueryValue("user") ?? request.QueryValue("group"));
            if (account.Kind != TrusteeKind.User && account.Kind != TrusteeKind.Group)
            {
                throw RepositoryError.BadRequest(ErrorCode.InvalidOperation, "Windows accounts are linked to repository accounts only.");
            }
            foreach (XElement windows in ParseBody(request).Elements(Cr + "winacct"))
            {
                string sid = WindowsAccount((string)windows.Attribute("name")).Sid;
                if (!link)
                {
                    account.LinkedSids.Remove(sid);
                }
                else if (!account.LinkedSids.Contains(sid))
                {
                    account.LinkedSids.Add(sid);
                }
            }
            Audit(session, AuditEvent.ModifyAccount, account.Name);
            return new Response(200);
        }

        /// <summary>
        /// POST /+LF/winauth (Windows accounts by SID) and /+LF/ldapauth (directory accounts by
        /// name) with ?op=grant, deny, revokegrant or revokedeny: log-on access to the repository.
        /// Granting takes a denial away and denying a grant.
        /// </summary>
        private Response LogOnAccessRequest(Request request, bool ldap)
        {
            RepositorySession session = CurrentSession(request);
            RequirePrivilege(session, Privilege.Trustee);
            string op = request.QueryValue("op");
            if (op != "grant" && op != "deny" && op != "revokegrant" && op != "revokedeny")
            {
                throw RepositoryError.BadRequest(ErrorCode.OutOfRange, "Bad log-on access operation \"" + op + "\"");
            }
            foreach (XElement account in ParseBody(request).Elements(Cr + (ldap ? "ldapacct" : "winacct")))
            {
                string name = (string)account.Attribute("name");
                Trustee trustee = ldap ? ExistingTrustee(name) : WindowsAccount(name);
                if (ldap && trustee.Kind != TrusteeKind.Ldap)
                {
                    throw new RepositoryError(404, ErrorCode.TrusteeNotFound, "\"" + name + "\" is no directory account.");
                }
                switch (op)
                {
                    case "grant":
                        trustee.LogOnGranted = true;
                        trustee.LogOnDenied = false;
                        break;
                    case "deny":
                        trustee.LogOnDenied = true;
                        trustee.LogOnGranted = false;
                        break;
                    case "revokegrant":
                        trustee.LogOnGranted = false;
                        break;
                    default:
                        trustee.LogOnDenied = false;
                        break;
                }
                Audit(session, AuditEvent.ModifyAccount, trustee.Name);
            }
            return new Response(200);
        }

        /// <summary>
        /// POST /+LF/lfnameduser: a user's named-user status (LF:lfnameduserstatus).
        /// </summary>
        private Response SaveNamedUserStatus(Request request)
        {
            RepositorySession session = CurrentSession(request);
            RequirePrivilege(session, Privilege.Trustee);
            XElement body = ParseBody(request);
            Trustee trustee = ExistingTrustee((string)body.Element(Cr + "sid") ?? (string)body.Element(Cr + "name"));
            int status = ParseInt((string)body.Element(Cr + "lfnameduserstatus"), "named user status");
            if (trustee.Kind != TrusteeKind.User)
            {
                throw RepositoryError.BadRequest(ErrorCode.InvalidOperation, "Only a user is a named user.");
            }
            if (status < 0 || status > 2)
            {
                throw RepositoryError.BadRequest(ErrorCode.OutOfRange, "Bad named user status " + status);
            }
            trustee.NamedUserStatus = status;
            Audit(session, AuditEvent.ModifyAccount, trustee.Name);
            return new Response(200);
        }

        /// <summary>
        /// A user's named-user status.
        /// </summary>
        private int NamedUserStatusOf(User user)
        {
            return Trustees.First(t => t.User == user).NamedUserStatus;
        }

        /// <summary>
        /// The requests on Windows accounts and on what any account is given, by their area;
        /// null for other areas.
        /// </summary>
        private Response AccountRequest(Request request, string area)
        {
            switch (area)
            {
                case "winacct":
                    return WindowsAccountRequest(request);
                case "watermark":
                case "addwatermark":
                case "delwatermark":
                    return WatermarkRequest(request, area);
                case "assigntag":
                case "unassigntag":
                    return TagAssignment(request, area == "assigntag");
                case "delacctsec":
                    return DeleteAccountSecurity(request);
                case "linkacct":
                case "unlinkacct":
                    return LinkRequest(request, area == "linkacct");
                case "winauth":
                case "ldapauth":
                    return LogOnAccessRequest(request, area == "ldapauth");
            }
            return null;
        }
    }
}

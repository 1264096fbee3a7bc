// Stand-in for the repository the server keeps (its database and volumes): users, sessions,
// the folder tree with documents, their field values, electronic documents and pages, the field
// and template definitions and running searches, all held in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Obnevio.Stubs.RepositoryServer
{
    internal sealed class User
    {
        public string Name;
        public string Password;
        public string Sid;
        public DateTime? LastLogIn;
    }

    internal sealed class RepositorySession
    {
        public int Id;
        public string Token;
        public User User;
        public DateTime LoginTime;
        public DateTime LastActivity;
        public bool ReadOnly;
        /// <summary>
        /// The session's locale settings by their attribute names (name, tzid, patterns...).
        /// </summary>
        public Dictionary<string, string> Locale = new Dictionary<string, string>();
        /// <summary>
        /// The client's host (X-LF-Hostname) and program (User-Agent) at log-in.
        /// </summary>
        public string HostName = "";
        public string UserAgent = "";
    }

    /// <summary>
    /// The entry types as the protocol numbers them.
    /// </summary>
    internal enum EntryKind
    {
        Document = -2,
        Shortcut = -1,
        Folder = 0,
        RecordSeries = 1,
    }

    internal sealed partial class Page
    {
        public long Id;
        public int Flags;
        public string Language = "";
        /// <summary>
        /// The page parts by their protocol names: img, txt, loc, lft.
        /// </summary>
        public Dictionary<string, byte[]> Parts = new Dictionary<string, byte[]>();
    }

    internal sealed partial class Entry
    {
        public int Id;
        public Guid Uuid = Guid.NewGuid();
        public EntryKind Kind;
        public string Name;
        public Entry Parent;
        public List<Entry> Children = new List<Entry>();
        public DateTime Created;
        public DateTime Modified;
        public User Creator;
        public string Volume = "";
        public TemplateDef Template;
        /// <summary>
        /// Field values by field name, each as the texts the client sent.
        /// </summary>
        public Dictionary<string, List<string>> Fields = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public string Comment = "";
        /// <summary>
        /// A record series' code.
        /// </summary>
        public string Code = "";
        public string Language = "";
        public string Extension = "";
        public bool IsNotIndexable;
        public bool IsIndexed;
        public byte[] Edoc;
        public string EdocType = "";
        public DateTime EdocModified;
        public List<Page> Pages = new List<Page>();
        public long ETag = 1;

        public bool IsFolder
        {
            get { return Kind != EntryKind.Document && Kind != EntryKind.Shortcut; }
        }

        /// <summary>
        /// The user path, "\" for the root and "\A\B" below it.
        /// </summary>
        public string Path
        {
            get
            {
                if (Parent == null)
                {
                    return "\\";
                }
                string parent = Parent.Path;
                return (parent == "\\" ? "" : parent) + "\\" + Name;
            }
        }

        /// <summary>
        /// The path as the protocol writes it: '\' and '/' swapped, so the root is "/".
        /// </summary>
        public string ProtocolPath
        {
            get { return Repository.ToProtocolPath(Path); }
        }

        /// <summary>
        /// The path as an escaped URL path, for X-LF-Realname.
        /// </summary>
        public string UrlPath
        {
            get
            {
                if (Parent == null)
                {
                    return "/";
                }
                return Parent.UrlPath.TrimEnd('/') + "/" + Uri.EscapeDataString(Name.Replace('/', '\\'));
            }
        }

        public bool IsWithin(Entry folder)
        {
            for (Entry e = this; e != null; e = e.Parent)
            {
                if (e == folder)
                {
                    return true;
                }
            }
            return false;
        }

        public Entry Child(string name)
        {
            return Children.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public void Touch()
        {
            Modified = DateTime.UtcNow;
            ETag++;
        }
    }

    internal sealed class FieldDef
    {
        public int Id;
        public string Name;
        /// <summary>
        /// The type letter: S, L, B, D, A, T, N, H or I.
        /// </summary>
        public string Type = "S";
        public int Flags;
        public int Length;
        public string Constraint = "";
        public string ConstraintError = "";
        public string Description = "";
        public string Default = "";
        public int Format;
        public string Pattern = "";
        public string Currency = "";
        public List<string> ListItems = new List<string>();

        public bool IsMultiValue
        {
            get { return (Flags & 1) != 0; }
        }
    }

    internal sealed class TemplateDef
    {
        public int Id;
        public string Name;
        public string Description = "";
        /// <summary>
        /// The color as a BGR value, or null for none.
        /// </summary>
        public int? Color;
        public List<FieldDef> Fields = new List<FieldDef>();
    }

    internal sealed partial class SearchRun
    {
        public Guid Id = Guid.NewGuid();
        public RepositorySession Owner;
        public string Query;
        public DateTime Began;
        public List<Entry> Hits = new List<Entry>();
    }

    /// <summary>
    /// The whole in-memory state. Every request runs under a lock on this object.
    /// </summary>
    internal sealed partial class Repository
    {
        public const int RootId = 1;

        public string Name;
        public TimeSpan SessionTimeout;
        public Dictionary<string, User> Users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, RepositorySession> Sessions = new Dictionary<string, RepositorySession>();
        /// <summary>
        /// Tokens of sessions that were closed, so a late request is told the session is gone.
        /// </summary>
        public HashSet<string> ClosedTokens = new HashSet<string>();
        public Dictionary<int, Entry> Entries = new Dictionary<int, Entry>();
        public List<FieldDef> FieldDefs = new List<FieldDef>();
        public List<TemplateDef> Templates = new List<TemplateDef>();
        public Dictionary<Guid, SearchRun> Searches = new Dictionary<Guid, SearchRun>();
        public Entry Root;

        private int nextEntryId = RootId;
        private int nextSessionId = 1;
        private int nextFieldId = 1;
        private int nextTemplateId = 1;
        private long nextPageId = 1;

        public Repository(string name, TimeSpan sessionTimeout)
        {
            Name = name;
            SessionTimeout = sessionTimeout;
            Root = NewEntry(null, "", EntryKind.Folder, null);
            Root.Volume = "DEFAULT";
        }

        /// <summary>
        /// The relative id the next account SID takes.
        /// </summary>
        public int NextRid = 1000;

        public void AddUser(string name, string password)
        {
            Users[name] = new User { Name = name, Password = password, Sid = NewAccountSid() };
        }

        /// <summary>
        /// A SID of its own in the repository-account form (S-1-9-, first sub-authority
        /// 0x00BADCAD) that 004's AccountReference.IsAccountSid recognises.
        /// </summary>
        public string NewAccountSid()
        {
            return string.Format(CultureInfo.InvariantCulture, "S-1-9-12246189-1111111111-2222222222-3333333333-0-{0}", NextRid++);
        }

        public RepositorySession OpenSession(User user)
        {
            RepositorySession session = new RepositorySession
            {
                Id = nextSessionId++,
                Token = Guid.NewGuid().ToString("N"),
                User = user,
                LoginTime = DateTime.UtcNow,
                LastActivity = DateTime.UtcNow,
            };
            Sessions[session.Token] = session;
            return session;
        }

        public void CloseSession(RepositorySession session)
        {
            Sessions.Remove(session.Token);
            ClosedTokens.Add(session.Token);
            foreach (Guid id in Searches.Where(s => s.Value.Owner == session).Select(s => s.Key).ToList())
            {
                Searches.Remove(id);
            }
        }

        /// <summary>
        /// The session of a sesstoken cookie: an unknown or idle-expired token is refused with
        /// 9010 (the client then logs in again), a closed one with 9067.
        /// </summary>
        public RepositorySession FindSession(string token)
        {
            RepositorySession session;
            if (token == null || !Sessions.TryGetValue(token, out session))
            {
                if (token != null && ClosedTokens.Contains(token))
                {
                    throw new RepositoryError(401, ErrorCode.SessionGone, "The session was closed.");
                }
                throw new RepositoryError(401, ErrorCode.BadCredentials, "Not logged in.");
            }
            if (DateTime.UtcNow - session.LastActivity > SessionTimeout)
            {
                Sessions.Remove(token);
                throw new RepositoryError(401, ErrorCode.BadCredentials, "The session expired.");
            }
            session.LastActivity = DateTime.UtcNow;
            return session;
        }

        public Entry NewEntry(Entry parent, string name, EntryKind kind, User creator)
        {
            Entry entry = new Entry
            {
                Id = nextEntryId++,
                Kind = kind,
                Name = name,
                Parent = parent,
                Creator = creator,
                Created = DateTime.UtcNow,
                Modified = DateTime.UtcNow,
            };
            if (parent != null)
            {
                entry.Volume = parent.Volume;
                parent.Children.Add(entry);
                parent.Touch();
            }
            Entries[entry.Id] = entry;
            return entry;
        }

        public Entry FindEntry(int id)
        {
            Entry entry;
            if (!Entries.TryGetValue(id, out entry))
            {
                throw RepositoryError.NotFound("Entry " + id.ToString(CultureInfo.InvariantCulture));
            }
            return entry;
        }

        /// <summary>
        /// Follows the user names of a path from the root; null when a step is missing.
        /// </summary>
        public Entry FindPath(IList<string> names)
        {
            Entry entry = Root;
            foreach (string name in names)
            {
                entry = entry.IsFolder ? entry.Child(name) : null;
                if (entry == null)
                {
                    return null;
                }
            }
            return entry;
        }

        /// <summary>
        /// A free name in the folder: the name itself, else "name (2)", "name (3)"...
        /// </summary>
        public static string FreeName(Entry folder, string name)
        {
            if (folder.Child(name) == null)
            {
                return name;
            }
            for (int n = 2; ; n++)
            {
                string candidate = string.Format(CultureInfo.InvariantCulture, "{0} ({1})", name, n);
                if (folder.Child(candidate) == null)
                {
                    return candidate;
                }
            }
        }

        public static void CheckName(string name)
        {
            if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name.IndexOf('\\') >= 0
                || char.IsWhiteSpace(name[name.Length - 1]) || name.Any(char.IsControl))
            {
                throw RepositoryError.BadRequest(ErrorCode.InvalidName, "Invalid entry name \"" + name + "\"");
            }
        }

        public void Delete(Entry entry)
        {
            if (entry.Parent == null)
            {
                throw new RepositoryError(403, ErrorCode.InvalidOperation, "The root folder cannot be deleted.");
            }
            entry.Parent.Children.Remove(entry);
            entry.Parent.Touch();
            Forget(entry);
        }

        private void Forget(Entry entry)
        {
            Entries.Remove(entry.Id);
            foreach (Entry child in entry.Children)
            {
                Forget(child);
            }
        }

        /// <summary>
        /// Copies an entry (a folder with all it holds, or with only the folders it holds; a
        /// document with its pages and their annotations) under another folder with a new name.
        /// </summary>
        public Entry Copy(Entry source, Entry folder, string name, User user, bool foldersOnly = false)
        {
            Entry copy = NewEntry(folder, name, source.Kind, user);
            copy.Volume = source.Volume;
            copy.Template = source.Template;
            foreach (KeyValuePair<string, List<string>> field in source.Fields)
            {
                copy.Fields[field.Key] = new List<string>(field.Value);
            }
            copy.Comment = source.Comment;
            copy.Language = source.Language;
            copy.Extension = source.Extension;
            copy.IsNotIndexable = source.IsNotIndexable;
            copy.Target = source.Target;
            copy.Edoc = source.Edoc;
            copy.EdocType = source.EdocType;
            copy.EdocModified = source.EdocModified;
            copy.AltEdocs = source.AltEdocs.ToDictionary(a => a.Key, a => a.Value.Copy(), StringComparer.OrdinalIgnoreCase);
            copy.Pages.AddRange(source.Pages.Select(p => CopyPage(p, true)));
            foreach (Entry child in source.Children.Where(c => c.IsFolder || !foldersOnly).ToList())
            {
                Copy(child, copy, child.Name, user, foldersOnly);
            }
            return copy;
        }

        public Page NewPage()
        {
            return new Page { Id = nextPageId++ };
        }

        /// <summary>
        /// A copy of a page under a new id, with copies of its annotations under new ids, or
        /// without them.
        /// </summary>
        public Page CopyPage(Page page, bool annotations)
        {
            Page copy = page.Copy();
            copy.Id = nextPageId++;
            if (!annotations)
            {
                copy.Annotations.Clear();
            }
            foreach (PageAnnotation annotation in copy.Annotations)
            {
                annotation.Id = NextAnnotationId++;
            }
            return copy;
        }

        public FieldDef FindField(string name)
        {
            return FieldDefs.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public FieldDef AddField(string name)
        {
            FieldDef field = new FieldDef { Id = nextFieldId++, Name = name };
            FieldDefs.Add(field);
            return field;
        }

        public TemplateDef FindTemplate(string name)
        {
            return Templates.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public TemplateDef AddTemplate(string name)
        {
            TemplateDef template = new TemplateDef { Id = nextTemplateId++, Name = name };
            Templates.Add(template);
            return template;
        }

        /// <summary>
        /// Swaps '\' and '/', turning a user path into a protocol path and back.
        /// </summary>
        public static string ToProtocolPath(string path)
        {
            StringBuilder swapped = new StringBuilder(path.Length);
            foreach (char c in path)
            {
                swapped.Append(c == '\\' ? '/' : c == '/' ? '\\' : c);
            }
            return swapped.ToString();
        }

    }
}

// Stand-in for the parts of the repository's store that go with an entry beyond its content:
// the versions of a document under version control and its version group, locks, assigned
// tags, annotations on pages, shortcuts' targets; and the repository-wide tables of tags,
// stamps, entry link types, entry links, user areas and the recycle bin. All held in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    internal sealed partial class Entry
    {
        /// <summary>
        /// The versions of a document under version control, version 1 first; null when the
        /// document is not under version control.
        /// </summary>
        public List<VersionRecord> Versions;
        public User CheckedOutBy;
        public LockRecord Lock;
        /// <summary>
        /// The assigned tags: tag id and the comment given when it was assigned.
        /// </summary>
        public Dictionary<int, string> Tags = new Dictionary<int, string>();
        /// <summary>
        /// The entry a shortcut points to.
        /// </summary>
        public Entry Target;
        /// <summary>
        /// The version group the document belongs to (0 for none), its version number and note
        /// in it.
        /// </summary>
        public int GroupId;
        public int GroupVersion;
        public string GroupNote = "";

        /// <summary>
        /// A detached copy of the entry's content: electronic document, pages (with their
        /// annotations), template and field values.
        /// </summary>
        public Entry Snapshot()
        {
            Entry copy = new Entry { Id = Id, Uuid = Uuid, Kind = Kind, Name = Name, Parent = Parent, Created = Created, Creator = Creator, Volume = Volume };
            copy.TakeContent(this);
            return copy;
        }

        /// <summary>
        /// Replaces this entry's content with another's (a version's snapshot).
        /// </summary>
        public void TakeContent(Entry source)
        {
            Template = source.Template;
            Fields = source.Fields.ToDictionary(f => f.Key, f => new List<string>(f.Value), StringComparer.OrdinalIgnoreCase);
            Comment = source.Comment;
            Language = source.Language;
            Extension = source.Extension;
            Edoc = source.Edoc;
            EdocType = source.EdocType;
            EdocModified = source.EdocModified;
            Modified = source.Modified;
            Pages = source.Pages.Select(p => p.Copy()).ToList();
            AltEdocs = source.AltEdocs.ToDictionary(a => a.Key, a => a.Value.Copy(), StringComparer.OrdinalIgnoreCase);
        }
    }

    internal sealed partial class Page
    {
        public List<PageAnnotation> Annotations = new List<PageAnnotation>();

        /// <summary>
        /// A copy with the same id, parts and annotations.
        /// </summary>
        public Page Copy()
        {
            Page copy = new Page { Id = Id, Flags = Flags, Language = Language, Parts = new Dictionary<string, byte[]>(Parts) };
            copy.Annotations = Annotations.Select(a => new PageAnnotation { Id = a.Id, Xml = new XElement(a.Xml), Attachment = a.Attachment, History = new List<XElement>(a.History) }).ToList();
            return copy;
        }
    }

    /// <summary>
    /// An annotation as the client described it (normalized to the form it is read back in),
    /// and an attachment annotation's file.
    /// </summary>
    internal sealed partial class PageAnnotation
    {
        public int Id;
        public XElement Xml;
        public byte[] Attachment;
    }

    internal sealed class VersionRecord
    {
        public int Number;
        public Entry Content;
        public DateTime Created;
        public User Creator;
        public string Comment = "";
        public List<string> Labels = new List<string>();
        public bool Deleted;
    }

    internal sealed class LockRecord
    {
        public Guid Token = Guid.NewGuid();
        public User Owner;
        /// <summary>
        /// The session holding a temporary lock; null for a persistent lock.
        /// </summary>
        public RepositorySession Session;
        public bool Shared;
        public string Comment = "";
        public DateTime Created = DateTime.UtcNow;
        /// <summary>
        /// How long a temporary lock lasts from its last renewal; persistent locks do not run
        /// out.
        /// </summary>
        public TimeSpan? Timeout;
        public DateTime Renewed = DateTime.UtcNow;

        public TimeSpan Remaining
        {
            get { return Timeout.HasValue ? Renewed + Timeout.Value - DateTime.UtcNow : TimeSpan.Zero; }
        }

        public bool IsPersistent
        {
            get { return Session == null; }
        }
    }

    internal sealed class TagDef
    {
        public int Id;
        public string Name;
        public string Description = "";
        public bool IsSecure;
        public string WatermarkText = "";
        public bool WatermarkRequired;
        public int Angle;
        public int Size;
        public int X = -1;
        public int Y = -1;
    }

    internal sealed class StampDef
    {
        public int Id;
        public string Name;
        public bool IsPublic;
        public byte[] Data = new byte[0];
        public User Owner;
    }

    internal sealed class LinkTypeDef
    {
        public int Id;
        public string SourceLabel = "";
        public string TargetLabel = "";
        public string Description = "";
    }

    internal sealed class LinkRecord
    {
        public Entry Source;
        public Entry Target;
        public LinkTypeDef Type;
        public string Comment = "";
    }

    internal sealed partial class RecycledEntry
    {
        public Entry Entry;
        /// <summary>
        /// The folder the entry was deleted from (entry.Parent still names it).
        /// </summary>
        public string ParentPath;
        public DateTime Deleted;
        public User Deleter;
    }

    internal sealed class UserAreaDef
    {
        public int Id;
        public string Name;
        public User Owner;
        public List<int> EntryIds = new List<int>();
    }

    internal sealed partial class Repository
    {
        public List<TagDef> Tags = new List<TagDef>();
        public List<StampDef> Stamps = new List<StampDef>();
        public List<LinkTypeDef> LinkTypes = new List<LinkTypeDef>();
        public List<LinkRecord> Links = new List<LinkRecord>();
        public List<RecycledEntry> RecycleBin = new List<RecycledEntry>();
        public List<UserAreaDef> UserAreas = new List<UserAreaDef>();

        public int NextTagId = 1;
        public int NextStampId = 1;
        public int NextLinkTypeId = 1;
        public int NextAnnotationId = 1;
        public int NextUserAreaId = 1;
        public int NextVersionGroupId = 1;

        /// <summary>
        /// Puts an entry (with what it holds) back under its id, after it was taken out of the
        /// recycle bin.
        /// </summary>
        public void Register(Entry entry)
        {
            Entries[entry.Id] = entry;
            foreach (Entry child in entry.Children)
            {
                Register(child);
            }
        }
    }
}

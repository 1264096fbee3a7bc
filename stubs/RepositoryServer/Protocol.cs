// Stand-in for the server's side of the protocol vocabulary 004 uses: the XML namespaces and the
// system columns of the browse reports (their element names, numbers and value types, and how
// each is read from an entry, some with the server's state and the listing session's user).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    /// <summary>
    /// Maps each system column of a browse listing to its element name, number, value type and a
    /// reader, and gives the field-value types, namespace names and byte forms that listings need.
    /// A column built with an entry-only reader is wrapped into the three-argument form that
    /// ignores the server and session, so callers always invoke Value(server, session, entry);
    /// columns that need rights, owners, volumes or records data go to RepositoryServer members
    /// instead. FindColumn scans SystemColumns in array order for an exact, case-sensitive name and
    /// gives null when none matches, so the table's order is not its numbering. SidBytes turns a
    /// SID string into its binary form through SecurityIdentifier. TotalSize adds the electronic
    /// document's length to every page part's length as a long: an entry with a 1000-byte document
    /// and one page with 200-byte img and 50-byte txt parts gives 1250. FieldColumnType picks the
    /// listed type from a field's one-letter type code, and any code it does not name is listed as
    /// String.
    /// </summary>
    internal static class Protocol
    {
        public const string DavNamespace = "DAV:";
        public const string CrNamespace = "http://obnevio.com/namespaces/cr/";
        public const string FieldNamespace = "http://obnevio.com/namespaces/cr/fields/";

        public static readonly XNamespace Dav = DavNamespace;
        public static readonly XNamespace Cr = CrNamespace;
        public static readonly XNamespace Fields = FieldNamespace;

        /// <summary>
        /// A system column: its element name in a browse request, its number and value type, and
        /// its value for an entry as the server lists it to a session (null when the entry has
        /// none).
        /// </summary>
        internal sealed class SystemColumn
        {
            public string Name;
            public byte Id;
            public ColumnType Type;
            public Func<RepositoryServer, RepositorySession, Entry, object> Value;

            public SystemColumn(string name, byte id, ColumnType type, Func<Entry, object> value)
                : this(name, id, type, (server, session, e) => value(e))
            {
            }

            public SystemColumn(string name, byte id, ColumnType type, Func<RepositoryServer, RepositorySession, Entry, object> value)
            {
                Name = name;
                Id = id;
                Type = type;
                Value = value;
            }
        }

        public static readonly SystemColumn[] SystemColumns =
        {
            new SystemColumn("column_id", 1, ColumnType.Int, e => e.Id),
            new SystemColumn("column_name", 2, ColumnType.String, e => Repository.ToProtocolPath(e.Name)),
            // The parent folder's path; the root has none.
            new SystemColumn("column_path", 3, ColumnType.String, e => e.Parent == null ? null : e.Parent.ProtocolPath),
            new SystemColumn("column_uuid", 4, ColumnType.Uuid, e => e.Uuid),
            new SystemColumn("column_propset", 6, ColumnType.String, e => e.Template == null ? "" : e.Template.Name),
            new SystemColumn("column_propsetid", 7, ColumnType.Int, e => e.Template == null ? 0 : e.Template.Id),
            new SystemColumn("column_volume", 8, ColumnType.String, e => e.Volume),
            new SystemColumn("column_linkto", 10, ColumnType.Int, e => e.Target == null ? 0 : e.Target.Id),
            new SystemColumn("column_created", 12, ColumnType.DateTime, e => e.Created),
            new SystemColumn("column_modified", 13, ColumnType.DateTime, e => e.Modified),
            new SystemColumn("column_numpages", 14, ColumnType.Int, e => e.Pages.Count),
            new SystemColumn("column_mimetype", 15, ColumnType.String, e => e.EdocType),
            new SystemColumn("column_extension", 16, ColumnType.String, e => e.Extension),
            new SystemColumn("column_haschildfolders", 18, ColumnType.Bool, e => e.Children.Any(c => c.IsFolder)),
            new SystemColumn("column_parentid", 19, ColumnType.Int, e => e.Parent == null ? (object)null : e.Parent.Id),
            new SystemColumn("column_entrytype", 20, ColumnType.Int, e => (int)e.Kind),
            new SystemColumn("column_isindexed", 21, ColumnType.Bool, e => e.IsIndexed),
            new SystemColumn("column_elecsize", 22, ColumnType.Int8, e => e.Edoc == null ? 0L : e.Edoc.LongLength),
            new SystemColumn("column_displayname", 41, ColumnType.String, e => e.Name),
            // A search hit's hit count and relevance, in a search result listing only.
            new SystemColumn("column_hitcount", 40, ColumnType.Int, e => RepositoryServer.ListedHitCount(e)),
            new SystemColumn("column_relevance_ranking", 76, ColumnType.Int, e => RepositoryServer.ListedRelevance(e)),
            new SystemColumn("column_linktype", 52, ColumnType.Int, e => (int)(e.Target ?? e).Kind),
            new SystemColumn("column_notindexable", 56, ColumnType.Bool, e => e.IsNotIndexable),
            new SystemColumn("column_comment", 57, ColumnType.String, e => e.Comment),
            new SystemColumn("column_lock_type", 59, ColumnType.Int, e => RepositoryServer.LockType(e)),
            new SystemColumn("column_record_folder_id", 60, ColumnType.Int, e => RepositoryServer.RecordFolderId(e)),
            new SystemColumn("column_series_code", 25, ColumnType.String, e => e.Code),
            // The owner its access list holds (SecurityRequests.cs), its creator until one is set.
            new SystemColumn("column_owner_sid", 61, ColumnType.Blob, (s, u, e) => s.OwnerSid(e) == null ? null : SidBytes(s.OwnerSid(e))),
            new SystemColumn("column_owner_name", 62, ColumnType.String, (s, u, e) => s.AccountName(s.OwnerSid(e))),
            new SystemColumn("column_creator_name", 63, ColumnType.String, e => e.Creator == null ? "" : e.Creator.Name),
            new SystemColumn("column_language", 70, ColumnType.String, e => e.Language),
            new SystemColumn("column_etag", 71, ColumnType.Int8, e => e.ETag),
            new SystemColumn("column_total_doc_size", 75, ColumnType.Int8, e => TotalSize(e)),
            new SystemColumn("column_checked_out", 78, ColumnType.Bool, e => e.CheckedOutBy != null),
            new SystemColumn("column_maxrev", 81, ColumnType.Int, e => e.Versions == null ? 0 : e.Versions.Count),
            new SystemColumn("column_classlevel", 82, ColumnType.Int, e => e.ClassLevel),
            new SystemColumn("column_forcedvercontrol", 84, ColumnType.Bool, e => e.AutoVersionChildren),
            new SystemColumn("column_filterexpr", 68, ColumnType.String, e => e.FilterExpression),
            new SystemColumn("column_inheritfilter", 69, ColumnType.Bool, e => e.InheritFilter),
            new SystemColumn("column_checked_out_by_sid", 80, ColumnType.Blob, e => e.CheckedOutBy == null ? null : SidBytes(e.CheckedOutBy.Sid)),
            new SystemColumn("column_checked_out_by_name", 79, ColumnType.String, e => e.CheckedOutBy == null ? "" : e.CheckedOutBy.Name),
            new SystemColumn("column_creator_sid", 53, ColumnType.Blob, e => e.Creator == null ? null : SidBytes(e.Creator.Sid)),
            new SystemColumn("column_version_controlled", 77, ColumnType.Bool, e => e.Versions != null),
            new SystemColumn("column_has_loc", 92, ColumnType.Bool, e => e.Pages.Any(p => p.Parts.ContainsKey("loc"))),
            new SystemColumn("column_edoclastmod", 85, ColumnType.DateTime, e => e.Edoc == null ? (object)null : e.EdocModified),
            new SystemColumn("column_has_edoc", 88, ColumnType.Bool, e => e.Edoc != null),
            new SystemColumn("column_has_text", 89, ColumnType.Bool, e => e.Pages.Any(p => p.Parts.ContainsKey("txt"))),
            new SystemColumn("column_has_image", 90, ColumnType.Bool, e => e.Pages.Any(p => p.Parts.ContainsKey("img"))),
            // A page's thumbnail is its lft part (PageRequests.cs).
            new SystemColumn("column_has_thmb", 91, ColumnType.Bool, e => e.Pages.Any(p => p.Parts.ContainsKey("lft"))),
            // A page is OCRed once its image has its text.
            new SystemColumn("column_ocred", 34, ColumnType.Int, e => e.Pages.Count(p => p.Parts.ContainsKey("img") && p.Parts.ContainsKey("txt"))),
            // Pages are numbered from 1 without gaps.
            new SystemColumn("column_highestpage", 54, ColumnType.Int, e => e.Pages.Count),
            new SystemColumn("column_volumeid", 9, ColumnType.Int, (s, u, e) => s.VolumeId(e)),
            // The stand-in keeps no entry flags.
            new SystemColumn("column_flags", 11, ColumnType.Int, e => 0),
            // The session's user's rights to the entry (EntryRights bits), and its feature rights
            // less what the entry's secure tags withhold.
            new SystemColumn("column_permissions", 17, ColumnType.Int, (s, u, e) => s.EntryRightsOf(u, e)),
            new SystemColumn("column_feature_rights", 74, ColumnType.Int, (s, u, e) => s.FeatureRightsOn(u, e)),
            // The document's version number in its version group and whether no later one is in it.
            new SystemColumn("column_version", 37, ColumnType.Int, e => e.GroupId == 0 ? null : (object)e.GroupVersion),
            new SystemColumn("column_islatest", 38, ColumnType.Bool, (s, u, e) => e.Kind == EntryKind.Document ? !s.IsOldVersion(e) : (object)null),
            new SystemColumn("column_tags", 50, ColumnType.String, (s, u, e) => s.TagNames(e)),
            new SystemColumn("column_doclink", 49, ColumnType.String, (s, u, e) => s.LinkedNames(e)),
            // An entry has no color of its own: it shows its template's.
            new SystemColumn("column_color", 55, ColumnType.Int, e => e.Template == null ? null : e.Template.Color),
            new SystemColumn("column_propset_color", 93, ColumnType.Int, e => e.Template == null ? null : e.Template.Color),
            new SystemColumn("column_lock_owner_sid", 58, ColumnType.Blob, e => LockOwner(e, false) == null ? null : SidBytes(LockOwner(e, false).Sid)),
            new SystemColumn("column_lock_owner_name", 65, ColumnType.String, e => LockOwner(e, false) == null ? "" : LockOwner(e, false).Name),
            new SystemColumn("column_plock_owner_sid", 51, ColumnType.Blob, e => LockOwner(e, true) == null ? null : SidBytes(LockOwner(e, true).Sid)),
            new SystemColumn("column_plock_owner_name", 64, ColumnType.String, e => LockOwner(e, true) == null ? "" : LockOwner(e, true).Name),
            new SystemColumn("column_plock_comment", 46, ColumnType.String, e => RepositoryServer.ListedLock(e, true) == null ? "" : RepositoryServer.ListedLock(e, true).Comment),
            // The user whose request last changed the entry, its creator until one has.
            new SystemColumn("column_modifier_sid", 72, ColumnType.Blob, e => (e.Modifier ?? e.Creator) == null ? null : SidBytes((e.Modifier ?? e.Creator).Sid)),
            new SystemColumn("column_modifier_name", 73, ColumnType.String, e => (e.Modifier ?? e.Creator) == null ? "" : (e.Modifier ?? e.Creator).Name),
            new SystemColumn("column_classlevel_name", 83, ColumnType.String, (s, u, e) => s.ClassLevelName(e)),
            new SystemColumn("column_doc_sig_count", 86, ColumnType.Int, (s, u, e) => s.SignatureCount(e)),
            new SystemColumn("column_checked_out_by_name2", 94, ColumnType.String, e => e.CheckedOutBy == null ? "" : e.CheckedOutBy.Name),
            new SystemColumn("column_checked_out_by_sid2", 95, ColumnType.Blob, e => e.CheckedOutBy == null ? null : SidBytes(e.CheckedOutBy.Sid)),
            // Records columns, for entries in record series (RecordsRequests.cs).
            RecordColumn("column_cutoff_cycle", 23, ColumnType.String, "cutoffcycle"),
            RecordColumn("column_review_cycle", 24, ColumnType.String, "reviewcycleid"),
            RecordColumn("column_disp_type", 26, ColumnType.String, "disptype"),
            RecordColumn("column_location", 27, ColumnType.Int, "locationid"),
            RecordColumn("column_location_name", 28, ColumnType.String, "locationname"),
            RecordColumn("column_is_closed", 30, ColumnType.Bool, "isclosed"),
            RecordColumn("column_event_date", 31, ColumnType.DateTime, "eventdate"),
            RecordColumn("column_cutoff_date", 32, ColumnType.DateTime, "cutoffdate"),
            RecordColumn("column_cutoff_elig", 33, ColumnType.DateTime, "cutoffelig"),
            RecordColumn("column_last_review_date", 35, ColumnType.DateTime, "lastreviewdate"),
            RecordColumn("column_is_cutoff", 39, ColumnType.Bool, "iscutoff"),
            RecordColumn("column_disp_action", 43, ColumnType.String, "dispaction"),
            RecordColumn("column_next_review_date", 44, ColumnType.DateTime, "nextreviewdate"),
            RecordColumn("column_retention_schedule", 47, ColumnType.String, "dispschedid"),
            RecordColumn("column_cutoff_criterion", 48, ColumnType.String, "coffcritid"),
            RecordColumn("column_filing_date", 66, ColumnType.DateTime, "filingdate"),
            RecordColumn("column_final_date", 67, ColumnType.DateTime, "finaldate"),
            RecordColumn("column_is_dispositioned", 87, ColumnType.Bool, "isdispositioned"),
            // Nothing here freezes an entry or marks a record vital.
            new SystemColumn("column_is_frozen", 29, ColumnType.Bool, e => false),
            new SystemColumn("column_is_vital", 36, ColumnType.Bool, e => false),
        };

        public static SystemColumn FindColumn(string name)
        {
            return SystemColumns.FirstOrDefault(c => c.Name == name);
        }

        /// <summary>
        /// A records column: the value RepositoryServer.RecordColumn reads for the property.
        /// </summary>
        private static SystemColumn RecordColumn(string name, byte id, ColumnType type, string property)
        {
            return new SystemColumn(name, id, type, (s, u, e) => s.RecordColumn(e, property, type));
        }

        /// <summary>
        /// The holder of the entry's lock (of its persistent lock only when asked), or null.
        /// </summary>
        private static User LockOwner(Entry entry, bool persistent)
        {
            LockRecord held = RepositoryServer.ListedLock(entry, persistent);
            return held == null ? null : held.Owner;
        }

        public static byte[] SidBytes(string sid)
        {
            SecurityIdentifier identifier = new SecurityIdentifier(sid);
            byte[] bytes = new byte[identifier.BinaryLength];
            identifier.GetBinaryForm(bytes, 0);
            return bytes;
        }

        internal static long TotalSize(Entry entry)
        {
            long size = entry.Edoc == null ? 0 : entry.Edoc.LongLength;
            foreach (Page page in entry.Pages)
            {
                size += page.Parts.Values.Sum(p => (long)p.Length);
            }
            return size;
        }

        /// <summary>
        /// The value type a template field is listed with.
        /// </summary>
        public static ColumnType FieldColumnType(FieldDef field)
        {
            switch (field.Type)
            {
                case "N": return ColumnType.Decimal;
                case "H": return ColumnType.Int;
                case "I": return ColumnType.Int8;
                case "D": return ColumnType.Date;
                case "A": return ColumnType.DateTime;
                case "T": return ColumnType.Time;
                case "B": return ColumnType.Blob;
                default: return ColumnType.String;
            }
        }
    }
}

// Stand-in for the server's side of the protocol vocabulary 004 uses: the XML namespaces and the
// system columns of the browse reports (their element names, numbers and value types, and how
// each is read from an entry).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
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
        /// its value for an entry (null when the entry has none).
        /// </summary>
        internal sealed class SystemColumn
        {
            public string Name;
            public byte Id;
            public ColumnType Type;
            public Func<Entry, object> Value;

            public SystemColumn(string name, byte id, ColumnType type, Func<Entry, object> value)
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
            new SystemColumn("column_linktype", 52, ColumnType.Int, e => (int)(e.Target ?? e).Kind),
            new SystemColumn("column_notindexable", 56, ColumnType.Bool, e => e.IsNotIndexable),
            new SystemColumn("column_comment", 57, ColumnType.String, e => e.Comment),
            new SystemColumn("column_lock_type", 59, ColumnType.Int, e => RepositoryServer.LockType(e)),
            new SystemColumn("column_record_folder_id", 60, ColumnType.Int, e => RepositoryServer.RecordFolderId(e)),
            new SystemColumn("column_series_code", 25, ColumnType.String, e => e.Code),
            new SystemColumn("column_owner_sid", 61, ColumnType.Blob, e => e.Creator == null ? null : SidBytes(e.Creator.Sid)),
            new SystemColumn("column_owner_name", 62, ColumnType.String, e => e.Creator == null ? "" : e.Creator.Name),
            new SystemColumn("column_creator_name", 63, ColumnType.String, e => e.Creator == null ? "" : e.Creator.Name),
            new SystemColumn("column_language", 70, ColumnType.String, e => e.Language),
            new SystemColumn("column_etag", 71, ColumnType.Int8, e => e.ETag),
            new SystemColumn("column_total_doc_size", 75, ColumnType.Int8, e => TotalSize(e)),
            new SystemColumn("column_checked_out", 78, ColumnType.Bool, e => e.CheckedOutBy != null),
            new SystemColumn("column_maxrev", 81, ColumnType.Int, e => e.Versions == null ? 0 : e.Versions.Count),
            new SystemColumn("column_classlevel", 82, ColumnType.Int, e => 0),
            new SystemColumn("column_forcedvercontrol", 84, ColumnType.Bool, e => false),
            new SystemColumn("column_edoclastmod", 85, ColumnType.DateTime, e => e.Edoc == null ? (object)null : e.EdocModified),
            new SystemColumn("column_has_edoc", 88, ColumnType.Bool, e => e.Edoc != null),
            new SystemColumn("column_has_text", 89, ColumnType.Bool, e => e.Pages.Any(p => p.Parts.ContainsKey("txt"))),
            new SystemColumn("column_has_image", 90, ColumnType.Bool, e => e.Pages.Any(p => p.Parts.ContainsKey("img"))),
        };

        public static SystemColumn FindColumn(string name)
        {
            return SystemColumns.FirstOrDefault(c => c.Name == name);
        }

        public static byte[] SidBytes(string sid)
        {
            SecurityIdentifier identifier = new SecurityIdentifier(sid);
            byte[] bytes = new byte[identifier.BinaryLength];
            identifier.GetBinaryForm(bytes, 0);
            return bytes;
        }

        private static long TotalSize(Entry entry)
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

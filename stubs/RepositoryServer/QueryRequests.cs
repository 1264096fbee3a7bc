// Stand-in for the repository server's SQL query requests (/+LF/query/...): a statement is run at
// once (SEARCH execute) or parsed first (SEARCH parseex), given its bind variables
// (bindvariable/{id}) and run (executeex/{id}); its columns (header/{id}) and rows (result/{id})
// are then read and the operation ended (end/{id}). The tables are built from the in-memory
// repository: LF.entry (a row per entry and per kept earlier version of a document, with the
// electronic document as a BLOB and the page text as a CLOB), LF.prop_value (a binary field value
// as a BLOB), the tables of pages, the recycle bin, volumes, templates, fields (prop_def), entry
// link types and links, tags and assigned tags, annotations, trustees (the repository's accounts,
// their attributes and groups, and the groups of Windows and directory accounts), electronic
// document types (those of the machine's MIME table), LDAP log-on access and server profiles, and
// of documents' earlier versions (Version_entry, _label, _page, _prop_value), all listed to any
// session as LF.entry is; and the external tables registered under "lfe" (externaldb; externaldball
// lists them), which this stand-in can only point at its own tables ("LF" schema). A BLOB or CLOB
// cell is read by its id (blob/{id}?blobid=, blobinfo, clob/{id}?clobid=), a context-hit cell's
// hits by its number (contexthits/{id}?cnodeid=); reading a document's electronic document, page
// text or context hits needs the Read right on it. The full-text engine is not rebuilt:
// CONTEXTHITS(entry id, 'words') finds the words in the entry's stored page text with the
// stand-in's own search, each word needing a hit (case ignored), and gives no hits otherwise.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    /// <summary>
    /// A query operation of a session: its statement, bind values and, once run, its result and
    /// how many rows were handed out.
    /// </summary>
    internal sealed class QueryRun
    {
        public Guid Id = Guid.NewGuid();
        public RepositorySession Owner;
        /// <summary>
        /// When the operation began, for its status.
        /// </summary>
        public DateTime Began = DateTime.UtcNow;
        public QueryPlan Plan;
        public object[] Binds;
        public QueryTable Result;
        public int Next;
        /// <summary>
        /// The BLOB and CLOB cells of the result by their ids, and its context-hit cells, the
        /// first numbered 1.
        /// </summary>
        public Dictionary<Guid, QueryObject> Objects = new Dictionary<Guid, QueryObject>();
        public List<ContextHitList> Hits = new List<ContextHitList>();
    }

    /// <summary>
    /// A BLOB or CLOB cell: its bytes (a CLOB's text in UTF-16) and what blobinfo tells of it,
    /// each null when not known.
    /// </summary>
    internal sealed class QueryObject
    {
        public Guid Id = Guid.NewGuid();
        public byte[] Data;
        public string Extension;
        public string MimeType;
        public string Type;
        /// <summary>
        /// The document whose content the cell holds (electronic document or page text), which
        /// reading it needs the Read right on; null for other cells.
        /// </summary>
        public Entry Document;
    }

    /// <summary>
    /// A context-hit cell: its LF:contexthit elements, the document they are in and, once its
    /// query has run, its number.
    /// </summary>
    internal sealed class ContextHitList
    {
        public int Number;
        public List<XElement> Hits;
        public Entry Document;
    }

    internal sealed class ExternalTable
    {
        public int Id;
        public string Name;
        public string Database;
        public string Schema;
        public string Table;
    }

    public sealed partial class RepositoryServer
    {
        private readonly Dictionary<Guid, QueryRun> queries = new Dictionary<Guid, QueryRun>();
        private readonly List<ExternalTable> externalTables = new List<ExternalTable>();
        private int nextExternalTableId = 1;

        /// <summary>
        /// The names of the annotation types by their numbers.
        /// </summary>
        private static readonly string[] AnnotationTypeNames = "highlight,,redaction,,strikeout,,underline,,note,attachment,rich_text,bitmap,line,rect,poly_line,callout,stamp,freehand".Split(',');

        private Response QueryRequest(Request request, RepositorySession session, List<string> rest)
        {
            string action = rest.Count > 0 ? rest[0] : "";
            if (action == "execute" || action == "parseex")
            {
                XElement body = ParseBody(request);
                XElement text = body.Element(Protocol.Cr + "query");
                if (request.Method != "SEARCH" || text == null)
                {
                    throw RepositoryError.BadRequest(ErrorCode.BadXml, "A SEARCH with an LF:query is expected.");
                }
                QueryRun run = new QueryRun { Owner = session };
                // parseex sends the text escaped as field texts are ("\hh").
                run.Plan = QueryParser.Parse(action == "parseex" ? FieldText.Unescape(text.Value) : text.Value);
                run.Binds = new object[run.Plan.BindNames.Count];
                if (action == "execute")
                {
                    if (run.Binds.Length > 0)
                    {
                        throw RepositoryError.BadRequest(ErrorCode.BadSyntax, "A statement with bind variables must be parsed first.");
                    }
                    RunQuery(run);
                }
                queries[run.Id] = run;
                return OperationInfo(run);
            }
            if (action == "externaldb" || action == "externaldbcol" || action == "externaldball")
            {
                return ExternalTableRequest(request, action, rest.Skip(1).ToList());
            }

            QueryRun query = FindQuery(rest.Count > 1 ? rest[1] : null, session);
            switch (action)
            {
                case "bindvariable":
                    return BindVariables(request, query);
                case "executeex":
                    RunQuery(query);
                    return OperationInfo(query);
                case "header":
                    XElement header = new XElement(Protocol.Cr + "query-header", new XAttribute(XNamespace.Xmlns + "LF", Protocol.CrNamespace));
                    QueryTable result = Ran(query);
                    for (int i = 0; i < result.Names.Count; i++)
                    {
                        header.Add(new XElement(Protocol.Cr + "srhcol", new XAttribute("colname", result.Names[i]), new XAttribute("coltype", (int)result.Types[i])));
                    }
                    return Xml(200, header);
                case "result":
                    return QueryRows(request, query);
                case "end":
                    queries.Remove(query.Id);
                    return new Response(200);
                case "blob":
                case "clob":
                    QueryObject cell = FindObject(request, query, action + "id");
                    if (cell.Document != null)
                    {
                        DemandRead(session, cell.Document);
                    }
                    return new Response(200).WithBody(cell.Data, action == "clob" ? "text/plain; charset=\"utf-16le\""
                        : string.IsNullOrEmpty(cell.MimeType) ? "application/octet-stream" : cell.MimeType);
                case "blobinfo":
                    QueryObject blob = FindObject(request, query, "blobid");
                    return Xml(202, new XElement(Protocol.Cr + "query-blob-info", LfPrefix(),
                        blob.Extension == null ? null : new XElement(Protocol.Cr + "extension", blob.Extension),
                        blob.MimeType == null ? null : new XElement(Protocol.Cr + "edocmime", blob.MimeType),
                        blob.Type == null ? null : new XElement(Protocol.Cr + "query-blob-type", blob.Type)));
                case "contexthits":
                    int number = ParseInt(request.QueryValue("cnodeid"), "context hit id");
                    if (number < 1 || number > query.Hits.Count)
                    {
                        throw RepositoryError.NotFound("Context hits " + number.ToString(CultureInfo.InvariantCulture));
                    }
                    DemandRead(session, query.Hits[number - 1].Document);
                    List<XElement> hits = query.Hits[number - 1].Hits;
                    int start = ParseInt(request.QueryValue("start") ?? "0", "start");
                    int count = ParseInt(request.QueryValue("count") ?? hits.Count.ToString(CultureInfo.InvariantCulture), "count");
                    return Xml(200, new XElement(Protocol.Cr + "contexthits", LfPrefix(), new XAttribute("total", hits.Count), hits.Skip(start).Take(count)));
            }
            throw new RepositoryError(501, ErrorCode.UnrecognizedOperation, "/+LF/query/" + action + " is not served by this stand-in.");
        }

        private QueryRun FindQuery(string id, RepositorySession session)
        {
            Guid guid;
            QueryRun run;
            if (id == null || !Guid.TryParse(id, out guid) || !queries.TryGetValue(guid, out run) || run.Owner != session)
            {
                throw RepositoryError.NotFound("Query " + id);
            }
            return run;
        }

        private static QueryObject FindObject(Request request, QueryRun run, string name)
        {
            Guid id;
            QueryObject found;
            if (!Guid.TryParse(request.QueryValue(name) ?? "", out id) || !run.Objects.TryGetValue(id, out found))
            {
                throw RepositoryError.NotFound("Large object " + request.QueryValue(name));
            }
            return found;
        }

        private static QueryTable Ran(QueryRun run)
        {
            if (run.Result == null)
            {
                throw new RepositoryError(409, ErrorCode.InvalidOperation, "The query has not run.");
            }
            return run.Result;
        }

        private void RunQuery(QueryRun run)
        {
            QueryEngine engine = new QueryEngine { Tables = QueryTableOf, Binds = run.Binds, ContextHits = ContextHitsOf };
            run.Result = engine.Run(run.Plan.Statement, null);
            run.Next = 0;
            run.Objects.Clear();
            run.Hits.Clear();
            foreach (object value in run.Result.Rows.SelectMany(r => r))
            {
                QueryObject cell = value as QueryObject;
                ContextHitList hits = value as ContextHitList;
                if (cell != null)
                {
                    run.Objects[cell.Id] = cell;
                }
                else if (hits != null)
                {
                    run.Hits.Add(hits);
                    hits.Number = run.Hits.Count;
                }
            }
        }

        private object ContextHitsOf(int entryId, string words)
        {
            Entry entry;
            List<XElement> hits = repository.Entries.TryGetValue(entryId, out entry)
                ? PageContextHits(entry, words.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) : new List<XElement>();
            return hits.Count == 0 ? null : new ContextHitList { Hits = hits, Document = entry };
        }

        /// <summary>
        /// The hits of the words in the entry's page text (case ignored), page by page in the
        /// order they occur: each an LF:contexthit with its page, its offset there, the text
        /// around it with the word's place in that text, and the number of hits on its page.
        /// None unless every word has a hit.
        /// </summary>
        internal static List<XElement> PageContextHits(Entry entry, string[] words)
        {
            const int around = 40;
            XNamespace cr = Protocol.Cr;
            List<XElement> hits = new List<XElement>();
            HashSet<string> found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int page = 0; page < entry.Pages.Count; page++)
            {
                byte[] part;
                if (!entry.Pages[page].Parts.TryGetValue("txt", out part))
                {
                    continue;
                }
                string text = Encoding.Unicode.GetString(part);
                List<KeyValuePair<int, int>> onPage = new List<KeyValuePair<int, int>>();
                foreach (string word in words)
                {
                    for (int at = text.IndexOf(word, StringComparison.OrdinalIgnoreCase); at >= 0; at = text.IndexOf(word, at + word.Length, StringComparison.OrdinalIgnoreCase))
                    {
                        onPage.Add(new KeyValuePair<int, int>(at, word.Length));
                        found.Add(word);
                    }
                }
                foreach (KeyValuePair<int, int> hit in onPage.OrderBy(h => h.Key))
                {
                    int start = Math.Max(0, hit.Key - around);
                    int end = Math.Min(text.Length, hit.Key + hit.Value + around);
                    hits.Add(new XElement(cr + "contexthit",
                        new XElement(cr + "hittype", 0), new XElement(cr + "pagenum", page + 1), new XElement(cr + "pageoffset", hit.Key),
                        new XElement(cr + "context", text.Substring(start, end - start)),
                        new XElement(cr + "hl1offset", hit.Key - start), new XElement(cr + "hl1length", hit.Value),
                        new XElement(cr + "edochitcount", onPage.Count)));
                }
            }
            return words.All(found.Contains) ? hits : new List<XElement>();
        }

        private static Response OperationInfo(QueryRun run)
        {
            return Xml(202, new XElement(Protocol.Cr + "opinfo", new XAttribute(XNamespace.Xmlns + "LF", Protocol.CrNamespace),
                new XElement(Protocol.Cr + "opid", run.Id.ToString()),
                new XElement(Protocol.Cr + "errorcode", 0)));
        }

        /// <summary>
        /// GET describes the bind variables (a variable compared with a column takes its type),
        /// POST takes their values, DELETE clears them.
        /// </summary>
        private Response BindVariables(Request request, QueryRun run)
        {
            XNamespace cr = Protocol.Cr;
            if (request.Method == "GET")
            {
                XElement variables = new XElement(cr + "querybindvariables", new XAttribute(XNamespace.Xmlns + "LF", Protocol.CrNamespace),
                    new XAttribute("querybindvariablesize", run.Binds.Length));
                for (int i = 0; i < run.Binds.Length; i++)
                {
                    variables.Add(new XElement(cr + "querybindvariable", new XAttribute("querybindvariablepos", i),
                        new XAttribute("querybindvariabletype", BindTypeOf(run.Plan, i))));
                }
                return Xml(202, variables);
            }
            if (request.Method == "DELETE")
            {
                run.Binds = new object[run.Binds.Length];
                return new Response(202);
            }
            foreach (XElement variable in ParseBody(request).Elements(cr + "querybindvariable"))
            {
                int position = ParseInt((string)variable.Attribute("querybindvariablepos"), "bind variable position");
                if (position < 0 || position >= run.Binds.Length)
                {
                    throw RepositoryError.BadRequest(ErrorCode.OutOfRange, "No bind variable " + position.ToString(CultureInfo.InvariantCulture));
                }
                run.Binds[position] = BindValue(ParseInt((string)variable.Attribute("querybindvariabletype"), "bind variable type"), (string)variable.Attribute("querybindvariablevalue") ?? "");
            }
            return new Response(202);
        }

        /// <summary>
        /// The bind variable types by their numbers: 1 null, 2 string, 4 time stamp, 8 Int32,
        /// 0x10 decimal, 0x20 UInt32, 0x40 Int64.
        /// </summary>
        private static object BindValue(int type, string text)
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            try
            {
                switch (type)
                {
                    case 0x01: return null;
                    case 0x02: return FieldText.Unescape(text);
                    case 0x04: return DateTime.Parse(text, invariant, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                    case 0x08: return int.Parse(text, invariant);
                    case 0x10: return decimal.Parse(text, NumberStyles.Float, invariant);
                    case 0x20:
                    case 0x40: return long.Parse(text, invariant);
                }
            }
            catch (FormatException)
            {
            }
            catch (OverflowException)
            {
            }
            throw RepositoryError.BadRequest(ErrorCode.BadFieldValue, "Bad bind value \"" + text + "\" of type " + type.ToString(invariant));
        }

        private int BindTypeOf(QueryPlan plan, int position)
        {
            string column;
            if (!plan.BindColumns.TryGetValue(position, out column))
            {
                return 0;
            }
            foreach (string name in plan.Tables)
            {
                QueryTable table;
                try
                {
                    table = QueryTableOf(name);
                }
                catch (RepositoryError)
                {
                    continue;
                }
                int ordinal = table.Ordinal(column);
                if (ordinal >= 0)
                {
                    switch (table.Types[ordinal])
                    {
                        case QueryColumnType.String: return 0x02;
                        case QueryColumnType.DateTime: return 0x04;
                        case QueryColumnType.Decimal: return 0x10;
                        case QueryColumnType.Int64: return 0x40;
                        default: return 0x08;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// The next num rows; X-LF-LFQLResultDone is "1" once no rows are left.
        /// </summary>
        private static Response QueryRows(Request request, QueryRun run)
        {
            XNamespace cr = Protocol.Cr;
            QueryTable result = Ran(run);
            int count = ParseInt(request.QueryValue("num") ?? "100", "row count");
            XElement rows = new XElement(cr + "query-result", new XAttribute(XNamespace.Xmlns + "LF", Protocol.CrNamespace));
            for (; count > 0 && run.Next < result.Rows.Count; count--, run.Next++)
            {
                XElement row = new XElement(cr + "srhrow");
                object[] values = result.Rows[run.Next];
                for (int i = 0; i < values.Length; i++)
                {
                    XElement column = new XElement(cr + "srhcol", new XAttribute("coltype", (int)result.Types[i]));
                    if (values[i] == null)
                    {
                        column.Add(new XAttribute("colisnull", "1"));
                    }
                    else
                    {
                        column.Add(ColumnValue(result.Types[i], values[i]));
                    }
                    row.Add(column);
                }
                rows.Add(row);
            }
            return Xml(200, rows).With("X-LF-LFQLResultDone", run.Next < result.Rows.Count ? "0" : "1");
        }

        private static XElement ColumnValue(QueryColumnType type, object value)
        {
            XNamespace cr = Protocol.Cr;
            CultureInfo invariant = CultureInfo.InvariantCulture;
            switch (type)
            {
                case QueryColumnType.Int:
                    return new XElement(cr + "colint", Convert.ToInt64(value, invariant).ToString(invariant));
                case QueryColumnType.Int64:
                    return new XElement(cr + "colint8", Convert.ToInt64(value, invariant).ToString(invariant));
                case QueryColumnType.Decimal:
                    return new XElement(cr + "coldec", Convert.ToDouble(value, invariant).ToString("R", invariant));
                case QueryColumnType.Boolean:
                    return new XElement(cr + "colbool", Convert.ToBoolean(value, invariant) ? "1" : "0");
                case QueryColumnType.DateTime:
                    return new XElement(cr + "coldate", XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.Utc));
                case QueryColumnType.Clob:
                    return new XElement(cr + "colclob", ((QueryObject)value).Id);
                case QueryColumnType.Edoc:
                case QueryColumnType.PropBlob:
                    return new XElement(cr + "colblob", ((QueryObject)value).Id);
                case QueryColumnType.ContextHit:
                    return new XElement(cr + "colint", ((ContextHitList)value).Number);
                default:
                    return new XElement(cr + "colstr", Convert.ToString(value, invariant));
            }
        }

        /// <summary>
        /// A table by its name: "LF.x" from the repository, "lfe.x" through its registration.
        /// </summary>
        private QueryTable QueryTableOf(string name)
        {
            int dot = name.IndexOf('.');
            string schema = dot < 0 ? "" : name.Substring(0, dot);
            string table = name.Substring(dot + 1);
            if (string.Equals(schema, "lfe", StringComparison.OrdinalIgnoreCase))
            {
                ExternalTable external = FindExternalTable(table);
                return QueryTableOf(external.Schema + "." + external.Table);
            }
            QueryTable found = string.Equals(schema, "LF", StringComparison.OrdinalIgnoreCase) ? RepositoryTable(table.ToLowerInvariant()) : null;
            if (found != null)
            {
                return found;
            }
            throw RepositoryError.BadRequest(ErrorCode.BadSyntax, "Unknown table " + name);
        }

        private QueryTable EntryTable()
        {
            QueryTable table = new QueryTable()
                .Column("entry_id", QueryColumnType.Int).Column("entry_name", QueryColumnType.String)
                .Column("parent_id", QueryColumnType.Int).Column("link_to", QueryColumnType.Int)
                .Column("created_date", QueryColumnType.DateTime).Column("creator", QueryColumnType.String)
                .Column("last_modified", QueryColumnType.DateTime).Column("mime_type", QueryColumnType.String)
                .Column("extension", QueryColumnType.String).Column("type", QueryColumnType.String)
                .Column("page_count", QueryColumnType.Int).Column("volume_id", QueryColumnType.Int)
                .Column("volume_name", QueryColumnType.String).Column("pset_id", QueryColumnType.Int)
                .Column("pset_name", QueryColumnType.String).Column("ocr_state", QueryColumnType.String)
                .Column("indexed", QueryColumnType.Boolean).Column("needsindex", QueryColumnType.Boolean)
                .Column("not_indexable", QueryColumnType.Boolean).Column("checked_out_by", QueryColumnType.String)
                .Column("checked_out_id", QueryColumnType.Int).Column("version", QueryColumnType.Int)
                .Column("ver_comment", QueryColumnType.String).Column("has_page", QueryColumnType.Boolean)
                .Column("has_edoc", QueryColumnType.Boolean).Column("has_text_page", QueryColumnType.Boolean)
                .Column("native_language", QueryColumnType.String).Column("path", QueryColumnType.String)
                .Column("edoc", QueryColumnType.Edoc).Column("text", QueryColumnType.Clob);
            foreach (Entry e in repository.Entries.Values.OrderBy(e => e.Id))
            {
                table.Rows.Add(EntryRow(e, e, e.IsFolder ? -1 : 0, e.Versions == null || e.Versions.Count == 0 ? null : e.Versions.Last().Comment));
                foreach (VersionRecord version in (e.Versions ?? new List<VersionRecord>()).Where(v => !v.Deleted))
                {
                    table.Rows.Add(EntryRow(e, version.Content, -version.Number, version.Comment));
                }
            }
            return table;
        }

        /// <summary>
        /// The row of an entry (content is the entry) or of a document's earlier version (content
        /// is the version's copy): version 0 is a document's current version, -n its version n,
        /// -1 an entry that is not a document. The OCR engine is not rebuilt: the OCR state is
        /// "Completed" once each page image has its text. A document needs indexing when it is
        /// neither indexed nor marked not indexable, or when it is in the index queue.
        /// </summary>
        private object[] EntryRow(Entry e, Entry content, int version, string comment)
        {
            VolumeDef volume = VolumeOf(e);
            User checkedOutBy = content == e ? e.CheckedOutBy : null;
            Trustee checkedOutTrustee = checkedOutBy == null ? null : Trustees.FirstOrDefault(t => t.User == checkedOutBy);
            List<Page> imaged = content.Pages.Where(p => p.Parts.ContainsKey("img")).ToList();
            bool hasText = content.Pages.Any(p => p.Parts.ContainsKey("txt"));
            // The text is the pages' text, a form feed between pages.
            byte[] formFeed = Encoding.Unicode.GetBytes("\f");
            byte[] text = content.Pages.SelectMany((p, i) => (i == 0 ? new byte[0] : formFeed).Concat(p.Parts.ContainsKey("txt") ? p.Parts["txt"] : new byte[0])).ToArray();
            return new object[]
            {
                e.Id, e.Name, e.Parent == null ? (object)null : e.Parent.Id, e.Target == null ? -1 : e.Target.Id,
                e.Created, e.Creator == null ? null : e.Creator.Name,
                content.Modified, content.EdocType,
                content.Extension, e.IsFolder ? "F" : "D",
                content.Pages.Count, volume == null ? (object)null : volume.Id,
                e.Volume, content.Template == null ? (object)null : content.Template.Id,
                content.Template == null ? null : content.Template.Name, imaged.Count > 0 && imaged.All(p => p.Parts.ContainsKey("txt")) ? "Completed" : "NotRequired",
                e.IsIndexed, e.Kind == EntryKind.Document && (!e.IsIndexed && !e.IsNotIndexable || indexQueue.Contains(e.Id)),
                e.IsNotIndexable, checkedOutBy == null ? null : checkedOutBy.Name,
                checkedOutTrustee == null ? (object)null : checkedOutTrustee.Id, version,
                comment, content.Pages.Count > 0,
                content.Edoc != null, hasText,
                content.Language, e.Path,
                content.Edoc == null ? null : new QueryObject { Document = e, Data = content.Edoc, Extension = content.Extension, MimeType = content.EdocType, Type = content.Extension.ToLowerInvariant() },
                hasText ? new QueryObject { Document = e, Data = text } : null,
            };
        }

        /// <summary>
        /// An "LF" table other than LF.entry by its name in lower case, built from what the
        /// repository stores; null for a name it has no table of. A document's earlier versions
        /// are those kept and not deleted, numbered as its version history numbers them.
        /// </summary>
        private QueryTable RepositoryTable(string name)
        {
            const string pageColumns = " page_num:Int has_text:Boolean has_image:Boolean has_thumbnail:Boolean has_location:Boolean native_language:String";
            const string valueColumns = " prop_id:Int prop_name:String prop_type:String position:Int string_value:String number_value:Decimal date_value:DateTime binary_value:PropBlob";
            List<Entry> entries = repository.Entries.Values.OrderBy(e => e.Id).ToList();
            var versions = entries.SelectMany(e => (e.Versions ?? new List<VersionRecord>()).Where(v => !v.Deleted).Select(v => new { Entry = e, Version = v, v.Content }));
            switch (name)
            {
                case "entry":
                    return EntryTable();
                case "prop_value":
                    return Table("entry_id:Int" + valueColumns, entries.SelectMany(e => FieldValueCells(e, e.Id)));
                case "page":
                    return Table("entry_id:Int" + pageColumns, entries.SelectMany(e => PageCells(e, e.Id)));
                case "recycle_bin":
                    return Table("entry_id:Int orig_parent:String orig_name:String deleted:DateTime deleter:String",
                        repository.RecycleBin.Where(r => r.Kind == 0).Select(r => new object[] { r.Entry.Id, Repository.ToProtocolPath(r.ParentPath), r.Entry.Name, r.Deleted, r.Deleter.Name }));
                case "volume":
                    // The size is that of the files (electronic documents and page parts) of the
                    // documents on the volume; a logical volume's current physical volume is its
                    // latest one.
                    return Table("volume_id:Int volume_name:String vol_cursize:Int64 vol_maxsize:Int64 is_logical:Boolean source_vol:Int cur_physical_vol:Int next_vol_num:Int",
                        volumes.Select(v => new { Volume = v, Physical = volumes.Where(p => p.SourceId == v.Id).ToList() }).Select(v => new object[]
                        {
                            v.Volume.Id, v.Volume.Name, DocumentsOn(v.Volume).Sum(Protocol.TotalSize),
                            v.Volume.MaxSize, v.Volume.IsLogical, v.Volume.SourceId == 0 ? null : (object)v.Volume.SourceId,
                            !v.Volume.IsLogical ? v.Volume.Id : v.Physical.Count == 0 ? null : (object)v.Physical.Last().Id, v.Volume.IsLogical ? (object)(v.Physical.Count + 1) : null,
                        }));
                case "pset":
                    return Table("pset_id:Int pset_name:String pset_descrip:String pset_color:Int",
                        repository.Templates.Select(t => new object[] { t.Id, t.Name, t.Description, t.Color }));
                case "prop_def":
                    // The default value (if any) is typed as the field's values are; the length
                    // is that of a text or list field.
                    return Table("prop_id:Int prop_name:String prop_type:String prop_len:Int prop_descrip:String default_str:String default_num:Decimal default_date:DateTime default_bin:PropBlob"
                        + " condition:String condition_err:String prop_format:Int prop_currency:String prop_pattern:String",
                        repository.FieldDefs.Select(f => new object[] { f.Id, f.Name, f.Type, f.Type == "S" || f.Type == "L" ? (object)f.Length : null, f.Description }
                            .Concat((f.Default.Length == 0 ? null : TypedCells(f, f.Default)) ?? new object[4]).Concat(new object[] { f.Constraint, f.ConstraintError, f.Format, f.Currency, f.Pattern }).ToArray()));
                case "link_def":
                    return Table("link_id:Int src_label:String trg_label:String link_descrip:String",
                        repository.LinkTypes.Select(t => new object[] { t.Id, t.SourceLabel, t.TargetLabel, t.Description }));
                case "entry_link":
                    return Table("link_id:Int src_id:Int trg_id:Int elink_descrip:String",
                        repository.Links.Select(l => new object[] { l.Type.Id, l.Source.Id, l.Target.Id, l.Comment }));
                case "tag_def":
                    return Table("tag_id:Int tag_name:String tag_descrip:String is_secure:Boolean",
                        repository.Tags.Select(t => new object[] { t.Id, t.Name, t.Description, t.IsSecure }));
                case "entry_tag":
                    return Table("entry_id:Int tag_id:Int et_descrip:String", entries.SelectMany(e => e.Tags.Select(t => new object[] { e.Id, t.Key, t.Value })));
                case "annotation":
                    return Table("entry_id:Int ann_page:Int ann_color1:Int ann_color2:Int ann_color3:Int pos1:Int pos2:Int pos3:Int pos4:Int pos5:Int pos6:Int rotation:Int"
                        + " style1:Int style2:Int style3:Int thickness:Int opacity:Int ann_create_date:DateTime ann_last_modified:DateTime ann_creator:String ann_comment:String"
                        + " ann_type:String ann_stamp_name:String ann_text:String ann_textsize:Int",
                        entries.SelectMany(e => e.Pages.SelectMany((p, i) => p.Annotations.Select(a => AnnotationCells(e.Id, i + 1, a)))));
                case "trustee":
                    // The repository's own accounts, users and groups.
                    return Table("trustee_id:Int trustee_name:String descrip:String sid:String type:String",
                        Trustees.Where(t => t.Kind == TrusteeKind.User || t.Kind == TrusteeKind.Group)
                            .Select(t => new object[] { t.Id, t.Name, t.Description, t.Sid, t.Kind == TrusteeKind.User ? "user" : "group" }));
                case "trustee_attr":
                    return Table("trustee_name:String attr_name:String attr_val:String sid:String",
                        Trustees.Concat(windowsAccounts).SelectMany(t => t.Attributes.Select(a => new object[] { t.Name, a.Key, a.Value, t.Sid })));
                case "trustee_grp_list":
                    // The groups of the repository's accounts; those of Windows and directory
                    // accounts are in trusted_group_list.
                    return Table("trustee_id:Int group_id:Int", Trustees.Where(g => g.Kind == TrusteeKind.Group)
                        .SelectMany(g => g.Members.Where(m => m.Kind == TrusteeKind.User || m.Kind == TrusteeKind.Group).Select(m => new object[] { m.Id, g.Id })));
                case "trusted_group_list":
                    return Table("sid:String group_id:Int", Trustees.Where(g => g.Kind == TrusteeKind.Group)
                        .SelectMany(g => g.Members.Where(m => m.Kind == TrusteeKind.Windows || m.Kind == TrusteeKind.Ldap).Select(m => new object[] { m.Sid, g.Id })));
                case "elect_type":
                    // The electronic document types are those of the machine's MIME table.
                    return Table("mime_type:String extension:String", MimeTypes().Select(t => new object[] { t.Value, t.Key }));
                case "ldap_allow":
                case "ldap_deny":
                    return Table("sid:String", Trustees.Where(t => t.Kind == TrusteeKind.Ldap && (name == "ldap_allow" ? t.LogOnGranted : t.LogOnDenied)).Select(t => new object[] { t.Sid }));
                case "ldap_server_profiles":
                    return Table("profile_id:Int profile_name:String server_name:String dn_base:String is_ssl:Boolean port:Int schema_type:Int auth_type:Int lfs_username:String",
                        ldapProfiles.Select(p => new object[] { p.Id, p.Name, p.ServerName, p.DnBase, p.IsSsl, p.Port, p.SchemaType, p.AuthType, p.UserName }));
                case "version_entry":
                    return Table("entry_id:Int version:Int modified_by:String version_comment:String checked_in:DateTime native_language:String pset_name:String extension:String mime_type:String",
                        versions.Select(v => new object[]
                        {
                            v.Entry.Id, v.Version.Number, v.Version.Creator == null ? null : v.Version.Creator.Name, v.Version.Comment, v.Version.Created,
                            v.Content.Language, v.Content.Template == null ? null : v.Content.Template.Name, v.Content.Extension, v.Content.EdocType,
                        }));
                case "version_label":
                    return Table("entry_id:Int version:Int label:String", versions.SelectMany(v => v.Version.Labels.Select(l => new object[] { v.Entry.Id, v.Version.Number, l })));
                case "version_page":
                    return Table("entry_id:Int version:Int" + pageColumns, versions.SelectMany(v => PageCells(v.Content, v.Entry.Id, v.Version.Number)));
                case "version_prop_value":
                    return Table("entry_id:Int version:Int" + valueColumns, versions.SelectMany(v => FieldValueCells(v.Content, v.Entry.Id, v.Version.Number)));
            }
            return null;
        }

        /// <summary>
        /// A table of the columns given as "name:Type" words (Type a QueryColumnType) and the rows.
        /// </summary>
        private static QueryTable Table(string columns, IEnumerable<object[]> rows)
        {
            QueryTable table = new QueryTable();
            foreach (string[] column in columns.Split(' ').Select(c => c.Split(':')))
            {
                table.Column(column[0], (QueryColumnType)Enum.Parse(typeof(QueryColumnType), column[1]));
            }
            table.Rows.AddRange(rows);
            return table;
        }

        /// <summary>
        /// A row per page of the content (an entry or a version's copy), after the key cells:
        /// its number (from 1), which parts it has (text, image, thumbnail, word locations) and
        /// its language.
        /// </summary>
        private static IEnumerable<object[]> PageCells(Entry content, params object[] key)
        {
            return content.Pages.Select((p, i) => key.Concat(new object[]
            {
                i + 1, p.Parts.ContainsKey("txt"), p.Parts.ContainsKey("img"), p.Parts.ContainsKey("lft"), p.Parts.ContainsKey("loc"), p.Language,
            }).ToArray());
        }

        /// <summary>
        /// A row per field value of the content (an entry or a version's copy), after the key
        /// cells: the field, the value's position (from 1) and the value typed.
        /// </summary>
        private IEnumerable<object[]> FieldValueCells(Entry content, params object[] key)
        {
            foreach (KeyValuePair<string, List<string>> values in content.Fields)
            {
                FieldDef field = repository.FindField(values.Key);
                if (field == null)
                {
                    continue;
                }
                for (int i = 0; i < values.Value.Count; i++)
                {
                    object[] value = TypedCells(field, values.Value[i]);
                    if (value != null)
                    {
                        yield return key.Concat(new object[] { field.Id, field.Name, field.Type, i + 1 }).Concat(value).ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// A field's text as the string, number, date and binary cells of a value: texts of text
        /// and list fields, numbers and dates typed, binary values as BLOBs; null for a text that
        /// is no value of the field.
        /// </summary>
        private static object[] TypedCells(FieldDef field, string text)
        {
            object value;
            if (!FieldText.TryParse(field, text, out value))
            {
                return null;
            }
            return new object[]
            {
                value as string, value is string || value is DateTime || value is byte[] ? null : value, value as DateTime?,
                value is byte[] ? new QueryObject { Data = (byte[])value } : null,
            };
        }

        /// <summary>
        /// An annotation's row: each cell from the first of the attributes named that the client
        /// stored it with (colours as the client's BGR numbers, positions as its coordinates),
        /// the creator by the SID kept with it and a stamp by its id. No annotation keeps a third
        /// colour or style: those cells are null.
        /// </summary>
        private object[] AnnotationCells(int entryId, int page, PageAnnotation annotation)
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            Func<string, string> text = names => names.Split(' ').Select(n => annotation.Xml.Attributes().FirstOrDefault(a => a.Name.LocalName == n))
                .Where(a => a != null).Select(a => a.Value).FirstOrDefault();
            Func<string, int?> number = names =>
            {
                string value = text(names);
                return value == null ? (int?)null : value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? unchecked((int)uint.Parse(value.Substring(2), NumberStyles.HexNumber, invariant)) : (int)double.Parse(value, invariant);
            };
            int type = number("anntype") ?? -1;
            User creator = repository.Users.Values.FirstOrDefault(u => u.Sid == text("sid"));
            StampDef stamp = type == StampAnnotationType ? repository.Stamps.FirstOrDefault(s => s.Id == number("stampid")) : null;
            return new object[]
            {
                entryId, page, number("color linecolor"), number("fillcolor endcolor"), null,
                number("x1 startx x"), number("y1 starty y"), number("x2 endx"), number("y2 endy"), number("focusx"), number("focusy"),
                number("rotation"), number("linestyle boxstyle"), number("endstyle beginstyle focusstyle"), null, number("thickness"), number("opacity"),
                ParseProtocolDate(text("created")), ParseProtocolDate(text("lastmodified")), creator == null ? null : creator.Name, text("comment"),
                type >= 0 && type < AnnotationTypeNames.Length ? AnnotationTypeNames[type] : null, stamp == null ? null : stamp.Name, text("text"), number("textsize"),
            };
        }

        private ExternalTable FindExternalTable(string name)
        {
            ExternalTable table = externalTables.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            if (table == null)
            {
                throw RepositoryError.NotFound("External table " + name);
            }
            return table;
        }

        /// <summary>
        /// externaldb: POST registers a table, GET (by name in the path or ?id=) reads one, PUT
        /// there registers it anew as the body gives it, DELETE (its name in the body) removes it;
        /// externaldbcol?id= lists its columns, externaldball lists every registration.
        /// </summary>
        private Response ExternalTableRequest(Request request, string action, List<string> rest)
        {
            XNamespace cr = Protocol.Cr;
            if (action == "externaldball")
            {
                return Xml(200, new XElement(cr + "external-dbs", LfPrefix(), externalTables.Select(ExternalTableXml)));
            }
            ExternalTable table;
            if (request.Method == "POST" || request.Method == "DELETE")
            {
                XElement body = ParseBody(request);
                string name = (string)body.Element(cr + "lfe-tblname");
                if (string.IsNullOrEmpty(name))
                {
                    throw RepositoryError.BadRequest(ErrorCode.InvalidName, "The table needs a name.");
                }
                if (request.Method == "DELETE")
                {
                    externalTables.Remove(FindExternalTable(name));
                    return new Response(200);
                }
                if (externalTables.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw RepositoryError.NameConflict(name);
                }
                table = ReadExternalTable(body, nextExternalTableId++, name);
                externalTables.Add(table);
            }
            else
            {
                string id = request.QueryValue("id");
                table = id != null
                    ? externalTables.FirstOrDefault(t => t.Id == ParseInt(id, "table id"))
                    : rest.Count > 0 ? FindExternalTable(rest[0]) : null;
                if (table == null)
                {
                    throw RepositoryError.NotFound("External table " + id);
                }
                if (action == "externaldbcol")
                {
                    return Xml(200, new XElement(cr + "external-cols", new XAttribute(XNamespace.Xmlns + "LF", Protocol.CrNamespace),
                        QueryTableOf(table.Schema + "." + table.Table).Names.Select(n => new XElement(cr + "external-col", n))));
                }
                if (request.Method == "PUT")
                {
                    XElement body = ParseBody(request);
                    string name = (string)body.Element(cr + "lfe-tblname") ?? table.Name;
                    if (externalTables.Any(t => t != table && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw RepositoryError.NameConflict(name);
                    }
                    ExternalTable changed = ReadExternalTable(body, table.Id, name);
                    externalTables[externalTables.IndexOf(table)] = changed;
                    table = changed;
                }
            }
            XElement xml = ExternalTableXml(table);
            xml.Add(LfPrefix());
            return Xml(200, xml);
        }

        /// <summary>
        /// A registration as a POST or PUT body gives it, the schema dbo when it names none; the
        /// table it maps must be one of this stand-in's.
        /// </summary>
        private ExternalTable ReadExternalTable(XElement body, int id, string name)
        {
            XNamespace cr = Protocol.Cr;
            ExternalTable table = new ExternalTable
            {
                Id = id,
                Name = name,
                Database = (string)body.Element(cr + "ext-dbname"),
                Schema = (string)body.Element(cr + "ext-schema") ?? "dbo",
                Table = (string)body.Element(cr + "ext-table"),
            };
            QueryTableOf(table.Schema + "." + table.Table);
            return table;
        }

        private static XElement ExternalTableXml(ExternalTable table)
        {
            XElement xml = new XElement(Protocol.Cr + "external-db",
                new XAttribute("lfe-tblId", table.Id), new XAttribute("lfe-tblname", table.Name),
                new XAttribute("ext-schema", table.Schema), new XAttribute("ext-table", table.Table));
            if (table.Database != null)
            {
                xml.Add(new XAttribute("ext-dbname", table.Database));
            }
            return xml;
        }
    }
}

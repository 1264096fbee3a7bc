// Stand-in for the repository server's search: SEARCH /+LF/search/execute runs the query of the
// D:searchrequest body at once and answers 202 with the operation id (LF:opinfo); POST
// /+LF/search/refine/{id} makes a refinement of a search, and SEARCH /+LF/search/refine/{id} makes
// one that runs a query over the hits of that search; XREPORT /+LF/search/result/{id} lists
// the hits like a folder listing, with their hit counts and relevance; GET /+LF/search/hitcount/{id}
// counts them; the hits in one document are read as field ids (prophit), context hits
// (contexthits), the next or previous page holding hits (contexthitpage) and the hit words of a
// page (words), context hits and hit words needing the Read right on the document; statsex sums
// up the hits, hasmoreftsresult tells whether the full-text result limit cut them off, and
// executionplan and estimatedexecutionplan tell how the query runs, term by term; POST
// /+LF/search/end/{id} ends the search. GET /+LF/op lists the session's operations
// (searches, SQL queries, volume and briefcase operations); GET and DELETE /+LF/op/{id} read and
// close one (LF:opstatus); POST /+LF/cancelop/{id} cancels one, which then reports error 9052; GET
// /+LF/log/{id} reads its log, written from what it did.
//
// The full-text index engine is not rebuilt: hits come from this stand-in's own search over the
// stored names, field values, page text and text/* electronic documents. A hit is each place where
// a text: word occurs in a page's text or the electronic document, or a field value that a field:
// pattern matches, counting the terms of the searches a refinement was made from too.
//
// The product's own search language is not part of the client, so this stand-in reads a small
// one of its own: terms joined by '&', each one of
//   name:<pattern>           the entry name (wildcards * and ?, case ignored)
//   field:<field>=<pattern>  a value of the field
//   text:<words>             every word occurs in the page text or a text/* electronic document
//   type:document | type:folder
//   in:<folder path>         the entry lies below that folder
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    /// <summary>
    /// What a search keeps beside its query and hits.
    /// </summary>
    internal sealed partial class SearchRun
    {
        /// <summary>
        /// The search a refinement was made from, and that search's hits, which it runs over.
        /// </summary>
        public SearchRun Parent;
        public List<Entry> Scope;
        /// <summary>
        /// The characters of text a context hit shows, as the search request asked.
        /// </summary>
        public int ContextHitLength = 79;
        /// <summary>
        /// Whether the full-text result limit left out hits.
        /// </summary>
        public bool HasMoreFullText;
        /// <summary>
        /// How the query ran, a line for each step; empty until it has run.
        /// </summary>
        public string Plan = "";
    }

    public sealed partial class RepositoryServer
    {
        private const int SearchOperationType = 2;
        private const int QueryOperationType = 3;
        private const int CanceledError = 9052;

        /// <summary>
        /// The operations a session canceled; they are kept until closed.
        /// </summary>
        private readonly HashSet<Guid> canceledOperations = new HashSet<Guid>();

        /// <summary>
        /// The hit counts of the search whose result is being listed, which the hit count and
        /// relevance columns read; they are empty in other listings.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<Entry, int> listedHitCounts;

        private Response SearchRequest(Request request, RepositorySession session, List<string> rest)
        {
            string action = rest.Count > 0 ? rest[0] : "";
            if (action == "execute" && request.Method == "SEARCH")
            {
                SearchRun search = new SearchRun { Owner = session, Began = DateTime.UtcNow };
                RunSearch(search, ParseBody(request), repository.Entries.Values.Where(e => e.Parent != null));
                repository.Searches[search.Id] = search;
                return OperationStarted(search);
            }
            if (action == "estimatedexecutionplan")
            {
                XElement query = ParseBody(request).Element(Cr + "query");
                StringBuilder plan = new StringBuilder();
                Filter(query == null ? "" : query.Value.Trim(), repository.Entries.Values.Where(e => e.Parent != null), plan);
                return Xml(200, new XElement(Cr + "search-execution-plan", LfPrefix(), plan.ToString()));
            }
            SearchRun run = FindSearch(rest.Count > 1 ? rest[1] : null, session);
            switch (action)
            {
                case "refine":
                    SearchRun refinement = new SearchRun { Owner = session, Parent = run, Scope = run.Hits, Began = DateTime.UtcNow };
                    repository.Searches[refinement.Id] = refinement;
                    if (request.Method != "POST")
                    {
                        RunSearch(refinement, ParseBody(request), refinement.Scope);
                    }
                    return OperationStarted(refinement);
                case "result":
                    listedHitCounts = run.Hits.ToDictionary(e => e, e => HitsOf(run, e).Count);
                    try
                    {
                        return Listing(session, ParseBody(request), run.Hits);
                    }
                    finally
                    {
                        listedHitCounts = null;
                    }
                case "hitcount":
                    return Xml(200, new XElement(Cr + "hit-count", LfPrefix(), run.Hits.Count));
                case "prophit":
                    IEnumerable<FieldDef> fields = HitsOf(run, HitDocument(request, run)).Where(h => h.Field != null).Select(h => repository.FindField(h.Field));
                    return Xml(200, new XElement(Cr + "prop-hits", LfPrefix(),
                        fields.Where(f => f != null).Select(f => f.Id).Distinct().Select(id => new XElement(Cr + "propid", id))));
                case "contexthits":
                    return ContextHits(request, run);
                case "contexthitpage":
                    int pageNumber = ParseInt(request.QueryValue("pagenum"), "page number");
                    IEnumerable<int> pages = HitsOf(run, HitDocument(request, run)).Where(h => h.Page > 0).Select(h => h.Page);
                    int found = request.QueryValue("next") == "1"
                        ? pages.Where(p => p > pageNumber).DefaultIfEmpty().Min()
                        : pages.Where(p => p < pageNumber).DefaultIfEmpty().Max();
                    return Xml(200, new XElement(Cr + "pagenum", LfPrefix(), found));
                case "words":
                    return HitWords(request, run);
                case "hasmoreftsresult":
                    return Xml(200, new XElement(Cr + "has-more-fts-result", LfPrefix(), run.HasMoreFullText ? 1 : 0));
                case "executionplan":
                    return Xml(200, new XElement(Cr + "search-execution-plan", LfPrefix(), run.Plan));
                case "statsex":
                    return SearchStatistics(request, run);
                case "end":
                    repository.Searches.Remove(run.Id);
                    return new Response(200);
            }
            throw new RepositoryError(501, ErrorCode.UnrecognizedOperation, "/+LF/search/" + action + " is not served by this stand-in.");
        }

        private static Response OperationStarted(SearchRun run)
        {
            return Xml(202, new XElement(Cr + "opinfo", LfPrefix(),
                new XElement(Cr + "opid", run.Id.ToString()),
                new XElement(Cr + "errorcode", 0)));
        }

        /// <summary>
        /// Runs the query of a D:searchrequest over the scope and keeps the hits, how it ran and
        /// the request's context length; a full-text result limit keeps only that many hits of a
        /// query with a text: term.
        /// </summary>
        private void RunSearch(SearchRun run, XElement body, IEnumerable<Entry> scope)
        {
            XElement query = body.Element(Cr + "query");
            string text = query == null ? "" : query.Value.Trim();
            StringBuilder plan = new StringBuilder();
            List<Entry> hits = Filter(text, scope, plan);
            int limit = (int?)body.Element(Cr + "fts-result-limit") ?? -1;
            run.HasMoreFullText = limit >= 0 && hits.Count > limit && Terms(text).Any(t => t[0] == "text");
            if (run.HasMoreFullText)
            {
                hits = hits.Take(limit).ToList();
                plan.AppendLine("full-text result limit " + limit + " -> " + hits.Count);
            }
            run.Query = text;
            run.Hits = hits;
            run.Plan = plan.ToString();
            run.ContextHitLength = (int?)body.Element(Cr + "context-hit-length") ?? run.ContextHitLength;
        }

        /// <summary>
        /// The entries of the scope that meet every term of the query, in id order; the plan gets
        /// the size of the scope and how many entries are left after each term.
        /// </summary>
        private List<Entry> Filter(string query, IEnumerable<Entry> scope, StringBuilder plan)
        {
            List<Func<Entry, bool>> terms = ParseQuery(query);
            string[] texts = query.Split('&');
            List<Entry> hits = scope.OrderBy(e => e.Id).ToList();
            plan.AppendLine("scan " + hits.Count + " entries");
            for (int i = 0; i < terms.Count; i++)
            {
                hits = hits.Where(terms[i]).ToList();
                plan.AppendLine("filter " + texts[i].Trim() + " -> " + hits.Count);
            }
            return hits;
        }

        /// <summary>
        /// The terms of a query that ran, each as its key and value.
        /// </summary>
        private static IEnumerable<string[]> Terms(string query)
        {
            foreach (string term in (query ?? "").Split('&'))
            {
                int colon = term.IndexOf(':');
                if (colon > 0)
                {
                    yield return new[] { term.Substring(0, colon).Trim().ToLowerInvariant(), term.Substring(colon + 1).Trim() };
                }
            }
        }

        /// <summary>
        /// One place in a document where a search term matches: a text: word in a page's text
        /// (Page from 1) or in the electronic document (Page 0), or a field value that a field:
        /// pattern matches (Field set).
        /// </summary>
        private sealed class Hit
        {
            public int Page;
            public string Field;
            public string Text;
            public int Offset;
            public int Length;
        }

        /// <summary>
        /// The hits of the search, and of the searches it refines, in an entry: those in the pages
        /// in page and text order, then those in the electronic document, then the field hits.
        /// </summary>
        private static List<Hit> HitsOf(SearchRun run, Entry entry)
        {
            List<string[]> terms = new List<string[]>();
            for (SearchRun search = run; search != null; search = search.Parent)
            {
                terms.AddRange(Terms(search.Query));
            }
            string[] words = terms.Where(t => t[0] == "text").SelectMany(t => t[1].Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            List<Hit> hits = new List<Hit>();
            for (int i = 0; i < entry.Pages.Count; i++)
            {
                byte[] part;
                if (entry.Pages[i].Parts.TryGetValue("txt", out part))
                {
                    AddWordHits(hits, i + 1, Encoding.Unicode.GetString(part), words);
                }
            }
            if (entry.Edoc != null && entry.EdocType.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
            {
                AddWordHits(hits, 0, Encoding.UTF8.GetString(entry.Edoc), words);
            }
            foreach (string[] term in terms.Where(t => t[0] == "field"))
            {
                int equals = term[1].IndexOf('=');
                string field = term[1].Substring(0, equals).Trim();
                Regex pattern = Wildcard(term[1].Substring(equals + 1).Trim());
                List<string> values;
                if (entry.Fields.TryGetValue(field, out values))
                {
                    foreach (string value in values.Select(FieldText.Unescape).Where(v => pattern.IsMatch(v)))
                    {
                        hits.Add(new Hit { Field = field, Text = value, Length = value.Length });
                    }
                }
            }
            return hits;
        }

        private static void AddWordHits(List<Hit> hits, int page, string text, string[] words)
        {
            List<Hit> found = new List<Hit>();
            foreach (string word in words)
            {
                for (int at = text.IndexOf(word, StringComparison.OrdinalIgnoreCase); at >= 0; at = text.IndexOf(word, at + word.Length, StringComparison.OrdinalIgnoreCase))
                {
                    found.Add(new Hit { Page = page, Text = text, Offset = at, Length = word.Length });
                }
            }
            hits.AddRange(found.OrderBy(h => h.Offset));
        }

        /// <summary>
        /// The document of a hit request (?docid=), which has to be one of the search's hits.
        /// </summary>
        private Entry HitDocument(Request request, SearchRun run)
        {
            Entry entry = repository.FindEntry(ParseInt(request.QueryValue("docid"), "document id"));
            if (!run.Hits.Contains(entry))
            {
                throw RepositoryError.NotFound("Entry " + entry.Id.ToString(CultureInfo.InvariantCulture) + " among the hits");
            }
            return entry;
        }

        /// <summary>
        /// The rows start..start+count of a list (count -1 for all).
        /// </summary>
        private static IEnumerable<T> Window<T>(Request request, List<T> rows)
        {
            int count = ParseInt(request.QueryValue("count") ?? "-1", "count");
            return rows.Skip(Math.Max(0, ParseInt(request.QueryValue("start") ?? "0", "start"))).Take(count < 0 ? rows.Count : count);
        }

        /// <summary>
        /// The context hits of a document: each hit with the text around it, as many characters
        /// as the search asked for, and the document's electronic document and field hit counts.
        /// </summary>
        private Response ContextHits(Request request, SearchRun run)
        {
            Entry document = HitDocument(request, run);
            DemandRead(run.Owner, document);
            List<Hit> hits = HitsOf(run, document);
            int edocHits = hits.Count(h => h.Page == 0 && h.Field == null);
            int fieldHits = hits.Count(h => h.Field != null);
            XElement list = new XElement(Cr + "contexthits", LfPrefix(), new XAttribute("total", hits.Count));
            foreach (Hit hit in Window(request, hits))
            {
                int length = run.ContextHitLength;
                int from = Math.Max(0, Math.Min(hit.Offset - (length - hit.Length) / 2, hit.Text.Length - length));
                XElement row = new XElement(Cr + "contexthit",
                    new XElement(Cr + "hittype", 0),
                    new XElement(Cr + "pagenum", hit.Page),
                    new XElement(Cr + "pageoffset", hit.Page > 0 ? hit.Offset : 0),
                    new XElement(Cr + "context", hit.Text.Substring(from, Math.Min(length, hit.Text.Length - from))),
                    new XElement(Cr + "hl1offset", hit.Offset - from),
                    new XElement(Cr + "hl1length", hit.Length),
                    new XElement(Cr + "edochitcount", edocHits),
                    new XElement(Cr + "fieldhitcount", fieldHits));
                if (hit.Field != null)
                {
                    row.Add(new XElement(Cr + "fieldname", hit.Field));
                }
                list.Add(row);
            }
            return Xml(200, list);
        }

        /// <summary>
        /// The hit words of a page: offset and length in the page text and, when the page has
        /// word locations, the rectangle of the words the hit lies in.
        /// </summary>
        private Response HitWords(Request request, SearchRun run)
        {
            Entry entry = HitDocument(request, run);
            DemandRead(run.Owner, entry);
            int pageNumber = ParseInt(request.QueryValue("pagenum"), "page number");
            if (pageNumber < 1 || pageNumber > entry.Pages.Count)
            {
                throw new RepositoryError(404, ErrorCode.PageNotFound, "Page " + pageNumber.ToString(CultureInfo.InvariantCulture) + " not found");
            }
            byte[] locations;
            entry.Pages[pageNumber - 1].Parts.TryGetValue("loc", out locations);
            XElement list = new XElement(Cr + "word-founds", LfPrefix());
            foreach (Hit hit in Window(request, HitsOf(run, entry).Where(h => h.Page == pageNumber).ToList()))
            {
                XElement word = new XElement(Cr + "word-found",
                    new XElement(Cr + "offset", hit.Offset),
                    new XElement(Cr + "length", hit.Length),
                    new XElement(Cr + "hit-type", 0));
                int first = WordIndex(hit.Text, hit.Offset);
                int last = WordIndex(hit.Text, hit.Offset + hit.Length - 1);
                if (locations != null && (last + 1) * 8 <= locations.Length)
                {
                    // A location is 8 bytes: left, top, width and height, 16 bits each.
                    int left = int.MaxValue, top = int.MaxValue, right = 0, bottom = 0;
                    for (int i = first * 8; i <= last * 8; i += 8)
                    {
                        left = Math.Min(left, BitConverter.ToUInt16(locations, i));
                        top = Math.Min(top, BitConverter.ToUInt16(locations, i + 2));
                        right = Math.Max(right, BitConverter.ToUInt16(locations, i) + BitConverter.ToUInt16(locations, i + 4));
                        bottom = Math.Max(bottom, BitConverter.ToUInt16(locations, i + 2) + BitConverter.ToUInt16(locations, i + 6));
                    }
                    word.Add(new XElement(Cr + "left", left), new XElement(Cr + "top", top), new XElement(Cr + "right", right), new XElement(Cr + "bottom", bottom));
                }
                list.Add(word);
            }
            return Xml(200, list);
        }

        /// <summary>
        /// The number (from 0) of the word a text offset lies in or follows; words are runs of
        /// letters, digits and '@', one word location each.
        /// </summary>
        private static int WordIndex(string text, int offset)
        {
            int index = -1;
            for (int i = 0; i <= offset && i < text.Length; i++)
            {
                if (IsWordCharacter(text[i]) && (i == 0 || !IsWordCharacter(text[i - 1])))
                {
                    index++;
                }
            }
            return Math.Max(0, index);
        }

        private static bool IsWordCharacter(char c)
        {
            return char.IsLetterOrDigit(c) || c == '@';
        }

        /// <summary>
        /// The statistics the LF:search-stats body asks for, summed over the hits.
        /// </summary>
        private Response SearchStatistics(Request request, SearchRun run)
        {
            List<Entry> documents = run.Hits.Where(e => e.Kind == EntryKind.Document).ToList();
            Dictionary<string, Func<long>> statistics = new Dictionary<string, Func<long>>
            {
                { "page-count", () => documents.Sum(d => d.Pages.Count) },
                { "image-size", () => documents.Sum(d => PartSize(d, "img")) },
                { "text-size", () => documents.Sum(d => PartSize(d, "txt")) },
                { "elect-size", () => documents.Sum(d => d.Edoc == null ? 0L : d.Edoc.LongLength) },
                { "doc-count", () => documents.Count },
                { "folder-count", () => run.Hits.Count(e => e.IsFolder) },
                { "shortcut-count", () => run.Hits.Count(e => e.Kind == EntryKind.Shortcut) },
            };
            XElement answer = new XElement(Cr + "search-stats", LfPrefix());
            foreach (XElement asked in ParseBody(request).Elements())
            {
                Func<long> statistic;
                if (asked.Name.Namespace == Cr && statistics.TryGetValue(asked.Name.LocalName, out statistic))
                {
                    answer.Add(new XElement(asked.Name, statistic()));
                }
            }
            return Xml(200, answer);
        }

        private static long PartSize(Entry document, string part)
        {
            byte[] data;
            return document.Pages.Sum(p => p.Parts.TryGetValue(part, out data) ? data.LongLength : 0L);
        }

        /// <summary>
        /// The hit count of a listed search hit, or null outside a search result listing.
        /// </summary>
        internal static object ListedHitCount(Entry entry)
        {
            int count;
            return listedHitCounts != null && listedHitCounts.TryGetValue(entry, out count) ? (object)count : null;
        }

        /// <summary>
        /// The relevance of a listed search hit: its hit count as a percentage of the highest one.
        /// </summary>
        internal static object ListedRelevance(Entry entry)
        {
            int count;
            if (listedHitCounts == null || !listedHitCounts.TryGetValue(entry, out count))
            {
                return null;
            }
            int highest = listedHitCounts.Values.Max();
            return highest == 0 ? 0 : count * 100 / highest;
        }

        private Response OperationRequest(Request request, RepositorySession session, List<string> rest)
        {
            string id = rest.Count > 0 ? rest[0] : null;
            if (request.Method == "GET")
            {
                return Xml(200, id == null
                    ? new XElement(Cr + "col", LfPrefix(), Operations(session).Select(OperationStatus))
                    : OperationStatus(FindOperation(id, session)));
            }
            Response volumeOperation = VolumeOperationRequest(request, id);
            if (volumeOperation != null)
            {
                return volumeOperation;
            }
            QueryRun query = FindOperation(id, session) as QueryRun;
            if (query != null && request.Method == "DELETE")
            {
                queries.Remove(query.Id);
                return new Response(204);
            }
            SearchRun run = FindSearch(id, session);
            if (request.Method == "DELETE")
            {
                repository.Searches.Remove(run.Id);
                return new Response(204);
            }
            return Xml(200, OperationStatus(run));
        }

        /// <summary>
        /// POST /+LF/cancelop/{id}: marks an operation of the session canceled. This stand-in's
        /// operations have finished when they answer, so nothing is stopped.
        /// </summary>
        private Response CancelOperation(RepositorySession session, List<string> rest)
        {
            canceledOperations.Add(OperationId(FindOperation(rest.Count > 0 ? rest[0] : null, session)));
            return new Response(200);
        }

        /// <summary>
        /// GET /+LF/log/{id}: the log of an operation of the session, written from what it did.
        /// </summary>
        private Response OperationLog(RepositorySession session, List<string> rest)
        {
            object operation = FindOperation(rest.Count > 0 ? rest[0] : null, session);
            StringBuilder log = new StringBuilder();
            SearchRun search = operation as SearchRun;
            QueryRun query = operation as QueryRun;
            VolumeOperation other = operation as VolumeOperation;
            if (search != null)
            {
                log.AppendLine("search " + (search.Query ?? "(not run)")).Append(search.Plan);
                foreach (Entry hit in search.Hits)
                {
                    log.AppendLine(hit.Path);
                }
                log.AppendLine(search.Hits.Count + " hits");
            }
            else if (query != null)
            {
                log.AppendLine("SQL query over " + string.Join(", ", query.Plan.Tables));
                log.AppendLine(query.Result == null ? "not run" : query.Result.Rows.Count + " rows");
            }
            else
            {
                log.AppendLine("operation type " + other.Type + ": " + other.Steps + " steps");
                if (other.Report != null)
                {
                    log.AppendLine(other.Report.ToString());
                }
            }
            if (canceledOperations.Contains(OperationId(operation)))
            {
                log.AppendLine("canceled");
            }
            return new Response(200).WithBody(Encoding.UTF8.GetBytes(log.ToString()), "text/plain; charset=\"utf-8\"");
        }

        /// <summary>
        /// The operations of a session: its searches, SQL queries, volume and briefcase
        /// operations.
        /// </summary>
        private IEnumerable<object> Operations(RepositorySession session)
        {
            return repository.Searches.Values.Where(s => s.Owner == session).Cast<object>()
                .Concat(queries.Values.Where(q => q.Owner == session))
                .Concat(volumeOperations.Values.Where(o => o.Owner == session));
        }

        private object FindOperation(string id, RepositorySession session)
        {
            Guid guid;
            object operation = id != null && Guid.TryParse(id, out guid) ? Operations(session).FirstOrDefault(o => OperationId(o) == guid) : null;
            if (operation == null)
            {
                throw RepositoryError.NotFound("Operation " + id);
            }
            return operation;
        }

        private static Guid OperationId(object operation)
        {
            SearchRun search = operation as SearchRun;
            QueryRun query = operation as QueryRun;
            return search != null ? search.Id : query != null ? query.Id : ((VolumeOperation)operation).Id;
        }

        /// <summary>
        /// The LF:opstatus of an operation: a refinement that has not run and a parsed SQL query
        /// that has not run are at 0 percent, everything else has finished; a canceled one reports
        /// 9052; each names its log.
        /// </summary>
        private XElement OperationStatus(object operation)
        {
            SearchRun search = operation as SearchRun;
            QueryRun query = operation as QueryRun;
            XElement status;
            if (search != null)
            {
                bool ran = search.Query != null;
                status = new XElement(Cr + "opstatus", LfPrefix(),
                    new XElement(Cr + "opid", search.Id.ToString()),
                    new XElement(Cr + "optype", SearchOperationType),
                    new XElement(Cr + "percent", ran ? 100 : 0),
                    new XElement(Cr + "errorcode", 0),
                    new XElement(Cr + "timebegan", XmlConvert.ToString(search.Began, XmlDateTimeSerializationMode.Utc)),
                    new XElement(Cr + "elapsed", (int)(DateTime.UtcNow - search.Began).TotalSeconds),
                    new XElement(Cr + "totalsteps", ran ? search.Hits.Count : search.Scope.Count),
                    new XElement(Cr + "stepscompleted", ran ? search.Hits.Count : 0));
            }
            else if (query != null)
            {
                int rows = query.Result == null ? 0 : query.Result.Rows.Count;
                status = new XElement(Cr + "opstatus", LfPrefix(),
                    new XElement(Cr + "opid", query.Id.ToString()),
                    new XElement(Cr + "optype", QueryOperationType),
                    new XElement(Cr + "percent", query.Result == null ? 0 : 100),
                    new XElement(Cr + "errorcode", 0),
                    new XElement(Cr + "timebegan", XmlConvert.ToString(query.Began, XmlDateTimeSerializationMode.Utc)),
                    new XElement(Cr + "elapsed", (int)(DateTime.UtcNow - query.Began).TotalSeconds),
                    new XElement(Cr + "totalsteps", rows),
                    new XElement(Cr + "stepscompleted", rows));
            }
            else
            {
                status = VolumeOperationStatus((VolumeOperation)operation);
            }
            if (canceledOperations.Contains(OperationId(operation)))
            {
                status.SetElementValue(Cr + "errorcode", CanceledError);
            }
            status.Add(new XElement(Cr + "logfilename", OperationId(operation) + ".log"));
            return status;
        }

        private SearchRun FindSearch(string id, RepositorySession session)
        {
            Guid guid;
            SearchRun run;
            if (id == null || !Guid.TryParse(id, out guid) || !repository.Searches.TryGetValue(guid, out run) || run.Owner != session)
            {
                throw RepositoryError.NotFound("Search " + id);
            }
            return run;
        }

        /// <summary>
        /// Turns the query into one test per term; an empty or unknown term is a syntax error.
        /// </summary>
        private List<Func<Entry, bool>> ParseQuery(string query)
        {
            List<Func<Entry, bool>> terms = new List<Func<Entry, bool>>();
            foreach (string raw in query.Split('&'))
            {
                string term = raw.Trim();
                int colon = term.IndexOf(':');
                string key = colon > 0 ? term.Substring(0, colon).Trim().ToLowerInvariant() : "";
                string value = colon > 0 ? term.Substring(colon + 1).Trim() : "";
                if (value.Length == 0)
                {
                    throw RepositoryError.BadRequest(ErrorCode.BadSyntax, "Bad search term \"" + term + "\"");
                }
                switch (key)
                {
                    case "name":
                        Regex name = Wildcard(value);
                        terms.Add(e => name.IsMatch(e.Name));
                        break;
                    case "field":
                        int equals = value.IndexOf('=');
                        if (equals <= 0)
                        {
                            throw RepositoryError.BadRequest(ErrorCode.BadSyntax, "A field term is field:<name>=<pattern>.");
                        }
                        string field = value.Substring(0, equals).Trim();
                        Regex pattern = Wildcard(value.Substring(equals + 1).Trim());
                        terms.Add(e => e.Fields.ContainsKey(field) && e.Fields[field].Any(v => pattern.IsMatch(FieldText.Unescape(v))));
                        break;
                    case "text":
                        string[] words = value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                        terms.Add(e => ContainsWords(e, words));
                        break;
                    case "type":
                        if (value != "document" && value != "folder")
                        {
                            throw RepositoryError.BadRequest(ErrorCode.BadSyntax, "A type term is type:document or type:folder.");
                        }
                        terms.Add(e => e.IsFolder == (value == "folder"));
                        break;
                    case "in":
                        Entry folder = repository.FindPath(value.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries));
                        terms.Add(e => folder != null && e != folder && e.IsWithin(folder));
                        break;
                    default:
                        throw RepositoryError.BadRequest(ErrorCode.BadSyntax, "Bad search term \"" + term + "\"");
                }
            }
            return terms;
        }

        private static Regex Wildcard(string pattern)
        {
            return new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static bool ContainsWords(Entry entry, string[] words)
        {
            StringBuilder text = new StringBuilder();
            foreach (Page page in entry.Pages)
            {
                byte[] part;
                if (page.Parts.TryGetValue("txt", out part))
                {
                    text.Append(Encoding.Unicode.GetString(part)).Append(' ');
                }
            }
            if (entry.Edoc != null && entry.EdocType.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
            {
                text.Append(Encoding.UTF8.GetString(entry.Edoc));
            }
            string all = text.ToString();
            return words.All(w => all.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}

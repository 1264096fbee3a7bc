// Stand-in for the repository server's search: SEARCH /+LF/search/execute runs the query of the
// D:searchrequest body at once and answers 202 with the operation id (LF:opinfo); XREPORT
// /+LF/search/result/{id} lists the hits like a folder listing; GET /+LF/search/hitcount/{id}
// counts them; POST /+LF/search/end/{id} ends the search; GET and DELETE /+LF/op/{id} read and
// close the operation (LF:opstatus).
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
    public sealed partial class RepositoryServer
    {
        private const int SearchOperationType = 2;

        private Response SearchRequest(Request request, RepositorySession session, List<string> rest)
        {
            string action = rest.Count > 0 ? rest[0] : "";
            if (action == "execute" && request.Method == "SEARCH")
            {
                XElement query = ParseBody(request).Element(Cr + "query");
                SearchRun search = new SearchRun { Owner = session, Query = query == null ? "" : query.Value.Trim(), Began = DateTime.UtcNow };
                List<Func<Entry, bool>> terms = ParseQuery(search.Query);
                search.Hits = repository.Entries.Values.Where(e => e.Parent != null && terms.All(t => t(e))).OrderBy(e => e.Id).ToList();
                repository.Searches[search.Id] = search;
                XElement info = new XElement(Cr + "opinfo", LfPrefix(),
                    new XElement(Cr + "opid", search.Id.ToString()),
                    new XElement(Cr + "errorcode", 0));
                return Xml(202, info);
            }
            SearchRun run = FindSearch(rest.Count > 1 ? rest[1] : null, session);
            switch (action)
            {
                case "result":
                    return Listing(ParseBody(request), run.Hits);
                case "hitcount":
                    return Xml(200, new XElement(Cr + "hit-count", LfPrefix(), run.Hits.Count));
                case "end":
                    repository.Searches.Remove(run.Id);
                    return new Response(200);
            }
            throw new RepositoryError(501, ErrorCode.UnrecognizedOperation, "/+LF/search/" + action + " is not served by this stand-in.");
        }

        private Response OperationRequest(Request request, RepositorySession session, List<string> rest)
        {
            Response volumeOperation = VolumeOperationRequest(request, rest.Count > 0 ? rest[0] : null);
            if (volumeOperation != null)
            {
                return volumeOperation;
            }
            SearchRun run = FindSearch(rest.Count > 0 ? rest[0] : null, session);
            if (request.Method == "DELETE")
            {
                repository.Searches.Remove(run.Id);
                return new Response(204);
            }
            XElement status = new XElement(Cr + "opstatus", LfPrefix(),
                new XElement(Cr + "opid", run.Id.ToString()),
                new XElement(Cr + "optype", SearchOperationType),
                new XElement(Cr + "percent", 100),
                new XElement(Cr + "errorcode", 0),
                new XElement(Cr + "timebegan", XmlConvert.ToString(run.Began, XmlDateTimeSerializationMode.Utc)),
                new XElement(Cr + "elapsed", 0),
                new XElement(Cr + "totalsteps", run.Hits.Count),
                new XElement(Cr + "stepscompleted", run.Hits.Count));
            return Xml(200, status);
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

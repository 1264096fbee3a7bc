// Stand-in for the repository server's full-text indexing settings and state: the stop words of
// each language (/+LF/stopword[?lang=]; a reset brings back the stand-in's own default list kept
// below), whether new documents are indexed on their own (/+LF/idxconfig), the indexing status
// and queue (/+LF/indexstatus: read it, pause or resume indexing, clear the queue;
// /+LF/indexlength) and the requests to index the repository, a document or a volume
// (POST /+LF/index/rep?indexall=, /+LF/index/doc?id=, /+LF/index/vol?id=&indexall=). A document
// whose pages or electronic document change is no longer indexed and, while new documents are
// indexed on their own, goes in the queue.
//
// The index engine itself is not rebuilt: a request to index puts the documents in the queue (all
// of them, or with indexall=0 those not yet indexed; documents marked not indexable are left
// out), and while indexing is not paused the stand-in takes the queue at once, marking each
// document indexed and counting it (and its pages) in the indexing status. No text is read and no
// index is written.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    public sealed partial class RepositoryServer
    {
        /// <summary>
        /// The stop words a language has until they are changed, and after a reset.
        /// </summary>
        private static readonly Dictionary<string, string[]> DefaultStopwords = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "en", new[] { "a", "an", "and", "are", "as", "at", "be", "by", "for", "from", "in", "is", "it", "of", "on", "or", "that", "the", "to", "was", "with" } },
            { "de", new[] { "aber", "als", "auf", "aus", "bei", "das", "dem", "den", "der", "die", "ein", "eine", "und", "mit", "von", "zu" } },
        };

        private readonly Dictionary<string, HashSet<string>> stopwords = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private bool autoIndex = true;
        private bool indexingPaused;
        private readonly List<int> indexQueue = new List<int>();
        /// <summary>
        /// The documents indexed: when, which, and how many pages they had.
        /// </summary>
        private readonly List<Tuple<DateTime, int, int>> indexedDocuments = new List<Tuple<DateTime, int, int>>();

        private Response IndexRequest(Request request, string area, List<string> rest)
        {
            CurrentSession(request);
            switch (area + " " + request.Method)
            {
                case "stopword GET":
                case "stopword PUT":
                    string language = request.QueryValue("lang") ?? "en";
                    HashSet<string> words;
                    if (!stopwords.TryGetValue(language, out words))
                    {
                        words = stopwords[language] = new HashSet<string>(DefaultStopwords.ContainsKey(language) ? DefaultStopwords[language] : new string[0]);
                    }
                    if (request.Method == "PUT")
                    {
                        XElement sent = ParseBody(request);
                        words.Clear();
                        words.UnionWith(sent.Element(Cr + "reset-stopword") != null
                            ? (DefaultStopwords.ContainsKey(language) ? DefaultStopwords[language] : new string[0])
                            : sent.Descendants(Cr + "stopword").Select(w => w.Value));
                    }
                    return Xml(200, new XElement(Cr + "stopword-configuration", LfPrefix(), new XAttribute("lang", language),
                        new XElement(Cr + "stopwords", words.OrderBy(w => w, StringComparer.Ordinal).Select(w => new XElement(Cr + "stopword", w)))));
                case "idxconfig PUT":
                    XElement settings = ParseBody(request);
                    autoIndex = settings.Element(Cr + "reset-index") != null || (settings.Element(Cr + "auto-index") == null ? autoIndex : (string)settings.Element(Cr + "auto-index") == "T");
                    goto case "idxconfig GET";
                case "idxconfig GET":
                    return Xml(200, new XElement(Cr + "index-configuration", LfPrefix(), new XElement(Cr + "auto-index", autoIndex ? "1" : "0")));
                case "indexstatus GET":
                    return Xml(200, IndexStatus());
                case "indexstatus POST":
                    string status = (string)ParseBody(request).Element(Cr + "index-status");
                    if (status != "paused" && status != "normal")
                    {
                        throw RepositoryError.BadRequest(ErrorCode.OutOfRange, "Bad index status \"" + status + "\"");
                    }
                    indexingPaused = status == "paused";
                    RunIndexQueue();
                    return new Response(200);
                case "indexstatus DELETE":
                    indexQueue.Clear();
                    return new Response(200);
                case "indexlength GET":
                    return Xml(200, new XElement(Cr + "index-queue", LfPrefix(),
                        new XElement(Cr + "index-queue-length", indexQueue.Count), new XElement(Cr + "index-queue-len-accurate", "T")));
                case "index POST":
                    string scope = rest.Count == 1 ? rest[0] : "";
                    bool all = request.QueryValue("indexall") == "1";
                    IEnumerable<Entry> documents;
                    if (scope == "doc")
                    {
                        Entry document = repository.FindEntry(ParseInt(request.QueryValue("id"), "document id"));
                        if (document.Kind != EntryKind.Document)
                        {
                            throw new RepositoryError(409, ErrorCode.InvalidOperation, "\"" + document.Name + "\" is not a document.");
                        }
                        documents = new[] { document };
                        all = true;
                    }
                    else if (scope == "vol")
                    {
                        documents = DocumentsOn(ExistingVolume(FindVolume(request, new List<string>()), new List<string>()));
                    }
                    else if (scope == "rep")
                    {
                        documents = repository.Entries.Values.Where(e => e.Kind == EntryKind.Document).OrderBy(e => e.Id);
                    }
                    else
                    {
                        throw RepositoryError.NotFound(request.Path);
                    }
                    indexQueue.AddRange(documents.Where(d => !d.IsNotIndexable && (all || !d.IsIndexed) && !indexQueue.Contains(d.Id)).Select(d => d.Id).ToList());
                    RunIndexQueue();
                    return new Response(200);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on /+LF/" + area);
        }

        /// <summary>
        /// Records a change of a document's pages or electronic document: it is no longer indexed
        /// and, with auto-index on, is queued (unless it is not indexable).
        /// </summary>
        private void ContentChanged(Entry document)
        {
            document.Touch();
            document.IsIndexed = false;
            if (autoIndex && !document.IsNotIndexable && !indexQueue.Contains(document.Id))
            {
                indexQueue.Add(document.Id);
                RunIndexQueue();
            }
        }

        /// <summary>
        /// Unless indexing is paused, marks the queued documents indexed (those still there).
        /// </summary>
        private void RunIndexQueue()
        {
            if (indexingPaused)
            {
                return;
            }
            foreach (int id in indexQueue)
            {
                Entry document;
                if (repository.Entries.TryGetValue(id, out document))
                {
                    document.IsIndexed = true;
                    indexedDocuments.Add(Tuple.Create(DateTime.UtcNow, id, document.Pages.Count));
                }
            }
            indexQueue.Clear();
        }

        /// <summary>
        /// The indexing status: paused or not, the last document indexed, the documents and pages
        /// indexed in the last one, five and fifteen minutes, and whether the queue is empty.
        /// </summary>
        private XElement IndexStatus()
        {
            XElement status = new XElement(Cr + "index-status-info", LfPrefix(),
                new XElement(Cr + "index-status", indexingPaused ? "paused" : "normal"),
                new XElement(Cr + "index-last-doc", indexedDocuments.Select(d => d.Item2).LastOrDefault()));
            foreach (KeyValuePair<string, int> span in new Dictionary<string, int> { { "one", 1 }, { "five", 5 }, { "fifteen", 15 } })
            {
                List<Tuple<DateTime, int, int>> recent = indexedDocuments.Where(d => d.Item1 >= DateTime.UtcNow.AddMinutes(-span.Value)).ToList();
                status.Add(new XElement(Cr + ("index-doc-" + span.Key + "-min"), recent.Count),
                    new XElement(Cr + ("index-page-" + span.Key + "-min"), recent.Sum(d => d.Item3)));
            }
            status.Add(new XElement(Cr + "index-is-queue-empty", indexQueue.Count == 0 ? "T" : "F"));
            return status;
        }
    }
}

// Stand-in for the repository server's electronic document and page requests on a document
// entry: GET and PUT of the electronic document (PUT with X-LF-DeleteElec removes it), POST
// ?op=insertpg, XDELPAGE ?pg=, GET/PUT/DELETE of a page part (?pg= or ?pgid=, and ?ppart= img,
// txt, loc or lft), PROPPATCH of a page's flags and language, the XREPORT ?op=pageinfo report of
// the pages, XCOPYPAGE and XMOVEPAGE ?pg= to the page given in the Destination, and
// /+LF/thumbnails/{id}. A deleted electronic document or page goes to the recycle bin. Reading
// content needs the Read right on the document. Pages are not rendered here (that is the
// server's own engine): a thumbnail is the page's stored lft part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    public sealed partial class RepositoryServer
    {
        private static readonly string[] PartNames = { "img", "txt", "loc", "lft" };

        private static Entry Document(Entry entry)
        {
            if (entry.IsFolder)
            {
                throw new RepositoryError(405, ErrorCode.InvalidOperation, "\"" + entry.Name + "\" is a folder.");
            }
            return entry;
        }

        private Response ReadEdoc(Request request, Entry entry, RepositorySession session)
        {
            DemandRead(session, Document(entry));
            if (entry.Edoc == null)
            {
                throw new RepositoryError(404, ErrorCode.NoRendition, "\"" + entry.Name + "\" has no electronic document.");
            }
            return Content(request, entry.Edoc, string.IsNullOrEmpty(entry.EdocType) ? "application/octet-stream" : entry.EdocType);
        }

        private Response WriteEdoc(Request request, Entry entry)
        {
            if (request.Header("Range") != null)
            {
                throw new RepositoryError(501, ErrorCode.UnrecognizedOperation, "Writing part of an electronic document is not served by this stand-in.");
            }
            bool created = Document(entry).Edoc == null;
            entry.Edoc = request.Body;
            entry.EdocType = ContentType(request);
            entry.EdocModified = DateTime.UtcNow;
            ContentChanged(entry);
            return new Response(created ? 201 : 200);
        }

        private Response DeleteEdoc(Entry entry, RepositorySession session)
        {
            if (Document(entry).Edoc != null)
            {
                repository.RecycleBin.Add(new RecycledEntry
                {
                    Entry = entry, ParentPath = entry.Parent.ProtocolPath, Deleted = DateTime.UtcNow, Deleter = session.User,
                    Edoc = entry.Edoc, EdocType = entry.EdocType, EdocExtension = entry.Extension, EdocModified = entry.EdocModified, StoreId = nextStoreId++,
                });
            }
            entry.Edoc = null;
            entry.EdocType = "";
            entry.Extension = "";
            ContentChanged(entry);
            return new Response(200);
        }

        /// <summary>
        /// POST ?op=insertpg&amp;pg=N: a new empty page at N (1 to the page count + 1).
        /// </summary>
        private Response InsertPage(Request request, Entry entry)
        {
            int number = ParseInt(request.QueryValue("pg"), "page number");
            if (number < 1 || number > Document(entry).Pages.Count + 1)
            {
                throw RepositoryError.BadRequest(ErrorCode.OutOfRange, "Page " + number.ToString(CultureInfo.InvariantCulture) + " is out of range.");
            }
            Page page = repository.NewPage();
            entry.Pages.Insert(number - 1, page);
            ContentChanged(entry);
            return new Response(201).With("X-LF-PageID", page.Id.ToString(CultureInfo.InvariantCulture));
        }

        private Response DeletePages(Request request, Entry entry, RepositorySession session)
        {
            List<Page> pages = PagesOf(Document(entry), request.QueryValue("pg"));
            foreach (Page page in pages)
            {
                repository.RecycleBin.Add(new RecycledEntry
                {
                    Entry = entry, ParentPath = entry.Parent.ProtocolPath, Deleted = DateTime.UtcNow, Deleter = session.User,
                    Page = page, PageNumber = entry.Pages.IndexOf(page) + 1, StoreId = page.Id,
                });
            }
            entry.Pages.RemoveAll(pages.Contains);
            ContentChanged(entry);
            return new Response(204);
        }

        /// <summary>
        /// XCOPYPAGE or XMOVEPAGE ?pg= (of a document, or XCOPYPAGE of a version's content): the
        /// pages go before the page that the Destination's ?pg= numbers (after the last one for the
        /// page count + 1) in the document its path names, which for a move may be the same
        /// document. Copies are new pages, with copies of the
        /// annotations unless X-LF-CopyAnn is "F"; moved pages keep their annotations. Reading the
        /// pages needs the Read right on their document.
        /// </summary>
        private Response CopyOrMovePages(Request request, Entry entry, RepositorySession session, bool move)
        {
            DemandRead(session, Document(entry));
            List<Page> pages = PagesOf(entry, request.QueryValue("pg"));
            string destination = request.Header("Destination") ?? "";
            int question = destination.IndexOf('?');
            List<string> names = HttpServer.SplitPath(question < 0 ? destination : destination.Substring(0, question)).Select(s => s.Replace('\\', '/')).ToList();
            if (names.Count > 0 && names[0] == "lf")
            {
                names.RemoveAt(0);
            }
            Entry target = Document(Existing(repository.FindPath(names), names));
            string position = question < 0 ? null : destination.Substring(question + 1).Split('&')
                .Where(p => p.StartsWith("pg=", StringComparison.Ordinal)).Select(p => p.Substring(3)).FirstOrDefault();
            int number = ParseInt(position, "page number");
            if (number < 1 || number > target.Pages.Count + 1)
            {
                throw RepositoryError.BadRequest(ErrorCode.OutOfRange, "Page " + number.ToString(CultureInfo.InvariantCulture) + " is out of range.");
            }
            Page before = number <= target.Pages.Count ? target.Pages[number - 1] : null;
            if (move && pages.Contains(before))
            {
                throw RepositoryError.BadRequest(ErrorCode.OutOfRange, "Pages cannot move to a place among themselves.");
            }
            if (target != entry)
            {
                CheckLock(request, target, session);
            }
            List<Page> placed = pages;
            if (move)
            {
                entry.Pages.RemoveAll(pages.Contains);
                if (target != entry)
                {
                    ContentChanged(entry);
                }
            }
            else
            {
                placed = pages.Select(p => repository.CopyPage(p, request.Header("X-LF-CopyAnn") != "F")).ToList();
            }
            target.Pages.InsertRange(before == null ? target.Pages.Count : target.Pages.IndexOf(before), placed);
            ContentChanged(target);
            return new Response(200);
        }

        /// <summary>
        /// /+LF/thumbnails/{id}[?version=n] with an LF:entry body of LF:pagenum elements: per
        /// page four lines (document id, template id, page id, size), then the page's lft part and
        /// a line end; a page without one has size 0 and nothing after.
        /// </summary>
        private Response Thumbnails(Request request, RepositorySession session, List<string> rest)
        {
            Entry entry = Document(repository.FindEntry(ParseInt(rest.Count == 1 ? rest[0] : null, "entry id")));
            DemandRead(session, entry);
            string version = request.QueryValue("version");
            Entry content = version == null ? entry : FindVersion(entry, ParseInt(version, "version")).Content;
            MemoryStream answer = new MemoryStream();
            foreach (XElement number in ParseBody(request).Elements(Cr + "pagenum"))
            {
                int n = ParseInt(number.Value, "page number");
                if (n < 1 || n > content.Pages.Count)
                {
                    throw new RepositoryError(404, ErrorCode.PageNotFound, "No such page.");
                }
                Page page = content.Pages[n - 1];
                byte[] data;
                int size = page.Parts.TryGetValue("lft", out data) ? data.Length : 0;
                byte[] head = Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0}\r\n{1}\r\n{2}\r\n{3}\r\n",
                    entry.Id, content.Template == null ? 0 : content.Template.Id, page.Id, size));
                answer.Write(head, 0, head.Length);
                if (size > 0)
                {
                    answer.Write(data, 0, size);
                    answer.Write(new byte[] { 13, 10 }, 0, 2);
                }
            }
            return new Response(200).WithBody(answer.ToArray(), "application/octet-stream");
        }

        /// <summary>
        /// Refuses reading a document's content without the Read right on it; a version's content
        /// is checked on its document.
        /// </summary>
        private void DemandRead(RepositorySession session, Entry entry)
        {
            Entry document;
            if (!repository.Entries.TryGetValue(entry.Id, out document))
            {
                document = entry;
            }
            Securable target = new Securable { Key = document, Kind = "entry", Entry = document, Url = document.UrlPath };
            Demand(session, target, EffectiveRights(TrusteeOf(session), target), D("read"));
        }

        private Response ReadPagePart(Request request, Entry entry, RepositorySession session)
        {
            DemandRead(session, Document(entry));
            Page page = AddressedPage(request, entry);
            string part = PartName(request);
            byte[] data;
            if (!page.Parts.TryGetValue(part, out data))
            {
                throw new RepositoryError(404, ErrorCode.NoRendition, "The page has no " + part + " part.");
            }
            return Content(request, data, PartContentType(part));
        }

        private Response WritePagePart(Request request, Entry entry)
        {
            Page page = AddressedPage(request, entry);
            string part = PartName(request);
            bool created = !page.Parts.ContainsKey(part);
            page.Parts[part] = request.Body;
            ContentChanged(entry);
            return new Response(created ? 201 : 200);
        }

        private Response ClearPagePart(Request request, Entry entry)
        {
            Page page = AddressedPage(request, entry);
            page.Parts.Remove(PartName(request));
            ContentChanged(entry);
            return new Response(200);
        }

        private static Response PagePropPatch(Request request, Entry entry)
        {
            Page page = AddressedPage(request, entry);
            XElement update = ParseBody(request);
            XElement prop = update.Elements(Dav + "set").Elements(Dav + "prop").FirstOrDefault();
            if (prop != null)
            {
                int mask = (int?)prop.Element(Cr + "mask") ?? -1;
                if (prop.Element(Cr + "flags") != null)
                {
                    page.Flags = (page.Flags & ~mask) | ((int)prop.Element(Cr + "flags") & mask);
                }
                if (prop.Element(Cr + "language") != null)
                {
                    page.Language = (string)prop.Element(Cr + "language");
                }
            }
            entry.Touch();
            return new Response(200);
        }

        /// <summary>
        /// XREPORT ?op=pageinfo: an LF:page element per page (all pages, those of ?pg=, or the
        /// one of ?pgid=) with its number, id and the sizes of its parts.
        /// </summary>
        private static Response PageReport(Request request, Entry entry)
        {
            Document(entry);
            List<Page> pages = request.QueryValue("pgid") != null
                ? new List<Page> { AddressedPage(request, entry) }
                : request.QueryValue("pg") != null ? PagesOf(entry, request.QueryValue("pg")) : entry.Pages;
            ReportWriter report = new ReportWriter();
            report.StartElement("pages", Protocol.CrNamespace);
            foreach (Page page in pages)
            {
                byte[] image;
                page.Parts.TryGetValue("img", out image);
                report.StartElement("page", Protocol.CrNamespace);
                report.Attribute("pageid", page.Id.ToString(CultureInfo.InvariantCulture));
                report.Attribute("pagenum", (entry.Pages.IndexOf(page) + 1).ToString(CultureInfo.InvariantCulture));
                report.Attribute("flags", page.Flags.ToString(CultureInfo.InvariantCulture));
                report.Attribute("language", page.Language);
                report.Attribute("size", (image == null ? 0 : image.Length).ToString(CultureInfo.InvariantCulture));
                foreach (string part in PartNames)
                {
                    byte[] data;
                    if (page.Parts.TryGetValue(part, out data))
                    {
                        report.StartElement(part + "part", Protocol.CrNamespace);
                        report.Attribute("size", data.Length.ToString(CultureInfo.InvariantCulture));
                        report.EndElement();
                    }
                }
                report.EndElement();
            }
            report.EndElement();
            return new Response(200).WithBody(report.ToArray(), "application/octet-stream");
        }

        /// <summary>
        /// The page a request names by ?pgid= (its id) or else ?pg= (its number).
        /// </summary>
        private static Page AddressedPage(Request request, Entry entry)
        {
            Document(entry);
            string id = request.QueryValue("pgid");
            Page page;
            if (id != null)
            {
                page = entry.Pages.FirstOrDefault(p => p.Id.ToString(CultureInfo.InvariantCulture) == id);
            }
            else
            {
                int number = ParseInt(request.QueryValue("pg"), "page number");
                page = number >= 1 && number <= entry.Pages.Count ? entry.Pages[number - 1] : null;
            }
            if (page == null)
            {
                throw new RepositoryError(404, ErrorCode.PageNotFound, "No such page.");
            }
            return page;
        }

        /// <summary>
        /// The pages of a page set such as "1-3,5"; every page must exist.
        /// </summary>
        private static List<Page> PagesOf(Entry entry, string set)
        {
            if (string.IsNullOrEmpty(set))
            {
                throw RepositoryError.BadRequest(ErrorCode.OutOfRange, "No pages given.");
            }
            List<Page> pages = new List<Page>();
            foreach (string range in set.Split(','))
            {
                string[] ends = range.Split('-');
                int first = ParseInt(ends[0].Trim(), "page number");
                int last = ends.Length > 1 ? ParseInt(ends[1].Trim(), "page number") : first;
                if (first < 1 || last < first || last > entry.Pages.Count)
                {
                    throw new RepositoryError(404, ErrorCode.PageNotFound, "Pages " + range + " do not exist.");
                }
                for (int n = first; n <= last; n++)
                {
                    pages.Add(entry.Pages[n - 1]);
                }
            }
            return pages;
        }

        private static string PartName(Request request)
        {
            string part = request.QueryValue("ppart");
            if (!PartNames.Contains(part))
            {
                throw RepositoryError.BadRequest(ErrorCode.InvalidOperation, "Unknown page part \"" + part + "\"");
            }
            return part;
        }

        private static string PartContentType(string part)
        {
            switch (part)
            {
                case "txt": return "text/plain; charset=\"utf-16le\"";
                case "loc": return "application/vnd.obnevio.loc";
                case "lft": return "application/vnd.obnevio.lft";
                default: return "application/octet-stream";
            }
        }

        private static string ContentType(Request request)
        {
            string type = request.Header("Content-Type");
            return string.IsNullOrEmpty(type) ? "application/octet-stream" : type.Split(',')[0].Trim();
        }

        /// <summary>
        /// Content, or the part a Range header ("bytes=first-last", the end optional) asks for.
        /// </summary>
        private static Response Content(Request request, byte[] data, string contentType)
        {
            string range = request.Header("Range");
            if (range == null || !range.StartsWith("bytes=", StringComparison.Ordinal))
            {
                return new Response(200).WithBody(data, contentType);
            }
            string[] ends = range.Substring(6).Split('-');
            long first = ends[0].Length == 0 ? 0 : long.Parse(ends[0], CultureInfo.InvariantCulture);
            long last = ends.Length > 1 && ends[1].Length > 0 ? Math.Min(long.Parse(ends[1], CultureInfo.InvariantCulture), data.Length - 1) : data.Length - 1;
            if (first > last || first >= data.Length)
            {
                throw new RepositoryError(416, ErrorCode.OutOfRange, "The range is outside the content.");
            }
            byte[] part = new byte[last - first + 1];
            Array.Copy(data, first, part, 0, part.Length);
            return new Response(206).WithBody(part, contentType)
                .With("Content-Range", string.Format(CultureInfo.InvariantCulture, "bytes {0}-{1}/{2}", first, last, data.Length));
        }
    }
}
